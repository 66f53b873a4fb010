/*
 * Turns flow commands into messages for the external CDM process and sends them through the
 * message router. Invoke parses the command text into ECdmFlowCommand and hands it to exactly one
 * private step. Each step builds a BaseModel with DataMigrationHelper.FormBaseModelReponseToCdm
 * from a CdmCommandTable entry, adds key/value pairs read from the shared DataMigrationInfo state,
 * and sends it. Several steps also write flags or stage values into DataMigrationInfo before
 * sending, and later steps read that state. On failure the send steps call HandleCDMException and
 * signal ExternalError to the flow manager; the launch step can also signal AlreadyRunning or
 * MarkupError.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration;
using Torritix.DordeTor.Client.Plugin.DataMigration.Helper;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
namespace Torritix.DordeTor.Client.DataMigration.APIs
{
    /// <summary>
    /// DataMigrationFlowApi announcement
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class DataMigrationFlowApi : BaseHandler
    {
        /// <summary>
        /// Flow manager to signal status
        /// </summary>
        public readonly IFlowManager FlowManager;

        /// <summary>
        /// launch Data Manager exe
        /// </summary>
        public readonly ILaunchCdmUtility LaunchCDMApi;

        /// <summary>
        /// Message Tracker
        /// </summary>
        public readonly IMessageTracker MessageTracker;

        /// <summary>
        /// Utility to handle data migration errors
        /// </summary>
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;

        /// <summary>
        /// Provides methods for logging
        /// </summary>
        private readonly ILogger Logger = LogManager.GetLogger(typeof(DataMigrationFlowApi), null);


        /// <summary>
        /// Constructor for DataMigrationFlowApi
        /// </summary>
        /// <param name="messageRouterManager"></param>
        /// <param name="flowMgr"></param>
        /// <param name="launchcdmApi"></param>
        /// <param name="messageTracker"></param>
        /// <param name="dataMigrationErrorsUtility"></param>

        public DataMigrationFlowApi(IMessageRouterManager messageRouterManager, IFlowManager flowMgr, ILaunchCdmUtility launchcdmApi, IMessageTracker messageTracker, IDataMigrationErrorsUtility dataMigrationErrorsUtility)
                        : base(messageRouterManager)
        {
            // Dependencies are stored as given, with no null checks; the steps below reach them
            // only through these fields.
            this.FlowManager = flowMgr;
            this.LaunchCDMApi = launchcdmApi;
            this.MessageTracker = messageTracker;
            this.DataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }


        /// <summary>
        /// IInvocable.Invoke implementation.
        /// </summary>
        /// <param name="message"></param>
        public override void Invoke(BaseCommand message)
        {
            // Any exception inside a step is caught by that step, so this handler mostly sees
            // failures from Enum.Parse, such as a null, empty or unknown command name.
            try
            {
                // Matching ignores case, so "startpairing" parses to StartPairing. A numeric
                // string such as "42" also parses, even when no member has that value; it then
                // matches no case below and nothing happens.
                ECdmFlowCommand command = Enum.Parse<ECdmFlowCommand>(message.Command, true);
                // Each case runs one step and returns. A parsed value with no case here falls
                // through silently, with no signal to the flow manager.
                switch (command)
                {

                    case ECdmFlowCommand.LaunchCDMProcess:
                        {
                            LaunchCDMProcess();
                            return;
                        }

                    // The member names StartPrecehck and StartCompatibilty are used exactly as the
                    // enum spells them.
                    case ECdmFlowCommand.StartPrecehck:
                        {
                            SendPrecheckMessageToCdm();
                            return;
                        }

                    case ECdmFlowCommand.StartPairing:
                        {
                            SendPairingMessageToCdm();
                            return;
                        }

                    case ECdmFlowCommand.StartCompatibilty:
                        {
                            CompatibilityMigrationCDM();
                            return;
                        }

                    case ECdmFlowCommand.StartMigrationInfo:
                        {
                            SendMigrationInfoToCdm();
                            return;
                        }

                    case ECdmFlowCommand.StartMigration:
                        {
                            GetMigrationStartMessageToCdm();
                            return;
                        }

                    case ECdmFlowCommand.StartPreCheckExtended:
                        {
                            ExtendedInstallApplicationsResponse();
                            return;
                        }
                    case ECdmFlowCommand.StartViewSummary:
                        {
                            SendMigrationViewSummaryResponse();
                            return;
                        }
                }
            }
            catch (Exception ex)
            {
                // Only a log entry is written here; unlike the step handlers, no flow status is
                // signalled, so the flow stays in its current state.
                Logger.Error($"Error occured while running: {message.MessageId}->{message.Command}: {ex.Message}");
            }
        }

        /// <summary>
        /// Send the Migration View Summary message to CDM.
        /// </summary>
        private void SendMigrationViewSummaryResponse()
        {
            try
            {
                // Component, IsNewPC and MigrationId are added as their raw objects, unlike the
                // precheck and compatibility steps, which convert Component to a string first.
                BaseModel data = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.MigrationReport.MessageID, CdmCommandTable.MigrationReport.Command);
                data.MessageHeader.Message.Add(ECdmRequestMessage.EComponent.ToString(), DataMigrationInfo.Component);
                data.MessageHeader.Message.Add(ECdmRequestMessage.EIsNewPC.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                data.MessageHeader.Message.Add(ECdmRequestMessage.EMigrationId.ToString(), DataMigrationInfo.MigrationId);
                MessageRouter.SendMessageToExternalClient(data);
            }
            catch (Exception ex)
            {
                // Every send step fails the same way: HandleCDMException runs first, then
                // ExternalError is signalled to the flow manager, then the error is logged.
                DataMigrationErrorsUtility.HandleCDMException(); FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.ExternalError.ToString());
                Logger.Error($"View Summary for CDM report failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Invoke CDM process if not already launched. Send signal event to Flow Manager
        /// based on success/failure.
        /// If signal status is error, the current registered markup is changed to error
        /// </summary>
        private void LaunchCDMProcess()
        {
            try
            {
                // The async check is waited on synchronously, so Invoke returns only after it
                // completes. GetAwaiter().GetResult() rethrows the task's own exception rather
                // than an AggregateException, and the catch below receives it.
                if (LaunchCDMApi.IsCDMEXERunningAsync().ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // If CDM is already running, AlreadyRunning is signalled and no second launch
                    // is tried.
                    Logger.Info("Already CDM is running");
                    FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.AlreadyRunning.ToString());
                    return;
                }
                else if (!LaunchCDMApi.LaunchCDMProcessAsync().ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // A false result from the launch call is signalled as MarkupError, not
                    // ExternalError. A successful launch sends no signal from this method.
                    FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.MarkupError.ToString());
                    Logger.Error(string.Format("Error: Failed to launch the {0} EXE, redirecting to error page", DataMigrationConstants.CDMEXENAME));
                }
            }
            catch (Exception ex)
            {
                // This path covers exceptions thrown by either async call, as distinct from a
                // launch that returns false.
                DataMigrationErrorsUtility.HandleCDMException(); FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.ExternalError.ToString());
                Logger.Error("Error occured while while Launching CDM Process : " + ex.Message);
            }
        }

        /// <summary>
        /// Method to send Precheck message to CDM
        /// </summary>
        private void SendPrecheckMessageToCdm()
        {
            try
            {
                // The flag is set before the message is built and is not reset in the catch, so it
                // stays true even if sending fails.
                DataMigrationInfo.IgnoreBatteryNetworkEvents = true;
                BaseModel data = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.PreCheckMigrationHandler.MessageID,
                    CdmCommandTable.PreCheckMigrationHandler.Command);
                // Both values are sent as strings here. The new-PC value uses the
                // MigrationPcType.EPcType key, whereas the other steps use
                // ECdmRequestMessage.EIsNewPC.
                data.MessageHeader.Message.Add(ECdmRequestMessage.EComponent.ToString(), DataMigrationInfo.Component.ToString());
                data.MessageHeader.Message.Add(MigrationPcType.EPcType.ToString(), DataMigrationInfo.IsNewPCForDataMigration.ToString());
                MessageRouter.SendMessageToExternalClient(data);
                Logger.Info("Sucessfully send Precheck message to CDM");
            }
            catch (Exception ex)
            {
                DataMigrationErrorsUtility.HandleCDMException(); FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.ExternalError.ToString());
                Logger.Error("Failed to send precheck migration message from Core to CDM :" + ex.Message);
            }
        }

        /// <summary>
        /// Method to send PairingInit message
        /// </summary>
        private void SendPairingMessageToCdm()
        {
            try
            {
                //send pairing start finished to CDM
                BaseModel data = DataMigrationHelper.FormBaseModelReponseToCdm(
                    CdmCommandTable.PairingInitHanlder.MessageID, CdmCommandTable.PairingInitHanlder.Command);
                // Only the pairing message sets the session signature for the DataMigration client
                // source and sets Status to true explicitly.
                data.MetaData.SessionSignature = MessageRouter.GetClientSession(EClientSource.DataMigration);
                data.MessageHeader.Status = true;
                data.MessageHeader.Message.Add(ECdmRequestMessage.EComponent.ToString(), DataMigrationInfo.Component);
                data.MessageHeader.Message.Add(ECdmRequestMessage.EIsNewPC.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                // IsPairingStarted is set before the send call, so it remains true if
                // SendMessageToExternalClient throws.
                DataMigrationInfo.IsPairingStarted = true;
                MessageRouter.SendMessageToExternalClient(data);
                Logger.Info("Sucessfully send pairing init message to CDM");
            }
            catch (Exception ex)
            {
                // Same failure handling as the other steps; IsPairingStarted is not rolled back
                // here.
                DataMigrationErrorsUtility.HandleCDMException(); FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.ExternalError.ToString());
                Logger.Error("Pairing Init failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Method to send Compatibilty Migarion message to CDM
        /// </summary>
        private void CompatibilityMigrationCDM()
        {
            try
            {
                BaseModel data = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.CompatibilityMigrationHandler.MessageID,
                    CdmCommandTable.CompatibilityMigrationHandler.Command);
                // Component is converted to a string, while IsNewPC keeps its own type.
                data.MessageHeader.Message.Add(ECdmRequestMessage.EComponent.ToString(), DataMigrationInfo.Component.ToString());
                data.MessageHeader.Message.Add(ECdmRequestMessage.EIsNewPC.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                MessageRouter.SendMessageToExternalClient(data);
                Logger.Info("Compatibility Migration Check is Initiated.");
            }
            catch (Exception ex)
            {
                DataMigrationErrorsUtility.HandleCDMException(); FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.ExternalError.ToString());
                Logger.Error("Error occurred while sending CompatibiltyMigartion message to CDM :" + ex.Message);
            }
        }

        /// <summary>
        ///  Method to send MigrationInfoInit message
        /// </summary>
        private void SendMigrationInfoToCdm()
        {
            try
            {
                // The compatibility stage is marked completed when this step starts, before the
                // message is built or sent, so it stays marked even if the step then fails.
                DataMigrationInfo.CompatibilityStatusDetails.IsCompatabiltyStageCompleted = ECdmCompatibilityStatus.CheckCompatibilityCompleted;
                BaseModel data = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.MigrationInfoInitHandler.MessageID,
                    CdmCommandTable.MigrationInfoInitHandler.Command);
                // The first entry is the name of the enum's zero value. If ECdmMigrationDetails
                // has no member equal to zero, ToString gives "0" instead.
                List<string> catDetails = new()
                    {
                    default(ECdmMigrationDetails).ToString(),
                    ECdmMigrationDetails.EUserSettings.ToString(),
                    ECdmMigrationDetails.EDriveSpace.ToString(),
                    ECdmMigrationDetails.EDriveMapping.ToString()
                    };
                data.MessageHeader.Message.Add(ECdmRequestMessage.EComponent.ToString(), DataMigrationInfo.Component);
                data.MessageHeader.Message.Add(ECdmRequestMessage.EIsNewPC.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                // The whole list is stored under one ECatGroup key rather than as separate
                // entries.
                data.MessageHeader.Message.Add(ECdmRequestMessage.ECatGroup.ToString(), catDetails);
                // The timeout callback is registered before the send, so tracking is already in
                // place when the message leaves. If the send throws, the registration is not
                // removed here. The value 300 is passed to the tracker as given.
                MessageTracker.Register(EMessageTrackerkey.Timeout, DataMigrationErrorsUtility.SendTimeoutMessageToUI, 300);

                MessageRouter.SendMessageToExternalClient(data);
                Logger.Info("Sucessfully constructed migrationinfo init  message");
            }
            catch (Exception ex)
            {
                // The failure message and log text match those of the migration start step, so
                // logs alone may not tell the two apart.
                DataMigrationErrorsUtility.HandleCDMException(); FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.ExternalError.ToString());
                Logger.Error("Failed to construct migrationinfo init message :" + ex.Message);
            }
        }

        /// <summary>
        ///  Method to send migration start message to CDM
        /// </summary>
        private void GetMigrationStartMessageToCdm()
        {
            try
            {
                // Leaving the view-summary stage is recorded before the start message is built.
                DataMigrationInfo.IsViewSummaryStage = false;
                BaseModel data = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.MigrationStartHandler.MessageID,
                    CdmCommandTable.MigrationStartHandler.Command);
                // The selected category is recomputed and stored in shared state on every start
                // request, including retries, before the payload is assembled.
                DataMigrationInfo.CurrentCategoryForMigration = DataMigrationUtilities.GetSelectedCategoryForMigration();
                data.MessageHeader.Message.Add(ECdmRequestMessage.EComponent.ToString(), DataMigrationInfo.Component);
                data.MessageHeader.Message.Add(ECdmRequestMessage.EIsNewPC.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                // The payload carries the common folder, drive mapping, drive space, retry and
                // user-settings values exactly as they are held in DataMigrationInfo when this
                // step runs.
                data.MessageHeader.Message.Add(ECdmRequestMessage.ECommonFolder.ToString(), DataMigrationInfo.CdmMigrationCommonFolder);
                data.MessageHeader.Message.Add(ECdmMigrationDetails.EDriveMapping.ToString(), DataMigrationInfo.DriveMapping);
                data.MessageHeader.Message.Add(ECdmMigrationDetails.EDriveSpace.ToString(), DataMigrationInfo.DriveSpaceInfo);
                data.MessageHeader.Message.Add(ECdmMigrationDetails.ERetry.ToString(), DataMigrationInfo.Retry);
                data.MessageHeader.Message.Add(ECdmMigrationDetails.EUserSettings.ToString(), DataMigrationInfo.UserSettings);

                MessageRouter.SendMessageToExternalClient(data);
                Logger.Info("Sucessfully constructed migrationinfo init  message");
            }
            catch (Exception ex)
            {
                DataMigrationErrorsUtility.HandleCDMException(); FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.ExternalError.ToString());
                Logger.Error("Failed to construct migrationinfo init message :" + ex.Message);
            }
        }

        /// <summary>
        /// Method to send extended precheck message to CDM
        /// </summary>
        private void ExtendedInstallApplicationsResponse()
        {
            try
            {
                // The request uses the InstallApplications command entry and adds UserSettings to
                // the usual Component and IsNewPC pair.
                BaseModel data = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.InstallApplications.MessageID, CdmCommandTable.InstallApplications.Command);
                data.MessageHeader.Message.Add(ECdmRequestMessage.EComponent.ToString(), DataMigrationInfo.Component);
                data.MessageHeader.Message.Add(ECdmRequestMessage.EIsNewPC.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                data.MessageHeader.Message.Add(ECdmMigrationDetails.EUserSettings.ToString(), DataMigrationInfo.UserSettings);
                MessageRouter.SendMessageToExternalClient(data);
                // Success is logged at Debug level here, whereas the other steps log success at
                // Info.
                Logger.Debug("Install applications for ExtendedPrecehck by CDM inittiated.");
            }
            catch (Exception ex)
            {
                // Failure follows the same order as the other steps: error utility, then
                // ExternalError signal, then log.
                DataMigrationErrorsUtility.HandleCDMException(); FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.ExternalError.ToString());
                Logger.Error("Install applications for ExtendedPrecehck by CDM failed: " + ex.Message);
            }
        }
    }
}
