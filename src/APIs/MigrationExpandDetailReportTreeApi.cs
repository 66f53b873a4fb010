/*
 * Sends CDM a request for the migration detailed report when the UI asks to expand the report
 * tree. Invoke builds the message with the MigrationDetailedReport message ID and command. It then
 * fills the message entirely from the shared DataMigrationInfo state: migration ID, details,
 * component name, report folder tree details and the new-PC flag. The incoming message is not
 * read, so that state must already hold the wanted values. On any failure, the error is logged and
 * the errors utility's CDM exception handling runs.
 */
using System;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Logger;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.APIs
{
    /// <summary>
    /// This class in used to send message to the external clent(CDM to get the MigrationDetailReport.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class MigrationExpandDetailReportTreeApi : BaseHandler
    {
        /// <summary>
        /// Errors utility whose HandleCDMException is called when building or sending the request
        /// fails.
        /// </summary>
        public IDataMigrationErrorsUtility _dataMigrationErrorsUtility { get; set; }
        /// <summary>
        /// Set in the constructor to the same router passed to the base class; Invoke sends through
        /// this property.
        /// </summary>
        public IMessageRouterManager MessageRouter { get; set; }
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationExpandDetailReportTreeApi));

        /// <summary>
        /// constructor.
        /// </summary>
        /// <param name="messageRouterManager"></param>
        /// <param name="dataMigrationErrorsUtility"></param>
        public MigrationExpandDetailReportTreeApi(IMessageRouterManager messageRouterManager,
                                                             IDataMigrationErrorsUtility dataMigrationErrorsUtility)
                : base(messageRouterManager)
        {
            MessageRouter = messageRouterManager;
            _dataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }

        /// <summary>
        /// This method is used to handle the expand detailed report tree request from UI
        /// </summary>
        /// <param name="message"></param>
        public override void Invoke(BaseCommand message)
        {
            try
            {
                BaseModel BaseModelReponseToCdm = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.MigrationDetailedReport.MessageID, CdmCommandTable.MigrationDetailedReport.Command);
                // Each Add throws if its key is already in the message, which sends control to the
                // catch, and nothing is sent.
                BaseModelReponseToCdm.MessageHeader.Message.Add(ECdmRequestMessage.MigrationId.ToString(), DataMigrationInfo.MigrationId);
                BaseModelReponseToCdm.MessageHeader.Message.Add(ECdmRequestMessage.Details.ToString(), DataMigrationInfo.Details);
                BaseModelReponseToCdm.MessageHeader.Message.Add(ECdmRequestMessage.ComponentName.ToString(), DataMigrationInfo.Component);
                BaseModelReponseToCdm.MessageHeader.Message.Add(ECdmRequestMessage.ReportFolderTreeDetails.ToString(), DataMigrationInfo.ReportFolderTreeDetails);
                BaseModelReponseToCdm.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                MessageRouter.SendMessageToExternalClient(BaseModelReponseToCdm);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to process MigrationUI -> ExpandDetailReportTree command" + ex.Message);
                _dataMigrationErrorsUtility.HandleCDMException();
            }
        }
    }
}
