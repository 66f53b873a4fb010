/*
 * Implements a Windows-only plugin that runs a data-migration flow. Each public flow call records
 * its RequestDetails in DataMigrationHelper.MigrationInProgress, together with the response types
 * that request may receive, and then queues a BaseCommand to MessageRouter.ProcessInternalRequest
 * on a thread-pool task. Inputs that a command does not carry as Parameters are written to static
 * DataMigrationInfo before the command is queued. Start-up resolves services and then waits in the
 * background for the plugin manager's signal. The websocket server with its self-signed
 * certificate starts only when InitializeMigrationAsync runs. Responses come back through
 * NotifyAsync and are raised on ResponseEvent, and one static lock guards the plugin state and the
 * server start.
 */
namespace Torritix.DordeTor.Client.Plugin.DataMigration
{
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Common.Annotations;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.Client.Framework.Interfaces.DataContracts.EnumContracts;
    using Torritix.DordeTor.Client.AgentContracts;
    using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
    using Torritix.DordeTor.Client.Diagnostics;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.Logger;
    using Torritix.DordeTor.Client.MessageRouter;
    using Torritix.DordeTor.Client.Plugin.DataMigration.Helper;
    using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
    using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
    using Torritix.DordeTor.Client.SecurityHelper;
    using Torritix.DordeTor.Client.ServiceRegistry;
    using Torritix.DordeTor.Client.Utilities.Contracts;
    using Torritix.DordeTor.Client.WebSocketServer;
    using DomainModel.MigrationReportSummary;
    using Microsoft.Extensions.DependencyInjection;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Versioning;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The plugin host metadata comes only from the private constants below. GetAgentPluginInfo
    /// uses the same constants, so changing one changes both the attribute and the reported info.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [Plugin(PluginId, PluginName, Version = PluginVersion)]
    [Descriptor(Description = PluginDescription)]
    [Publisher(Name = PublisherCompany, Website = PublisherWebsite, Support = PublisherSupport)]
    [PublishedInterface(typeof(IDataMigration))]
    public class DataMigrationPlugin : IDataMigration
    {
        #region Constants

        /// <summary>
        /// Denotes name of the plugin.
        /// </summary>
        private const string PluginName = "DataMigration Plugin";

        /// <summary>
        /// Denotes version of the plugin.
        /// </summary>
        private const string PluginVersion = "1.0";

        /// <summary>
        /// Denotes id of the plugin.
        /// </summary>
        private const string PluginId = "{C81D5A92-9E69-445D-A311-515395FD9377}";

        /// <summary>
        /// Denotes description of the plugin.
        /// </summary>
        private const string PluginDescription = "Data Migration Plugin for DordeTor";

        /// <summary>
        /// Denotes company name of the publisher of the plugin.
        /// </summary>
        private const string PublisherCompany = "Torritix Inc.";

        /// <summary>
        /// Denotes website of the publisher of the plugin.
        /// </summary>
        private const string PublisherWebsite = "https://torritix.com";

        /// <summary>
        /// Denotes support information of the publisher of the plugin.
        /// </summary>
        private const string PublisherSupport = "DordeTor Client";

        /// <summary>
        /// Object used for synchronizing thread access
        /// </summary>
        private static readonly object _syncObject = new object();

        #endregion

        #region private variables
        /// <summary>
        /// Instance of the logger
        /// </summary>
        private readonly ILogger Logger = LogManager.GetLogger(typeof(DataMigrationPlugin));

        /// <summary>
        /// Execution state of the plugin
        /// </summary>
        private EPluginExecutionState _pluginState;

        /// <summary>
        /// Created anew by each HandleRequiredPluginLoadedSignal call before the PluginsStarted
        /// handler is attached, and set by that handler. Being auto-reset, it releases one wait and
        /// then clears itself.
        /// </summary>
        private AutoResetEvent _pluginStateCheckEvent;
        #endregion

        #region Public events

        /// <summary>
        /// Denotes migration message from CDM
        /// </summary>
        public event EventHandler<MessageResponse> ResponseEvent;
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets CDMAgent
        /// </summary>
        public static IAgent CDMAgent { get; set; }

        /// <summary>
        /// Instance of the IMessageRouterManager
        /// </summary>
        public IMessageRouterManager MessageRouter { get; set; }

        /// <summary>
        /// Instance of the DataMigrationInitUtility
        /// </summary>
        public IDataMigrationInitUtility utility { get; set; }

        /// <summary>
        /// Instance of the IWebSocketServerManager
        /// </summary>
        public IWebSocketServerManager WssServer { get; set; }

        /// <summary>
        /// Gets or sets request details and request type.
        /// </summary>
        public static Dictionary<RequestDetails, string> CDMDictionary { get; set; }

        /// <summary>
        /// Instance of the data migration precheck api
        /// </summary>
        public IDataMigrationPreCheckApi _preCheckApi { get; set; }

        /// <summary>
        /// Instance of the data migration error utility
        /// </summary>
        public IDataMigrationErrorsUtility _dataMigrationErrorsUtility { get; set; }

        /// <summary>
        /// Instance of the flow manager
        /// </summary>
        public IFlowManager flowManager { get; set; }
        /// <summary>
        /// Instance of the Message Tracker
        /// </summary>
        public IMessageTracker MessageTracker { get; set; }

        /// <summary>
        /// Instance of the Plugin Resolver
        /// </summary>
        private IPluginResolver PluginResolver { get; set; }

        /// <summary>
        /// Gets or sets Certificate Utility of CFE
        /// </summary>
        private ICertificateUtilityExtn CertificateUtilityExtn { get; set; }

        /// <summary>
        /// Service type of the plugin.
        /// </summary>
        public static EServiceType ServiceType
        {
            get
            {
                // Static and constant, so every instance reports the same service type. It feeds
                // the start and stop log lines and GetServiceTypeAsync.
                return EServiceType.DataMigration;
            }
        }

        /// <inheritdoc/>
        public EPluginExecutionState PluginExecutionState
        {
            get
            {
                // Locks the static _syncObject, the same object held across the whole websocket
                // start, so a read waits while a start runs on another thread.
                lock (_syncObject)
                {
                    return _pluginState;
                }
            }
            set
            {
                // Takes the same lock as the getter. The successful start path writes _pluginState
                // directly because it already holds this lock.
                lock (_syncObject)
                {
                    _pluginState = value;
                }
            }
        }
        #endregion

        #region constructor/destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DataMigrationPlugin"/> class.
        /// </summary>
        /// <param name="agent"></param>
        public DataMigrationPlugin(IAgent agent)
        {
            // The state begins as Starting. Only StartSocketServerandRegisterforEvent moves it to
            // Started, while OnStopPlugin or a failed start moves it to Stopped.
            PluginExecutionState = EPluginExecutionState.Starting;
            // CDMAgent is static, so constructing another instance replaces the agent for every
            // instance, including the PluginsStarted subscriptions and the ResetState lookups.
            CDMAgent = agent;
        }

        #endregion
        /// <summary>
        /// Host entry point. Dependencies are resolved on the caller's thread so they are in place
        /// when this returns. The wait for the plugin-manager signal, which can last up to 30
        /// seconds, runs on a thread-pool task so start-up is not held.
        /// </summary>
        public void OnStartPlugin()
        {
            ResolveDependencies();
            Task.Run(() =>
            {
                HandleRequiredPluginLoadedSignal();
            });
        }

        /// <summary>
        /// Resolve the external dependencies
        /// </summary>
        private void ResolveDependencies()
        {
            // Each ??= keeps a value already assigned through a public setter and asks
            // MigrationDependencyResolver only for the ones still null. PluginResolver and
            // CertificateUtilityExtn are private, so they can only come from the resolver.
            _preCheckApi ??= MigrationDependencyResolver.Initialize.GetService<IDataMigrationPreCheckApi>();
            _dataMigrationErrorsUtility ??= MigrationDependencyResolver.Initialize.GetService<IDataMigrationErrorsUtility>();
            WssServer ??= MigrationDependencyResolver.Initialize.GetService<IWebSocketServerManager>();
            MessageRouter ??= MigrationDependencyResolver.Initialize.GetService<IMessageRouterManager>();
            flowManager ??= MigrationDependencyResolver.Initialize.GetService<IFlowManager>();
            utility ??= MigrationDependencyResolver.Initialize.GetService<IDataMigrationInitUtility>();
            MessageTracker ??= MigrationDependencyResolver.Initialize.GetService<IMessageTracker>();
            PluginResolver ??= MigrationDependencyResolver.Initialize.GetService<IPluginResolver>();
            CertificateUtilityExtn ??= MigrationDependencyResolver.Initialize.GetService<ICertificateUtilityExtn>();
        }

        private void HandleRequiredPluginLoadedSignal()
        {
            // The event is created before the handler is attached, so a PluginsStarted raised at
            // once never finds it null.
            _pluginStateCheckEvent = new AutoResetEvent(false);
            CDMAgent.PluginManager.PluginsStarted += PluginManager_PluginsStarted;
            var isSignalRecieved = false;
            // Waits up to 15 times for 2 seconds each, 30 seconds at most. A signal only ends the
            // current wait. The loop stops early only when _pluginState reads Started, which the
            // websocket start inside InitializeMigrationAsync sets, not the signal.
            for (int i = 0; i < 15; i++)
            {
                isSignalRecieved = _pluginStateCheckEvent.WaitOne(TimeSpan.FromSeconds(2));
                if (_pluginState == EPluginExecutionState.Started)
                {
                    break;
                }
            }
            // isSignalRecieved holds only the last wait's result. For example, a signal during the
            // first wait followed by 14 timeouts logs false, because the auto-reset event cleared
            // after the first release.
            Logger.Info($"Plugin status: {_pluginState} with Signal: {isSignalRecieved}");
        }
        /// <summary>
        /// To track plugin loaded successfully.
        /// </summary>
        /// <param name="sender">Sender plugin object</param>
        /// <param name="e">Plugin state changed event args</param>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        private void PluginManager_PluginsStarted(object sender, PluginsStartedEventArgs e)
        {
            // Scans the plugins reported in this batch and stops at the first one that implements
            // IDataMigration. This instance qualifies, and so would any other IDataMigration
            // plugin.
            bool isPresent = false;
            foreach (IFrameworkPlugin changedPlugin in e.ChangedPlugins)
            {
                if (changedPlugin is IDataMigration)
                {
                    isPresent = true;
                    break;
                }
            }
            // Unsubscribes before signalling, so later batches are ignored. A batch with no
            // IDataMigration plugin leaves the subscription in place for the next PluginsStarted.
            if (isPresent)
            {
                CDMAgent.PluginManager.PluginsStarted -= PluginManager_PluginsStarted;
                Logger.Info("Required plugin loaded successful");
                _pluginStateCheckEvent.Set();
            }
        }

        /// <summary>
        /// This Method is used to start the websocket server and register for the events
        /// </summary>
        private void StartSocketServerandRegisterforEvent()
        {
            // isStarted stays false unless StartServer reports success, and only then does the
            // state move to Started.
            bool isStarted = false;
            try
            {
                // The whole start runs under the static lock, including the blocking wait for
                // install details. Concurrent InitializeMigrationAsync calls therefore start the
                // server one at a time, and state reads wait until the start finishes.
                lock (_syncObject)
                {
                    // The central data store plugin is looked up through the agent on every start.
                    // Its install details give ProgramDataDir, under which FolderPath places the
                    // data-migration folder passed to the certificate utility.
                    var cdsPlugin = PluginResolver.GetExternalPlugin(CDMAgent, typeof(ICentralDataStore), EServiceType.CDS) as ICentralDataStore;

                    // GetResult blocks this thread, while still holding the lock, until the
                    // install details arrive. An exception it raises falls to the catch below.
                    var installDetails = cdsPlugin.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    string migrationFolder = FolderPath.GetFolderPath(EFeaurePath.DataMigration, installDetails.ProgramDataDir);

                    // A null certificate is the only case that skips the server start. The next
                    // step looks for a .pfx file in the same folder that was handed to the
                    // utility.
                    var certificate = CertificateUtilityExtn.CreateSelfSignCertificate(migrationFolder);
                    if (certificate != null)
                    {
                        var filePaths = Directory.GetFiles(migrationFolder, "*.pfx");
                        if (filePaths.Length > 0)
                        {
                            // The first .pfx path found is kept in
                            // DataMigrationInfo.CertificatePath, which OnStopPlugin later deletes.
                            // When no file is found, the earlier path stays unchanged.
                            DataMigrationInfo.CertificatePath = filePaths.FirstOrDefault();
                        }
                        // Router registration follows the start attempt whether or not StartServer
                        // returned true. Internal events are registered for this instance even
                        // when the server did not start.
                        isStarted = WssServer.StartServer(certificate, EClientSource.DataMigration);
                        MessageRouter.RegisterForInternalEvent(this);
                    }
                    else
                    {
                        Logger.Info("Failed to start websocket server.");
                    }
                    // A false start leaves the state as it was, which is Starting on a first run.
                    if (isStarted)
                        _pluginState = EPluginExecutionState.Started;
                    // Logged on every path that reaches the end of the lock block, started or not.
                    Logger.Info($"Plugin started:{ServiceType}");
                }
            }
            catch (Exception e)
            {
                // Any exception from the lookup, the install details, the certificate or the
                // server start marks the plugin Stopped and is only logged.
                // InitializeMigrationAsync goes on to queue its request anyway.
                _pluginState = EPluginExecutionState.Stopped;
                Logger.Error($"DataMigration plugin initilization failed: " + e.Message);
            }
        }
        /// <summary>
        /// Stopping runs on a thread-pool task, so the host's call returns before the server is
        /// stopped and the certificate removed.
        /// </summary>
        public void OnStopPlugin()
        {
            Task.Run(() =>
            {
                // Null when start-up never resolved a server. The certificate and state steps
                // still run in that case.
                if (WssServer != null)
                {
                    WssServer.StopServer();
                }
                // File.Exists returns false for a null or empty path, so a stop that comes before
                // any certificate path was recorded skips the delete.
                if (File.Exists(DataMigrationInfo.CertificatePath))
                {
                    File.Delete(DataMigrationInfo.CertificatePath);
                }
                // Detaches the handler in case the plugin-manager signal never came, so a stopped
                // instance no longer reacts to later batches.
                CDMAgent.PluginManager.PluginsStarted -= PluginManager_PluginsStarted;                
                // Set last, after the server stop and the certificate delete, so
                // PluginExecutionState reads Stopped only once cleanup has run.
                PluginExecutionState = EPluginExecutionState.Stopped;
                Logger.Info($"Plugin stopped: {ServiceType}");
            });
        }

        /// <inheritdoc />
        public AgentPluginInfo GetAgentPluginInfo()
        {
            // Every field comes from the class constants, and PluginApiVersion reuses
            // PluginVersion. new Guid parses the braced PluginId string and throws FormatException
            // if the string is not a valid GUID.
            return new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = new Guid(PluginId),
                PluginVersion = PluginVersion,
                PluginDescription = PluginDescription,
                PluginApiVersion = PluginVersion,
                PluginEnabled = true, 
            };
        }

        /// <inheritdoc />
        public Task<EServiceType> GetServiceTypeAsync()
        {
            // Returns the static ServiceType wrapped in a task that runs on the thread pool.
            return Task.Run(() => ServiceType);
        }

        /// <inheritdoc />
        public Task NotifyAsync(BaseCommand eventMessage)
        {
            // The exception is thrown at the call itself rather than returned in a faulted task,
            // so callers see it before any await.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Notifies the Migrationapi to process the migration messages.
        /// </summary>
        /// <param name="eventMessage"></param>
        /// <returns></returns>
        public Task NotifyAsync(MessageResponse eventMessage)
        {
            // A non-null response is forwarded to ResponseEvent subscribers on a thread-pool task.
            // A null one is only logged, and that task still completes normally.
            if (eventMessage is not null)
            {
                return Task.Run(() => SignalCurrentRequestStatus(eventMessage));
            }
            else
            {
                return Task.Run(() =>
                {
                    Logger.Error("Unable to publish the response message since it is null");
                });
            }
        }

        /// <summary>
        /// Signals the status of current request (overall status of the feature)
        /// </summary>
        /// <param name="response">Message from tool</param>
        private void SignalCurrentRequestStatus(MessageResponse response)
        {
            // ?. skips the call when nobody is subscribed, so a response that arrives before a
            // subscriber attaches goes nowhere. Handlers run on the task's thread, and an
            // exception from one faults the task returned by NotifyAsync.
            ResponseEvent?.Invoke(this, response);
        }

        /// <summary>
        /// Initializes Migration
        /// </summary>
        /// <param name="requestDetails">holds requestid, correlationid and featurename</param>
        /// <returns></returns>
        public Task InitializeMigrationAsync(RequestDetails requestDetails)
        {
            // Starts the websocket server synchronously, again on every call, before anything is
            // queued. A failure inside it is logged and does not stop the rest of this method.
            StartSocketServerandRegisterforEvent();
            DataMigrationInfo.IsPreCheckCancelledInUI = false;
            // Clearing drops every entry from earlier flows. After this call the given request is
            // the only one registered, and it is the one that receives PrecheckMigrationResponse
            // or SendNetworkDetails.
            DataMigrationHelper.MigrationInProgress.Clear();
            var allowedMsg = new List<ERequestType>
            {
                ERequestType.PrecheckMigrationResponse,
                ERequestType.SendNetworkDetails,
            };
            // Records which response types this request may receive. The firewall and trust steps
            // later search for PrecheckMigrationResponse to find and replace this entry.
            DataMigrationHelper.MigrationInProgress.Add(requestDetails, allowedMsg);
            var data = new BaseCommand
            {
                MessageId = ECdmHandlerApi.InitializeMigration.ToString()
            };
            // The command carries only the InitializeMigration handler id. An exception from the
            // router surfaces on the returned task.
            return Task.Run(() => MessageRouter.ProcessInternalRequest(data)); 
        }

        /// <summary>
        /// Continue Migration from UI
        /// </summary>
        /// <param name="requestDetails"></param>
        /// <param name="errorCategory">holds the error catagory for failed precheck</param>
        /// <returns></returns>
        public Task ContinuePreCheckAsync(RequestDetails requestDetails, string errorCategory)
        {
            // The command below carries no parameters, so the error category travels in shared
            // DataMigrationInfo and is set before the command is queued.
            DataMigrationInfo.ErrorCatagory = errorCategory;

            var allowedMsg = new List<ERequestType>
            {
                ERequestType.ContinuePreCheck
            };
            // Within this class, entries listing only ContinuePreCheck are removed only by the
            // clear in InitializeMigrationAsync.
            DataMigrationHelper.MigrationInProgress.Add(requestDetails, allowedMsg);
            var data = new BaseCommand
            {
                MessageId = ECdmHandlerApi.PreCheck.ToString(),
                Command = ECdmFlowCommand.ContinuePreCheck.ToString()
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(data));
        }

        /// <summary>
        /// Cancel Migration from UI
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <returns></returns>
        public Task CancelPreCheckAsync(RequestDetails requestArgs)
        {
            // Removes the current Migration app state recorded for the UI source in the central
            // data store, before the cancel is registered and queued.
            ResetState();
            var allowedMsg = new List<ERequestType>
            {
                ERequestType.CancelPrecheck
            };
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            var data = new BaseCommand
            {
                MessageId = ECdmHandlerApi.PreCheck.ToString(),
                Command = ECdmFlowCommand.CancelPreCheck.ToString()
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(data));
        }

        /// <summary>
        /// Intitiate Closing Applications
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <returns></returns>
        public Task InitiateClosingApplicationsAsync(RequestDetails requestArgs)
        {
            // The CloseApplicationReponse entry registered here is the one
            // CDMVerificationCodeRequestAsync later looks up and removes.
            var allowedMsg = new List<ERequestType>
            {
                ERequestType.CloseApplicationReponse
            };
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            var data = new BaseCommand
            {
                MessageId = ECdmHandlerApi.PreCheck.ToString(),
                Command = ECdmFlowCommand.SendCloseApplicationResponse.ToString()
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(data));
        }

        /// <summary>
        /// Set Firewall Rule for migration
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <returns></returns>
        public Task SetFirewallRuleRequestToCDMAsync(RequestDetails requestArgs)
        {
            // FirstOrDefault yields a default KeyValuePair with a null Key when no entry lists
            // PrecheckMigrationResponse, so the null check means nothing matched, and only the
            // first match is removed. Example: InitializeMigrationAsync registers R1 with
            // [PrecheckMigrationResponse, SendNetworkDetails], and a call here with R2 removes R1
            // and adds R2 with [FireWall, PrecheckMigrationResponse].
            if (DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.PrecheckMigrationResponse)).Key != null)
            {
                DataMigrationHelper.MigrationInProgress.Remove(DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.PrecheckMigrationResponse)).Key);
            }
            // Keeping PrecheckMigrationResponse in the new list moves that response type to the
            // newest request. It also lets the next firewall or trust call find and replace this
            // entry in turn.
            var allowedMsg = new List<ERequestType>
            {
                ERequestType.FireWall,
                ERequestType.PrecheckMigrationResponse
            };
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            var data = new BaseCommand()
            {
                MessageId = ECdmHandlerApi.PreCheck.ToString(),
                Command = ECdmFlowCommand.SendFireWallResponseToCdm.ToString()
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(data));
        }

        /// <summary>
        /// Intitiate Network Trust
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <returns></returns>
        public Task InitiateTrustNetworkAsync(RequestDetails requestArgs)
        {
            // Drops the pending precheck entry, with the same null-key guard as the firewall step.
            if (DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.PrecheckMigrationResponse)).Key != null)
            {
                // Continuing the example above, a trust call with R3 removes R2's [FireWall,
                // PrecheckMigrationResponse] entry. It then registers R3 with [NetworkTrust,
                // PrecheckMigrationResponse].
                DataMigrationHelper.MigrationInProgress.Remove(DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.PrecheckMigrationResponse)).Key);
            }

            var allowedMsg = new List<ERequestType>
            {
                ERequestType.NetworkTrust,
                ERequestType.PrecheckMigrationResponse
            };
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            // Unlike the firewall step, this command sets no Command value, only the NetworkTrust
            // handler id.
            var data = new BaseCommand()
            {
                MessageId = ECdmHandlerApi.NetworkTrust.ToString()
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(data));
        }

        /// <summary>
        /// Verification Code Response Async
        /// </summary>
        /// <param name="requestDetails"></param>
        /// <param name="verificationCode"></param>
        /// <returns></returns>
        public Task VerificationCodeResponseAsync(RequestDetails requestDetails, string verificationCode)
        {
            // The catch covers only the synchronous part: building the lists and the Add. An
            // exception thrown by ProcessInternalRequest runs inside Task.Run and faults the
            // returned task instead of reaching this catch.
            try
            {
                var allowedMsg = new List<ERequestType>
                {
                    ERequestType.PairingConfirmation
                };
                // The code travels as a command parameter keyed by the VerificationCode enum name,
                // not through DataMigrationInfo.
                var parameters = new List<KeyValuePair<string, object>>()
                {
                    new KeyValuePair<string,object>(ECdmRequestMessage.VerificationCode.ToString(),verificationCode)
                };
                DataMigrationHelper.MigrationInProgress.Add(requestDetails, allowedMsg);
                var request = new BaseCommand()
                {
                    MessageId = ECdmHandlerApi.Pairing.ToString(),
                    Command = ECdmFlowCommand.VerificationCodeResponse.ToString(),
                    Parameters = parameters
                };
                return Task.Run(() => MessageRouter.ProcessInternalRequest(request));
            }
            catch (Exception exception)
            {
                // On failure the error is logged and HandleCDMException runs on a thread-pool
                // task, so the caller receives a task instead of the exception.
                Logger.Error(string.Format("Data Migration: Exception occurred while processing View Summary request: {0}", exception.Message));
                return Task.Run(() =>
                {
                    _dataMigrationErrorsUtility.HandleCDMException();
                });
            }
        }

        /// <summary>
        /// CDM Verification Code Request Async
        /// </summary>
        /// <param name="requestDetails"></param>
        /// <returns></returns>
        public Task CDMVerificationCodeRequestAsync(RequestDetails requestDetails)
        {
            try
            {
                // Drops the entry that either closing-applications method registered for
                // CloseApplicationReponse. Only the first match is removed, and a null Key means
                // none was found.
                if (DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.CloseApplicationReponse)).Key != null)
                {
                    DataMigrationHelper.MigrationInProgress.Remove(DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.CloseApplicationReponse)).Key);
                }
                var allowedMsg = new List<ERequestType>
                {
                    ERequestType.PairingVerificationCodeRequest
                };
                DataMigrationHelper.MigrationInProgress.Add(requestDetails, allowedMsg);
                var request = new BaseCommand()
                {
                    MessageId = ECdmHandlerApi.Pairing.ToString(),
                    Command = ECdmFlowCommand.VerificationCodeRequest.ToString()
                };
                return Task.Run(() => MessageRouter.ProcessInternalRequest(request));
            }
            catch (Exception exception)
            {
                Logger.Error("Error occurred while processing CDMVerificationCodeRequest :" + exception.Message);
                return Task.Run(() =>
                {
                    _dataMigrationErrorsUtility.HandleCDMException();
                });
            }
        }

        /// <summary>
        /// InitiateClosingApplications with extended flow
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <param name="userSettings"></param>
        /// <param name="applicationList"></param>
        /// <returns></returns>
        public Task ExtendedInitiateClosingApplicationsAsync(RequestDetails requestArgs, List<UserSettings> userSettings, string[] applicationList)
        {
            // Registers the same response type as InitiateClosingApplicationsAsync, but the
            // command goes to the ExtendedPrecheck handler id.
            var allowedMsg = new List<ERequestType>
            {
                ERequestType.CloseApplicationReponse,
            };
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            // The user settings and the application list go as command parameters keyed by their
            // enum names. Null values are added as they are.
            var parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>(ECdmMigrationDetails.UserSettings.ToString(), userSettings));
            parameters.Add(new KeyValuePair<string, object>(ECdmRequestMessage.ApplicationList.ToString(), applicationList));
            var data = new BaseCommand
            {
                MessageId = ECdmHandlerApi.ExtendedPrecheck.ToString(),
                Command = ECdmFlowCommand.InitiateClosingApplications.ToString(),
                Parameters = parameters
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(data));
        }

        /// <summary>
        /// Handled when the network changes or battery state changes.
        /// </summary>
        /// <returns></returns>
        public Task SetNetworkBatteryStatusDetailsAsync()
        {
            return Task.Run(() =>
            {
                // Only sets the flag and sends nothing. The lambda returns true, but the method's
                // declared type is plain Task, so callers cannot read that value.
                DataMigrationInfo.IgnoreBatteryNetworkEvents = true;
                return true;
            });
        }

        /// <summary>
        /// Fetch Compatability Status Details from CDM.
        /// </summary>
        /// <returns></returns>
        public Task<DomainModel.DataMigration.CompatibilityStatusDetails> FetchCompatibilityStatusDetailsAsync()
        {
            // Returns whatever DataMigrationInfo holds when the task runs. No request is sent from
            // here.
            return Task.Run(() => DataMigrationInfo.CompatibilityStatusDetails);

        }

        /// <summary>
        /// Send Migratioin Information Message to CDM
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <returns></returns>
        public Task SendMigrationInfoAsync(RequestDetails requestArgs)
        {
            // One request is registered to receive both the status and the details responses.
            var allowedMsg = new List<ERequestType>()
                {
                    ERequestType.MigrationInfoStatus,
                    ERequestType.MigrationInfoDetails
                };
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            var request = new BaseCommand()
            {
                MessageId = ECdmHandlerApi.MigrationInfo.ToString(),
                Command = ECdmFlowCommand.SendMigrationInfo.ToString()
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(request));
        }

        /// <summary>
        /// Sending folder tree details to CDM
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <param name="rootDirectory"></param>
        /// <returns></returns>
        public Task SendFolderTreeDetailsAsync(RequestDetails requestArgs, string[] rootDirectory)
        {
            // The command carries no parameters, so the root directories go through shared
            // DataMigrationInfo and are set before the command is queued.
            DataMigrationInfo.RootDirectory = rootDirectory;
            var allowedMsg = new List<ERequestType>()
            {
                ERequestType.MigrationInfoFolderTreeDetailsResponse
            };
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            var request = new BaseCommand()
            {
                MessageId = ECdmHandlerApi.MigrationInfo.ToString(),
                Command = ECdmFlowCommand.SendFolderDeatils.ToString()
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(request));
        }

        /// <summary>
        /// This method sets the drive mapping message to be sent to CDM
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <param name="driveMapping"></param>
        /// <returns></returns>
        public Task SetDriveMappingMessageAsync(RequestDetails requestArgs, List<DriveMapping> driveMapping)
        {
            // Overwrites any drive mapping stored earlier, including one left by
            // SendRecalculateSpaceInfoMessageAsync or SendMigrationStartMessageAsync.
            DataMigrationInfo.DriveMapping = driveMapping;
            var allowedMsg = new List<ERequestType>()
            {
                ERequestType.MigrationInfoSetDriveMapping
            };
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            var request = new BaseCommand()
            {
                MessageId = ECdmHandlerApi.MigrationInfo.ToString(),
                Command = ECdmFlowCommand.SetDriveMapping.ToString()
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(request));
        }

        /// <summary>
        /// Send estimated time to UI on CDM
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <returns></returns>
        public Task SendEstimatedTimeResponseAsync(RequestDetails requestArgs)
        {
            var allowedMsg = new List<ERequestType>()
            {
                ERequestType.MigrationEstimatedTimeResponse
            };
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            var request = new BaseCommand()
            {
                MessageId = ECdmHandlerApi.MigrationInfo.ToString(),
                Command = ECdmFlowCommand.SendEstimatedTimeResponse.ToString()
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(request));
        }

        /// <summary>
        /// Method to send recalculate sapce message.
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <param name="ReScanDrives"></param>
        /// <param name="selectedCommonFiles"></param>
        /// <param name="deselectedCommonFiles"></param>
        /// <param name="drivemapping"></param>
        /// <param name="driveSpaceInfo"></param>
        /// <returns></returns>
        public Task SendRecalculateSpaceInfoMessageAsync(RequestDetails requestArgs, bool ReScanDrives, List<SelectedCommonFiles> selectedCommonFiles, List<DeselectedCommonFiles> deselectedCommonFiles, List<DriveMapping> drivemapping, DriveSpaceInfo driveSpaceInfo)
        {
            try
            {
                // All five inputs are written to DataMigrationInfo before registration. If a later
                // step throws, they stay overwritten even though no command is sent.
                DataMigrationInfo.SelectedCommonFiles = selectedCommonFiles;
                DataMigrationInfo.DeselectedCommonFiles = deselectedCommonFiles;
                DataMigrationInfo.DriveMapping = drivemapping;
                DataMigrationInfo.DriveSpaceInfo = driveSpaceInfo;
                DataMigrationInfo.ReScanDrives = ReScanDrives;
                var allowedMsg = new List<ERequestType>()
            {
                ERequestType.MigrationInfoRecalculateSpaceInformationResponse,
            };
                DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
                var request = new BaseCommand()
                {
                    MessageId = ECdmHandlerApi.MigrationInfo.ToString(),
                    Command = ECdmFlowCommand.SendRecalculateSpaceInfo.ToString()
                };
                return Task.Run(() => MessageRouter.ProcessInternalRequest(request));
            }
            catch (Exception ex)
            {
                Logger.Error($"Data Migration: Exception occurred while sending MigrationEstimatedTime request: " + ex.Message);
                return Task.Run(() =>
                {
                    _dataMigrationErrorsUtility.HandleCDMException();
                });
            }
        }

        /// <summary>
        /// This method for compatibility migration flow
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <returns></returns>
        public Task InitializeCompatibilityMigrationAsync(RequestDetails requestArgs)
        {
            var allowedMsg = new List<ERequestType>
            {
                ERequestType.CompatibilityMigrationResponse
            };
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            var data = new BaseCommand
            {
                MessageId = ECdmHandlerApi.CompatibilityMigration.ToString(),
                Command = ECdmFlowCommand.SendCompatibilty.ToString()
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(data));
        }
        /// <summary>
        /// This method is used to for software installation.
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <param name="userSettings"></param>
        /// <returns></returns>
        public Task InstallApplicationsAsync(RequestDetails requestArgs, List<UserSettings> userSettings)
        {
            var allowedMsg = new List<ERequestType>()
            {
                ERequestType.MigrationInstallApplicationsResponse
            };
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            // Only the user settings are passed, as one parameter keyed by the UserSettings enum
            // name. The ExtendedPrecheck handler id is shared with the closing-applications call,
            // and the Command selects installation.
            var parameters = new List<KeyValuePair<string, object>>() { new KeyValuePair<string, object>(ECdmMigrationDetails.UserSettings.ToString(), userSettings) };
            var data = new BaseCommand
            {
                MessageId = ECdmHandlerApi.ExtendedPrecheck.ToString(),
                Command = ECdmFlowCommand.InstallApllication.ToString(),
                Parameters = parameters
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(data));
        }

        /// <summary>
        /// Send Migration start message to Cdm  
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <returns></returns>
        public Task SendMigrationStartMessageAsync(List<UserSettings> userSettings,
        CdmMigrationCommonFolder cdmMigrationCommonFolder, List<DriveMapping> drivemapping,
                DriveSpaceInfo driveSpaceInfo, bool retry, RequestDetails requestArgs, string sessionId)
        {
            // Retry and the session id are always overwritten. The four inputs below replace
            // stored values only when non-null, so a null keeps what an earlier call stored.
            DataMigrationInfo.Retry = retry;
            DataMigrationConstants.SessionId = sessionId;
            if (userSettings != null)
            {
                DataMigrationInfo.UserSettings = userSettings;
            }
            if (cdmMigrationCommonFolder != null)
            {
                DataMigrationInfo.CdmMigrationCommonFolder = cdmMigrationCommonFolder;
            }

            if (drivemapping != null)
            {
                DataMigrationInfo.DriveMapping = drivemapping;
            }

            if (driveSpaceInfo != null)
            {
                DataMigrationInfo.DriveSpaceInfo = driveSpaceInfo;
            }

            // Here registration and sending both happen on the thread-pool task, whereas most
            // other methods register before they return.
            return Task.Run(() => CheckMigrationRetryFlow(retry, requestArgs));
        }

        /// <summary>
        /// Checking migration retry flow
        /// </summary>
        /// <param name="retry"></param>
        /// <param name="requestArgs"></param>
        private void CheckMigrationRetryFlow(bool retry, RequestDetails requestArgs)
        {
            var allowedMsg = new List<ERequestType>
            {
                ERequestType.MigrationStatus,
                ERequestType.MigrationCompleteOnTarget,
                ERequestType.MigrationStart
            };
            // A retry comes with a new request; the entry of the migration it retries is dropped so
            // that the answers reach the new one.
            var previousMigration = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationStart)).Key;
            // Runs for a first start as well. Any entry still holding MigrationStart from an
            // earlier start is dropped before the new request is added.
            if (previousMigration != null)
            {
                DataMigrationHelper.MigrationInProgress.Remove(previousMigration);
            }
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            BaseCommand data = new()
            {
                MessageId = ECdmHandlerApi.Migration.ToString()
            };
            // Both branches send to the Migration handler id. Only the Command differs:
            // SendMigration for a first start and SendRetryMigration for a retry.
            if (!retry)
            {
                data.Command = ECdmFlowCommand.SendMigration.ToString();
                MessageRouter.ProcessInternalRequest(data);
            }
            else
            {
                data.Command = ECdmFlowCommand.SendRetryMigration.ToString();
                MessageRouter.ProcessInternalRequest(data);
            }

        }
        /// <summary>
        /// Send Migration Stop message on user trigger
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <returns></returns>
        public Task SendMigrationStopMessageAsync(RequestDetails requestArgs)
        {
            // All the work, including registration, runs on the task, so exceptions are handled by
            // the catch inside rather than faulting the task.
            return Task.Run(() => SendMigrationStopMessagetoCDM(requestArgs));
        }

        /// <summary>
        /// This API is responsible for sending ending migration to CDM.
        /// </summary>
        /// <param name="requestArgs"></param>
        private void SendMigrationStopMessagetoCDM(RequestDetails requestArgs)
        {
            try
            {
                Logger.Info("Sent Migration Cancel message to CDM");
                // Clears every tracked message before the stop is registered and sent.
                MessageTracker.UnregisterAll();
                var allowedMsg = new List<ERequestType>
                    {
                        ERequestType.MigrationUIStop
                    };
                DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
                var data = new BaseCommand
                {
                    MessageId = ECdmHandlerApi.Migration.ToString(),
                    Command = ECdmFlowCommand.SendMigrationStop.ToString()
                };
                MessageRouter.ProcessInternalRequest(data);
            }
            catch (Exception ex)
            {
                Logger.Error($"Unable to process MigrationUI -> Stop command " + ex.Message);
                _dataMigrationErrorsUtility.HandleCDMException();
            }
        }
        /// <summary>
        /// This is used to view the migration summary.
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <param name="migrationID"></param>
        /// <returns></returns>
        public Task ViewSummaryAsync(RequestDetails requestArgs, string migrationID)
        {
            var allowedMsg = new List<ERequestType>()
            {
                ERequestType.MigrationReportResponse
            };
            // The migration id travels through DataMigrationInfo. It is set after registration but
            // before the command is queued.
            DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
            DataMigrationInfo.MigrationId = migrationID;
            var request = new BaseCommand()
            {
                MessageId = ECdmHandlerApi.ViewSummary.ToString(),
                Command = ECdmFlowCommand.ViewSummaryReport.ToString()
            };
            return Task.Run(() => MessageRouter.ProcessInternalRequest(request));
        }
        /// <summary>
        /// This is used to view the detailed report.
        /// </summary>
        /// <param name="requestDetails"></param>
        /// <param name="migrationID"></param>
        /// <param name="details"></param>
        /// <param name="reportFolderDetails"></param>
        /// <returns></returns>
        public Task ViewDetailReportAsync(RequestDetails requestDetails, string migrationID, List<string> details, ReportFolderTreeDetailsToCdm reportFolderDetails)
        {
            var allowedMsg = new List<ERequestType>
            {
                ERequestType.MigrationDetailedReportResponse
            };
            // TryAdd leaves an existing entry and its list untouched when the same request details
            // are already registered, and returns false instead of adding.
            DataMigrationHelper.MigrationInProgress.TryAdd(requestDetails, allowedMsg);
            BaseCommand request = new BaseCommand()
            {
                MessageId = ECdmHandlerApi.ViewSummary.ToString(),
                Command = ECdmFlowCommand.ViewDetailedReport.ToString()
            };
            // The report inputs are written after the command is built, but still before it is
            // queued on the task.
            DataMigrationInfo.MigrationId = migrationID;
            DataMigrationInfo.Details = details;
            DataMigrationInfo.ReportFolderTreeDetails = reportFolderDetails;
            return Task.Run(() => MessageRouter.ProcessInternalRequest(request));
        }

        /// <summary>
        /// This is used to expand the detailed report tree.
        /// </summary>
        /// <param name="requestDetails"></param>
        /// <param name="migrationID"></param>
        /// <param name="details"></param>
        /// <param name="reportFolderTreeDetails"></param>
        /// <returns></returns>
        public Task ExpandDetailReportTreeAsync(RequestDetails requestDetails, string migrationID, List<string> details, ReportFolderTreeDetailsToCdm reportFolderTreeDetails)
        {
            var allowedMsg = new List<ERequestType>
            {
                ERequestType.MigrationDetailedReportResponse
            };
            // Same as the detailed report: a repeated request keeps its first entry.
            DataMigrationHelper.MigrationInProgress.TryAdd(requestDetails, allowedMsg);
            // The command carries only the MigrationExpandDetailReportTree handler id. The
            // migration id, details and folder tree go through DataMigrationInfo.
            BaseCommand request = new BaseCommand()
            {
                MessageId = ECdmHandlerApi.MigrationExpandDetailReportTree.ToString()
            };
            DataMigrationInfo.MigrationId = migrationID;
            DataMigrationInfo.Details = details;
            DataMigrationInfo.ReportFolderTreeDetails = reportFolderTreeDetails;
            return Task.Run(() => MessageRouter.ProcessInternalRequest(request));
        }
        /// <summary>
        /// Cancel Migraiton from UI
        /// </summary>
        /// <param name="requestArgs"></param>
        /// <returns></returns>
        public Task CancelMigrationAsync(RequestDetails requestArgs)
        {
            try
            {
                var allowedMsg = new List<ERequestType>
                {
                    ERequestType.MigrationUICancel
                };
                // Registered with Add. A failure here is logged, and HandleCDMException then runs
                // on a thread-pool task.
                DataMigrationHelper.MigrationInProgress.Add(requestArgs, allowedMsg);
                BaseCommand data = new()
                {
                    MessageId = ECdmHandlerApi.Migration.ToString(),
                    Command = ECdmFlowCommand.SendMigrationCancel.ToString()
                };
                return Task.Run(() => MessageRouter.ProcessInternalRequest(data));
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while while Canceling Migration : " + ex.Message);
                return Task.Run(() =>
                {
                    _dataMigrationErrorsUtility.HandleCDMException();
                });
            }
        }
        /// <summary>
        /// This method is used to terminate DataMigration.
        /// </summary>
        /// <returns></returns>
        public Task TerminateDataMigrationAsync()
        {
            try
            {
                // The terminate message is built from CdmCommandTable and given the reason
                // ClientClosing in its header. Only then does ResetState remove the current
                // Migration app state.
                var request = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.CDMTerminateHanlder.MessageID, CdmCommandTable.CDMTerminateHanlder.Command);
                request.MessageHeader.Message[ECdmRequestMessage.TerminatioReason.ToString()] = "ClientClosing";
                ResetState();
                // Unlike every other request here, this one goes through ProcessExternalRequest
                // and runs synchronously on the caller's thread.
                MessageRouter.ProcessExternalRequest(request);
                EventManagerArgs args = new EventManagerArgs(null)
                {
                    EventName = "DisposeAgent",
                    Tag = "DisposeCDMAgent"
                };
                // The agent dispose event is raised on a thread-pool task, after the terminate
                // request has been handed to the router.
                return Task.Run(() => CDMAgent.RaiseEvent("DisposeAgent", this, args, false));
            }
            catch(Exception ex)
            {
                // A failure in the synchronous part is only logged inside the returned task, so
                // callers get a task rather than an exception.
                return Task.Run(() =>
                {
                    Logger.Error("Error occured while terminating CDM: " + ex.Message);
                });
            }
        }

        /// <summary>
        /// Shared by CancelPreCheckAsync and TerminateDataMigrationAsync. Each calls it before
        /// registering or sending its own request.
        /// </summary>
        private void ResetState()
        {
            try
            {
                // Looks up the central data store through the agent and asks it to remove the
                // current app state for a Migration operation from the UI source. A failed lookup
                // or cast is logged and not rethrown.
                var cdsPlugin = PluginResolver.GetExternalPlugin(CDMAgent, typeof(ICentralDataStore), EServiceType.CDS) as ICentralDataStore;
                cdsPlugin.RemoveCurrentAppStateAsync(EOperationType.Migration, EScanSource.UI).GetAwaiter();
            }
            catch (Exception e)
            {
                Logger.Error($"Error while resetting appstate: " + e.Message);
            }
        }
    }
}
