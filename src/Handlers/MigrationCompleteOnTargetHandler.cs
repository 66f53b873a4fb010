using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    /// <summary>
    /// Handles the CDM's notice that the migration finished on the target PC: records the end state
    /// that the report handler reads and tells the UI.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class MigrationCompleteOnTargetHandler : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationCompleteOnTargetHandler));
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;

        public MigrationCompleteOnTargetHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
        {
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }

        /// <summary>
        /// Records MigrationCompleted, or MigrationFailed when the message reports a failure, and
        /// sends progress 100 to the UI request that waits for the completion.
        /// </summary>
        /// <param name="message">"Migration CompleteOnTarget" message received from CDM</param>
        public override void Invoke(BaseModel message)
        {
            try
            {
                Logger.Info("Migration -> CompleteOnTarget received from CDM");
                if (message.MetaData.AckRequired)
                {
                    BaseModel ackMessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    ackMessage.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(ackMessage);
                    Logger.Info($"Acknowledge send for Message: {message.MessageHeader.MessageID} and Command: {message.MessageHeader.Command}");
                }
                bool isCompleted = DataMigrationErrorsUtility.ProcessErrorDetails(message, true);
                // The migration has ended either way, so the migration step's watchdog no longer
                // asks the CDM for the job status.
                DataMigrationInfo.IsMigrationStarted = false;
                DataMigrationInfo.CurrentMigrationState = isCompleted ? ECdmReqMsg.MigrationCompleted : ECdmReqMsg.MigrationFailed;
                if (!isCompleted)
                {
                    return;
                }
                RequestDetails requestDetails = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationCompleteOnTarget)).Key;
                MessageResponse response = new MessageResponse()
                {
                    ErrorDetails = null,
                    Progress = 100,
                    RequestDetails = new List<RequestDetails>() { requestDetails },
                    ResponseData = null
                };
                MessageRouter.SendMessageToInternalClient(response);
                Logger.Info("Successfully send Migration CompleteOnTarget message from Core to UI");
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to process Migration -> CompleteOnTarget command " + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }
    }
}
