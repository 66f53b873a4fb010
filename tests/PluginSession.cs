using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;
using Torritix.DordeTor.Client.Plugin.DataMigration;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>
    /// Drives the plug-in as the host does: the agent stand-in with its plug-ins, OnStartPlugin,
    /// requests through the public members and answers read from ResponseEvent. The plug-in launches
    /// the CDM stand-in itself.
    /// </summary>
    public sealed class PluginSession : IDisposable
    {
        public static readonly string ProgramData = Path.Combine(Path.GetTempPath(), "dordetor-tests-" + Environment.ProcessId);
        public static readonly string CdmLog = Path.Combine(AppContext.BaseDirectory, "CDM", "cdm.log");
        private readonly List<MessageResponse> responses = new();
        private readonly long cdmLogStart = File.Exists(CdmLog) ? new FileInfo(CdmLog).Length : 0;
        private int requestCount;

        /// <summary>Points the host stand-ins at a test folder, with time limits scaled down.</summary>
        [ModuleInitializer]
        internal static void UseTestSettings()
        {
            Directory.CreateDirectory(ProgramData);
            string file = Path.Combine(ProgramData, "hostsettings.json");
            File.WriteAllText(file, JsonSerializer.Serialize(new { InstallDir = AppContext.BaseDirectory, ProgramDataDir = ProgramData, OSLocale = "en-US", TimeScale = 0.01, AppSettings = new Dictionary<string, string>() }));
            Environment.SetEnvironmentVariable("DORDETOR_HOST_SETTINGS", file);
        }

        public PluginSession(bool openOffer = true, object cdmSettings = null)
        {
            ResetMigrationState();
            File.Delete(Store.StoreFile);
            // A time limit tracked for an earlier session must not answer into this one.
            MigrationDependencyResolver.Initialize.GetService<IMessageTracker>().UnregisterAll();
            string settingsFile = Path.Combine(ProgramData, "cdmsettings.json");
            var settings = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CDM", "cdmsettings.json")));
            foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(cdmSettings ?? new { })))
            {
                settings[key] = value;
            }
            File.WriteAllText(settingsFile, JsonSerializer.Serialize(settings));
            Environment.SetEnvironmentVariable("TORRITIX_CDM_SETTINGS", settingsFile);
            Policy.SetFeatureAvailable(EFeatureName.DataMigration, openOffer);
            Plugin = new DataMigrationPlugin(Agent);
            Plugin.ResponseEvent += (sender, response) =>
            {
                lock (responses)
                {
                    responses.Add(response);
                    Monitor.PulseAll(responses);
                }
            };
            Plugin.OnStartPlugin();
            Agent.PluginManager.RaisePluginsStarted(Plugin);
        }

        /// <summary>Gives the plug-in's static migration state its first values, as in a new process.</summary>
        private static void ResetMigrationState()
        {
            foreach (var property in typeof(DataMigrationInfo).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                property.SetValue(null, property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null);
            }
            DataMigrationInfo.Component = "Migration";
            DataMigrationInfo.CertificatePath = string.Empty;
            DataMigrationInfo.Details = new();
            DataMigrationInfo.IsNewPCForDataMigration = true;
            DataMigrationInfo.WarningList = new() { ECdmErrorCategory.Success };
            DataMigrationInfo.IgnoreBatteryNetworkEvents = true;
            DataMigrationInfo.CompatibilityStatusDetails = new() { IsCompatabiltyStageCompleted = ECdmCompatibilityStatus.Uncompleted };
            DataMigrationInfo.PreCheckDetails = new();
            DataMigrationInfo.NetworkBatteryStatusDetails = new();
        }

        // One agent for the whole run, as in the host: the plug-in's singletons keep the plug-ins
        // they resolved from it.
        public static PolicyManager Policy { get; } = new();
        public static CentralDataStore Store { get; } = new();
        public static Agent Agent { get; } = new(Store, Policy, new Warranty());
        public DataMigrationPlugin Plugin { get; }
        public Process Cdm => ServiceWindowLauncher.LastProcess;

        public RequestDetails NewRequest() => new() { RequestId = "request-" + Interlocked.Increment(ref requestCount), ScanSource = EScanSource.UI };

        /// <summary>Waits for the first response (from now on or already seen) that matches.</summary>
        public MessageResponse WaitFor(Func<MessageResponse, bool> match, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (responses)
            {
                while (true)
                {
                    var found = responses.FirstOrDefault(match);
                    if (found != null)
                    {
                        return found;
                    }
                    var left = deadline - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "No matching response; got: " + string.Join(" | ", responses.Select(Describe)));
                    Monitor.Wait(responses, left);
                }
            }
        }

        /// <summary>Waits for the answer of type T to the given request.</summary>
        public T WaitFor<T>(RequestDetails request, int seconds = 20) => (T)WaitFor(r => r.RequestDetails?.Contains(request) == true && r.ResponseData is T, seconds).ResponseData;

        /// <summary>How many responses so far match.</summary>
        public int Count(Func<MessageResponse, bool> match)
        {
            lock (responses)
            {
                return responses.Count(match);
            }
        }

        /// <summary>Whether a matching response arrives within the time.</summary>
        public bool Sees(Func<MessageResponse, bool> match, int seconds)
        {
            try
            {
                WaitFor(match, seconds);
                return true;
            }
            catch (Xunit.Sdk.TrueException)
            {
                return false;
            }
        }

        public static string Describe(MessageResponse r) => $"{r.RequestDetails?.FirstOrDefault()?.RequestId ?? "null"}:{r.Progress}:{r.ResponseData?.GetType().Name}:{JsonSerializer.Serialize(r.ResponseData)}";

        /// <summary>How often the CDM received the message since this session began.</summary>
        public int CdmReceived(string messageId, string command)
        {
            using var log = new FileStream(CdmLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            log.Position = cdmLogStart;
            return Regex.Matches(new StreamReader(log).ReadToEnd(), $"Received {messageId}->{command} ").Count;
        }

        /// <summary>The pairing code the CDM wrote to its log last.</summary>
        public static string PairingCode() => Regex.Matches(File.ReadAllText(CdmLog), "Pairing code: ([0-9]+)").Last().Groups[1].Value;

        /// <summary>Starts the migration and waits for the precheck answer.</summary>
        public PrecheckMigrationResponseData Initialize()
        {
            var request = NewRequest();
            Plugin.InitializeMigrationAsync(request).Wait();
            return WaitFor<PrecheckMigrationResponseData>(request);
        }

        /// <summary>Pairs with the CDM's old PC using the code the CDM shows, after a good precheck.</summary>
        public PairingConfirmationData Pair(string code = null)
        {
            Assert.True(Initialize().Success);
            var codeRequest = NewRequest();
            Plugin.CDMVerificationCodeRequestAsync(codeRequest).Wait();
            WaitFor<PairingVerificationCodeRequestData>(codeRequest);
            var confirmation = NewRequest();
            Plugin.VerificationCodeResponseAsync(confirmation, code ?? PairingCode()).Wait();
            return WaitFor<PairingConfirmationData>(confirmation);
        }

        /// <summary>Pairs, runs the compatibility step and answers with its result.</summary>
        public CompatibilityMigrationResponseData Compatibility()
        {
            Assert.True(Pair().PairingStatus);
            var request = NewRequest();
            Plugin.InitializeCompatibilityMigrationAsync(request).Wait();
            return WaitFor<CompatibilityMigrationResponseData>(request);
        }

        /// <summary>Runs the steps up to migration info and answers with its details.</summary>
        public MigrationInfoDetailsData MigrationInfo()
        {
            Compatibility();
            var request = NewRequest();
            Plugin.SendMigrationInfoAsync(request).Wait();
            return WaitFor<MigrationInfoDetailsData>(request);
        }

        /// <summary>Runs every step before the migration, then starts it on the given folders.</summary>
        public RequestDetails StartMigration(params string[] folders)
        {
            MigrationInfo();
            var install = NewRequest();
            Plugin.InstallApplicationsAsync(install, null).Wait();
            WaitFor<InstallApplicationResponseData>(install);
            var settings = new List<UserSettings> { new() { Settings = new() { new() { Name = "Wallpaper", Selected = true } } } };
            var request = NewRequest();
            Plugin.SendMigrationStartMessageAsync(settings, new CdmMigrationCommonFolder { SelectedPath = folders.ToList() }, null, null, false, request, "session-1").Wait();
            return request;
        }

        public void Dispose()
        {
            if (Cdm != null && !Cdm.HasExited)
            {
                Cdm.Kill();
                Cdm.WaitForExit();
            }
            // The host stops a plug-in once: a second stop would run in the background into the
            // next test and stop the server and delete the certificate that test has just made.
            if (Plugin.PluginExecutionState == Torritix.Client.Framework.Interfaces.DataContracts.EnumContracts.EPluginExecutionState.Stopped)
            {
                return;
            }
            Plugin.OnStopPlugin();
            // The plug-in stops in the background; the server it stops is shared with the next test.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (Plugin.PluginExecutionState != Torritix.Client.Framework.Interfaces.DataContracts.EnumContracts.EPluginExecutionState.Stopped && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }
        }
    }
}
