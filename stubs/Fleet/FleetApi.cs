// Stand-in for Void Crew Fleet's public API (VoidCrewFleet.FleetApi), which the Ship Customizer
// finds by reflection: the teams, the match rules and the ships, answered from the settings the
// Fleet plug-in read, with an event for each group of them that changes.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>One reading of Fleet's settings.</summary>
    internal sealed class FleetSettings
    {
        public const int MaxShips = 6;

        /// <summary>Fleet not running: one ship, no teams, no rules.</summary>
        public static readonly FleetSettings Off = new FleetSettings();

        public bool Enabled;
        public bool TeamMatch;
        public int ShipCount = 1;
        public readonly GUIDUnion[] Hulls = Enumerable.Range(0, MaxShips + 1).Select(i => GUIDUnion.Empty()).ToArray();
        public readonly string[] HullHex = new string[MaxShips + 1];
        public readonly string[] Names = new string[MaxShips + 1];
        public readonly HashSet<int> RedPlayers = new HashSet<int>();
        public bool RulesActive;
        /// <summary>Null: every tier.</summary>
        public HashSet<int> AllowedTiers;
        public readonly HashSet<string> BannedCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> BannedItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public int FabricatorMaxLevel = 2;
        public int MaxStartAlloys = int.MaxValue;

        public string TeamsKey => Enabled + "|" + TeamMatch + "|" + ShipCount + "|" + string.Join(",", RedPlayers.OrderBy(a => a));

        public string RulesKey => Enabled + "|" + RulesActive + "|" +
                                  (AllowedTiers == null ? "*" : string.Join(",", AllowedTiers.OrderBy(t => t))) + "|" +
                                  string.Join(",", BannedCategories.Select(c => c.ToUpperInvariant()).OrderBy(c => c, StringComparer.Ordinal)) + "|" +
                                  string.Join(",", BannedItems.Select(c => c.ToLowerInvariant()).OrderBy(c => c, StringComparer.Ordinal)) + "|" +
                                  FabricatorMaxLevel + "|" + MaxStartAlloys;

        public string ShipsKey => Enabled + "|" + ShipCount + "|" + string.Join(",", HullHex) + "|" + string.Join("\n", Names);
    }

    public static class FleetApi
    {
        /// <summary>The version of this API; 1 has the teams, the match rules and ships 3 to 6.</summary>
        public static readonly int ApiVersion = 1;

        /// <summary>This Fleet reads Ship 2's own saved CUSTOM loadout and cargo alloys.</summary>
        public static readonly bool ReadsShip2Alloys = true;

        internal static FleetSettings Settings { get; private set; } = FleetSettings.Off;
        private static ManualLogSource _log;

        /// <summary>The teams (a team match, or who is red) changed.</summary>
        public static event Action TeamsChanged;
        /// <summary>A match rule changed.</summary>
        public static event Action ShipRulesChanged;
        /// <summary>The ships (how many, their hulls or names) changed.</summary>
        public static event Action ShipsChanged;

        /// <summary>True in a team match (Fleet Battle).</summary>
        public static bool IsTeamMatch => Settings.Enabled && Settings.TeamMatch;

        /// <summary>1 for a red ship, 0 for a blue one, -1 when the ship has no team.</summary>
        public static int TeamOfShip(int ship)
        {
            if (!IsTeamMatch || ship < 1 || ship > Settings.ShipCount) return -1;
            return ship % 2 == 1 ? 1 : 0;
        }

        /// <summary>May this player change this ship? Outside a team match anyone may change any ship.</summary>
        public static bool CanEditShip(int actorNumber, int ship)
        {
            int team = TeamOfShip(ship);
            if (team < 0) return true;
            int playerTeam = Settings.RedPlayers.Contains(actorNumber) ? 1 : 0;
            return team == playerTeam;
        }

        /// <summary>The ship's team colour, or Color.clear when it has no team.</summary>
        public static Color ShipColor(int ship)
        {
            switch (TeamOfShip(ship))
            {
                case 1: return Color.red;
                case 0: return Color.blue;
                default: return Color.clear;
            }
        }

        public static bool ShipRulesActive => Settings.Enabled && Settings.RulesActive;

        public static bool IsTierAllowed(int tier) => Settings.AllowedTiers == null || Settings.AllowedTiers.Contains(tier);

        public static bool IsCategoryAllowed(string category) => category == null || !Settings.BannedCategories.Contains(category.Trim());

        public static bool IsItemAllowed(string code) => code == null || !Settings.BannedItems.Contains(code.Trim());

        public static int FabricatorMaxLevel => Settings.FabricatorMaxLevel;

        /// <summary>int.MaxValue for no limit, a negative number for the game's own alloys only.</summary>
        public static int MaxStartAlloys => Settings.MaxStartAlloys;

        public static int ShipCount => Settings.ShipCount;

        /// <summary>The hull a ship must fly, or an empty GUID when any may.</summary>
        public static GUIDUnion HullOfShip(int ship) =>
            ship >= 1 && ship <= Settings.ShipCount ? Settings.Hulls[ship] : GUIDUnion.Empty();

        /// <summary>The ship's name, or null to let the customizer name it.</summary>
        public static string ShipName(int ship) =>
            ship >= 1 && ship <= Settings.ShipCount ? Settings.Names[ship] : null;

        /// <summary>Takes a new reading of the settings and raises the events of the groups that changed; true if any did.</summary>
        internal static bool Use(FleetSettings next, ManualLogSource log)
        {
            _log = log;
            var previous = Settings;
            Settings = next;
            bool teams = previous.TeamsKey != next.TeamsKey;
            bool rules = previous.RulesKey != next.RulesKey;
            bool ships = previous.ShipsKey != next.ShipsKey;
            if (teams) Raise(TeamsChanged, nameof(TeamsChanged));
            if (rules) Raise(ShipRulesChanged, nameof(ShipRulesChanged));
            if (ships) Raise(ShipsChanged, nameof(ShipsChanged));
            return teams || rules || ships;
        }

        private static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            // One handler that throws must not keep the others from hearing of the change.
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { _log?.LogError("A handler of FleetApi." + name + " failed: " + e); }
            }
        }
    }
}
