// The start: a short host program that does the host's part and no more. It builds the agent
// stand-in with its plug-ins, loads DataMigrationPlugin, passes it one typed UI request per line of
// standard input and prints every response the plug-in raises. It does not open the offer check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.DataMigration;

namespace DataMigration.Example
{
    public static class Program
    {
        /// <summary>
        /// Used only when printing responses and results, so enums appear by name; JSON typed as an
        /// argument is read without these options.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

        /// <summary>The host's offer check; closed unless a caller opens it before Main.</summary>
        public static PolicyManager Policy { get; } = new();

        /// <summary>One command per member of the plug-in's published interface.</summary>
        private static readonly Dictionary<string, MethodInfo> Commands = typeof(IDataMigration).GetMethods()
            .Concat(typeof(IFrameworkPlugin).GetMethods().Where(m => m.Name is nameof(IFrameworkPlugin.GetAgentPluginInfo) or nameof(IFrameworkPlugin.GetServiceTypeAsync)))
            .Where(m => !m.IsSpecialName && m.Name != nameof(IDataMigration.NotifyAsync))
            .ToDictionary(m => m.Name.EndsWith("Async") ? m.Name[..^5] : m.Name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs one session. The response handler is attached before the plug-in starts, so
        /// responses raised while starting are printed too. Each input line becomes one call on the
        /// plug-in. After the loop, the migration is terminated and the plug-in stopped. The exit
        /// code is always 0.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            LogManager.Echo = Console.Out;
            var agent = new Agent(new CentralDataStore(), Policy, new Warranty());
            var plugin = new DataMigrationPlugin(agent);
            // Prints the ids of the requests a response answers ("none" for a null entry, empty
            // brackets for a null list), its progress, the run-time type of its data, and that
            // data as JSON, which reads "null" when there is none.
            plugin.ResponseEvent += (sender, response) => Console.WriteLine($"response [{string.Join(",", response.RequestDetails?.Select(r => r?.RequestId ?? "none") ?? Array.Empty<string>())}] progress={response.Progress} {response.ResponseData?.GetType().Name ?? "(no data)"} {JsonSerializer.Serialize(response.ResponseData, Json)}");
            plugin.OnStartPlugin();
            agent.PluginManager.RaisePluginsStarted(plugin);
            Console.WriteLine("DataMigration plug-in started; type 'help' for the commands, 'quit' to end.");
            int requestNumber = 0;
            string line;
            // The loop ends at end of input as well as on "quit" with surrounding spaces allowed,
            // so piped input also reaches the shutdown below.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = Split(line);
                if (words.Count == 0)
                {
                    continue;
                }
                // "help" must be typed exactly; any other word is looked up in Commands ignoring
                // letter case.
                if (words[0] == "help")
                {
                    foreach (var command in Commands)
                    {
                        Console.WriteLine(Usage(command.Key, command.Value));
                    }
                    continue;
                }
                // Command names are the interface method names with a trailing "Async" cut off, so
                // TerminateDataMigrationAsync is typed as TerminateDataMigration. Accessors, event
                // members and NotifyAsync are not commands.
                if (!Commands.TryGetValue(words[0], out var method))
                {
                    Console.WriteLine($"error: unknown command '{words[0]}'; type 'help'");
                    continue;
                }
                try
                {
                    // The counter rises before the arguments are checked. The first request is
                    // therefore ui-1, and a line rejected for bad arguments still uses up a
                    // number.
                    var request = new RequestDetails { RequestId = "ui-" + ++requestNumber, ScanSource = EScanSource.UI };
                    var values = Arguments(method, words.Skip(1).ToList(), request);
                    // Invoke wraps an exception thrown by the method in TargetInvocationException,
                    // which the last catch unwraps. An exception from an awaited task arrives
                    // unwrapped, so an ArgumentException from the plug-in also prints the usage
                    // line.
                    object result = method.Invoke(plugin, values);
                    if (result is Task task)
                    {
                        await task;
                        // A Task<T> result is read through reflection because T is known only at
                        // run time; a non-generic Task gives null.
                        result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
                    }
                    // The request id is shown only when the method took the request details;
                    // otherwise "-" is shown, although the counter still advanced.
                    string requestId = method.GetParameters().Any(p => p.ParameterType == typeof(RequestDetails)) ? request.RequestId : "-";
                    // An async method declared as returning Task can run as a
                    // Task<VoidTaskResult>, whose Result carries nothing, so that case prints no
                    // result.
                    Console.WriteLine($"sent {method.Name} as request {requestId}" + (result == null || result.GetType().Name == "VoidTaskResult" ? string.Empty : ": " + JsonSerializer.Serialize(result, Json)));
                }
                catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
                {
                    Console.WriteLine($"error: {ex.Message}{Environment.NewLine}usage: {Usage(words[0], method)}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
                }
            }
            // Shutdown first ends any migration, then stops the plug-in and polls every 50 ms
            // until it reports Stopped. There is no time limit on this wait.
            await plugin.TerminateDataMigrationAsync();
            plugin.OnStopPlugin();
            while (plugin.PluginExecutionState != Torritix.Client.Framework.Interfaces.DataContracts.EnumContracts.EPluginExecutionState.Stopped)
            {
                await Task.Delay(50);
            }
            return 0;
        }

        /// <summary>
        /// Lists only the parameters the user types, leaving out RequestDetails ones because
        /// Arguments fills them. A method Foo(string id, bool all, RequestDetails r) shows as "Foo
        /// &lt;id:word&gt; &lt;all:true|false&gt;".
        /// </summary>
        private static string Usage(string name, MethodInfo method) => string.Join(" ", new[] { name }.Concat(method.GetParameters().Where(p => p.ParameterType != typeof(RequestDetails)).Select(p => $"<{p.Name}:{Describe(p.ParameterType)}>")));

        private static string Describe(Type type) => type == typeof(string) ? "word" : type == typeof(bool) ? "true|false" : type == typeof(string[]) || type == typeof(List<string>) ? "a,b,c" : "json";

        /// <summary>Converts the words to the method's arguments; the request details are filled in.</summary>
        private static object[] Arguments(MethodInfo method, List<string> words, RequestDetails request)
        {
            var parameters = method.GetParameters();
            // The word count must equal the number of typed parameters. A mismatch throws
            // ArgumentException, which Main reports together with the usage line.
            if (words.Count != parameters.Count(p => p.ParameterType != typeof(RequestDetails)))
            {
                throw new ArgumentException("wrong number of arguments");
            }
            int next = 0;
            // next advances only for typed parameters, so words are taken in parameter order with
            // the RequestDetails slots skipped. ToArray runs the lazy Select once, in order.
            return parameters.Select(p => p.ParameterType == typeof(RequestDetails) ? request : Convert(words[next++], p.ParameterType)).ToArray();
        }

        /// <summary>
        /// bool.Parse takes true or false in any letter case and throws FormatException otherwise.
        /// A list word "a,,b" gives two items. The word "null" gives null only for JSON-typed
        /// parameters, and an enum inside JSON must be given as its number.
        /// </summary>
        private static object Convert(string word, Type type) =>
            type == typeof(string) ? word
            : type == typeof(bool) ? bool.Parse(word)
            : type == typeof(string[]) ? word.Split(',', StringSplitOptions.RemoveEmptyEntries)
            : type == typeof(List<string>) ? word.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
            : word == "null" ? null : JsonSerializer.Deserialize(word, type);

        /// <summary>Splits a line into words; a JSON object or array stays one word.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            int depth = 0;
            bool quoted = false;
            // A quote toggles quoted mode, and a bracket outside quotes changes depth; whitespace
            // ends a word only at depth 0 outside quotes. Quotes and brackets stay in the word, so
            // `Set {"a": [1, 2]} x` gives Set, {"a": [1, 2]} and x.
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && (c == '{' || c == '['))
                {
                    depth++;
                }
                else if (!quoted && (c == '}' || c == ']'))
                {
                    // An unmatched closing bracket makes depth negative, after which whitespace no
                    // longer splits the rest of the line.
                    depth--;
                }
                if (char.IsWhiteSpace(c) && depth == 0 && !quoted)
                {
                    // Runs of whitespace add no empty words, so a blank line gives an empty list,
                    // which Main skips.
                    if (word.Length > 0)
                    {
                        words.Add(word.ToString());
                        word.Clear();
                    }
                    continue;
                }
                word.Append(c);
            }
            // Adds the last word, which has no whitespace after it.
            if (word.Length > 0)
            {
                words.Add(word.ToString());
            }
            return words;
        }
    }
}
