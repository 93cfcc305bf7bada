using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// A JSON file that is read once and written again every time it changes. It must not come through a power cut or a game crash half
    /// written, and it must not be thrown away just because it does not parse:
    ///
    /// - Loading keeps an unreadable file aside as "&lt;name&gt;.broken" and then tries the ".bak" and ".tmp" copies an earlier save left.
    ///   A file that could not be read at all is reported as Unreadable, so the caller can leave it alone.
    /// - Writing goes to a temporary file, is flushed, and then replaces the file, keeping the last good copy as "&lt;name&gt;.bak". A file
    ///   that did not read cleanly is replaced without pushing that ".bak" aside.
    /// </summary>
    internal static class SafeFile
    {
        /// <summary>What Load ran into.</summary>
        public enum ReadResult
        {
            /// <summary>Read, found to be missing (normal on the first run), read from a ".tmp" a cut-short save left, or started afresh after the file was kept as ".broken".</summary>
            Ok,

            /// <summary>The file could not be read at all; the caller should not write over it this session.</summary>
            Unreadable
        }

        /// <summary>Files that did not parse when they were loaded. Their next write does not keep them as ".bak". Compared without regard to case.</summary>
        private static readonly HashSet<string> Damaged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads a JSON file through JSON.NET. A missing file gives null and Ok. One that reads but does not parse is kept as ".broken", and then
        /// its ".bak" and ".tmp" copies are tried in that order; when none of them parses, value stays null and the result is still Ok. Unreadable
        /// is only returned when the file could not be read at all.
        /// </summary>
        public static ReadResult Load<T>(string path, string what, out T value) where T : class
        {
            value = null;
            // Unreadable returns before anything is marked or copied, so a locked file is neither
            // kept as ".broken" nor replaced later.
            if (Read(path, out string text) == ReadResult.Unreadable)
            {
                return ReadResult.Unreadable;
            }

            if (text == null || TryParse(text, out value))
            {
                // A file that is not there yet is the normal state: it is only written once there is something worth saving.
                return ReadResult.Ok;
            }

            // This has to be marked before any Write, so the next save does not push this
            // unparsable text into ".bak" over the last good copy.
            Damaged.Add(path);
            // This is a copy, not a move: the damaged file stays under its own name until the next
            // Write replaces it.
            KeepBroken(path);
            Log.Error($"Could not understand {path} ({what}); it is kept as {Path.GetFileName(path)}.broken.");

            // The ".bak" holds the copy from before the last save; a ".tmp" is what a save that was cut short left behind.
            foreach (string copy in new[] { path + ".bak", path + ".tmp" })
            {
                // Damaged stays set even when a copy is brought back, so the next Write leaves the
                // ".bak" this may have come from untouched.
                if (TryReadText(copy, out string backedUp) && TryParse(backedUp, out value))
                {
                    Log.Warn($"Brought back {what} from {Path.GetFileName(copy)}, the copy from before the last save.");
                    return ReadResult.Ok;
                }
            }

            // value is null here. Callers such as SavedLoadouts.Normalize then build an empty file
            // in its place.
            Log.Error($"No earlier copy of {what} could be read either, so it starts fresh.");
            return ReadResult.Ok;
        }

        /// <summary>Parses the text through JSON.NET; false when it is empty, does not parse or parses into null.</summary>
        private static bool TryParse<T>(string text, out T value) where T : class
        {
            value = null;
            // A zero-length or whitespace-only file counts as not parsing, so it is kept as
            // ".broken" too.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            try
            {
                // The JSON text "null" gives null here and counts as a failure as well.
                value = JsonConvert.DeserializeObject<T>(text);
            }
            catch (Exception e)
            {
                Log.Verbose($"Could not read JSON: {e.Message}");
            }

            return value != null;
        }

        /// <summary>A file exactly as it stands, or null when there is none or it could not be read.</summary>
        private static bool TryReadText(string path, out string text)
        {
            text = null;
            try
            {
                if (File.Exists(path)) text = File.ReadAllText(path);
            }
            catch (Exception e)
            {
                Log.Verbose($"Could not read {path}: {e.Message}");
            }

            return text != null;
        }

        /// <summary>The path's own text, or what a save that was cut short left at its ".tmp". A file another program holds is tried five times, a tenth of a second apart, before it is reported as Unreadable; one that access is denied to is reported at once.</summary>
        public static ReadResult Read(string path, out string text)
        {
            text = null;
            string tmp = path + ".tmp";
            const int attempts = 5;
            // At most four waits of 100 ms (0.4 s), because the last attempt never sleeps.
            for (int tried = 0; tried < attempts; tried++)
            {
                try
                {
                    // The file itself wins over a ".tmp", since the ".tmp" may be a write that
                    // stopped partway.
                    if (File.Exists(path))
                    {
                        text = File.ReadAllText(path);
                        return ReadResult.Ok;
                    }
                    if (File.Exists(tmp))
                    {
                        text = File.ReadAllText(tmp);
                        Log.Warn($"Found {tmp} without {Path.GetFileName(path)} (a save that was cut short) and used it.");
                        return ReadResult.Ok;
                    }
                    return ReadResult.Ok; // nothing there yet: the normal state for a file that is only saved once there is something to say
                }
                catch (IOException e)
                {
                    if (tried + 1 >= attempts)
                    {
                        Log.Error($"Could not read {path} ({e.Message}). It is left as it is: changes made this session won't be saved to it.");
                        return ReadResult.Unreadable;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                catch (UnauthorizedAccessException e)
                {
                    // Waiting does not change a denied access, so this fails without retrying.
                    Log.Error($"Could not read {path} ({e.Message}). It is left as it is: changes made this session won't be saved to it.");
                    return ReadResult.Unreadable;
                }
            }

            // Never reached: the last attempt always returns.
            return ReadResult.Ok;
        }

        /// <summary>
        /// Writes the text without a byte order mark to a temporary file, flushes it to disk, and then puts it in the file's place. The previous
        /// copy is kept as ".bak", unless it did not read cleanly when it was loaded: then it is already kept as ".broken" and the last good ".bak"
        /// stays as it is.
        /// </summary>
        public static void Write(string path, string text)
        {
            // On the first save the mod's folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            // FileMode.Create truncates a ".tmp" that an earlier save left behind.
            using (FileStream stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // The bytes must reach the disk before the names are swapped. Otherwise a power
                // cut just after the swap could leave an empty or partial file under the real
                // name.
                stream.Flush(flushToDisk: true);
            }

            // File.Replace needs an existing destination, so a first save moves the ".tmp" into
            // place instead.
            if (!File.Exists(path))
            {
                File.Move(tmp, path);
                Damaged.Remove(path);
                return;
            }

            if (Damaged.Contains(path))
            {
                // No backup name: the damaged text survives only as ".broken", and the existing
                // ".bak" stays the last good copy.
                File.Replace(tmp, path, null, true);
                Damaged.Remove(path);
                return;
            }

            File.Replace(tmp, path, path + ".bak", true);
        }

        /// <summary>Copies the file (or, when it is missing, its ".tmp") to "&lt;name&gt;.broken", replacing an older one. Failures are ignored.</summary>
        public static void KeepBroken(string path)
        {
            try
            {
                // Same order Read uses: the file first, then the ".tmp" it would have fallen back
                // to.
                string source = File.Exists(path) ? path : File.Exists(path + ".tmp") ? path + ".tmp" : null;
                if (source != null)
                {
                    // Only the latest damaged copy is kept.
                    File.Copy(source, path + ".broken", true);
                }
            }
            catch
            {
            }
        }
    }
}
