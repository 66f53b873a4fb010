using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Helper;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using System;
using System.Runtime.Versioning;
using System.Linq;
using System.Collections.Generic;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    /// <summary>
    /// Handles the agent's acknowledgement of a migration start and passes it on to the UI.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class MigrationStartHandler : BaseHandler
    {

        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationStartHandler));

        /// <summary>
        /// Returns an instance of DataMigration MigrationStartHandler
        /// </summary>
        /// <param name="messageRouterManager"> IMessageRouter to be used to generate message request to target app </param>
        public MigrationStartHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
        {
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }

        /// <summary>
        ///  This method performs the processing of the "MigrationStart" acknowledgement from CDM
        /// </summary>
        /// <param name="message">"Migration Start" acknowledgement received from CDM</param>
        public override void Invoke(BaseModel message)
        {
            try
            {
                Logger.Info("Ack received for Migration -> Start from CDM");

                //Update CDM Tag with CDM JobId 
                DataMigrationInfo.CdmJobID = message.MessageHeader.Message[ECdmRequestMessage.CdmJobId.ToString()].ToString();
                // State is set before the UI is told, so handlers that run later see the migration
                // as in progress; a failed start (status false) leaves it unchanged.
                if (message.MessageHeader.Status)
                {
                    DataMigrationInfo.CurrentMigrationState = ECdmReqMsg.MigrationInProgress;
                    DataMigrationInfo.IsMigrationStarted = true;
                }
                // Cleared at every start, so a stale id from an earlier run is not carried into
                // the new migration.
                DataMigrationInfo.MigrationId = null;

                // Send start ack message to UI
                MessageResponse response = GenerateMessageForStartAckToUi(message);
                MessageRouter.SendMessageToInternalClient(response);

            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred while processing Ack request in MigrationStart handler " + ex.Message + " ");
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }

        private static MessageResponse GenerateMessageForStartAckToUi(BaseModel ackReceivedFromCDM)
        {
            MigrationStartData migrationStartData = new MigrationStartData();
            // A failed acknowledgement still reaches the UI, carrying the agent's error details
            // instead of raising an error.
            if (!ackReceivedFromCDM.MessageHeader.Status)
            {
                migrationStartData.MigrationStartErrorList = ackReceivedFromCDM.MessageHeader.ErrorDetails;
            }
            migrationStartData.MigrationCategory = DataMigrationInfo.CurrentCategoryForMigration;

            // Uses the key of the first in-progress entry that lists a start request. If there is
            // none, the key is the default value.
            var requestDetails = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationStart)).Key;

            MessageResponse messageResponse = new MessageResponse()
            {
                ErrorDetails = null,
                Progress = 100,
                RequestDetails = new List<RequestDetails> { requestDetails },
                ResponseData = migrationStartData
            };
            return messageResponse;
        }
    }
}
