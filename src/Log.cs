using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace VoidCrewShipCustomizer
{
    // BepInEx already stamps each line with the plugin id, so messages carry no prefix.
    internal static class Log
    {
        private static ManualLogSource _source;
        public static void Init(ManualLogSource source) { _source = source; }

        /// <summary>
        /// Init must run first. Until then _source is null and every call throws.
        /// </summary>
        public static void Info(string message) { _source.LogInfo(message); }
        public static void Warn(string message) { _source.LogWarning(message); }
        public static void Error(string message) { _source.LogError(message); }

        // shown only when verbose logging is switched on in the settings
        public static void Verbose(string message)
        {
            // A null setting means verbose output stays off.
            if (Settings.VerboseLogging != null && Settings.VerboseLogging.Value)
                _source.LogInfo("[verbose] " + message);
        }

        private static readonly HashSet<string> OnceKeys = new HashSet<string>();
        private static readonly Dictionary<string, int> FailureCounts = new Dictionary<string, int>();

        // For things that can happen again and again: the same facts every time
        // mustn't be a flood of identical log lines.
        public static void InfoOnce(string key, string message)
        {
            // InfoOnce and WarnOnce share one key set, so a key used with both logs only the first
            // message.
            if (OnceKeys.Add(key)) Info(message);
        }

        public static void WarnOnce(string key, string message)
        {
            if (OnceKeys.Add(key)) Warn(message);
        }

        // Log the first failure of an operation in full, then only a count at the
        // 10th and every 1000th occurrence.
        public static void Failure(string operation, Exception e)
        {
            int n;
            // A new operation starts at 0 because TryGetValue leaves n as 0.
            FailureCounts.TryGetValue(operation, out n);
            FailureCounts[operation] = ++n;
            if (n == 1) { Error(operation + " failed: " + e); return; }
            // Lines are logged at 1, 10, 1000, 2000 and so on. Counts are kept per operation
            // string, so the file path in it separates the counters.
            if (n == 10 || n % 1000 == 0) Error(operation + " has now failed " + n + " times. Latest: " + e.GetType().Name + ": " + e.Message);
        }
    }
}
