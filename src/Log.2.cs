using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// Shipping diagnostics: nothing to say once everything works, so the usual
    /// run leaves almost no output. Warnings and errors always show; everything
    /// that would confirm a healthy step is <see cref="Verbose"/> and only
    /// written with the verbose logging setting on.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Never cleared, so "once" means once per process.
        /// </summary>
        private static readonly HashSet<string> OnceKeys = new HashSet<string>();
        private static readonly Dictionary<string, int> FailureCounts = new Dictionary<string, int>();
        private static ManualLogSource _source;

        /// <summary>
        /// Info, Warn, Error and Verbose need Init first; otherwise _source is null and they throw.
        /// </summary>
        public static void Init(ManualLogSource source) => _source = source;

        public static void Info(string message) => _source.LogInfo(message);
        public static void Warn(string message) => _source.LogWarning(message);
        public static void Error(string message) => _source.LogError(message);

        /// <summary>Step-by-step detail, written with the logging option on.</summary>
        public static void Verbose(string message)
        {
            // Before the setting is bound, VerboseLogging is null and nothing is written.
            if (Settings.VerboseLogging != null && Settings.VerboseLogging.Value)
                _source.LogInfo("[verbose] " + message);
        }

        /// <summary>A message for a condition that can arrive every frame, at
        /// most once per run. key identifies the message, not its content.</summary>
        public static void InfoOnce(string key, string message)
        {
            if (OnceKeys.Add(key)) Info(message);
        }

        /// <summary>Warning variant of <see cref="InfoOnce"/>: user-facing
        /// messages kept to one per run.</summary>
        public static void WarnOnce(string key, string message)
        {
            if (OnceKeys.Add(key)) Warn(message);
        }

        /// <summary>The same operation failing again and again: the full error
        /// the first time, then a line saying how many times it has failed at
        /// the tenth and every thousandth failure, and nothing in between.</summary>
        public static void Failure(string operation, Exception e)
        {
            // A missing key leaves n at 0, so the first failure counts as 1.
            FailureCounts.TryGetValue(operation, out var n);
            FailureCounts[operation] = ++n;
            // Failures 1, 10, 1000, 2000, … are logged. Failures 2–9 and 11–999 are silent.
            if (n == 1) Error(operation + " failed: " + e);
            else if (n == 10 || n % 1000 == 0)
                Error(operation + " has now failed " + n + " times. Latest: " + e.GetType().Name + ": " + e.Message);
        }
    }
}
