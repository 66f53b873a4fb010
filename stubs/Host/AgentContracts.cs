// Stand-in for the host's Torritix.DordeTor.Client.AgentContracts: the agent that holds the host's
// plug-ins, and the plug-ins the data-migration plug-in asks for (data store, policy manager,
// warranty). The data store keeps its records in a JSON file under the program-data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public class PluginsStartedEventArgs(IEnumerable<IFrameworkPlugin> changedPlugins) : EventArgs
    {
        public IEnumerable<IFrameworkPlugin> ChangedPlugins { get; } = changedPlugins;
    }

    /// <summary>Tells the plug-ins which of them have been started.</summary>
    public class PluginManager
    {
        public event EventHandler<PluginsStartedEventArgs> PluginsStarted;

        public void RaisePluginsStarted(params IFrameworkPlugin[] plugins) => PluginsStarted?.Invoke(this, new PluginsStartedEventArgs(plugins));
    }

    public interface IAgent
    {
        PluginManager PluginManager { get; }
        IReadOnlyList<object> Plugins { get; }
        void RaiseEvent(string eventName, object sender, EventManagerArgs args, bool waitForHandlers);
    }

    /// <summary>The host's agent: its plug-ins and its events.</summary>
    public class Agent(params object[] plugins) : IAgent
    {
        public PluginManager PluginManager { get; } = new();
        public IReadOnlyList<object> Plugins { get; } = plugins;

        /// <summary>True once a plug-in raised "DisposeAgent".</summary>
        public bool IsDisposed { get; private set; }

        public void RaiseEvent(string eventName, object sender, EventManagerArgs args, bool waitForHandlers)
        {
            if (eventName == "DisposeAgent")
            {
                IsDisposed = true;
            }
        }
    }

    public enum EFeaurePath { DataMigration }

    public static class FolderPath
    {
        /// <summary>The feature's folder under program data, created when missing.</summary>
        public static string GetFolderPath(EFeaurePath feature, string programDataDir) => Directory.CreateDirectory(Path.Combine(programDataDir, feature.ToString())).FullName;
    }

    public interface ICentralDataStore
    {
        Task<InstallDetails> GetInstallDetailsAsync();
        Task<DeviceDetails> GetDeviceDetailsAsync();
        Task<Proxy> GetProxyAsync();
        Task<string> GetAppSettingsValueAsync(EAppSetting setting);
        Task SaveCurrentAppStateAsync(StateInfo stateInfo);
        Task RemoveCurrentAppStateAsync(EOperationType operationType, EScanSource scanSource);
        Task<bool> SaveCdmDataMigrationAsync(CdmDataMigration migration);
        Task<bool> SaveDataMigrationSettingsAsync(DataMigrationSettings settings);
        Task<bool> SaveDataMigrationCommonFilesAsync(DataMigrationCommonFiles commonFiles);
    }

    /// <summary>What the data store keeps in its JSON file.</summary>
    public class DataStoreContent
    {
        public StateInfo AppState { get; set; }
        public List<CdmDataMigration> Migrations { get; set; } = new();
        public List<DataMigrationSettings> Settings { get; set; } = new();
        public List<DataMigrationCommonFiles> CommonFiles { get; set; } = new();
    }

    /// <summary>Central data store: settings from <see cref="HostSettings"/>, records in datastore.json.</summary>
    public class CentralDataStore : ICentralDataStore
    {
        private readonly object syncObject = new();

        public string StoreFile => Path.Combine(HostSettings.Current.ProgramDataDir, "datastore.json");

        public Task<InstallDetails> GetInstallDetailsAsync() => Task.FromResult(new InstallDetails { InstallDir = HostSettings.Current.InstallDir, ProgramDataDir = HostSettings.Current.ProgramDataDir });

        public Task<DeviceDetails> GetDeviceDetailsAsync() => Task.FromResult(new DeviceDetails { ServiceTag = HostSettings.Current.ServiceTag, OSLocale = HostSettings.Current.OSLocale });

        public Task<Proxy> GetProxyAsync() => Task.FromResult(HostSettings.Current.Proxy);

        public Task<string> GetAppSettingsValueAsync(EAppSetting setting) => Task.FromResult(HostSettings.Current.AppSettings.GetValueOrDefault(setting.ToString()));

        public Task SaveCurrentAppStateAsync(StateInfo stateInfo) => Update(content => content.AppState = stateInfo);

        public Task RemoveCurrentAppStateAsync(EOperationType operationType, EScanSource scanSource) => Update(content => content.AppState = null);

        /// <summary>Adds the record, or updates the fields of the one with the same id that the record sets.</summary>
        public async Task<bool> SaveCdmDataMigrationAsync(CdmDataMigration migration)
        {
            await Update(content =>
            {
                var saved = content.Migrations.FirstOrDefault(m => m.Id == migration.Id);
                if (saved == null)
                {
                    content.Migrations.Add(migration);
                    return;
                }
                saved.MigrationStatus = migration.MigrationStatus;
                saved.EndDate = migration.EndDate;
                saved.TimeElapsedInSeconds = migration.TimeElapsedInSeconds;
                saved.SourcePC = migration.SourcePC ?? saved.SourcePC;
                saved.MigrationReportPath = migration.MigrationReportPath ?? saved.MigrationReportPath;
            });
            return true;
        }

        public async Task<bool> SaveDataMigrationSettingsAsync(DataMigrationSettings settings)
        {
            await Update(content => content.Settings.Add(settings));
            return true;
        }

        public async Task<bool> SaveDataMigrationCommonFilesAsync(DataMigrationCommonFiles commonFiles)
        {
            await Update(content => content.CommonFiles.Add(commonFiles));
            return true;
        }

        /// <summary>Reads what the store holds.</summary>
        public DataStoreContent Read()
        {
            lock (syncObject)
            {
                return File.Exists(StoreFile) ? JsonSerializer.Deserialize<DataStoreContent>(File.ReadAllText(StoreFile)) : new DataStoreContent();
            }
        }

        private Task Update(Action<DataStoreContent> change)
        {
            lock (syncObject)
            {
                var content = Read();
                change(content);
                File.WriteAllText(StoreFile, JsonSerializer.Serialize(content, new JsonSerializerOptions { WriteIndented = true }));
            }
            return Task.CompletedTask;
        }
    }

    public interface IPolicyManager
    {
        Task<bool> GetFeatureStateAsync(EFeatureName featureName, ELaunchContext launchContext);
    }

    /// <summary>
    /// The offer (entitlement) check. No offer service is reachable, so every feature is "not
    /// available" until a test's own call to <see cref="SetFeatureAvailable"/> says otherwise.
    /// </summary>
    public class PolicyManager : IPolicyManager
    {
        private readonly HashSet<EFeatureName> available = new();

        /// <summary>For tests only: opens or closes a feature.</summary>
        public void SetFeatureAvailable(EFeatureName featureName, bool isAvailable)
        {
            if (isAvailable)
            {
                available.Add(featureName);
            }
            else
            {
                available.Remove(featureName);
            }
        }

        public Task<bool> GetFeatureStateAsync(EFeatureName featureName, ELaunchContext launchContext) => Task.FromResult(available.Contains(featureName));
    }

    public interface IWarranty
    {
        Task<WarrantyDetails> GetWarrantyAsync();
        Task<CdmSubcription> GetCDMSubscriptionDetailsAsync();
    }

    /// <summary>No warranty service is reachable: no warranty details and no subscription.</summary>
    public class Warranty : IWarranty
    {
        public Task<WarrantyDetails> GetWarrantyAsync() => Task.FromResult<WarrantyDetails>(null);

        public Task<CdmSubcription> GetCDMSubscriptionDetailsAsync() => Task.FromResult<CdmSubcription>(null);
    }
}
