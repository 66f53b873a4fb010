/*
 * Starts the Data Migration flow when the data migration feature is enabled for a console launch.
 * Invoke ignores the incoming message and calls StartMigrationFlow, which asks the policy manager
 * for the feature state. When the feature is enabled, it records the current operation state in
 * the central data store, then builds the flow steps and hands them to the flow manager. The
 * policy manager and data store are resolved lazily from the CDM agent plugin on first use.
 * Failures are logged, and a failure during the feature check counts as unavailable, so the flow
 * does not start.
 */
using System;
using System.Collections.Generic;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Logger;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.ServiceRegistry;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.APIs
{
    [SupportedOSPlatform("windows")]
    public class InitializeMigrationApi : BaseHandler
    {
        public readonly IFlowManager FlowManager;
        public readonly ILaunchCdmUtility LaunchCDMApi;
        public readonly IMessageTracker MessageTracker;
        public readonly IPluginResolver PluginResolver;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(InitializeMigrationApi));
        private ICentralDataStore centralDataStore;
        public ICentralDataStore CentralDataStore
        {
            get
            {
                // Resolved on first access. If the lookup returns nothing or an object that does
                // not implement ICentralDataStore, `as` yields null and the next access tries
                // again.
                centralDataStore ??= PluginResolver.GetExternalPlugin(DataMigrationPlugin.CDMAgent, typeof(ICentralDataStore)) as ICentralDataStore;
                return centralDataStore;
            }
        }

        private IPolicyManager policyManager;
        public IPolicyManager PolicyManager
        {
            get
            {
                // Same lazy lookup as CentralDataStore, retried on each access while the result is
                // null.
                policyManager ??= PluginResolver.GetExternalPlugin(DataMigrationPlugin.CDMAgent, typeof(IPolicyManager)) as IPolicyManager;
                return policyManager;
            }
        }
        public InitializeMigrationApi(IMessageRouterManager messageRouterManager, IFlowManager flowMgr,
            ILaunchCdmUtility launchcdmApi, IMessageTracker messageTracker,IPluginResolver pluginResolver)
            : base(messageRouterManager)
        {
            FlowManager = flowMgr;
            LaunchCDMApi = launchcdmApi;
            MessageTracker = messageTracker;
            PluginResolver = pluginResolver;
        }

        /// <summary>
        /// Invokes the Feature with required parameter
        /// </summary>
        /// <param name="message"></param>
        public override void Invoke(BaseCommand message)
        {
            // The message content is not read; every call tries to start a new flow.
            StartMigrationFlow();
        }

        /// <summary>
        /// Starts the Data Migration flow when the feature is available
        /// </summary>
        private void StartMigrationFlow()
        {
            try
            {
                // Flow steps are created and started only after the feature check returns true,
                // which includes a successful state save.
                if (FeatureAviableForDataMigration())
                {
                    //Create individual flow stpes.
                    List<IFlowStep> flowSteps = DataMigrationFlowSteps.CreateFlowSteps();

                    //Start the Data Migration flow.
                    FlowManager.Start(flowSteps, MessageRouter, true);

                    Logger.Info("Data Migration flow started");
                }
                else
                {
                    Logger.Info("All pre condition is not matached for Data Migraton.Hence Data Migration stops");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred while Launching CDM Process : " + ex.Message);
            }
        }

        private bool FeatureAviableForDataMigration()
        {
            bool DataMigrationFeatureAvialable = false;
            try
            {
                // The asynchronous policy call is waited on synchronously, so this thread blocks
                // until the feature state is known.
                DataMigrationFeatureAvialable = PolicyManager.GetFeatureStateAsync(EFeatureName.DataMigration, ELaunchContext.ConsoleLaunch).ConfigureAwait(false).GetAwaiter().GetResult();
                if(DataMigrationFeatureAvialable)
                {
                    // State is saved before the flow starts; if this save throws, the catch below
                    // resets the flag and the flow does not start.
                    DataMigrationHelper.SavecurrentStateInfo(EOperationType.DataMigration,CentralDataStore, true);
                }
            }
            catch(Exception ex)
            {
                Logger.Error($"Error occurred while fetching Data migration offer details :" + ex.Message);
                // Any exception, whether from the policy lookup, a null PolicyManager or the state
                // save, makes the result false.
                DataMigrationFeatureAvialable = false;
            }
            return DataMigrationFeatureAvialable;
        }
    }
}
