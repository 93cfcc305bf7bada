/*
 * Keeps each ship type's saved loadouts in one JSON document, keyed by the hex of the hull's ship
 * GUID, with each key holding a list of slot entries. The first read of File loads the document,
 * cleans it with Normalize and caches it, so Get, All, Save and Clear all work on that one
 * in-memory copy. Save and Clear then serialize the whole document again through Write. If loading
 * reported the file unreadable, _readOnly stays set for the session: changes still show in memory,
 * but Write only warns once instead of writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace VoidCrewShipCustomizer
{
    // The customizer can remember up to 10 loadouts per ship type.
    //
    // saved-loadouts.json in LoadoutStore.Folder, written through SafeFile.
    //
    // Slots 1 to SlotCount.
    internal static class SavedLoadouts
    {
        /// <summary>
        /// Normalize drops stored entries outside 1..SlotCount, and Save ignores such slots.
        /// </summary>
        public const int SlotCount = 10;

        internal sealed class Saved
        {
            public int Slot;
            public HullConfig Config;
            /// <summary>
            /// Display text, for example "7 Mar 14:05" from Save's invariant-culture format;
            /// Normalize turns null into "".
            /// </summary>
            public string SavedAt = "";
        }

        internal sealed class SavedFile
        {
            public int Version = 1;
            /// <summary>
            /// Each list holds at most one entry per slot, kept in ascending slot order by
            /// Normalize and Save.
            /// </summary>
            public Dictionary<string, List<Saved>> Ships = new Dictionary<string, List<Saved>>();
        }

        private static string FilePath => Path.Combine(LoadoutStore.Folder, "saved-loadouts.json");
        /// <summary>
        /// Null until the first read of File; nothing here sets it back, so the file is loaded once
        /// per session.
        /// </summary>
        private static SavedFile _file;

        // A file that exists but cannot be read is never overwritten.
        private static bool _readOnly;
        private static SavedFile File
        {
            get
            {
                if (_file != null) return _file;
                // A file that does not parse, is empty or holds null is kept as .broken and its
                // .bak or .tmp brought back, and the next Write leaves that .bak as it is.
                if (SafeFile.Load(FilePath, "your saved loadouts", out _file) == SafeFile.ReadResult.Unreadable)
                {
                    // This is decided only here, and _file is cached afterwards, so one failed
                    // read blocks writing for the rest of the session.
                    _readOnly = true;
                }
                // Normalize turns a null result into an empty document, so an unreadable file
                // looks like no saved loadouts.
                _file = Normalize(_file);
                return _file;
            }
        }

        public static SavedFile Normalize(SavedFile file)
        {
            if (file == null) file = new SavedFile();
            if (file.Ships == null) file.Ships = new Dictionary<string, List<Saved>>();
            // The keys are copied first because assigning file.Ships[key] while enumerating the
            // live key collection can throw.
            foreach (string key in file.Ships.Keys.ToList())
            {
                List<Saved> from = file.Ships[key];
                // Example: a list holding slots 3, 0, 3 and 12 loses 0 and 12 as out of range, and
                // only the second 3 is kept.
                file.Ships[key] = from == null ? new List<Saved>() : from
                    .Where(s => s != null && s.Config != null && s.Slot >= 1 && s.Slot <= SlotCount)
                    .GroupBy(s => s.Slot)                  // two entries for a slot: the later one wins
                    .Select(g => g.Last())
                    .OrderBy(s => s.Slot)
                    .ToList();
                foreach (Saved s in file.Ships[key])
                {
                    s.Config.Normalized();
                    if (s.SavedAt == null) s.SavedAt = "";
                }
            }
            return file;
        }

        public static Saved Get(HullInfo hull, int slot)
        {
            List<Saved> list;
            // Returns null both when this ship type has nothing saved and when the slot is empty.
            if (!File.Ships.TryGetValue(hull.ShipGuid.AsHex(), out list)) return null;
            return list.FirstOrDefault(s => s.Slot == slot);
        }

        public static List<Saved> All(HullInfo hull)
        {
            List<Saved> list;
            // Returns a shallow copy, so callers cannot reorder or shrink the cached list, though
            // the Saved objects are shared.
            return File.Ships.TryGetValue(hull.ShipGuid.AsHex(), out list) ? list.ToList() : new List<Saved>();
        }

        public static void Save(HullInfo hull, int slot, HullConfig config)
        {
            // Bad input is ignored silently and nothing is written.
            if (slot < 1 || slot > SlotCount || config == null) return;
            List<Saved> list;
            if (!File.Ships.TryGetValue(hull.ShipGuid.AsHex(), out list))
            {
                list = new List<Saved>();
                File.Ships[hull.ShipGuid.AsHex()] = list;
            }
            // Removing before adding overwrites an occupied slot, and the sort below keeps the
            // slot order that Normalize set.
            list.RemoveAll(s => s.Slot == slot);
            list.Add(new Saved
            {
                Slot = slot,
                SavedAt = DateTime.Now.ToString("d MMM HH:mm", CultureInfo.InvariantCulture),
                Config = config.Clone().Normalized()
            });
            list.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            Write();
        }

        public static void Clear(HullInfo hull, int slot)
        {
            List<Saved> list;
            if (!File.Ships.TryGetValue(hull.ShipGuid.AsHex(), out list)) return;
            // The file is rewritten only when a slot was actually removed.
            if (list.RemoveAll(s => s.Slot == slot) > 0) Write();
        }

        private static void Write()
        {
            // Reading File first makes sure the load has happened and _readOnly is settled before
            // it is checked.
            SavedFile file = File;
            if (_readOnly)
            {
                Log.WarnOnce("saved read only",
                             "Your saved loadouts are not saved this session: " + FilePath
                             + " could not be read when the game started.");
                return;
            }
            try
            {
                // A failed write is logged, not thrown; the change stays in memory for this
                // session.
                SafeFile.Write(FilePath, JsonConvert.SerializeObject(file, Formatting.Indented));
            }
            catch (Exception e) { Log.Failure("Saving your loadouts to " + FilePath, e); }
        }
    }
}
