using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// Loadouts the player saves to re-use later: up to ten per ship. One file in the mod's folder, written once per save through SafeFile like
    /// every other file the mod keeps, so a power cut can not leave it half written or lose it (see SafeFile).
    /// </summary>
    internal static class SavedLoadouts
    {
        /// <summary>How many loadouts can be kept for each ship.</summary>
        public const int SlotCount = 10;

        // Set when the file could not be read when it was first loaded: it is then left as it is instead of being overwritten with one built without it.
        private static SavedFile _file;
        private static bool _readOnly;

        private static string FilePath
        {
            get { return Path.Combine(LoadoutStore.Folder, "saved-loadouts.json"); }
        }

        private static SavedFile File
        {
            get
            {
                if (_file != null) return _file;
                // Even when the file is Unreadable, an empty file is used in memory so Get and All
                // still work; only Write refuses.
                if (SafeFile.Load(FilePath, "your saved loadouts", out _file) == SafeFile.ReadResult.Unreadable) _readOnly = true;
                _file = Normalize(_file);
                return _file;
            }
        }

        public static SavedFile Normalize(SavedFile file)
        {
            if (file == null) file = new SavedFile();
            if (file.Ships == null) file.Ships = new Dictionary<string, List<Saved>>();
            foreach (string key in file.Ships.Keys.ToList())
            {
                List<Saved> list = file.Ships[key];
                // Drops null entries, entries without Config and slots outside 1 to SlotCount. A
                // duplicated slot keeps its last entry in file order. Example: slots 3, 0, 3, 12
                // leave just the second slot 3.
                file.Ships[key] = list == null ? new List<Saved>() : list
                    .Where(s => s != null && s.Config != null && s.Slot >= 1 && s.Slot <= SlotCount)
                    .GroupBy(s => s.Slot).Select(g => g.Last()).OrderBy(s => s.Slot).ToList();
                foreach (Saved saved in file.Ships[key])
                {
                    saved.Config.Normalized();
                    // This lets callers show SavedAt without a null check.
                    if (saved.SavedAt == null) saved.SavedAt = "";
                }
            }

            return file;
        }

        /// <summary>The loadout saved in a slot for this ship, if there is one.</summary>
        public static Saved Get(HullInfo hull, int slot)
        {
            List<Saved> list;
            // Keyed by the ship guid in hex, the same key Save writes under.
            return !File.Ships.TryGetValue(hull.ShipGuid.AsHex(), out list) ? null : list.FirstOrDefault(s => s.Slot == slot);
        }

        /// <summary>Everything saved for this ship, in slot order. A list nobody else can change.</summary>
        public static List<Saved> All(HullInfo hull)
        {
            List<Saved> list;
            // Only the list is copied; the Saved entries in it are the stored ones.
            return File.Ships.TryGetValue(hull.ShipGuid.AsHex(), out list) ? new List<Saved>(list) : new List<Saved>();
        }

        /// <summary>Saves the loadout in a slot, replacing whatever was there.</summary>
        public static bool Save(HullInfo hull, int slot, HullConfig config)
        {
            if (slot < 1 || slot > SlotCount || config == null) return false;
            List<Saved> list;
            if (!File.Ships.TryGetValue(hull.ShipGuid.AsHex(), out list))
            {
                list = new List<Saved>();
                File.Ships[hull.ShipGuid.AsHex()] = list;
            }

            list.RemoveAll(s => s.Slot == slot);
            list.Add(new Saved
            {
                Slot = slot,
                SavedAt = DateTime.Now.ToString("d MMM HH:mm", CultureInfo.InvariantCulture),
                Config = config.Clone().Normalized()
            });
            list.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            // The change stays in memory even when the write fails.
            return Write();
        }

        /// <summary>Empties a slot.</summary>
        public static void Clear(HullInfo hull, int slot)
        {
            List<Saved> list;
            // Writes only when something was actually removed.
            if (File.Ships.TryGetValue(hull.ShipGuid.AsHex(), out list) && list.RemoveAll(s => s.Slot == slot) > 0) Write();
        }

        /// <summary>False when nothing was saved: the file could not be read when the game started, or writing it failed.</summary>
        private static bool Write()
        {
            // File is read first because the first load is what sets _readOnly.
            SavedFile file = File;
            if (_readOnly)
            {
                Log.WarnOnce("saved read only",
                    $"Your saved loadouts are not saved this session: {FilePath} could not be read when the game started.");
                return false;
            }

            try
            {
                SafeFile.Write(FilePath, JsonConvert.SerializeObject(file, Formatting.Indented));
                return true;
            }
            catch (Exception e)
            {
                Log.Failure($"Saving your loadouts to {FilePath}", e);
                return false;
            }
        }

        internal sealed class Saved
        {
            public int Slot;
            public string SavedAt = "";
            public HullConfig Config;

            /// <summary>
            /// Holds fields this version does not know, so they survive being written back.
            /// </summary>
            [JsonExtensionData]
            public IDictionary<string, JToken> Newer;
        }

        internal sealed class SavedFile
        {
            public int Version = 1;
            public Dictionary<string, List<Saved>> Ships = new Dictionary<string, List<Saved>>();

            [JsonExtensionData]
            public IDictionary<string, JToken> Newer;
        }
    }
}
