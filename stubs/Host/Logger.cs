// Stand-in for the host's Torritix.DordeTor.Client.Logger: writes to <ProgramDataDir>/logs/host.log,
// and errors also to standard error.
using System;
using System.IO;
using Torritix.DordeTor.Client.AgentContracts;

namespace Torritix.DordeTor.Client.Logger
{
    public interface ILogger
    {
        void Info(string message);
        void Debug(string message);
        void Error(string message);
    }

    public static class LogManager
    {
        private static readonly object syncObject = new();

        /// <summary>Where information lines are also written, when set (the start program's console).</summary>
        public static TextWriter Echo { get; set; }

        public static ILogger GetLogger(Type type, object repository = null) => new FileLogger(type.Name);

        private sealed class FileLogger(string name) : ILogger
        {
            public void Info(string message)
            {
                Write("INFO", message);
                Echo?.WriteLine($"log: [{name}] {message}");
            }

            public void Debug(string message) => Write("DEBUG", message);

            public void Error(string message)
            {
                Write("ERROR", message);
                Console.Error.WriteLine($"[{name}] {message}");
            }

            private void Write(string level, string message)
            {
                string folder = Path.Combine(HostSettings.Current.ProgramDataDir, "logs");
                lock (syncObject)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "host.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{name}] {message}{Environment.NewLine}");
                }
            }
        }
    }
}
