/*
 * Offers the static Log as an object: each property, method and event here forwards to Log, so
 * every instance shares Log's settings, counters and subscriber lists. Changing a setting through
 * one instance changes it for all callers.
 */
using System;
using System.Collections.Generic;

namespace PriroTia.Common
{
    public class LogInstance
    {
        public const string OUTPUT_FOLDER = Log.OUTPUT_FOLDER;

        public bool IncludeTimestamps
        {
            get => Log.IncludeTimestamps;
            set => Log.IncludeTimestamps = value;
        }
        public bool ConsoleOutput
        {
            get => Log.ConsoleOutput;
            set => Log.ConsoleOutput = value;
        }
        public bool FileOutput
        {
            get => Log.FileOutput;
            set => Log.FileOutput = value;
        }
        public static int SuppressionCount
        {
            get => Log.SuppressionCount;
            set => Log.SuppressionCount = value;
        }

        public void Debug(object message) => Log.Debug(message);
        public void Message(object message, bool omitTimestamp = false) => Log.Message(message, omitTimestamp);
        public void Message(object message, LogLevel level, bool omitTimestamp = false) => Log.Message(message, level, omitTimestamp);
        /// <summary>
        /// The suppress argument is not passed on; these three overloads call Log.Error with false,
        /// so the error is always written.
        /// </summary>
        public void Error(object message, bool suppress = false) => Log.Error(message, false);
        public void Error(Exception ex, bool suppress = false) => Log.Error(ex, false);
        public void Error(Exception ex, string message, bool suppress = false) => Log.Error(ex, message, false);

        public void PostEvent(object message, object source, params string[] tags) => Log.PostEvent(message, source, tags);
        public void PostEvent(object message, object source, LogLevel level, params string[] tags) => Log.PostEvent(message, source, level, tags);
        public void PostEvent(object message, object source, LogLevel level = LogLevel.Message, IEnumerable<string> tags = null) => Log.PostEvent(message, source, level, tags);
        public void PostEvent(string message, string source, LogLevel level = LogLevel.Message, IEnumerable<string> tags = null) => Log.PostEvent(message, source, level, tags);

        /// <summary>
        /// Handlers added here sit on the static Log.OnMessage and stay attached after the instance
        /// is gone, until removed.
        /// </summary>
        public event Action<string, LogLevel> OnMessage
        {
            add => Log.OnMessage += value;
            remove => Log.OnMessage -= value;
        }
        /// <summary>
        /// Same forwarding as OnMessage, onto the static Log.EventPosted.
        /// </summary>
        public event Action<Event> EventPosted
        {
            add => Log.EventPosted += value;
            remove => Log.EventPosted -= value;
        }

        public void InvokeOnMessage(object message, LogLevel level, bool omitTimestamp = false) => Log.InvokeOnMessage(message, level, omitTimestamp);
    }
}
