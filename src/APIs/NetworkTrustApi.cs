/*
 * Answers any command routed to it with the same network-trust message. The command text is never
 * read. The model is built from CdmCommandTable.NetworkTrust, given Component and
 * IsNewPCForDataMigration from DataMigrationInfo, and sent through MessageRouter. Failures are
 * logged and passed to HandleCDMException.
 */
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
    public class NetworkTrustApi : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(NetworkTrustApi));

        /// <summary>
        /// Its HandleCDMException is the only recovery step taken when building or sending the
        /// message fails.
        /// </summary>
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;

        public NetworkTrustApi(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
        {
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }

        public override void Invoke(BaseCommand message)
        {
            try
            {
                BaseModel baseModel = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.NetworkTrust.MessageID, CdmCommandTable.NetworkTrust.Command);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                MessageRouter.SendMessageToExternalClient(baseModel);
                // Logged only after SendMessageToExternalClient returns, so this line marks a send
                // that did not throw.
                Logger.Info("TrustNetwork by CDM inittiated.");
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to process InitiateTrustNetwork message  Send to CDM " + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }
    }
}
