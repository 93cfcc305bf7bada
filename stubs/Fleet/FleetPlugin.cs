// Stand-in for the companion mod Void Crew Fleet (VoidCrewFleet.dll): a BepInEx plug-in that
// adds player ships and team matches. Here it answers from its own settings file: the match
// (team match or not, how many ships, each ship's hull and name), the teams (which actors are
// red) and the match rules. It reads the settings in Awake, then checks about once a second
// whether the file was written and, if so, reads it again; FleetApi raises an event for each
// group of settings that changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace VoidCrewFleet
{
    [BepInPlugin(Guid, Name, Version)]
    public class FleetPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.dalvevel.voidcrew.fleet";
        public const string Name = "Void Crew Fleet";
        public const string Version = "1.3.0";

        private const float CheckSeconds = 1f;

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<bool> _teamMatch;
        private ConfigEntry<int> _shipCount;
        private readonly ConfigEntry<string>[] _hulls = new ConfigEntry<string>[FleetSettings.MaxShips + 1];
        private readonly ConfigEntry<string>[] _names = new ConfigEntry<string>[FleetSettings.MaxShips + 1];
        private ConfigEntry<string> _redPlayers;
        private ConfigEntry<bool> _rulesActive;
        private ConfigEntry<string> _allowedTiers;
        private ConfigEntry<string> _bannedCategories;
        private ConfigEntry<string> _bannedItems;
        private ConfigEntry<int> _fabricatorMaxLevel;
        private ConfigEntry<int> _maxStartAlloys;

        private bool _bound;
        /// <summary>A setting changed (set in this process, or read from the changed file) since the last reading.</summary>
        private bool _changed;
        private DateTime _fileTime;
        private float _nextCheck;

        private void Awake()
        {
            try
            {
                Bind();
            }
            catch (Exception e)
            {
                Logger.LogError("Void Crew Fleet could not read its settings file (" + Config.ConfigFilePath +
                                "), so it is not running. Details: " + e.Message);
                return;
            }
            _bound = true;
            _fileTime = FileTime();
            FleetApi.Use(Read(), Logger);
            Logger.LogInfo("Void Crew Fleet " + Version + (_enabled.Value ? " is running: " + Describe() : " is turned off in its config (General > Enabled)."));
        }

        private void Update()
        {
            if (!_bound || Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + CheckSeconds;
            var time = FileTime();
            if (time != _fileTime)
            {
                _fileTime = time;
                try
                {
                    Config.Reload();
                }
                catch (Exception e)
                {
                    Logger.LogError("Void Crew Fleet could not read its changed settings file, so it keeps the settings it had. Details: " + e.Message);
                }
            }
            // Settings changed in this process (an entry's Value set) are picked up here too.
            if (!_changed) return;
            _changed = false;
            if (FleetApi.Use(Read(), Logger)) Logger.LogInfo("Void Crew Fleet's settings changed: " + Describe());
        }

        private ConfigEntry<T> Setting<T>(string section, string key, T defaultValue, string description)
        {
            var entry = Config.Bind(section, key, defaultValue, description);
            entry.SettingChanged += (sender, args) => _changed = true;
            return entry;
        }

        private void Bind()
        {
            _enabled = Setting("General", "Enabled", true, "Turn Void Crew Fleet on or off.");

            _teamMatch = Setting("Match", "TeamMatch", false,
                "A team match (Fleet Battle): odd ships are the red team's, even ships the blue team's, and a player may change only their own team's ships.");
            _shipCount = Setting("Match", "ShipCount", 2, "How many player ships the room has, 1 to 6.");
            for (int ship = 1; ship <= FleetSettings.MaxShips; ship++)
            {
                _hulls[ship] = Setting("Match", "Ship" + ship + "Hull", "",
                    "The hull ship " + ship + " must fly, as its GUID (32 hex digits); empty lets the players choose.");
                _names[ship] = Setting("Match", "Ship" + ship + "Name", "",
                    "Ship " + ship + "'s name; empty lets the customizer name it.");
            }

            _redPlayers = Setting("Teams", "RedPlayers", "",
                "The actor numbers of the red team's players, separated by commas; everyone else is on the blue team.");

            _rulesActive = Setting("Rules", "RulesActive", false, "Whether the match rules below are in force.");
            _allowedTiers = Setting("Rules", "AllowedTiers", "1,2,3",
                "The tiers the ships may use, separated by commas (1 = MK I, 2 = MK II, 3 = MK III); empty allows every tier.");
            _bannedCategories = Setting("Rules", "BannedCategories", "",
                "Categories the ships may not use, separated by commas: WEAPONS, DEFENSE, SUPPORT MODULES, AMMO & POWER, SUPPORT ITEMS, MATERIALS, ANIMUS CRATES, WEAPON CRATES, WEAPON MODS, SPECIAL, OTHER, HOMUNCULUS.");
            _bannedItems = Setting("Rules", "BannedItems", "",
                "Options the ships may not use, as codes separated by commas (for example m:<32 hex digits>).");
            _fabricatorMaxLevel = Setting("Rules", "FabricatorMaxLevel", 2, "The highest fabricator level a ship may start with.");
            _maxStartAlloys = Setting("Rules", "MaxStartAlloys", int.MaxValue,
                "The most alloys a ship may start with; 2147483647 for no limit, a negative number for the game's own alloys only.");
        }

        private DateTime FileTime()
        {
            try { return File.GetLastWriteTimeUtc(Config.ConfigFilePath); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return DateTime.MinValue; }
        }

        /// <summary>The settings as the API answers from them; everything off while Fleet is turned off.</summary>
        private FleetSettings Read()
        {
            if (!_enabled.Value) return FleetSettings.Off;
            var settings = new FleetSettings
            {
                Enabled = true,
                TeamMatch = _teamMatch.Value,
                ShipCount = Math.Max(1, Math.Min(_shipCount.Value, FleetSettings.MaxShips)),
                RulesActive = _rulesActive.Value,
                FabricatorMaxLevel = _fabricatorMaxLevel.Value,
                MaxStartAlloys = _maxStartAlloys.Value,
            };
            if (_shipCount.Value != settings.ShipCount)
                Logger.LogWarning("Match > ShipCount is " + _shipCount.Value + "; Void Crew Fleet uses " + settings.ShipCount + ".");

            for (int ship = 1; ship <= FleetSettings.MaxShips; ship++)
            {
                string hex = _hulls[ship].Value.Trim().ToLowerInvariant();
                if (hex.Length > 0)
                {
                    try
                    {
                        var hull = new GUIDUnion(hex);
                        if (!hull.IsNull)
                        {
                            settings.Hulls[ship] = hull;
                            settings.HullHex[ship] = hex;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning("Match > Ship" + ship + "Hull \"" + hex + "\" is not a hull GUID, so any hull may fly: " + e.Message);
                    }
                }
                string name = _names[ship].Value.Trim();
                settings.Names[ship] = name.Length > 0 ? name : null;
            }

            foreach (var item in List(_redPlayers.Value))
            {
                if (int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out int actor)) settings.RedPlayers.Add(actor);
                else Logger.LogWarning("Teams > RedPlayers: \"" + item + "\" is not an actor number.");
            }

            var tiers = List(_allowedTiers.Value).ToList();
            if (tiers.Count > 0)
            {
                settings.AllowedTiers = new HashSet<int>();
                foreach (var item in tiers)
                {
                    if (int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tier)) settings.AllowedTiers.Add(tier);
                    else Logger.LogWarning("Rules > AllowedTiers: \"" + item + "\" is not a tier.");
                }
            }
            settings.BannedCategories.UnionWith(List(_bannedCategories.Value));
            settings.BannedItems.UnionWith(List(_bannedItems.Value));
            return settings;
        }

        private static IEnumerable<string> List(string text) =>
            (text ?? "").Split(',').Select(item => item.Trim()).Where(item => item.Length > 0);

        private string Describe()
        {
            var s = FleetApi.Settings;
            return s.ShipCount + " ship(s), " + (s.TeamMatch ? "team match (red: " + (s.RedPlayers.Count == 0 ? "nobody" : string.Join(", ", s.RedPlayers.OrderBy(a => a))) + ")" : "no teams") +
                   ", match rules " + (s.RulesActive ? "on" : "off") + ".";
        }
    }
}
