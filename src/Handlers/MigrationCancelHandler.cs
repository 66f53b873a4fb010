/*
 * Finishes a UI cancel once CDM acknowledges it. Battery and network events stop driving the flow,
 * the summary-stage flag is cleared, and the stored data migration app state is dropped. A
 * completed response then goes to the request that the in-progress table marks as a cancel. The
 * central data store is resolved through the plug-in resolver on first use. Any failure is logged
 * and passed to HandleCDMException.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.ServiceRegistry;
using System;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    /// <summary>
    /// Handles the CDM's acknowledgement of a migration cancel and answers the UI request that
    /// asked for it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class MigrationCancelHandler : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationCancelHandler));
        public readonly IPluginResolver PluginResolver;
        private ICentralDataStore centralDataStore;
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        public ICentralDataStore CentralDataStore
        {
            get
            {
                // Resolved from the CDMAgent plug-in on first read and then cached. If the lookup
                // gives null or a type that is not ICentralDataStore, nothing is cached, the
                // lookup runs again on the next read, and Invoke fails into its catch.
                centralDataStore ??= PluginResolver.GetExternalPlugin(DataMigrationPlugin.CDMAgent, typeof(ICentralDataStore)) as ICentralDataStore;
                return centralDataStore;
            }
        }

        public MigrationCancelHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility, IPluginResolver pluginResolver)
            : base(messageRouterManager)
        {
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
            PluginResolver = pluginResolver;
        }

        public override void Invoke(BaseModel message)
        {
            try
            {
                Logger.Info("Ack received for Migration -> Cancel from CDM");
                // As for a stop: battery and network events no longer drive the flow, and the app
                // state is released.
                DataMigrationInfo.IgnoreBatteryNetworkEvents = true;
                DataMigrationInfo.IsViewSummaryStage = false;
                // GetAwaiter is not waited on, so the handler goes on without waiting for the
                // removal. A failure reported through that task does not reach the catch below.
                CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.DataMigration, EScanSource.PreCheck).GetAwaiter();

                // The first in-progress entry whose request types include MigrationUICancel gives
                // the request to answer. With none, the default pair's null key is sent. The entry
                // is not removed here.
                var cancelRequestData = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationUICancel)).Key;
                // Progress 100 with no data and no error marks the cancel request as finished.
                var migrationCancel = new MessageResponse()
                {
                    ErrorDetails = null,
                    Progress = 100,
                    RequestDetails = new System.Collections.Generic.List<RequestDetails>()
                    {
                        cancelRequestData
                    },
                    ResponseData = null
                };
                MessageRouter.SendMessageToInternalClient(migrationCancel);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred while processing Ack request in MigrationCancel handler " + ex.Message + " ");
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }
    }
}
