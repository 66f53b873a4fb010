/*
 * Starts the migration executable from the install folder as the logged-in user, and checks
 * whether it is already running. LaunchCDMProcessAsync gets the central data store from the plugin
 * resolver and builds the path to the executable. It launches only if the file exists and its
 * signing certificate validates, passing the OS locale, certificate path, local websocket address,
 * UI client session and a copy flag on the command line. IsCDMEXERunningAsync matches running
 * processes first by name, then by full path against the same install location. Both methods log
 * any exception and return false instead of throwing.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.DataMigration;
using Torritix.DordeTor.Client.Plugin.DataMigration.Helper;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.WebSocketServer;
using Torritix.DordeTor.Client.Diagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Torritix.DordeTor.Client.DataMigration
{
    [SupportedOSPlatform("windows")]
    public  class LaunchCdmUtility : ILaunchCdmUtility
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(LaunchCdmUtility));

        #region Properties

        /// <summary>
        /// Service Window Launch 
        /// these are used to launch CDM as user which is currently logged in. 
        /// </summary>
        public IServiceWindowLauncher ServiceWindowLauncher { get; set; }
        /// <summary>
        /// Launch Process Arguments 
        /// </summary>
        public ILaunchProcessArguments LaunchProcessArguments { get; set; }

        /// <summary>
        /// Used to get the client session  
        /// </summary>
        public IMessageRouterManager MessageRouterManager { get; set; }

        /// <summary>
        /// defines the Certificate utility 
        /// </summary>
        private ICertificateUtility CertificateUtility { get; set; }

        /// <summary>
        /// defines the flow manager 
        /// </summary>
        public IFlowManager FlowManager { get; set; }

        /// <summary>
        /// Defines the plugin resolver
        /// </summary>
        private IPluginResolver PluginResolver { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// The constructor only stores its dependencies. Both public methods use PluginResolver,
        /// and only the launch path uses CertificateUtility, ServiceWindowLauncher and
        /// LaunchProcessArguments.
        /// </summary>
        public LaunchCdmUtility(IServiceWindowLauncher serviceWindowLauncher, ILaunchProcessArguments launchprocesArgs,
            IMessageRouterManager messageRouter, IFlowManager flowManager,
            IPluginResolver pluginResolver, ICertificateUtility certificateUtility)
        {
            ServiceWindowLauncher = serviceWindowLauncher;
            LaunchProcessArguments = launchprocesArgs;
            MessageRouterManager = messageRouter;
            FlowManager = flowManager;
            PluginResolver = pluginResolver;
            CertificateUtility = certificateUtility;
        }

        #endregion

        #region Invoke 

        /// <summary>
        /// This method is used to Launch CDM Process
        /// </summary>
        public async Task<bool> LaunchCDMProcessAsync()
        {
            // Stays false unless every check passes and the launcher reports success, so a missing
            // file, a failed certificate check or an exception all return false.
            bool isCdmLaunched = false;
            try
            {
                // If the resolved plugin is not an ICentralDataStore, `as` yields null. The next
                // call then throws and the catch returns false.
                ICentralDataStore centralDataStore = PluginResolver.GetExternalPlugin(DataMigrationPlugin.CDMAgent, typeof(ICentralDataStore), EServiceType.Plugin) as ICentralDataStore;
                StringBuilder arguments = new StringBuilder();
                Logger.Info("Launching CDM process started");
                // The path is the install directory, then CDMDIRNAME, then CDMEXENAME with ".exe"
                // added. IsCDMEXERunningAsync builds the same path to compare running processes.
                string cdmpath = Path.Combine((await centralDataStore.GetInstallDetailsAsync()).InstallDir, DataMigrationConstants.CDMDIRNAME);
                string cdmPath = Path.Combine(cdmpath, DataMigrationConstants.CDMEXENAME + ".exe");
                Logger.Debug("CDM Process Path: " + cdmPath);
                if (File.Exists(cdmPath))
                {
                    // The check runs only after the file is known to exist. If validation fails,
                    // nothing is launched and only an error is logged.
                    if (IsValidCertificate(["BRAMETO LLC"], cdmPath))
                    {
                        IWebSocketServerManager webSocketServerManager = MigrationDependencyResolver.Initialize.GetService<IWebSocketServerManager>();
                        var websocketurl = "127.0.0.1:" + webSocketServerManager.WSSPort;
                        DeviceDetails deviceDetails = await centralDataStore.GetDeviceDetailsAsync();
                        var oslocale = deviceDetails.OSLocale.ToString();
                        bool isCopyFile = false;
                        // An unset or unparsable setting leaves the flag false: "True" parses to
                        // true, while "yes" fails TryParse and falls back to false.
                        if (!Boolean.TryParse(await centralDataStore.GetAppSettingsValueAsync(EAppSetting.IsCopyFileFromCompatibilityScanResult), out isCopyFile))
                        {
                            isCopyFile = false;
                        }
                        // Builds one string with a leading space and five space-separated values
                        // in this order: locale, certificate path, websocket address,
                        // DataMigrationUI session, copy flag.
                        arguments.Append(" " + oslocale + " " + DataMigrationInfo.CertificatePath + " " + websocketurl + " " + MessageRouterManager.GetClientSession(EClientSource.DataMigrationUI) + " " + isCopyFile.ToString());
                        // The log repeats the arguments but puts asterisks where the client
                        // session goes.
                        Logger.Info("Arguments: " + " " + oslocale + " " + DataMigrationInfo.CertificatePath + " " + websocketurl + " **** " + isCopyFile.ToString());
                        Logger.Debug("Launch CDM Started from Path: " + cdmPath);
                        LaunchProcessArguments.ExePath = cdmPath;
                        LaunchProcessArguments.Arguments = arguments.ToString();
                        // The launch does not wait for the process to finish, so the result only
                        // reflects whether the launcher started it.
                        LaunchProcessArguments.WaitForExit = false;
                        isCdmLaunched = ServiceWindowLauncher.LaunchProcessAndReadStdOutput(LaunchProcessArguments, "");
                    }
                    else
                    {
                        Logger.Error("Validate Certificate for CDM exe is Failure");
                    }
                }
                else
                {
                    Logger.Debug("File not found : " + cdmPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error : Failed to launch the CDM process, " + ex.Message);
            }
            return isCdmLaunched;
        }

        /// <summary>
        /// Validate the certificates
        /// </summary>
        private bool IsValidCertificate(List<string> certificateList, string filepath)
        {
            return CertificateUtility.ValidateFileCertificate(filepath, certificateList);
        }

        /// <summary>
        /// This method is used to check  CDM exe is already running or not
        /// </summary>
        public async Task<bool> IsCDMEXERunningAsync()
        {
            try
            {
                ICentralDataStore centralDataStore = PluginResolver.GetExternalPlugin(DataMigrationPlugin.CDMAgent, typeof(ICentralDataStore), EServiceType.Plugin) as ICentralDataStore;
                // Process names are matched without the ".exe" extension, which is why CDMEXENAME
                // is passed bare here.
                Process[] cdmProcessList = Process.GetProcessesByName(DataMigrationConstants.CDMEXENAME);
                if (cdmProcessList.Length == 0)
                {
                    return false;
                }
                InstallDetails installDetails = await centralDataStore.GetInstallDetailsAsync();
                // The same path the launch uses: the CDM folder inside the install folder.
                string cdmInstallDirPath = Path.Combine(installDetails.InstallDir, Path.Combine(DataMigrationConstants.CDMDIRNAME, DataMigrationConstants.CDMEXENAME + ".exe"));
                // Matches when any same-named process was started from the install path, compared
                // case-insensitively. If reading a process's MainModule throws, the catch returns
                // false, even when another process would have matched.
                return cdmProcessList.Any(cdmProcess => cdmProcess.MainModule.FileName.Equals(cdmInstallDirPath, StringComparison.InvariantCultureIgnoreCase));
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occured while checking CDM exe is running or not :  " + ex.Message);
                return false;
            }
        }
        #endregion
    }
}
