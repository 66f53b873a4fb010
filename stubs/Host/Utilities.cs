// Stand-in for the host's Torritix.DordeTor.Client.Utilities (and .Contracts): JSON converters,
// the message tracker, the process launcher, proxy and image helpers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Utilities.Contracts;

namespace Torritix.DordeTor.Client.Utilities.Contracts
{
    public interface IMessageTracker
    {
        void Register(EMessageTrackerkey key, Action onTimeout, int seconds);
        void UnRegister(EMessageTrackerkey key);
        void ResetProgress(EMessageTrackerkey key);
        void UnregisterAll();
    }

    public interface ILaunchProcessArguments
    {
        string ExePath { get; set; }
        string Arguments { get; set; }
        bool WaitForExit { get; set; }
    }

    public interface IServiceWindowLauncher
    {
        bool LaunchProcessAndReadStdOutput(ILaunchProcessArguments arguments, string userName);
    }

    public interface IDllImports
    {
    }
}

namespace Torritix.DordeTor.Client.Utilities
{
    /// <summary>Holds the static helpers that the plug-in imports with "using static".</summary>
    public static class LocalizedMessageProvider
    {
    }

    /// <summary>Reads JSON strings, numbers and booleans into a string property.</summary>
    public class StringConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => reader.TryGetInt64(out long number) ? number.ToString() : reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonTokenType.True => "true",
            JsonTokenType.False => "false",
            JsonTokenType.Null => null,
            _ => throw new JsonException($"Cannot read {reader.TokenType} as a string")
        };

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);
    }

    /// <summary>Reads JSON booleans and the strings "true"/"false" into a bool property.</summary>
    public class BooleanConverter : JsonConverter<bool>
    {
        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
        {
            JsonTokenType.True => true,
            JsonTokenType.False => false,
            JsonTokenType.String when bool.TryParse(reader.GetString(), out bool value) => value,
            _ => throw new JsonException($"Cannot read {reader.TokenType} as a boolean")
        };

        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) => writer.WriteBooleanValue(value);
    }

    /// <summary>Calls a registered callback once when its key is not unregistered in time.</summary>
    public class MessageTracker : IMessageTracker
    {
        private readonly Dictionary<EMessageTrackerkey, (Timer Timer, TimeSpan Limit)> tracked = new();

        public void Register(EMessageTrackerkey key, Action onTimeout, int seconds)
        {
            lock (tracked)
            {
                UnRegister(key);
                var limit = HostSettings.Seconds(seconds);
                var timer = new Timer(_ =>
                {
                    lock (tracked)
                    {
                        if (!tracked.Remove(key))
                        {
                            return;
                        }
                    }
                    onTimeout();
                });
                tracked[key] = (timer, limit);
                timer.Change(limit, Timeout.InfiniteTimeSpan);
            }
        }

        public void UnRegister(EMessageTrackerkey key)
        {
            lock (tracked)
            {
                if (tracked.Remove(key, out var entry))
                {
                    entry.Timer.Dispose();
                }
            }
        }

        public void ResetProgress(EMessageTrackerkey key)
        {
            lock (tracked)
            {
                if (tracked.TryGetValue(key, out var entry))
                {
                    entry.Timer.Change(entry.Limit, Timeout.InfiniteTimeSpan);
                }
            }
        }

        public void UnregisterAll()
        {
            lock (tracked)
            {
                foreach (var key in new List<EMessageTrackerkey>(tracked.Keys))
                {
                    UnRegister(key);
                }
            }
        }
    }

    public class LaunchProcessArguments : ILaunchProcessArguments
    {
        public string ExePath { get; set; }
        public string Arguments { get; set; }
        public bool WaitForExit { get; set; }
    }

    /// <summary>Starts a program with its arguments; its standard input is kept for the caller.</summary>
    public class ServiceWindowLauncher : IServiceWindowLauncher
    {
        /// <summary>The program started last.</summary>
        public static Process LastProcess { get; private set; }

        public bool LaunchProcessAndReadStdOutput(ILaunchProcessArguments arguments, string userName)
        {
            var process = Process.Start(new ProcessStartInfo(arguments.ExePath, arguments.Arguments.Trim()) { UseShellExecute = false, RedirectStandardInput = true });
            LastProcess = process;
            if (arguments.WaitForExit)
            {
                process.WaitForExit();
            }
            return process != null;
        }
    }

    public class DllImports : IDllImports
    {
    }

    public static class ProxyUtility
    {
        public static WebProxy ConvertProxyToWebProxy(Proxy proxy)
        {
            if (proxy == null || string.IsNullOrEmpty(proxy.ProxyAddress))
            {
                return new WebProxy();
            }
            var webProxy = new WebProxy(proxy.ProxyAddress, proxy.ProxyPort);
            if (!string.IsNullOrEmpty(proxy.ProxyUserName))
            {
                webProxy.Credentials = new NetworkCredential(proxy.ProxyUserName, proxy.ProxySecretCode);
            }
            return webProxy;
        }
    }

    public static class ImageUtility
    {
        /// <summary>The image file as Base64 text; empty when the file does not exist.</summary>
        public static string ImageToBase64String(string path) => File.Exists(path) ? Convert.ToBase64String(File.ReadAllBytes(path)) : string.Empty;
    }
}

namespace Torritix.DordeTor.Client.UIMessageProvider
{
    public static class JsonFileWriter
    {
        public static void WriteJsonFileData(string path, Dictionary<string, object> data) => File.WriteAllText(path, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
    }
}
