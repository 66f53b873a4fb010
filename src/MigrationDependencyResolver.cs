/*
 * Holds one lazily built dependency injection container for the data migration plugin. On first
 * access to `Initialize`, under a lock, it registers the plugin's utilities, APIs and message
 * handlers as singletons in a static `ServiceCollection`. It then passes that collection to
 * `MessageRouterContainer.InitializeMessageRouter` for the CDM client source and builds the
 * provider. Later accesses return the same cached provider.
 */
using Torritix.DordeTor.Client.DataMigration;
using Torritix.DordeTor.Client.DataMigration.APIs;
using Torritix.DordeTor.Client.DataMigration.Handlers;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration;
using Torritix.DordeTor.Client.Plugin.DataMigration.APIs;
using Torritix.DordeTor.Client.Plugin.DataMigration.Handlers;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.WebSocketServer;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration
{
    /// <summary>
    /// Marks the whole class as Windows-only for the platform compatibility analyzer.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class MigrationDependencyResolver
    {
        /// <summary>
        /// Lock shared by all callers of `Initialize`, so the registrations and the build happen at
        /// most once even when first accesses overlap.
        /// </summary>
        private static readonly object _syncObject = new();
        /// <summary>
        /// Null until the first successful build. After that it is returned as is, and the
        /// collection is not touched again.
        /// </summary>
        private static IServiceProvider _serviceProvider;
        /// <summary>
        /// The registrations accumulate here. If any step below throws before `_serviceProvider` is
        /// set, the next access runs every registration again on this same collection.
        /// </summary>
        private static ServiceCollection ServiceRegistryCollections { get; set; } = new();

        /// <summary>
        /// Despite being a property, the first read does all the registration and building work.
        /// Reads after that only take the lock and return the cached provider.
        /// </summary>
        public static IServiceProvider Initialize
        {
            get
            {
                lock (_syncObject)
                {
                    if (_serviceProvider != null)
                    {
                        return _serviceProvider;
                    }
                    // `AddSingleton` makes the built provider create each implementation once and
                    // reuse it for every resolution of its service type.
                    ServiceRegistryCollections.AddSingleton<IPluginResolver, PluginResolver>();

                    ServiceRegistryCollections.AddSingleton<IWebSocketServerManager, WebSocketServerManager>();
                    ServiceRegistryCollections.AddSingleton<IFlowManager, FlowManager>();
                    ServiceRegistryCollections.AddSingleton<ILaunchCdmUtility, LaunchCdmUtility>();
                    ServiceRegistryCollections.AddSingleton<IEncryptionDecryption, EncryptionDecryption>();
                    ServiceRegistryCollections.AddSingleton<Torritix.DordeTor.Client.Utilities.Contracts.IMessageTracker, Torritix.DordeTor.Client.Utilities.MessageTracker>();
                    // Many implementations share the `IBaseHandler` service type. With
                    // Microsoft.Extensions.DependencyInjection, resolving
                    // `IEnumerable<IBaseHandler>` yields all of them in this registration order.
                    // Resolving a single `IBaseHandler` returns the last one registered,
                    // `NetworkTrustResponseHandler`.
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, PairingVerificationCodeRequestHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, PairingVerificationCodeResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, PairingSendVerificationCodeAsResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<ILaunchProcessArguments, LaunchProcessArguments>();
                    ServiceRegistryCollections.AddSingleton<IDllImports, DllImports>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, ViewSummaryApi>();
                    ServiceRegistryCollections.AddSingleton<IServiceWindowLauncher, ServiceWindowLauncher>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, InitCDMHandler>();
                    ServiceRegistryCollections.AddSingleton<IDataMigrationInitUtility, DataMigrationInitUtility>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, ExtendedPrecheckApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DataMigrationFlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, PairingConfirmationHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, NetworkStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, BatteryStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationInfoFolderTreeDetailsResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, PairingApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationInfoStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationInfoDetailsHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CDMJobStatusGetJobStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CDMJobStatusGetHandler>();
                    ServiceRegistryCollections.AddSingleton<IDataMigrationErrorsUtility, DataMigrationErrorsUtility>();
                    ServiceRegistryCollections.AddSingleton<IDataMigrationPreCheckApi, DataMigrationPreCheckApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, PreCheckCloseApplicationsResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, PreCheckFirewallApplicationsResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, PreCheckMigrationResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CompatibilityMigrationResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationInfoSetDriveMappingHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationInfoRecalculateSpaceInformationResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationEstimatedTimeResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationInstallApplicationsResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<ICertificateUtility, CertificateUtility>();
                    ServiceRegistryCollections.AddSingleton<ICertificateUtilityExtn, CertificateUtilityExtn>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationDetailedReportResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationReportResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationStartHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationStopHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationCancelHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationCompleteOnTargetHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, PreCheckExtendedPreCheckResponseHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationInfoApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CompatibilityMigrationApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationExpandDetailReportTreeApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, MigrationApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, NetworkTrustApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, PreCheckApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, InitializeMigrationApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, ErrorDetailsHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, NetworkTrustResponseHandler>();
                    // Runs after all plugin registrations and before the build, with the CDM
                    // client source as the only entry in the list. Anything it adds to the
                    // collection is therefore part of the provider built next.
                    MessageRouterContainer.InitializeMessageRouter(ServiceRegistryCollections, new List<DomainModel.EClientSource> { DomainModel.EClientSource.CDM });
                    // The provider reflects the collection's contents at this moment.
                    // Registrations added to `ServiceRegistryCollections` later would not reach
                    // it, because this cached instance is what every later access returns.
                    _serviceProvider = ServiceRegistryCollections.BuildServiceProvider();
                    return _serviceProvider;
                }
            }
        }
    }
}
