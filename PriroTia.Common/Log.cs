/*
 * Sends log text to the console, to per-level files in a Logs folder beside the executing
 * assembly, and to OnMessage subscribers, and hands structured Event objects to EventPosted
 * subscribers. Write formats each line once and fans it out. File output goes through LogToFile,
 * which resolves the folder on first use and renames the previous run's .log files to .prev. All
 * settings and events are static, so every caller, including LogInstance wrappers, shares one
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace PriroTia.Common
{
    [Serializable]
    public class Event
    {
        /// <summary>
        /// Stamp is the UTC time at construction; in PostEvent that happens inside the background
        /// task, so it can be slightly later than the call.
        /// </summary>
        [JsonProperty(PropertyName = "stamp"), JsonConverter(typeof(Converters.UnixTimestampConverter))]
        public DateTimeOffset Stamp = DateTimeOffset.UtcNow;
        [JsonProperty(PropertyName = "tags")]
        public IEnumerable<string> Tags;
        [JsonProperty(PropertyName = "level")]
        public LogLevel Level;
        [JsonProperty(PropertyName = "message")]
        public string Message;
        [JsonProperty(PropertyName = "source")]
        public string Source;

        public Event()
        { }
    }

    /// <summary>
    ///     Logging facilities.
    ///     You should prefer using this over Console.Write*.
    /// </summary>
    public static class Log
    {
        public const string OUTPUT_FOLDER = "Logs";

        /// <summary>
        /// ConsoleOutput and FileOutput default to false, so nothing reaches the console or files
        /// until a caller enables them.
        /// </summary>
        public static bool IncludeTimestamps { get; set; } = true;
        public static bool ConsoleOutput { get; set; }
        public static bool FileOutput { get; set; }
        public static int SuppressionCount { get; set; }
        /// <summary>
        /// Stays null unless folder resolution fails; then it is set to false and, because Write
        /// prefers it over FileOutput, file logging stays off.
        /// </summary>
        private static bool? OverrideFileOutput { get; set; }

        /// <summary>
        /// Empty until resolved, and left empty on failure, which LogToFile reads as no file
        /// output.
        /// </summary>
        private static string BASE_DIRECTORY = string.Empty;
        private static readonly object BASE_DIRECTORY_LOCK = new object();
        private static volatile bool s_baseDirectoryResolved = false;

        /// <summary>
        /// Resolved once per process using double-checked locking. The flag is set once the work
        /// is done, so no caller reads the directory before it is resolved, and a failure is never
        /// retried and turns file output off for good.
        /// </summary>
        private static string EnsureBaseDirectory()
        {
            if (s_baseDirectoryResolved)
                return BASE_DIRECTORY;

            lock (BASE_DIRECTORY_LOCK)
            {
                if (s_baseDirectoryResolved)
                    return BASE_DIRECTORY;

                try
                {
                    // Any exception from here down to the assignment lands in the outer catch,
                    // which disables file output.
                    string baseDirPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), OUTPUT_FOLDER);

                    if (!Directory.Exists(baseDirPath))
                        Directory.CreateDirectory(baseDirPath);

                    // move all log files to %.prev
                    string[] files = Directory.GetFiles(baseDirPath, "*.log");
                    // Each file has its own catch so one locked file does not stop the others; for
                    // example Debug.log becomes Debug.prev, replacing an older Debug.prev.
                    foreach (string f in files)
                    {
                        try
                        {
                            string previousPath = Path.ChangeExtension(f, "prev");
                            if (File.Exists(previousPath))
                                File.Delete(previousPath);

                            File.Move(f, previousPath);
                        }
                        catch
                        { }
                    }

                    BASE_DIRECTORY = baseDirPath;
                }
                catch
                {
                    BASE_DIRECTORY = string.Empty;
                    OverrideFileOutput = false;
                }

                s_baseDirectoryResolved = true;
            }

            return BASE_DIRECTORY;
        }

        private static void LogToFile(string logName, params string[] entries)
        {
            // The name is the level name from Write; a blank name writes nothing.
            if (string.IsNullOrWhiteSpace(logName))
                return;

            string baseDirectory = EnsureBaseDirectory();

            if (string.IsNullOrEmpty(baseDirectory))
                return;

            string filePath = Path.Combine(baseDirectory, $"{logName}.log");

            try
            {
                // Creates the file if missing and appends each entry as one line; IO failures are
                // dropped.
                File.AppendAllLines(filePath, entries, Encoding.UTF8);
            }
            catch { }
        }

        public static readonly LogInstance Instance = new LogInstance();

        public static void Debug(object message)
            => Write(Console.Out, message, LogLevel.Debug);

        public static void Message(object message, bool omitTimestamp = false)
            => Write(Console.Out, message, LogLevel.Message, omitTimestamp);

        public static void Message(object message, LogLevel level, bool omitTimestamp = false)
            => Write(Console.Out, message, level, omitTimestamp);

        public static void Error(object message, bool suppress = false)
        {
            // A suppressed error's message is discarded; only the counter rises and a debug line
            // is written.
            if (suppress)
            {
                SuppressionCount++;
                Debug("An error was suppressed. Suppression count: " + SuppressionCount);
            }
            else
                Write(Console.Error, message, LogLevel.Error);
        }

        public static void Error(Exception ex, bool suppress = false)
            => Error(ex as object, suppress);

        /// <summary>
        /// The message comes first, then a newline, then the exception's ToString text.
        /// </summary>
        public static void Error(Exception ex, string message, bool suppress = false)
            => Error(message + Environment.NewLine + ex, suppress);

        internal static void Write(TextWriter writer, object message, LogLevel level, bool omitTimestamp = false)
        {
            // A null message, or a ToString returning null, becomes "(null)"; NUL characters
            // become newlines before trimming, so "a\0b " gives "a", a newline and "b".
            string msg = (message?.ToString()?.Replace("\0", Environment.NewLine)?.Trim()) ?? "(null)";

            string line = IncludeTimestamps && !omitTimestamp
                          ? $"[{DateTimeOffset.UtcNow}] " + msg
                          : msg;

            // Console lines get a "> " prefix; Debug and Message write to Console.Out, Error to
            // Console.Error.
            if (ConsoleOutput)
            {
                writer.Write("> ");
                writer.WriteLine(line);
            }
            // The line goes to a file named after the level, such as Error.log.
            if (OverrideFileOutput ?? FileOutput)
                LogToFile(level.GetName(), line);

            try
            {
                // Subscribers get the formatted line whether or not console or file output is on.
                OnMessage?.InvokeSafe(line, level);
            }
            catch { }
        }

        public static void PostEvent(object message, object source, params string[] tags)
            => PostEvent(message, source, LogLevel.Message, tags);
        public static void PostEvent(object message, object source, LogLevel level, params string[] tags)
            => PostEvent(message, source, level, (IEnumerable<string>)tags);
        public static void PostEvent(object message, object source, LogLevel level = LogLevel.Message, IEnumerable<string> tags = null)
        {
            // Non-string messages are serialized to JSON with nulls omitted; a string passed as
            // object becomes a JSON string with its quotes.
            string msg = message == null ? "(null)" : JsonConvert.SerializeObject(message, JSON_SETTINGS);
            string src = source?.ToString() ?? "(null)";

            PostEvent(msg, src, level, tags);
        }

        public static void PostEvent(string message, string source, LogLevel level = LogLevel.Message, IEnumerable<string> tags = null)
        {
            // With no subscribers, no task starts and no Event is built.
            if(EventPosted == null)
                return;

            // Subscribers run in a separate task, so PostEvent returns first and events posted in
            // sequence may reach subscribers in any order.
            Task.Factory.StartNew(() =>
            {
                Event ev = new Event
                {
                    Message = message,
                    Level = level,
                    Source = source,
                    Tags = tags ?? Array.Empty<string>()
                };

                try
                {
                    EventPosted(ev);
                }
                catch (Exception)
                { }
            });
        }

        public static event Action<string, LogLevel> OnMessage;
        public static event Action<Event> EventPosted;

        internal static readonly JsonSerializerSettings JSON_SETTINGS = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Sends colored text to a <see cref="TextWriter"/>.
        /// </summary>
        public static readonly ColorTextWriter StdOutErrorWriter = new ColorTextWriter(Console.Out, ConsoleColor.Red);

        /// <summary>
        /// Sends a message to <see cref="OnMessage"/> event subscribers.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <param name="level">The message's severity.</param>
        /// <param name="omitTimestamp">If <see langword="true"/>, omits the typical timestamp at the start.</param>
        public static void InvokeOnMessage(object message, LogLevel level, bool omitTimestamp = false)
        {
            // Unlike Write, this skips console and file output, ignores IncludeTimestamps, and
            // lets a subscriber's exception reach the caller.
            OnMessage?.Invoke((omitTimestamp ? "" : $"[{DateTimeOffset.UtcNow}] ") + (message?.ToString() ?? "(null)"), level);
        }
    }
}
