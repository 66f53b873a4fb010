using System;
using System.Collections.Generic;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Logger;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.APIs
{
    [SupportedOSPlatform("windows")]
    public class MigrationApi : BaseHandler
    {
        public readonly IFlowManager FlowManager;
        public readonly IMessageTracker MessageTracker;
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationApi));

        public MigrationApi(IMessageRouterManager messageRouterManager, IFlowManager flowMgr,
            IMessageTracker messageTracker, IDataMigrationErrorsUtility dataMigrationErrorsUtility)
            : base(messageRouterManager)
        {
            FlowManager = flowMgr;
            MessageTracker = messageTracker;
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }
        /// <summary>
        /// Processes messages received from the UI or Local Agent and invokes the corresponding method based on the command.
        /// </summary>
        /// <param name="message">Received message from UI or Local Agent to process.</param>
        public override void Invoke(BaseCommand message)
        {
            try
            {
                // Parsing is inside the try, so an unknown command name is logged with its
                // MessageId instead of being thrown.
                ECdmFlowCommand flowstep = Enum.Parse<ECdmFlowCommand>(message.Command, true);

                // Commands other than these four are ignored.
                switch (flowstep)
                {
                    case ECdmFlowCommand.SendMigration:
                        SendMigrationStartMessageToCdm();
                        break;

                    case ECdmFlowCommand.SendRetryMigration:
                        SendMigrationRetryMessageToCdm();
                        break;

                    case ECdmFlowCommand.SendMigrationCancel:
                        SendMigrationCancelMessageToCdm();
                        break;

                    case ECdmFlowCommand.SendMigrationStop:
                        SendMigrationStopMessageToCdm();
                        break;
                }
            }
            catch (Exception ex)
            {                
                Logger.Error($"Error occured while running: {message.MessageId}->{message.Command}: {ex.Message}");
            }
        }

        #region Send Migration
        /// <summary>
        /// This method is used to start the Migration process CDM Migration component. Once it starts, NOTIFY_JOB_SCHEDULED event will be sent to plugin through socket.
        /// </summary>
        private void SendMigrationStartMessageToCdm()
        {
            // The Success signal advances the current flow step; the start request itself is not
            // built in this method.
            FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Success.ToString());
            // Removing before adding keeps exactly one subscription per instance, even when start
            // or retry runs repeatedly.
            FlowManager.OnScanStatusChanged -= FlowManager_OnScanStatusChanged;
            FlowManager.OnScanStatusChanged += FlowManager_OnScanStatusChanged;
        }

        /// <summary>
        /// This method is used to start the Retry Migration process CDM Migration component. Once it starts, NOTIFY_JOB_SCHEDULED event will be sent to plugin through socket.
        /// </summary>
        private void SendMigrationRetryMessageToCdm()
        {
            // Retry builds its own step list and restarts the flow rather than resuming the
            // previous one.
            List<IFlowStep> flowSteps = DataMigrationFlowSteps.CreateFlowStepsForRetryMigration();
            //Start the Data Migration Flow.
            FlowManager.Start(flowSteps, MessageRouter, true);
            // This uses the same remove-then-add order as the start path, so repeated retries do
            // not stack handlers.
            FlowManager.OnScanStatusChanged -= FlowManager_OnScanStatusChanged;
            FlowManager.OnScanStatusChanged += FlowManager_OnScanStatusChanged;
        }

        /// <summary>
        /// Method invoked from FlowManager event once the status of the flow changes
        /// </summary>
        /// <param name="sender">Sender object </param>
        /// <param name="reason">Complete event args containing completion reason</param>
        /// 
        private void FlowManager_OnScanStatusChanged(object sender, FlowManagerReturnData reason)
        {
            Logger.Info($"Status of the current flow step is: {reason.ToString()}");
            // The job status is queried only after a cancel has executed on a migration that had
            // already started. Every other status change is only logged.
            if(DataMigrationInfo.IsMigrationStarted && reason.completedReason == ECompletedReason.cancelRequestExecuted)
            {
                SendJobStatusMessageForCDM();
            }
        }

        /// <summary>
        /// This method is used to send GetInformation- NOTIFY_JOB_UPDATE message to get the current status of the migration job. This message will be used by plugin to identify
        /// that migration process started or not.
        /// </summary>
        private void SendJobStatusMessageForCDM()
        {
            try
            {
                Logger.Info("Sending message to CDM to get the current job status");
                BaseModel BaseModelReponseToCdm = new BaseModel
                {
                    MetaData = new MetaData
                    {
                        AckRequired = true,
                        MessageType = EMessageType.Part,
                        Target = EClientSource.Cdm,
                        Source = EClientSource.AppPluginCdm,
                        Version = "1.0.0",
                    },
                    MessageHeader = new MessageHeader
                    {
                        Command = "Get",
                        MessageID = "CDMJobStatus",
                        Status = true,
                        Message = new Dictionary<string, object>()
                    }
                };

                BaseModelReponseToCdm.MessageHeader.Message.Add("JobID", DataMigrationInfo.CdmJobID);

                // The tracker is registered before sending, so a fast reply still finds its entry.
                // If no reply comes within 60, SendTimeoutMessageToUI reports the timeout.
                MessageTracker.Register(EMessageTrackerkey.CDMJobStatus, DataMigrationErrorsUtility.SendTimeoutMessageToUI, 60);
                MessageRouter.SendMessageToExternalClient(BaseModelReponseToCdm);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred while Sending CDM job status message: " + ex.Message);
                // Any failure while building or sending is forwarded to the error handler as well
                // as logged.
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }
        #endregion

        #region Send Migration Cancel
        /// <summary>
        /// This method is used to cancel the on going Data Migration process from CDM
        /// </summary>
        private void SendMigrationCancelMessageToCdm()
        {
            // Unlike the other senders, this method has no try. A failure propagates to the catch
            // in Invoke and is only logged.
            BaseModel BaseModelReponseToCdm = DataMigrationHelper.FormBaseModelReponseToCdm
                                                                    (CdmCommandTable.MigrationCancel.MessageID, CdmCommandTable.MigrationCancel.Command);
            BaseModelReponseToCdm.MessageHeader.Message[ECdmRequestMessage.IsNewPC.ToString()] = DataMigrationInfo.IsNewPCForDataMigration;
            BaseModelReponseToCdm.MessageHeader.Message[ECdmRequestMessage.ComponentName.ToString()] = DataMigrationInfo.Component;
            MessageRouter.SendMessageToExternalClient(BaseModelReponseToCdm);
        }
        #endregion

        #region Send Migration Stop
        /// <summary>
        /// This method is used to stop the on going Data Migration process from CDM
        /// </summary>
        private void SendMigrationStopMessageToCdm()
        {
            // These flags are set before the stop request is sent, so events that arrive while
            // stopping are already ignored and attributed to the UI.
            DataMigrationInfo.IgnoreBatteryNetworkEvents = true;
            DataMigrationInfo.MigrationStopInitiatedBy = EClientSource.UI;
            BaseModel BaseModelReponseToCdm = DataMigrationHelper.FormBaseModelReponseToCdm
                                                                    (CdmCommandTable.MigrationStop.MessageID, CdmCommandTable.MigrationStop.Command);
            // Add throws if FormBaseModelReponseToCdm already set this key; the exception is
            // logged by Invoke.
            BaseModelReponseToCdm.MessageHeader.Message.Add(ECdmRequestMessage.ComponentName.ToString(), DataMigrationInfo.Component);
            BaseModelReponseToCdm.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
            MessageRouter.SendMessageToExternalClient(BaseModelReponseToCdm);
        }
        #endregion
    }
}
