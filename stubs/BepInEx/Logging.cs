// Stand-in for BepInEx's logging (BepInEx.Logging): a named log source whose lines go to the
// console and are appended to BepInEx's log file, <BepInExRootPath>/LogOutput.log, each as
// "[Level  :Source] message".
using System;
using System.IO;

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>A new log source with that name.</summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    /// <summary>One named source of log lines.</summary>
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? "";
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + (data ?? "null");
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                string root = Paths.BepInExRootPath;
                if (root == null) return;
                try
                {
                    Directory.CreateDirectory(root);
                    File.AppendAllText(Path.Combine(root, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // A log file that can't be written must not break the caller; the console has
                    // the line.
                    Console.Error.WriteLine("BepInEx: could not write LogOutput.log: " + e.Message);
                }
            }
        }
    }
}
