/*
 * Handles the CDM's folder tree details reply and forwards the parsed folder list to the UI.
 * Before looking at errors, Invoke clears the Timeout entry in the message tracker, stores the job
 * ID, and acknowledges the message when asked. A failed reply is first checked for specific error
 * numbers: 2606 and 2957 send a failure entry to the UI, while 2952 sets a flag that bypasses the
 * errors utility. Then, unless the errors utility stops it, the FolderTreeDetailsList JSON is
 * deserialized and sent as a response to the pending request. Exceptions are logged and passed to
 * the errors utility.
 */
using Torritix.DordeTor.Client.DomainModel;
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
    /// Provides access to deserialize and send data to CDM regarding Folder Tree Data 
    /// </summary>
    /// <example> 
    /// <code>
    /// {
    ///    "CmdPayload": {
    ///        "FolderTreeDetailsList": "["+
    ///            "{\"TotalSizeBytes\":326299033,\"FolderSize\":[],\"FolderName\":\"AndroidStudio\",\"FolderFullName\":\"AndroidStudio\",\"HasChildren\":false},"+
    ///            "{\"TotalSizeBytes\":19926431954,\"FolderSize\":[],\"FolderName\":\"Desktop\",\"FolderFullName\":\"Desktop\",\"HasChildren\":false},"+
    ///            "{\"TotalSizeBytes\":4749688050,\"FolderSize\":[],\"FolderName\":\"Documents\",\"FolderFullName\":\"Documents\",\"HasChildren\":false},"+
    ///            "{\"TotalSizeBytes\":8339806751,\"FolderSize\":[],\"FolderName\":\"Dropbox\",\"FolderFullName\":\"Dropbox\",\"HasChildren\":false},"+
    ///            "{\"TotalSizeBytes\":4959872759,\"FolderSize\":[],\"FolderName\":\"Downloads\",\"FolderFullName\":\"Downloads\",\"HasChildren\":false},"+
    ///            "{\"TotalSizeBytes\":869980831,\"FolderSize\":[],\"FolderName\":\"Favorites\",\"FolderFullName\":\"Favorites\",\"HasChildren\":false},"+
    ///            "{\"TotalSizeBytes\":3523911134,\"FolderSize\":[],\"FolderName\":\"IISExpress\",\"FolderFullName\":\"IISExpress\",\"HasChildren\":false}"+
    ///            "]",
    ///        "JobId": "1",
    ///        "Message": "MigrationInfoFolderTreeDetailsRetrieved",
    ///        "Command": "MigrationInfoFolderTreeDetails",
    ///        "MessageID": "53ed5c1c-5b11-48fb-9483-1e4f3a4700f9",
    ///        "Status": true,
    ///        "CompletedDateTime": "2023-11-27T14:26:28.7873693-05:00",
    ///        "CompletedDateTimeOffSet": "-05:00",
    ///        "ErrorDetails": null
    ///    }
    ///}
    /// </code>
    /// </example>
    /// 
    [System.Runtime.Versioning.SupportedOSPlatform("Windows")]
    public  class MigrationInfoFolderTreeDetailsResponseHandler : BaseHandler
    {
        #region Private Members

        public readonly IMessageTracker MessageTracker;      
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        /// <summary>
        /// Static, so a single logger serves every instance of this handler.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationInfoFolderTreeDetailsResponseHandler));
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationInfoFolderTreeDetailsResponseHandler"/> class.
        /// </summary>
        /// <param name="messageRouterManager">Instance of message router manager</param><see cref="IMessageRouterManager"/>
        /// <param name="messageTracker">The message tracker instance</param><see cref="IMessageTracker"/>
        /// <param name="dataMigrationErrorsApi">The Data Migration Errors Utility instance<see cref="IDataMigrationErrorsUtility"/></param> 

        public MigrationInfoFolderTreeDetailsResponseHandler(IMessageRouterManager messageRouterManager, IMessageTracker messageTracker, IDataMigrationErrorsUtility dataMigrationErrorsApi) : base(messageRouterManager)
        {
            MessageTracker = messageTracker;
            DataMigrationErrorsUtility = dataMigrationErrorsApi;
        }

        /// <summary>
        /// This method is invoked to process the data obtained from the CDM related to Migration Info FolderTreeDetails.
        /// </summary>
        /// <param name="message">Message pushed from CDM</param><see cref="BaseModel"/>
        public override void Invoke(BaseModel message)
        {
            // Set only for error 2952; it lets a failed reply skip ProcessErrorDetails and
            // continue to the normal folder tree response.
            bool processed = false;
            try
            {
                // Cleared first, so the Timeout entry is removed as soon as any reply arrives,
                // failed or not.
                MessageTracker.UnRegister(EMessageTrackerkey.Timeout);

                // Here the job ID is stored before any error handling. Even a reply that the
                // errors utility later stops still updates DataMigrationInfo.CdmJobID.
                if (message.MessageHeader.Message.ContainsKey(ECdmRequestMessage.JobID.ToString()))
                {
                    DataMigrationInfo.CdmJobID = message.MessageHeader.Message[ECdmRequestMessage.JobID.ToString()].ToString();
                }

                // Failed replies are acknowledged too. The acknowledgement reuses the incoming
                // MessageID and Command and adds this plugin's Component.
                if (message.MetaData.AckRequired)
                {
                    BaseModel ackMessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    ackMessage.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(ackMessage);
                    Logger.Info($"Acknowledge send for Message: {message.MessageHeader.MessageID} and Command: {message.MessageHeader.Command}");
                }

                JsonSerializerOptions options = new JsonSerializerOptions();
                options.Converters.Add(new StringConverter());
                options.Converters.Add(new BooleanConverter());

                // The error-number checks run only when Status is false and ErrorDetails is
                // present. ErrorDetails is turned back into a string and parsed as JSON with the
                // same converters used for the folder list.
                if (!message.MessageHeader.Status && message.MessageHeader.ErrorDetails != null)
                {
                    var errorDetails = JsonSerializer.Deserialize<ErrorDetails>(message.MessageHeader.ErrorDetails.ToString(), options);
                    // For 2606 or 2957, a FolderTreeDetailsList carrying only the failure code,
                    // the description and the GetSpaceInformation category is sent as a complete
                    // response. Because processed stays false, ProcessErrorDetails still runs
                    // afterwards, and if it returns true a second, normal response follows. An
                    // ErrorNumber that Convert.ToInt32 cannot convert throws into the catch block.
                    if (Convert.ToInt32(errorDetails.ErrorNumber)==2606 || Convert.ToInt32(errorDetails.ErrorNumber)==2957)
                    {
                        FolderTreeDetailsList folderTreeFailure = new FolderTreeDetailsList();
                        folderTreeFailure.FailureCode = errorDetails.ErrorNumber;
                        folderTreeFailure.Description = errorDetails.Description;
                        folderTreeFailure.ErrorCategory = ECdmErrorCategory.GetSpaceInformation.ToString();
                        // Uses the same request-type lookup as the success path below, so both
                        // responses answer the same pending entry.
                        RequestDetails pendingRequest = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationInfoFolderTreeDetailsResponse)).Key;

                        MessageResponse failureMessageResponse = new MessageResponse();
                        failureMessageResponse.ErrorDetails = null;
                        failureMessageResponse.Progress = 100;
                        failureMessageResponse.RequestDetails = new System.Collections.Generic.List<RequestDetails>() { pendingRequest };
                        failureMessageResponse.ResponseData = folderTreeFailure;
                        MessageRouter.SendMessageToInternalClient(failureMessageResponse);
                    }
                    // Example: Status false with ErrorNumber 2952 sends no failure entry, sets
                    // processed, skips ProcessErrorDetails, and goes on to send the folder tree
                    // list as if the reply had succeeded.
                    if (Convert.ToInt32(errorDetails.ErrorNumber) == 2952)
                    {
                        processed = true;
                    }
                }
                
                // Because of the short-circuit, ProcessErrorDetails is called only when processed
                // is false, and a false result ends Invoke without a further UI response.
                if(!processed && !DataMigrationErrorsUtility.ProcessErrorDetails(message))
                {
                    return;
                }
                FolderTreeDetailsList folderTreeDetailsList = new FolderTreeDetailsList();
                // The folder list is optional. Without the key, FolderTreeDetails keeps its
                // default, and the response is still sent.
                if (message.MessageHeader.Message.ContainsKey(ECdmRequestMessage.FolderTreeDetailsList.ToString()))
                {
                    folderTreeDetailsList.FolderTreeDetails = JsonSerializer.Deserialize<List<FolderTreeDetailsData>>(message.MessageHeader.Message[ECdmRequestMessage.FolderTreeDetailsList.ToString()].ToString(), options);
                }
                // With no in-progress entry listing this request type, FirstOrDefault yields the
                // default element, and its Key is what goes into the list.
                RequestDetails request = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationInfoFolderTreeDetailsResponse)).Key;

                MessageResponse messageResponse = new MessageResponse();
                messageResponse.ErrorDetails = null;
                messageResponse.Progress = 100;
                messageResponse.RequestDetails = new System.Collections.Generic.List<RequestDetails>() { request };
                messageResponse.ResponseData = folderTreeDetailsList;
                MessageRouter.SendMessageToInternalClient(messageResponse);
            }
            catch (Exception ex)
            {
                // Concatenating ex calls its ToString, so the log holds the exception type and
                // stack trace, not just the message.
                Logger.Error("Failed to receive FolderTreeDetailsResponse from CDM." + ex);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }

    }
}
