/*
 * Handles two report commands, parsed case-insensitively from the command text. The summary
 * command only marks the current flow step complete through the flow manager. The detailed-report
 * command sends the migration id, details, report folder tree and the two identifying entries from
 * DataMigrationInfo to the external client. Any other command that parses is ignored, and only the
 * detailed-report path reports failures through HandleCDMException.
 */
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using System;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.APIs
{
    [SupportedOSPlatform("windows")]
    public class ViewSummaryApi : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(ViewSummaryApi));

        public readonly IFlowManager flowManager;
        /// <summary>
        /// A public settable property rather than a readonly field, so the detailed-report catch
        /// uses whatever instance is assigned at the time of failure.
        /// </summary>
        public IDataMigrationErrorsUtility _dataMigrationErrorsUtility { get; set; }

        public ViewSummaryApi(IMessageRouterManager messagerouter, IFlowManager FlowManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messagerouter)
        {
            flowManager = FlowManager;
            _dataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }

        public override void Invoke(BaseCommand message)
        {
            try
            {
                // The switch has no default, so any parsed command other than the two reports is
                // ignored; a name that does not parse throws and is logged below without the
                // message id.
                switch (Enum.Parse<ECdmFlowCommand>(message.Command, true))
                {
                    case ECdmFlowCommand.ViewSummaryReport:
                        ViewSummaryReport();
                        break;

                    case ECdmFlowCommand.ViewDetailedReport:
                        ViewDetailedReport();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred while request view summary to CDM " + ex.Message + " ");
            }
        }

        private void ViewSummaryReport()
        {
            try
            {
                flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Complete.ToString());
            }
            catch (Exception ex)
            {
                // A failed flow signal is only logged; nothing is sent to the external client and
                // HandleCDMException is not called.
                this.Logger.Error("ViewSummary by CDM failed: " + ex.Message);
            }
        }

        private void ViewDetailedReport()
        {
            try
            {
                BaseModel baseModel = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.MigrationDetailedReport.MessageID, CdmCommandTable.MigrationDetailedReport.Command);
                // MigrationId is set through the indexer, unlike the other entries, which are
                // added with Add.
                baseModel.MessageHeader.Message[ECdmRequestMessage.MigrationId.ToString()] = DataMigrationInfo.MigrationId;
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.Details.ToString(), DataMigrationInfo.Details);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.ReportFolderTree.ToString(), DataMigrationInfo.ReportFolderTreeDetails);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                MessageRouter.SendMessageToExternalClient(baseModel);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to process MigrationUI -> ViewDetailReport command" + ex.Message);
                _dataMigrationErrorsUtility.HandleCDMException();
            }
        }
    }
}
