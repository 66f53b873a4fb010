/*
 * Handles the two extended-precheck commands: one installs an application and the other asks CDM
 * to close applications. Invoke parses the command name case-insensitively into ECdmFlowCommand
 * and dispatches on it. The close path reads an application list and user settings from the
 * message parameters. It then builds one of two outgoing BaseModel messages through
 * DataMigrationHelper, stamps it with the component name and new-PC flag from the shared
 * DataMigrationInfo state, and sends it through the message router. The install path instead
 * stores user settings in DataMigrationInfo and advances the flow manager's current step.
 */
using System;
using System.Collections.Generic;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Logger;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Diagnostics;
using MigrationReportSummary = Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.APIs
{
    [SupportedOSPlatform("windows")]
    public class ExtendedPrecheckApi : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(ExtendedPrecheckApi));
        /// <summary>
        /// Flow manager whose current step decides whether an install request completes the
        /// extended UI step and starts the extended precheck, or only reports success.
        /// </summary>
        public readonly IFlowManager flowManager;
        public ExtendedPrecheckApi(IMessageRouterManager messageRouter, IFlowManager flowmanager)
                : base(messageRouter)
        {
            flowManager = flowmanager;
        }

        public override void Invoke(BaseCommand message)
        {
            ECdmFlowCommand flowstep = Enum.Parse<ECdmFlowCommand>(message.Command, true);
            try
            {
                // Only InstallApllication and InitiateClosingApplications are handled; any other
                // parsed command falls through the switch with no action and no log entry.
                switch (flowstep)
                {
                    case ECdmFlowCommand.InstallApllication:
                        SendInstallApplicationMessagetoCDM(message);
                        break;
                    case ECdmFlowCommand.InitiateClosingApplications:
                        SendCloseApplicationRequestToCdm(message);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions that escape the handlers' own catch blocks end here and are only
                // logged, so the caller never sees the failure.
                Logger.Error("Exception occurred in processing extendedPrecheck-" + ex.Message);
            }
        }

        /// <summary>
        /// Sends request to CDM for Closing Applications
        /// </summary>
        /// <param name="message"></param>
        private void SendCloseApplicationRequestToCdm(BaseCommand message)
        {
            try
            {
                // Both values are looked up by key and cast; a missing or null list makes the code
                // fall back to the user-settings message instead of the explicit list.
                string[] applicationLists = (string[])message.Parameters.Find(x => x.Key == ECdmRequestMessage.ApplicationList.ToString()).Value;
                List<MigrationReportSummary.UserSettings> userSettings = (List<MigrationReportSummary.UserSettings>)message.Parameters.Find(x => x.Key == ECdmMigrationDetails.UserSettings.ToString()).Value;
                // A non-empty list goes to the close-applications handler with those names; a null
                // or zero-length array sends the extended-precheck message instead, so an empty
                // string[0] takes the else branch.
                if (applicationLists != null && applicationLists.Length > 0)
                {
                    InitiateClosingApplication(applicationLists);
                }
                else
                {
                    InitiateClosingApplicationsToCdm(userSettings);
                }
            }
            catch (Exception ex)
            {
                // This catch also covers InitiateClosingApplicationsToCdm, which has no handler of
                // its own, and a failed cast of either parameter.
                Logger.Error("Error occurred while sending information to CDM-" + ex.Message);
            }
        }

        /// <summary>
        /// Initiates Process of Closing Application
        /// </summary>
        /// <param name="applicationList"></param>

        private void InitiateClosingApplication(string[] applicationList)
        {
            try
            {
                BaseModel BaseModelReponseToCdm = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.PreCheckCloseApplicationsHandler.MessageID, CdmCommandTable.PreCheckCloseApplicationsHandler.Command);
                BaseModelReponseToCdm.MessageHeader.Message.Add(ECdmRequestMessage.ComponentName.ToString(), DataMigrationInfo.Component);
                BaseModelReponseToCdm.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                // The list is set through the indexer, so it replaces any value already under that
                // key, while the two Add calls above throw if their keys already exist; that
                // exception is logged by the catch below and nothing is sent.
                BaseModelReponseToCdm.MessageHeader.Message[ECdmRequestMessage.applicationList.ToString()] = applicationList;
                MessageRouter.SendMessageToExternalClient(BaseModelReponseToCdm);
                Logger.Info("Close applications by CDM initiated.");
            }
            catch (Exception ex)
            {
                Logger.Error("Close applications by CDM failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Send Close Application message to CDM
        /// </summary>
        private void InitiateClosingApplicationsToCdm(List<MigrationReportSummary.UserSettings> userSettings)
        {
            // Exceptions here propagate to SendCloseApplicationRequestToCdm, which logs them.
            BaseModel BaseModelReponseToCdm = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.ExtendedPrecheckHandler.MessageID, CdmCommandTable.ExtendedPrecheckHandler.Command);
            // User settings are attached only when present; null leaves the key out of the
            // message.
            if (userSettings != null)
            {
                BaseModelReponseToCdm.MessageHeader.Message[ECdmMigrationDetails.userSettings.ToString()] = userSettings;
            }
            // Details carries one fixed entry rather than application names, because this path
            // runs when no list was supplied.
            var applicationList = new string[]
            {
                    "CloseApplications"
            };
            BaseModelReponseToCdm.MessageHeader.Message.Add(ECdmRequestMessage.ComponentName.ToString(), DataMigrationInfo.Component);
            BaseModelReponseToCdm.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
            BaseModelReponseToCdm.MessageHeader.Message.Add(ECdmRequestMessage.Details.ToString(), applicationList);
            MessageRouter.SendMessageToExternalClient(BaseModelReponseToCdm);
            Logger.Info("Close applications for ExtendedPrecehck by CDM initiated.");
        }

        /// <summary>
        /// This method is used to handle install application message from UI. This method is used to install3rd party application during extended precheck flow.
        /// </summary>
        /// <param name="message"></param>
        private void SendInstallApplicationMessagetoCDM(BaseCommand message)
        {
            // Settings from the message replace the shared DataMigrationInfo copy only when
            // non-null, so an absent parameter keeps the earlier settings.
            List<MigrationReportSummary.UserSettings> userSettings = (List<MigrationReportSummary.UserSettings>)message.Parameters.Find(x => x.Key == ECdmMigrationDetails.UserSettings.ToString()).Value;
            if (userSettings != null)
            {
                DataMigrationInfo.UserSettings = userSettings;
            }
            // On the extended-precheck UI step, the step is marked Completed and a
            // StartPreCheckExtended command is routed internally to continue the flow. On any
            // other step, the step is signalled Success instead.
            if (flowManager.GetCurrentFlowStep() == ECdmFlowSteps.PreCheckExtendedUI.ToString())
            {
                flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Completed.ToString());
                MessageRouter.ProcessInternalRequest(new BaseCommand { Command = ECdmFlowCommand.StartPreCheckExtended.ToString(), MessageId = "DataMigrationFlow" });
            }
            else
                flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Success.ToString());
        }
    }
}
