using System;
using System.IO;
using System.Threading;

namespace VoidCrewShipCustomizer
{
    // Reading and writing the customizer's files without ever losing the player's work.
    //
    //  * A file that cannot be read -- because some other program has it open (an
    //    antivirus scanner does, often right when the game starts) or because it
    //    could not be reached -- is left exactly as it is and not touched,
    //    until a later try works. When the game could not read the saved loadouts,
    //    this session behaves as if there were none and will not write the file,
    //    so the player's work stays intact on the disk.
    //  * A file that cannot be understood is copied aside as .broken before the first write
    //    of the session, so its contents are still there to be looked at.
    //  * Writing never leaves the file half-written: Write puts all the text in a
    //    separate file first and then swaps it in, so if the computer is switched off
    //    part way through only the old file, or only the new one, is there, never a
    //    broken one.
    internal static class SafeFile
    {
        public enum ReadResult
        {
            // Read, or there was no file: parse what Read handed back (which is null for
            // a missing file).
            Ok,
            // A file is there but could not be read (locked, unreachable): the caller
            // falls back to the defaults without taking anything away and without ever
            // writing.
            Unreadable
        }

        // Reads path into text. A missing file is not a problem: a previous save that
        // was cut short leaves path + ".tmp" behind, and that beats starting from
        // nothing.
        public static ReadResult Read(string path, out string text)
        {
            // text starts null so every early return, including Unreadable, hands back null rather
            // than a partial read.
            text = null;
            string tmp = path + ".tmp";
            // Only an IOException is retried: five tries in all, 100 ms apart, so about half a
            // second at most. An UnauthorizedAccessException gives up at once, since waiting does
            // not change permissions.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // When both path and path + ".tmp" exist, path wins. The tmp file is then only
                    // what a write left before its swap, and the old file is still complete.
                    if (File.Exists(path)) { text = File.ReadAllText(path); return ReadResult.Ok; }
                    if (File.Exists(tmp))
                    {
                        text = File.ReadAllText(tmp);
                        Log.Warn("Found " + tmp + " without " + Path.GetFileName(path)
                                 + " (a save that was cut short) and used it.");
                    }
                    // With neither file there the result is still Ok, with text null, which
                    // callers treat as "nothing saved yet".
                    return ReadResult.Ok;
                }
                catch (IOException exception)
                {
                    // A cloud-sync or antivirus program may still be holding the file for a moment.
                    if (attempt >= 4)
                    {
                        Log.Error("Could not read " + path + " (" + exception.Message
                                  + "). It is left as it is: changes made this session"
                                  + " won't be saved to it.");
                        return ReadResult.Unreadable;
                    }
                    Thread.Sleep(100);
                }
                catch (UnauthorizedAccessException exception)
                {
                    Log.Error("Could not read " + path + " (" + exception.Message
                              + "). It is left as it is: changes made this session"
                              + " won't be saved to it.");
                    return ReadResult.Unreadable;
                }
            }
        }

        public static void Write(string path, string text)
        {
            // The folder is created on the first save, so a missing folder never stops a write.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            // The tmp file sits beside path, on the same volume, so the swap below replaces the
            // file whole.
            File.WriteAllText(tmp, text);
            // File.Replace keeps the previous contents as path + ".bak". Only the first ever save,
            // when there is no old file, uses Move instead.
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true);
            else File.Move(tmp, path);
        }

        // A file that cannot be understood is kept, so its contents can be looked at
        // afterwards; the next save then starts from what the game showed (nothing).
        public static void KeepBroken(string path)
        {
            // This overwrites any older .broken copy, so only the latest unreadable file is kept.
            // Failures are ignored so that loading goes on with no saved loadouts.
            try { if (File.Exists(path)) File.Copy(path, path + ".broken", true); }
            catch { }
        }
    }
}
