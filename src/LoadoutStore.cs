using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace VoidCrewShipCustomizer
{
    // Player-owned loadouts, one per hull per ship slot, kept in their own JSON file
    // in the game's data folder. Hulls are keyed by ShipGuid. Slot 1 lives in Ships,
    // slot 2 in SecondShips, and every slot beyond in MoreShips, keyed by the slot
    // number. The file also remembers the most recent runs that were custom.
    internal static class LoadoutStore
    {
        private static StoreFile _file;

        // The file existed but couldn't be read this session: load nothing over it and
        // write nothing until the game is restarted.
        private static bool _readOnly;

        // The most runs the file remembers as custom.
        private const int MaxRememberedRuns = 50;

        public static string Folder
        {
            get { return Path.Combine(Application.persistentDataPath, "ShipCustomizer"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(Folder, "custom-loadouts.json"); }
        }

        private static readonly Dictionary<GUIDUnion, HullConfig> Defaults = new Dictionary<GUIDUnion, HullConfig>();

        private static StoreFile File
        {
            get
            {
                if (_file != null) return _file;
                // This runs once per session. Afterwards _file is never null, even after a failed
                // load, so an unreadable file is not retried.
                if (SafeFile.Load(FilePath, "your Custom loadouts", out _file) == SafeFile.ReadResult.Unreadable)
                {
                    _readOnly = true;
                }
                else if (_file != null)
                {
                    Log.Info("Loaded your Custom loadouts from " + FilePath + ".");
                }
                // A file with missing or null maps still works, so callers never null-check them.
                if (_file == null) _file = new StoreFile();
                if (_file.Ships == null) _file.Ships = new Dictionary<string, HullConfig>();
                if (_file.SecondShips == null) _file.SecondShips = new Dictionary<string, HullConfig>();
                if (_file.MoreShips == null) _file.MoreShips = new Dictionary<string, Dictionary<string, HullConfig>>();
                if (_file.CustomRuns == null) _file.CustomRuns = new List<string>();
                return _file;
            }
        }

        // The loadout for a hull in a ship slot. For a second or later ship: my own
        // record if there is one, otherwise the first slot's loadout outside a team
        // match, or the hull's default in one.
        public static HullConfig Get(HullInfo hull, int ship = 1)
        {
            HullConfig stored;
            if (ship >= 2)
            {
                // Returning the stored object itself means edits made by the caller land in the
                // file.
                if (TryGetOwn(hull, ship, out stored)) return stored;
                if (!FleetLink.IsTeamMatch) return Get(hull, 1);
                return Default(hull);
            }
            // The record is normalized in place on every read.
            if (File.Ships.TryGetValue(hull.ShipGuid.AsHex(), out stored) && stored != null) return Normalize(stored);
            // New to this file: the record the game would seat the crew in now, so
            // nothing visibly changes.
            stored = FromGameLoadout(hull, hull.BasePreset);
            // The copy is not marked unsaved here. It reaches the file with the next save.
            File.Ships[hull.ShipGuid.AsHex()] = stored;
            return stored;
        }

        // What the editor edits. Without a record of my own for a later ship, a copy
        // of whatever Get gives for it.
        public static HullConfig GetForEdit(HullInfo hull, int ship)
        {
            if (ship < 2) return Get(hull);
            HullConfig own;
            // Get(hull, 1) returns slot 1's stored record, so without the Clone, editing a later
            // ship would alter slot 1.
            return TryGetOwn(hull, ship, out own) ? own : Get(hull, ship).Clone();
        }

        public static void Set(HullInfo hull, HullConfig config, int ship = 1)
        {
            // The given object is stored as is. For ship 0 or 1 it goes to Ships.
            OwnLayouts(ship, true)[hull.ShipGuid.AsHex()] = config;
            Save();
        }

        // Drop my own record for a hull in a second or later ship slot.
        public static void Forget(HullInfo hull, int ship)
        {
            // Slot 1 is never forgotten. A lookup here doesn't create an empty MoreShips entry,
            // and only an actual removal causes a save.
            var own = ship >= 2 ? OwnLayouts(ship, false) : null;
            if (own != null && own.Remove(hull.ShipGuid.AsHex())) Save();
        }

        // Is there a record of my own for this hull in a second or later ship slot?
        public static bool HasOwn(HullInfo hull, int ship)
        {
            HullConfig own;
            return ship >= 2 && TryGetOwn(hull, ship, out own);
        }

        private static bool TryGetOwn(HullInfo hull, int ship, out HullConfig config)
        {
            config = null;
            var own = OwnLayouts(ship, false);
            if (own == null || !own.TryGetValue(hull.ShipGuid.AsHex(), out config) || config == null) return false;
            Normalize(config);
            return true;
        }

        // The dictionary of own layouts for a ship slot; for slots beyond the second,
        // created on demand when asked to (null otherwise).
        private static Dictionary<string, HullConfig> OwnLayouts(int ship, bool create)
        {
            if (ship <= 1) return File.Ships;
            if (ship == 2) return File.SecondShips;
            Dictionary<string, HullConfig> layouts;
            // MoreShips keys are the slot number as text, for example "3".
            string key = ship.ToString();
            if (!File.MoreShips.TryGetValue(key, out layouts) || layouts == null)
            {
                // Reads never add empty slot maps, so looking something up alone can't change the
                // file.
                if (!create) return null;
                layouts = new Dictionary<string, HullConfig>();
                File.MoreShips[key] = layouts;
            }
            return layouts;
        }

        // A copy of the hull's stock loadout, built once per hull and cached.
        public static HullConfig Default(HullInfo hull)
        {
            HullConfig config;
            // The default is normalized once and cached per ShipGuid. Callers get a clone so they
            // can't alter the cached copy.
            if (!Defaults.TryGetValue(hull.ShipGuid, out config))
            {
                config = FromGameLoadout(hull, hull.BasePreset).Normalized();
                Defaults[hull.ShipGuid] = config;
            }
            return config.Clone();
        }

        // A hull as a game loadout has it: its socketed modules and their upgrades,
        // what its racks hold, and its homunculus.
        public static HullConfig FromGameLoadout(HullInfo hull, ResourceAssets.ShipLoadoutDataDef preset)
        {
            var config = new HullConfig { CopiedFrom = PresetName(preset) };
            ShipLoadout loadout = preset.Asset.ShipLoadout;
            foreach (ShipSocketEntry entry in loadout.Sockets)
            {
                if (entry == null || entry.Module == null || entry.Module.IsNull) continue;
                // Sockets that the hull doesn't have are skipped.
                if (entry.SocketId < 0 || entry.SocketId >= hull.Sockets.Count) continue;
                Option option = Catalog.OptionFor(entry);
                if (option == null)
                {
                    Log.Warn("The " + config.CopiedFrom + " loadout has a module the customizer doesn't know (" + entry + "); it is left out of the copy.");
                    continue;
                }
                config.Slots[entry.SocketId] = option.Code;
                // Contents are recorded only when at least one upgrade is set. The list then holds
                // one entry per upgrade position.
                if (entry.Upgrades != null && entry.Upgrades.Any(u => u != null && !u.IsNull))
                    config.Contents[entry.SocketId] = entry.Upgrades.Select(Catalog.CodeFor).ToList();
            }

            foreach (ShelfInfo shelf in hull.Shelves)
            {
                ShipSocketEntry rack = loadout.CoreSystemSockets.FirstOrDefault(c => c != null && c.SocketId == shelf.CoreIndex);
                List<string> codes = new List<string>();
                // Each rack is sized to the shelf. For example, a 4-slot shelf with 2 preset
                // upgrades gives 2 codes and 2 "". Upgrades beyond the shelf's size are dropped.
                for (int i = 0; i < shelf.Slots.Count; i++)
                    codes.Add(rack != null && rack.Upgrades != null && i < rack.Upgrades.Length ? Catalog.CodeFor(rack.Upgrades[i]) : "");
                config.Storage[shelf.CoreIndex] = codes;
            }

            ResourceAssets.CarryableRef homunculus = loadout.HomunculusOverride;
            config.Homunculus = homunculus != null && !homunculus.IsNull ? "i:" + homunculus.AssetGuid.AsHex() : "";
            return config;
        }

        // A preset's label: its header text if it has one, else the asset's name.
        public static string PresetName(ResourceAssets.ShipLoadoutDataDef preset)
        {
            // Any exception reading the header falls back to the asset name, and then to
            // "loadout".
            try
            {
                string header = preset.LoadoutContextInfo != null ? preset.LoadoutContextInfo.HeaderText : null;
                if (!string.IsNullOrEmpty(header)) return header;
            }
            catch { }
            try { return preset.Asset != null ? preset.Asset.name : "loadout"; }
            catch { return "loadout"; }
        }

        // --- "Was this a custom game?" ---------------------------------------------
        // The most recent custom runs, by session id, oldest first.
        public static void RememberCustomRun(string gameSessionId)
        {
            if (string.IsNullOrEmpty(gameSessionId)) return;
            int existing = File.CustomRuns.IndexOf(gameSessionId);
            // Already most recent: nothing to do - and nothing to write.
            if (existing >= 0 && existing == File.CustomRuns.Count - 1) return;
            // Moving the run to the end keeps the list free of duplicates and ordered by recency.
            // When a 51st run is added, the oldest is dropped.
            if (existing >= 0) File.CustomRuns.RemoveAt(existing);
            File.CustomRuns.Add(gameSessionId);
            while (File.CustomRuns.Count > MaxRememberedRuns) File.CustomRuns.RemoveAt(0);
            Save();
            // This also writes any other edits that are pending at this point.
            Flush(true); // rare (a new run) and worth not losing to a crash
        }

        public static bool WasCustomRun(string gameSessionId)
        {
            return !string.IsNullOrEmpty(gameSessionId) && File.CustomRuns.Contains(gameSessionId);
        }

        // Flushed once edits have settled, not per change.
        private const float SaveDelaySeconds = 1f;
        private static bool _unsaved;
        private static float _unsavedSince;

        // The store file. Fields this build doesn't know are carried through unchanged.
        private sealed class StoreFile
        {
            public int Version = 1;
            public Dictionary<string, HullConfig> Ships = new Dictionary<string, HullConfig>();
            public Dictionary<string, HullConfig> SecondShips = new Dictionary<string, HullConfig>();
            public Dictionary<string, Dictionary<string, HullConfig>> MoreShips = new Dictionary<string, Dictionary<string, HullConfig>>();
            public List<string> CustomRuns = new List<string>();

            [JsonExtensionData]
            public IDictionary<string, JToken> Newer;
        }

        private static HullConfig Normalize(HullConfig config)
        {
            return config.Normalized();
        }

        public static void Save()
        {
            // When already pending, the first timestamp is kept. The delay counts from the first
            // unsaved change, so steady editing is still written about once a second.
            if (_unsaved) return;
            _unsaved = true;
            _unsavedSince = Time.unscaledTime; // unscaled: still counts in the title menu (timeScale 0)
        }

        // called per frame (cheap while clean): writes once edits have settled. now = ignore
        // the delay (scene change, quit).
        public static void Flush(bool now)
        {
            // For example, a change at 10.0 is written on the first Flush at or after 11.0.
            if (!_unsaved || (!now && Time.unscaledTime - _unsavedSince < SaveDelaySeconds)) return;
            // The flag is cleared before writing, so a failed write is retried only after another
            // Save.
            _unsaved = false;
            // Reading File must come before the _readOnly check, because the getter is what sets
            // _readOnly.
            StoreFile file = File;
            if (_readOnly)
            {
                Log.WarnOnce("store read only", "Your Custom loadouts are not saved this session: " + FilePath
                    + " could not be read when the game started.");
                return;
            }
            try
            {
                SafeFile.Write(FilePath, JsonConvert.SerializeObject(file, Formatting.Indented));
            }
            catch (Exception e)
            {
                Log.Failure("Saving the Custom loadouts to " + FilePath, e);
            }
        }

    }
}
