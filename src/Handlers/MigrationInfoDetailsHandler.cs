/*
 * Handles the CDM's migration info details reply and forwards it to the UI. Invoke first clears
 * the Timeout entry in the message tracker. It then acknowledges the message to the external
 * client when the metadata asks for it, and lets the errors utility decide whether processing
 * continues. If it continues, Invoke records the job ID in the shared DataMigrationInfo and calls
 * SendMigrationInfoDetailsToUI, which deserializes the payload's JSON strings, adds logged-in user
 * data taken from DataMigrationInfo rather than from the message, and sends one response for the
 * pending request. Any exception on this path is logged and handed to the errors utility.
 */
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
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
    /// Provides access to deserialize and send data to UI. This data was pushed from CDM related to Local Migration Details.
    /// </summary>
    /// <example>
    /// <code>
    /// {
    ///    "CmdPayload": {
    ///        "UserAccounts": "{\"UserAccount\":[{\"Name\":\"SampleUser\",\"IsAdmin\":true,\"PicturePath\":\"C:\\\\Users\\\\SampleUser\\\\AppData\\\\Local\\\\Temp\\\\cdm-temp-profinfo4240\\\\photo.png\"}]}",
    ///        "UserSetting": "{\"MigrationSettings\":[{\"SourceUserName\":\"SampleUser\",\"SourceUserNameWithDomain\":\"SAMPLE-PC\\\\SampleUser\",\"IsCheckedIn\":true,\"IsAdmin\":true,\"TargetUserName\":\"SampleUser\",\"TargetUserNameWithDomain\":\"SAMPLE-PC\\\\SampleUser\"}],\"ClientCompatibility\":\"{\\\"ClientCompatibility\\\":[{\\\"Source\\\":{\\\"SoftwareName\\\":\\\"Torritix Data Migration\\\",\\\"VersionString\\\":\\\"2.1.0.156\\\"},\\\"Target\\\":{\\\"SoftwareName\\\":\\\"Torritix Data Migration\\\",\\\"VersionString\\\":\\\"2.1.0.156\\\"},\\\"Result\\\":true}]}\"}",
    ///        "DriveSpaceInfo": "{\"DriveSpace\":[ {\"DriveSizeBytes\":\"15011151872\",\"ParitionSizeBytes\":\"7801843712\",\"FreeSpaceBytes\":\"10019004416\",\"UsedSpaceBytes\":\"4982307328\",\"FileSystemType\":\"NTFS\",\"DriveName\":\"C:\",\"VolumeLabel\":\"OS\"},  {\"DriveSizeBytes\":\"16106127360\",\"ParitionSizeBytes\":\"9234017280\",\"FreeSpaceBytes\":\"235002982\",\"UsedSpaceBytes\":\"6872027008\",\"FileSystemType\":\"NTFS\",\"DriveName\":\"D:\",\"VolumeLabel\":\"New Volume\"}]}",
    ///        "DriveMappings": "[{\"Source\":{\"Name\":\"AndroidStudio\",\"UsagePercent\":15.0,\"SizeInBytes\":2474113159,\"Path\":\"\\\\Users\\\\SampleUser\\\\AndroidStudioProjects\"},\"Target\":{\"Name\":\"AndroidStudio\",\"UsagePercent\":15.0,\"SizeInBytes\":2474113159,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\AndroidStudioProjects\"},\"IsChecked\":true,\"MappingType\":\"User\",\"IsLocked\":true,\"Tooltip\":\"Torritix recommended UserProfileFolder-AndroidStudio\"},{\"Source\":{\"Name\":\"Desktop\",\"UsagePercent\":64.0,\"SizeInBytes\":19444472185,\"Path\":\"\\\\Users\\\\SampleUser\\\\Desktop\"},\"Target\":{\"Name\":\"Desktop\",\"UsagePercent\":61.0,\"SizeInBytes\":19444472185,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\Desktop\"},\"IsChecked\":true,\"MappingType\":\"User\",\"IsLocked\":false,\"Tooltip\":null},{\"Source\":{\"Name\":\"Documents\",\"UsagePercent\":34.0,\"SizeInBytes\":4749579239,\"Path\":\"\\\\Users\\\\SampleUser\\\\Documents\"},\"Target\":{\"Name\":\"Documents\",\"UsagePercent\":32.0,\"SizeInBytes\":4749579431,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\Documents\"},\"IsChecked\":true,\"MappingType\":\"User\",\"IsLocked\":true,\"Tooltip\":\"Torritix recommended UserProfileFolder-Documents\"},{\"Source\":{\"Name\":\"Dropbox\",\"UsagePercent\":38.0,\"SizeInBytes\":4782267061,\"Path\":\"\\\\Users\\\\SampleUser\\\\Dropbox\"},\"Target\":{\"Name\":\"Dropbox\",\"UsagePercent\":36.0,\"SizeInBytes\":4782267061,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\Dropbox\"},\"IsChecked\":true,\"MappingType\":\"User\",\"IsLocked\":true,\"Tooltip\":\"Torritix recommended UserProfileFolder-Dropbox\"},{\"Source\":{\"Name\":\"Downloads\",\"UsagePercent\":35.0,\"SizeInBytes\":4958141642,\"Path\":\"\\\\Users\\\\SampleUser\\\\Downloads\"},\"Target\":{\"Name\":\"Downloads\",\"UsagePercent\":32.0,\"SizeInBytes\":4958141642,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\Downloads\"},\"IsChecked\":true,\"MappingType\":\"User\",\"IsLocked\":true,\"Tooltip\":\"Torritix recommended UserProfileFolder-Downloads\"},{\"Source\":{\"Name\":\"Favorites\",\"UsagePercent\":7.0,\"SizeInBytes\":869979444,\"Path\":\"\\\\Users\\\\SampleUser\\\\Favorites\"},\"Target\":{\"Name\":\"Favorites\",\"UsagePercent\":4.0,\"SizeInBytes\":869979444,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\Favorites\"},\"IsChecked\":true,\"MappingType\":\"OSDefault\",\"IsLocked\":false,\"Tooltip\":null},{\"Source\":{\"Name\":\"IISExpress\",\"UsagePercent\":27.0,\"SizeInBytes\":3523839471,\"Path\":\"\\\\Users\\\\SampleUser\\\\IISExpress\"},\"Target\":{\"Name\":\"IISExpress\",\"UsagePercent\":24.0,\"SizeInBytes\":3523839471,\"Path\":\"C:\\\\Users\\\\TargetUser\\\\IISExpress\"},\"IsChecked\":true,\"MappingType\":\"User\",\"IsLocked\":true,\"Tooltip\":\"Torritix recommended UserProfileFolder-IISExpress\"}]",
    ///        "LoggedInUserInfo": "{\"AccountPicture\": \"C:\\Users\\SampleUser\\AppData\\Local\\Temp\\PicturePath\\ProfileAccountPicturepng\",\"ProfileName\": \"SampleUser\"}",
    ///        "JobId": "1",
    ///        "Message": "MigrationInfoDetailsCompletedSuccessfully.",
    ///        "Command": "MigrationInfoDetails",
    ///        "MessageID": "9da49098-7bb6-44ff-87fb-bf58381af04d",
    ///        "Status": true,
    ///        "CompletedDateTime": "2023-11-27T14:26:26.4920069-05:00",
    ///        "CompletedDateTimeOffSet": "-05:00",
    ///        "ErrorDetails": null
    ///    }
    ///}
    /// </code>
    /// </example> 
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class MigrationInfoDetailsHandler : BaseHandler
    {
        #region Private Members

        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationInfoDetailsHandler));    
        /// <summary>
        /// Injected through the constructor; Invoke uses it only to unregister the Timeout key, at
        /// the start and again in the catch block.
        /// </summary>
        public readonly IMessageTracker MessageTracker;
        /// <summary>
        /// Serves two roles: ProcessErrorDetails decides whether a reply is processed further, and
        /// HandleCDMException receives any failure caught in Invoke.
        /// </summary>
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationInfoDetailsHandler"/> class.
        /// </summary>
        /// <param name="messageRouterManager">Instance of message router manager</param><see cref="IMessageRouterManager"/>
        /// <param name="messageTracker">The message tracker instance</param><see cref="IMessageTracker"/>
        /// <param name="dataMigrationErrorsUtility">The Data Migration Errors Utility instance<see cref="IDataMigrationErrorsUtility"/></param> 
        public MigrationInfoDetailsHandler(IMessageRouterManager messageRouterManager, IMessageTracker messageTracker, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
        {
            MessageTracker = messageTracker;
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }

        #region Public Methods

        /// <summary>
        /// This method is invoked to process the data obtained from the CDM related to Migration Info Details.
        /// </summary>
        /// <param name="message">Message pushed from CDM</param><see cref="BaseModel"/>
        public override void Invoke(BaseModel message)
        {
            try
            {
                // Done before anything else, so the Timeout entry is cleared as soon as a reply
                // arrives, whether the rest succeeds, returns early or throws.
                MessageTracker.UnRegister(EMessageTrackerkey.Timeout);
               

                // The acknowledgement goes out before error processing, so a reply carrying an
                // error is still acknowledged. It echoes the incoming MessageID and Command and
                // adds this plugin's Component value under the Component key.
                if (message.MetaData.AckRequired)
                {
                    BaseModel ackMessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    ackMessage.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(ackMessage);
                    Logger.Info("Acknowledge send for Message: " + message.MessageHeader.MessageID + " and Command: " + message.MessageHeader.Command);
                }

                // A false result drops the reply here: no job ID is stored and nothing reaches the
                // UI.
                if (!DataMigrationErrorsUtility.ProcessErrorDetails(message))
                {
                    return;
                }
                // The shared job ID is overwritten only when the reply carries one; otherwise the
                // value from an earlier reply stays in DataMigrationInfo.
                if (message.MessageHeader.Message.ContainsKey(ECdmRequestMessage.JobID.ToString()))
                {
                    DataMigrationInfo.CdmJobID = message.MessageHeader.Message[ECdmRequestMessage.JobID.ToString()].ToString();
                }
                SendMigrationInfoDetailsToUI(message);
            }
            catch (Exception ex)
            {
                MessageTracker.UnRegister(EMessageTrackerkey.Timeout);
                // Only the exception message is logged. The errors utility then handles the
                // failure, and Invoke itself does not rethrow.
                Logger.Error("MigrationInfo from CDM failed. " + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        } 
        #endregion

        #region Private Methods
        /// <summary>
        /// Called only from Invoke after error processing allowed it. Each payload field is itself
        /// a JSON string, so it is read with ToString and deserialized on its own.
        /// </summary>
        private void SendMigrationInfoDetailsToUI(BaseModel request)
        {
            MigrationInfoDetailsData migrationDetails = new MigrationInfoDetailsData();

            // A fresh options object is built per call, and the same two custom converters apply
            // to every Deserialize in this method.
            JsonSerializerOptions options = new JsonSerializerOptions();
            options.Converters.Add(new StringConverter());
            options.Converters.Add(new BooleanConverter());

            // UserSettings and UserAccounts are optional. When their keys are absent, the
            // properties keep whatever MigrationInfoDetailsData gives them by default.
            if (request.MessageHeader.Message.ContainsKey(ECdmMigrationDetails.UserSettings.ToString()))
            {
                migrationDetails.UserSettings = JsonSerializer.Deserialize<List<UserSettingsForDetails>>(request.MessageHeader.Message[ECdmMigrationDetails.UserSettings.ToString()].ToString(), options);
            }
            // If the wrapper object has no UserAccount member, the Dictionary indexer throws
            // KeyNotFoundException, and the whole reply ends in Invoke's catch block with nothing
            // sent.
            if (request.MessageHeader.Message.ContainsKey(ECdmMigrationDetails.UserAccounts.ToString()))
            {
                // The accounts come wrapped in an object, as the array under "UserAccount".
                migrationDetails.UserAccounts = JsonSerializer.Deserialize<Dictionary<string, List<UserAccounts>>>(request.MessageHeader.Message[ECdmMigrationDetails.UserAccounts.ToString()].ToString(), options)["UserAccount"];
            }
            // The logged-in user data comes from DataMigrationInfo.LoggedUserInfoResults, not from
            // the message, so it must be set before this reply arrives. If it is null, the member
            // access throws into Invoke's catch block.
            var accountPictureBase64 = ImageUtility.ImageToBase64String(DataMigrationInfo.LoggedUserInfoResults.AccountPicture);
            LoggedInUserInfoData loggedInUserInfoData= new LoggedInUserInfoData
            {
                AccountPicture = accountPictureBase64,
                ProfileName = DataMigrationInfo.LoggedUserInfoResults.ProfileName
            };


            migrationDetails.LoggedInUserInfo = loggedInUserInfoData;


            // Unlike the two fields above, DriveMappings and DriveSpaceInfo are looked up without
            // a ContainsKey check, so they are required. A failed lookup or parse goes to Invoke's
            // catch block, and no response is sent. The mappings string is a JSON array and is
            // parsed into a list.
            migrationDetails.DriveMappings = JsonSerializer.Deserialize<List<DriveMapping>>(request.MessageHeader.Message[ECdmMigrationDetails.DriveMappings.ToString()].ToString(), options);

            // The space string is a single JSON object wrapping the drive array, so it is parsed
            // into one DriveSpaceInfo rather than a list.
            migrationDetails.DriveSpaceInfo = JsonSerializer.Deserialize<DriveSpaceInfo>(request.MessageHeader.Message[ECdmMigrationDetails.DriveSpaceInfo.ToString()].ToString(), options);

            // Takes the first in-progress entry whose request types include MigrationInfoDetails
            // and answers its key. With no match, FirstOrDefault yields the default element, and
            // that element's Key is still put into the list.
            RequestDetails pendingRequest = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationInfoDetails)).Key;

            MessageResponse messageResponse = new MessageResponse();
            messageResponse.ErrorDetails = null;
            // The reply is sent as complete: Progress is 100 and ErrorDetails is null.
            messageResponse.Progress = 100;
            messageResponse.RequestDetails = new System.Collections.Generic.List<RequestDetails>() { pendingRequest };
            messageResponse.ResponseData = migrationDetails;

            MessageRouter.SendMessageToInternalClient(messageResponse);
            Logger.Info("Sucessfully constructed migrationinfo Details  message");

        }
        #endregion
    }
}
