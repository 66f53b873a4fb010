using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using System;
using System.Linq;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{

    /// <summary>
    /// Provides access to Migration Info Set Drive Mapping response from CDM
    /// </summary>
    /// <example>
    /// <code>
    ///{
    ///   "CmdPayload":
    ///    {
    ///      "Message": "MigrationInfoSetDriveMappingCompletedSuccessfully.",
    ///      "Command": "MigrationInfoSetDriveMapping",
    ///      "MessageID": "85e13a22-be67-4388-ab80-1b6373d52d20",
    ///      "Status": true,
    ///      "CompletedDateTime": "2023-12-15T10:13:10.4048279-05:00",
    ///      "CompletedDateTimeOffSet": "-05:00",
    ///      "ErrorDetails": null
    ///    }
    ///}
    /// </code>
    /// </example>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class MigrationInfoSetDriveMappingHandler : BaseHandler
    {
        #region Private Members
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationInfoSetDriveMappingHandler));
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        #endregion

        #region Public Methods
        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationInfoSetDriveMappingHandler"/> class.
        /// </summary>
        /// <param name="messageRouterManager">Instance of message router manager</param><see cref="IMessageRouterManager"/>
        /// <param name="dataMigrationErrorsApi">The Data Migration Errors Utility instance<see cref="IDataMigrationErrorsUtility"/></param> 
        public MigrationInfoSetDriveMappingHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsApi) : base(messageRouterManager)
        {
            DataMigrationErrorsUtility = dataMigrationErrorsApi;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// This method is invoked to process the Migration MigrationInfoSetDriveMapping message.
        /// </summary>
        /// <param name="message">The data returned by the CDM</param><see cref="BaseModel"/>
        public override void Invoke(BaseModel message)
        {
            try
            {
                // A failed status is passed to the error handler and processing stops. The
                // handler's result is ignored because the method returns in either case.
                if (!message.MessageHeader.Status)
                {
                    DataMigrationErrorsUtility.ProcessErrorDetails(message);
                    return;
                }
                // Only a reply whose MessageID and Command both match the stored SetDriveMapping
                // command produces a UI response. Any other successful message is ignored without
                // logging.
                if (message.MessageHeader.MessageID == CdmCommandTable.MigrationInfoSetDriveMapping.MessageID && message.MessageHeader.Command == CdmCommandTable.MigrationInfoSetDriveMapping.Command)
                {
                    RequestDetails request = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationInfoSetDriveMapping)).Key;

                    MessageResponse messageResponse = new MessageResponse();
                    messageResponse.ErrorDetails = null;
                    messageResponse.Progress = 100;
                    messageResponse.RequestDetails = new System.Collections.Generic.List<RequestDetails>() { request };
                    // The mapping confirmation carries no data, so the UI receives only completion
                    // at progress 100.
                    messageResponse.ResponseData = null;
                    MessageRouter.SendMessageToInternalClient(messageResponse);
                    Logger.Info("Sucessfully send Migrationinfo setdrivemapping response to UI");
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred in while processing Ack request " + ex.Message + " ");
                DataMigrationErrorsUtility.HandleCDMException();
            }


        }
        #endregion
    }
}
