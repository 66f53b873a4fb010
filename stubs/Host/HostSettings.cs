// Stand-in support: the settings of the host stand-ins, read from hostsettings.json beside the
// binaries, or from the file named by the DORDETOR_HOST_SETTINGS environment variable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.AgentContracts
{
    /// <summary>Install and program-data folders, device, proxy and app settings of this machine.</summary>
    public class HostSettings
    {
        private static HostSettings current;

        public string InstallDir { get; set; } = ".";
        public string ProgramDataDir { get; set; } = "programdata";
        public string ServiceTag { get; set; }
        public string OSLocale { get; set; } = "en-US";
        public Proxy Proxy { get; set; } = new();
        public Dictionary<string, string> AppSettings { get; set; } = new();

        /// <summary>Multiplies every time limit of the stand-ins; 1 means real seconds.</summary>
        public double TimeScale { get; set; } = 1;

        /// <summary>The settings in force, read once.</summary>
        public static HostSettings Current => current ??= Load();

        /// <summary>Converts a time limit in seconds to a span, scaled by <see cref="TimeScale"/>.</summary>
        public static TimeSpan Seconds(int seconds) => TimeSpan.FromSeconds(seconds * Current.TimeScale);

        private static HostSettings Load()
        {
            string file = Environment.GetEnvironmentVariable("DORDETOR_HOST_SETTINGS");
            if (string.IsNullOrEmpty(file))
            {
                file = Path.Combine(AppContext.BaseDirectory, "hostsettings.json");
            }
            var settings = JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(file));
            string baseDir = Path.GetDirectoryName(Path.GetFullPath(file));
            settings.InstallDir = Path.GetFullPath(Path.Combine(baseDir, settings.InstallDir));
            settings.ProgramDataDir = Path.GetFullPath(Path.Combine(baseDir, settings.ProgramDataDir));
            settings.ServiceTag ??= Environment.MachineName;
            Directory.CreateDirectory(settings.ProgramDataDir);
            return settings;
        }
    }
}
