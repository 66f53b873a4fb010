/*
 * Handles the CDM's recalculated space information reply and forwards the new drive mappings and
 * drive space data to the UI. Invoke clears the Timeout entry in the message tracker, acknowledges
 * the message when its metadata asks for it, and lets the errors utility decide whether to
 * continue. It then stores the job ID, deserializes the DriveMappings and DriveSpaceInfo JSON
 * strings into a RecalculateSpaceInfoData, and sends that as a complete response for the pending
 * recalculate request. Any exception is logged with its message and passed to the errors utility.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    /// <summary>
    /// Provides access to deserialize and send data to UI.This has drive mappings , drive space information.
    /// </summary>
    /// <example>
    /// <code>
    /// {
    ///    "CmdPayload": {
    ///        "DriveMappings": "[{\"Source\":{\"Name\":\"AndroidStudio\",\"UsagePercent\":23.0,\"SizeInBytes\":1975981095,\"Path\":\"\\\\Users\\\\SampleUser\\\\AndroidStudioProjects\"},\"Target\":{\"Name\":\"AndroidStudio\",\"UsagePercent\":23.0,\"SizeInBytes\":1975981095,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\AndroidStudioProjects\"},\"IsChecked\":true,\"MappingType\":\"User\",\"IsLocked\":true,\"Tooltip\":\"Torritix recommended UserProfileFolder-AndroidStudio\"},{\"Source\":{\"Name\":\"Desktop\",\"UsagePercent\":99.0,\"SizeInBytes\":2422985,\"Path\":\"\\\\Users\\\\SampleUser\\\\Desktop\"},\"Target\":{\"Name\":\"Desktop\",\"UsagePercent\":99.0,\"SizeInBytes\":2422985,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\Desktop\"},\"IsChecked\":true,\"MappingType\":\"User\",\"IsLocked\":false,\"Tooltip\":null},{\"Source\":{\"Name\":\"Documents\",\"UsagePercent\":92.0,\"SizeInBytes\":94766005,\"Path\":\"\\\\Users\\\\SampleUser\\\\Documents\"},\"Target\":{\"Name\":\"Documents\",\"UsagePercent\":92.0,\"SizeInBytes\":94766069,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\Documents\"},\"IsChecked\":true,\"MappingType\":\"User\",\"IsLocked\":true,\"Tooltip\":\"Torritix recommended UserProfileFolder-Documents\"},{\"Source\":{\"Name\":\"Dropbox\",\"UsagePercent\":0.0,\"SizeInBytes\":0,\"Path\":\"\\\\Users\\\\SampleUser\\\\Dropbox\"},\"Target\":{\"Name\":\"Dropbox\",\"UsagePercent\":0.0,\"SizeInBytes\":0,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\Dropbox\"},\"IsChecked\":true,\"MappingType\":\"User\",\"IsLocked\":true,\"Tooltip\":\"Torritix recommended UserProfileFolder-Dropbox\"},{\"Source\":{\"Name\":\"Downloads\",\"UsagePercent\":97.0,\"SizeInBytes\":7581245370,\"Path\":\"\\\\Users\\\\SampleUser\\\\Downloads\"},\"Target\":{\"Name\":\"Downloads\",\"UsagePercent\":97.0,\"SizeInBytes\":7581245434,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\Downloads\"},\"IsChecked\":true,\"MappingType\":\"User\",\"IsLocked\":true,\"Tooltip\":\"Torritix recommended UserProfileFolder-Downloads\"},{\"Source\":{\"Name\":\"Favorites\",\"UsagePercent\":84.0,\"SizeInBytes\":86049742,\"Path\":\"\\\\Users\\\\SampleUser\\\\Favorites\"},\"Target\":{\"Name\":\"Favorites\",\"UsagePercent\":89.0,\"SizeInBytes\":86049806,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\Favorites\"},\"IsChecked\":true,\"MappingType\":\"OSDefault\",\"IsLocked\":false,\"Tooltip\":null},{\"Source\":{\"Name\":\"IISExpress\",\"UsagePercent\":62.0,\"SizeInBytes\":5358172432,\"Path\":\"\\\\Users\\\\SampleUser\\\\IISExpress\"},\"Target\":{\"Name\":\"IISExpress\",\"UsagePercent\":62.0,\"SizeInBytes\":5358172432,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\IISExpress\"},\"IsChecked\":true,\"MappingType\":\"User\",\"IsLocked\":true,\"Tooltip\":\"Torritix recommended UserProfileFolder-IISExpress\"}]",
    ///        "DriveSpaceInfo": "{\"DriveSpace\":[ {\"DriveSizeBytes\":\"15011151872\",\"ParitionSizeBytes\":\"7801843712\",\"FreeSpaceBytes\":\"9156177920\",\"UsedSpaceBytes\":\"5845133824\",\"FileSystemType\":\"NTFS\",\"DriveName\":\"C:\",\"VolumeLabel\":\"OS\"},  {\"DriveSizeBytes\":\"16106127360\",\"ParitionSizeBytes\":\"9234017280\",\"FreeSpaceBytes\":\"234991616\",\"UsedSpaceBytes\":\"6872022528\",\"FileSystemType\":\"NTFS\",\"DriveName\":\"D:\",\"VolumeLabel\":\"New Volume\"}]}",
    ///        "JobId": "1",
    ///        "Message": "MigrationInfoRecalculateSpaceInformationCompletedSuccessfully.",
    ///        "Command": "MigrationInfoRecalculateSpaceInformation",
    ///        "MessageID": "2f1f0f4f-3704-4809-809e-144ee22ef688",
    ///        "Status": true,
    ///        "CompletedDateTime": "2023-11-27T14:26:32.0242736-05:00",
    ///        "CompletedDateTimeOffSet": "-05:00",
    ///        "ErrorDetails": null
    ///    }
    ///}
    /// </code>
    /// </example>

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class MigrationInfoRecalculateSpaceInformationResponseHandler : BaseHandler
    {
        #region Private Members
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationInfoRecalculateSpaceInformationResponseHandler));
        /// <summary>
        /// Injected through the constructor and used only to unregister the Timeout key at the
        /// start of Invoke.
        /// </summary>
        public readonly IMessageTracker MessageTracker;
        /// <summary>
        /// Serves two roles: ProcessErrorDetails gates further processing, and HandleCDMException
        /// receives any failure caught in Invoke.
        /// </summary>
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationInfoRecalculateSpaceInformationResponseHandler"/> class.
        /// </summary>
        /// <param name="messageRouterManager">Instance of message router manager</param><see cref="IMessageRouterManager"/>
        /// <param name="messageTracker">The message tracker instance</param><see cref="IMessageTracker"/>
        /// <param name="dataMigrationErrorsUtility">The Data Migration Errors Utility instance<see cref="IDataMigrationErrorsUtility"/></param> 

        public MigrationInfoRecalculateSpaceInformationResponseHandler(IMessageRouterManager messageRouterManager, IMessageTracker messageTracker, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
        {
            MessageTracker = messageTracker;
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }
        /// <summary>
        /// This method is invoked to process the data obtained from the CDM related to RecalculateSpaceInformation.
        /// </summary>
        /// <param name="message">Message pushed from CDM</param><see cref="BaseModel"/>
        public override void Invoke(BaseModel message)
        {
            try
            {
                // Done first, so the Timeout entry is cleared even when a later step returns early
                // or throws. Unlike the details handler, the catch block does not call it again.
                MessageTracker.UnRegister(EMessageTrackerkey.Timeout);

                // The acknowledgement comes before error processing, so failed replies are
                // acknowledged too. It reuses the incoming MessageID and Command and adds this
                // plugin's Component value.
                if (message.MetaData.AckRequired)
                {
                    BaseModel ackMessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    ackMessage.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(ackMessage);
                    Logger.Info("Acknowledge send for Message: " + message.MessageHeader.MessageID + " and Command: " + message.MessageHeader.Command);
                }

                // A false result ends Invoke here: the job ID is not stored, and the UI receives
                // nothing for this reply.
                if (!DataMigrationErrorsUtility.ProcessErrorDetails(message))
                {
                    return;
                }
                // The shared job ID is overwritten only when the reply carries one; otherwise the
                // earlier value in DataMigrationInfo remains.
                if (message.MessageHeader.Message.ContainsKey(ECdmRequestMessage.JobID.ToString()))
                {
                    DataMigrationInfo.CdmJobID = message.MessageHeader.Message[ECdmRequestMessage.JobID.ToString()].ToString();
                }

                // Holds only the two recalculated parts. No user settings, accounts or logged-in
                // user data are read for this reply.
                RecalculateSpaceInfoData recalculateSpaceInfoData = new RecalculateSpaceInfoData();

                // Built per call with the same two custom converters as the details handler, so
                // both parse DriveMapping and DriveSpaceInfo alike.
                JsonSerializerOptions options = new JsonSerializerOptions();
                options.Converters.Add(new StringConverter());
                options.Converters.Add(new BooleanConverter());

                // Both keys are required because they are read without a ContainsKey check. A
                // reply missing either one, or carrying JSON that fails to parse, goes to the
                // catch block, and no response is sent. The mappings string is a JSON array and is
                // parsed into a list.
                recalculateSpaceInfoData.DriveMappings = JsonSerializer.Deserialize<List<DriveMapping>>(message.MessageHeader.Message[ECdmMigrationDetails.DriveMappings.ToString()].ToString(), options);

                // The space string is one JSON object wrapping the drive array, so it is parsed
                // into a single DriveSpaceInfo.
                recalculateSpaceInfoData.DriveSpaceInfo = JsonSerializer.Deserialize<DriveSpaceInfo>(message.MessageHeader.Message[ECdmMigrationDetails.DriveSpaceInfo.ToString()].ToString(), options);

                // Takes the first in-progress entry whose request types include
                // MigrationInfoRecalculateSpaceInformationResponse. With no match, the default
                // element's Key is what goes into the response.
                RequestDetails request = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationInfoRecalculateSpaceInformationResponse)).Key;

                // The recalculation is reported as finished: Progress is 100 and ErrorDetails is
                // null.
                MessageResponse messageResponse = new MessageResponse();
                messageResponse.ErrorDetails = null;
                messageResponse.Progress = 100;
                messageResponse.RequestDetails = new System.Collections.Generic.List<RequestDetails>() { request };
                messageResponse.ResponseData = recalculateSpaceInfoData;
                MessageRouter.SendMessageToInternalClient(messageResponse);
                Logger.Info("Sucessfully constructed MigrationInfo RecalculateSpaceInformationResponse message.");
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged, without the stack trace. The errors utility then
                // takes over, and Invoke itself does not rethrow.
                Logger.Error("Unable to process MigrationInfo -> RecalculateSpaceInformationResponse command " + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }

        }
    }
}
