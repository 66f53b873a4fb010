/*
 * Handles CDM's ack of a migration stop. It sets the shared migration flags to ignore battery and
 * network events and to leave the view-summary stage, then removes the pre-check app state from
 * the central data store. When the stop came from the UI, it marks CDM as the initiator and sends
 * a 100% progress response for the pending UI stop request to the internal client. Failures are
 * logged and passed to HandleCDMException. The central data store is resolved lazily through the
 * plugin resolver.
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
    [SupportedOSPlatform("windows")]
    public class MigrationStopHandler : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationStopHandler));
        public readonly IPluginResolver PluginResolver;
        private ICentralDataStore centralDataStore;
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        public ICentralDataStore CentralDataStore
        {
            get
            {
                if (centralDataStore == null)
                {
                    // Caches the store on first read. A lookup that gives no ICentralDataStore
                    // leaves the field null, so the lookup is retried on the next read.
                    centralDataStore = PluginResolver.GetExternalPlugin(DataMigrationPlugin.CDMAgent, typeof(ICentralDataStore)) as ICentralDataStore;
                }
                return centralDataStore;
            }
        }

        public MigrationStopHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility, IPluginResolver pluginResolver)
            : base(messageRouterManager)
        {
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
            PluginResolver = pluginResolver;
        }

        public override void Invoke(BaseModel message)
        {
            try
            {
                Logger.Info($"Ack received for Migration -> Stop from CDM and Migration Stop has been Initiated By: {DataMigrationInfo.MigrationStopInitiatedBy} ");

                // These flags are set before the store call, so they stay set even if removing the
                // app state throws.
                DataMigrationInfo.IgnoreBatteryNetworkEvents = true;
                DataMigrationInfo.IsViewSummaryStage = false;
                // Waited for, so a failure inside it reaches the catch below.
                CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.DataMigration, EScanSource.PreCheck).GetAwaiter().GetResult();

                // Only a UI-initiated stop gets a response. Switching the initiator to CDM first
                // means a repeated ack for the same stop sends no second response.
                if (DataMigrationInfo.MigrationStopInitiatedBy == EClientSource.UI)
                {
                    DataMigrationInfo.MigrationStopInitiatedBy = EClientSource.CDM;

                    // Finds the first in-progress request whose request types include
                    // MigrationUIStop. With none, the default key is put in the response.
                    var stopRequestData = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationUIStop)).Key;

                    var migrationStop = new MessageResponse()
                    {
                        ErrorDetails = null,
                        Progress = 100,
                        RequestDetails = new System.Collections.Generic.List<RequestDetails>()
                    {
                        stopRequestData
                    },
                        ResponseData = null
                    };

                    MessageRouter.SendMessageToInternalClient(migrationStop);

                }

            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred while processing Ack request in MigrationStop handler " + ex.Message + " ");
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }
    }
}
