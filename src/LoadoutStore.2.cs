using System;
using System.Collections.Generic;
using System.Linq;
using Client.Player.Interactions;
using ResourceAssets;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// Everything the mod saves, and the game loadouts turned into that format.
    ///
    /// The save is ShipCustomizer/custom-loadouts.json under
    /// Application.persistentDataPath. It holds your layouts per ship listing
    /// (first, second, and further ones), each keyed by the hull's ship guid
    /// hex, and the ids of the runs played with your Custom layout.
    /// </summary>
    internal static class LoadoutStore
    {
        /// <summary>
        /// How many of your runs the mod remembers as run with your layout.
        /// The oldest drops out first.
        /// </summary>
        private const int MaxRememberedRuns = 50;

        /// <summary>The file as carried on disk (what FilePath holds).</summary>
        private sealed class StoreFile
        {
            public int Version = 1;
            /// <summary>
            /// Ships and SecondShips are keyed by the hull's ship guid hex. MoreShips is keyed by
            /// the listing number as a string ("3", "4", …).
            /// </summary>
            public Dictionary<string, HullConfig> Ships = new Dictionary<string, HullConfig>();
            public Dictionary<string, HullConfig> SecondShips = new Dictionary<string, HullConfig>();
            public Dictionary<string, Dictionary<string, HullConfig>> MoreShips
                = new Dictionary<string, Dictionary<string, HullConfig>>();

            /// <summary>The game session ids of the runs played with your
            /// Custom layout, oldest first.</summary>
            public List<string> CustomRuns = new List<string>();
        }

        private static StoreFile _file;

        /// <summary>Not saved: a file that is on disk but could not be read must
        /// not be filled in and written back over (see <see cref="File"/>).</summary>
        private static bool _readOnly;

        /// <summary>Where the save lives.</summary>
        public static string Folder => System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "ShipCustomizer");
        private static string FilePath => System.IO.Path.Combine(Folder, "custom-loadouts.json");

        /// <summary>The store, read from disk on first use.</summary>
        private static StoreFile File
        {
            get
            {
                if (_file != null)
                    return _file;
                // When the file is unreadable, an empty store is used for the session but never
                // saved. A file that does not parse, is empty or holds null is kept as .broken and
                // its .bak or .tmp brought back; the next Write leaves that .bak as it is.
                if (SafeFile.Load(FilePath, "your Custom loadouts", out _file) == SafeFile.ReadResult.Unreadable)
                    _readOnly = true;
                else if (_file != null)
                    Log.Info("Loaded your Custom loadouts from " + FilePath + ".");
                // Fills in collections the file left null or lacked, so no caller needs a null
                // check.
                _file ??= new StoreFile();
                _file.Ships ??= new Dictionary<string, HullConfig>();
                _file.SecondShips ??= new Dictionary<string, HullConfig>();
                _file.MoreShips ??= new Dictionary<string, Dictionary<string, HullConfig>>();
                _file.CustomRuns ??= new List<string>();
                return _file;
            }
        }

        /// <summary>
        /// The layout a hull will have for a ship listing: your own one for
        /// it if there is one. For second and later listings without one, the
        /// hull's default in a team match and the first listing's layout
        /// otherwise; for the first listing, a layout made from the hull's
        /// base preset.
        /// </summary>
        public static HullConfig Get(HullInfo hull, int ship = 1)
        {
            if (ship >= 2)
            {
                if (TryGetOwn(hull, ship, out var own))
                    return own;
                // Get(hull) returns the first listing's stored object itself, not a copy.
                return FleetLink.IsTeamMatch ? Default(hull) : Get(hull);
            }
            if (File.Ships.TryGetValue(hull.ShipGuid.AsHex(), out var config) && config != null)
                return Normalize(config);
            // Made from the preset and held in memory. It reaches disk only with a later Save.
            config = FromGameLoadout(hull, hull.BasePreset);
            File.Ships[hull.ShipGuid.AsHex()] = config;
            return config;
        }

        /// <summary>
        /// The layout to open the Custom page on: the first listing's layout,
        /// or for a later listing your own layout for it, otherwise a copy of
        /// what <see cref="Get"/> gives.
        /// </summary>
        public static HullConfig GetForEdit(HullInfo hull, int ship)
        {
            if (ship < 2) return Get(hull);
            // The clone keeps edits to a later listing's fallback from writing into the first
            // listing's stored layout.
            return TryGetOwn(hull, ship, out var own) ? own : Get(hull, ship).Clone();
        }

        public static void Set(HullInfo hull, HullConfig config, int ship = 1)
        {
            // create is on, so a third or later listing gets its dictionary.
            OwnLayouts(ship, true)[hull.ShipGuid.AsHex()] = config;
            Save();
        }

        /// <summary>
        /// Forget your own layout for one ship listing, so Get falls back to
        /// its default. Only second and later listings are forgotten.
        /// </summary>
        public static void Forget(HullInfo hull, int ship)
        {
            // The first listing is never removed, so Forget on it does nothing.
            var layouts = ship >= 2 ? OwnLayouts(ship, false) : null;
            if (layouts != null && layouts.Remove(hull.ShipGuid.AsHex()))
                Save();
        }

        /// <summary>Whether you have your own layout for this second or later
        /// ship listing.</summary>
        public static bool HasOwn(HullInfo hull, int ship)
            => ship >= 2 && TryGetOwn(hull, ship, out _);

        private static bool TryGetOwn(HullInfo hull, int ship, out HullConfig config)
        {
            config = null;
            var layouts = OwnLayouts(ship, false);
            if (layouts != null && layouts.TryGetValue(hull.ShipGuid.AsHex(), out config) && config != null)
            {
                // Stored layouts are repaired in place each time they are read.
                Normalize(config);
                return true;
            }
            return false;
        }

        /// <summary>Your layouts for a ship listing; with
        /// <paramref name="create"/> off, null for a third or later listing
        /// that has none yet.</summary>
        private static Dictionary<string, HullConfig> OwnLayouts(int ship, bool create)
        {
            // Listing numbers of 1 or below, including 0 and negatives, use the first listing.
            if (ship <= 1)
                return File.Ships;
            if (ship == 2)
                return File.SecondShips;
            if (!File.MoreShips.TryGetValue(ship.ToString(), out var layouts) || layouts == null)
            {
                if (!create) return null;
                layouts = new Dictionary<string, HullConfig>();
                File.MoreShips[ship.ToString()] = layouts;
            }
            return layouts;
        }

        // Per GUID (not per preset): edits of one ship's loadout don't end up
        // on another ship that happens to be set up the same way.
        private static readonly Dictionary<GUIDUnion, HullConfig> Defaults = new Dictionary<GUIDUnion, HullConfig>();

        /// <summary>
        /// The hull's default layout, made once from its base preset; a copy
        /// each time.
        /// </summary>
        public static HullConfig Default(HullInfo hull)
        {
            // Built and normalized once per hull GUID. Callers get clones, so their edits never
            // reach the cached one.
            if (!Defaults.TryGetValue(hull.ShipGuid, out var config))
            {
                config = FromGameLoadout(hull, hull.BasePreset).Normalized();
                Defaults[hull.ShipGuid] = config;
            }
            return config.Clone();
        }

        private static HullConfig Normalize(HullConfig config)
        {
            config.Normalized();
            return config;
        }

        public static void Save()
        {
            // File is read before the check, because the first read is what sets _readOnly.
            var file = File;
            if (_readOnly)
            {
                // One message, not one per edit.
                Log.WarnOnce("store read only", "Your Custom loadouts are not saved this session: " + FilePath
                    + " could not be read when the game started.");
                return;
            }
            try
            {
                SafeFile.Write(FilePath, Newtonsoft.Json.JsonConvert.SerializeObject(file, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception e)
            {
                // Failure keeps repeated save errors from flooding the log.
                Log.Failure("Saving the Custom loadouts to " + FilePath, e);
            }
        }

        /// <summary>
        /// Build a HullConfig from a game loadout preset: each socketed module
        /// by its catalog code, with its upgrades, the stored items of each of
        /// the hull's shelves, and the homunculus override.
        /// </summary>
        public static HullConfig FromGameLoadout(HullInfo hull, ShipLoadoutDataDef preset)
        {
            var config = new HullConfig { CopiedFrom = PresetName(preset) };

            var loadout = preset.Asset.ShipLoadout;
            foreach (var entry in loadout.Sockets)
            {
                // Empty entries and socket ids outside the hull are skipped.
                if (entry == null || entry.Module == null || entry.Module.IsNull
                    || entry.SocketId < 0 || entry.SocketId >= hull.Sockets.Count) continue;
                var option = Catalog.OptionFor(entry);
                if (option == null)
                {
                    Log.Warn("The " + config.CopiedFrom + " loadout has a module the customizer doesn't know (" + entry + "); it is left out of the copy.");
                    continue;
                }
                config.Slots[entry.SocketId] = option.Code;
                // Contents gets an entry only when at least one upgrade is set. The list keeps
                // every upgrade position.
                if (entry.Upgrades != null && entry.Upgrades.Any(u => u != null && !u.IsNull))
                    config.Contents[entry.SocketId] = entry.Upgrades.Select(Catalog.CodeFor).ToList();
            }

            // Each shelf gets a list as long as its slots, with "" where the preset's core socket
            // has no upgrade there.
            foreach (var shelf in hull.Shelves)
            {
                var core = loadout.CoreSystemSockets.FirstOrDefault(c => c != null && c.SocketId == shelf.CoreIndex);
                var list = new List<string>();
                for (var i = 0; i < shelf.Slots.Count; i++)
                    list.Add(core != null && core.Upgrades != null && i < core.Upgrades.Length
                        ? Catalog.CodeFor(core.Upgrades[i]) : "");
                config.Storage[shelf.CoreIndex] = list;
            }

            var design = loadout.HomunculusOverride;
            // Stored as "i:" plus the design's GUID hex, or "" for the hull's default.
            config.Homunculus = design != null && !design.IsNull ? "i:" + design.AssetGuid.AsHex() : "";

            return config;
        }

        public static string PresetName(ShipLoadoutDataDef preset)
        {
            // Any exception falls through to the next source, so a name is always returned: header
            // text first, then the asset name, then "loadout".
            try
            {
                if (preset.LoadoutContextInfo != null)
                {
                    var text = preset.LoadoutContextInfo.HeaderText;
                    if (!string.IsNullOrEmpty(text))
                        return text;
                }
            }
            catch
            {
            }
            try
            {
                return preset.Asset != null ? preset.Asset.name : "loadout";
            }
            catch
            {
                return "loadout";
            }
        }

        /// <summary>
        /// Note that the run with this game session id used your Custom
        /// layout.
        /// </summary>
        public static void RememberCustomRun(string gameSessionId)
        {
            // Empty ids are never recorded.
            if (string.IsNullOrEmpty(gameSessionId)) return;
            var runs = File.CustomRuns;
            var at = runs.IndexOf(gameSessionId);
            // Already the newest entry, so there is nothing to reorder or save.
            if (at >= 0 && at == runs.Count - 1) return;
            // An id seen again moves to the newest end. Past 50 entries, the oldest are dropped.
            if (at >= 0) runs.RemoveAt(at);
            runs.Add(gameSessionId);
            while (runs.Count > MaxRememberedRuns) runs.RemoveAt(0);
            Save();
        }

        /// <summary>Whether the run with this game session id was noted as
        /// one with your Custom layout.</summary>
        public static bool WasCustomRun(string gameSessionId)
            => !string.IsNullOrEmpty(gameSessionId) && File.CustomRuns.Contains(gameSessionId);
    }
}
