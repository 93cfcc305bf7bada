using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CG.Game;
using CG.Game.Player;
using CG.Localization;
using CG.Ship.Modules;
using CG.Ship.Object;
using CG.Ship.Pickups;
using CG.Ship.Weapons;
using UnityEngine;
using CG.Ship.Repair;
using Gameplay.Chat;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// Decides which options (modules, ammo, weapons, items, homunculus blessings and whole categories) a CUSTOM ship
    /// may use in a team match (<see cref="FleetLink.ShipRulesActive"/>).
    ///
    /// Relics, unfinished Placeholder weapons, extra fabricator modules and the Armory Exchange Key are always banned
    /// in a team match. The host's tier, category and item rules are read through <see cref="FleetLink"/>.
    /// </summary>
    internal static class MatchRules
    {
        public const string NotAllowedTag = "NOT ALLOWED IN THIS MATCH";

        public static bool InMatch
        {
            get { return FleetLink.IsTeamMatch; }
        }

        // The categories the rules tell apart, in the order the rule options are listed.
        public static readonly string[] Categories =
        {
            "WEAPONS", "DEFENSE", "SUPPORT MODULES",
            "AMMO & POWER", "SUPPORT ITEMS", "MATERIALS",
            "ANIMUS CRATES", "WEAPON CRATES", "WEAPON MODS",
            "SPECIAL", "OTHER", "HOMUNCULUS"
        };

        // Unfinished "Placeholder" weapons.
        private static readonly HashSet<string> PlaceholderGuids = new HashSet<string>
        {
            "224467f966b840d458b207ffe12a6f1f", "dd2b796a2324ca04bafb791c3f9f61e8", "179144e7c78b692498cb97f55905be21",
            "61e174ce25e53ab42aba29e58ea68d08", "867047444d0fe194d834e9660be9edf9", "180af8388bfe78641aac04e8bf9f2300",
            "66aa5b8e2f3f6c647af403f82cb184fc", "f9060adcc73928d4884829f7911ff094", "04d7e8570fa9a534c82af2fb507d2ab5"
        };

        // Fabricator modules.
        private static readonly HashSet<string> FabricatorGuids = new HashSet<string>
        {
            "32fc0ec0c87a15a4d981170957fbcb9a", "e6922b2332bafa64a8872faa181d6fc6"
        };

        // The Armory Exchange Key.
        private const string ArmoryKeyGuid = "94d959e4b33888a4dafaa5f054d7c492";

        private static string[] _ruleOptions;

        private static readonly Regex MkInName = new Regex(@"(?<![A-Za-z])Mk\s*(I{1,3})(?![A-Za-z])", RegexOptions.IgnoreCase);

        /// <summary>Why this option is always banned in a team match; null if it isn't.</summary>
        public static string AlwaysBanned(Option option)
        {
            // The code carries a two-character prefix before the GUID ("w:" for weapons, as used
            // below). Anything shorter has no GUID, so it is never treated as banned.
            if (option == null || string.IsNullOrEmpty(option.Code) || option.Code.Length < 3) return null;
            string guid = option.Code.Substring(2).ToLowerInvariant();
            string name = RichText.Plain(option.Name);
            if (option.RuleCategory == "RELICS") return "No relics in PvP.";
            if (PlaceholderGuids.Contains(guid) || name.StartsWith("Placeholder", StringComparison.OrdinalIgnoreCase))
                return "Unfinished Placeholder: not in PvP.";
            if (option.Kind == OptionKind.Module && (FabricatorGuids.Contains(guid) || IsFabricator(option.ModuleType)))
                return "No extra fabricators in PvP.";
            if (option.Kind == OptionKind.Item && (guid == ArmoryKeyGuid ||
                string.Equals(name, "Armory Exchange Key", StringComparison.OrdinalIgnoreCase)))
                return "No Armory Exchange Key in PvP.";
            return null;
        }

        public const string FabricatorTypeName = "CG.Ship.Modules.FabricatorModule";

        /// <summary>Whether the module type is CG.Ship.Modules.FabricatorModule or derives from it.</summary>
        private static bool IsFabricator(Type moduleType)
        {
            for (Type type = moduleType; type != null; type = type.BaseType)
                if (type.FullName == FabricatorTypeName) return true;
            return false;
        }

        /// <summary>Whether the option is hidden: always banned, and a team match is on.</summary>
        public static bool Hidden(Option option)
        {
            return InMatch && AlwaysBanned(option) != null;
        }

        /// <summary>Why a ship isn't allowed this option this match, or null if it is.</summary>
        public static string WhyRefused(Option option)
        {
            if (option == null) return null;
            string banned = AlwaysBanned(option);
            // An always-banned option counts as refused only in a team match. Outside one it is
            // allowed and not checked against the host's rules either.
            if (banned != null) return InMatch ? banned : null;
            if (!FleetLink.ShipRulesActive) return null;
            int tier = TierOf(option);
            // Tier 0 means the option has no tier, so the tier rules never refuse it.
            if (tier > 0 && !FleetLink.IsTierAllowed(tier)) return "Tier " + tier + " (" + TierName(tier) + ") isn't allowed in this match.";
            string category = RuleCategoryOf(option);
            if (!FleetLink.IsCategoryAllowed(category)) return category + " aren't allowed in this match.";
            // A weapon crate is also banned when the weapon it holds is.
            if (!FleetLink.IsItemAllowed(option.Code) ||
                (option.Kind == OptionKind.WeaponCrate && !FleetLink.IsItemAllowed("w:" + option.Guid.AsHex()))) return "Banned in this match.";
            return null;
        }

        /// <summary>The rules' category of an option: a homunculus has a category of its own.</summary>
        public static string RuleCategoryOf(Option option)
        {
            return option.Kind == OptionKind.Item && Catalog.IsHomunculus(option.Code) ? "HOMUNCULUS"
                : string.IsNullOrEmpty(option.RuleCategory) ? "OTHER" : option.RuleCategory;
        }

        /// <summary>Tier 1 to 3 from a "Mk III" in the name, or failing that from the option's rarity; 0 for none.</summary>
        public static int TierOf(Option option)
        {
            Match named = MkInName.Match(RichText.Plain(option.Name));
            // The number of I's is the tier: "Mk II" gives 2. The lookarounds keep "Mk" or the
            // numeral from matching inside a longer word, and a name match comes before rarity.
            if (named.Success) return named.Groups[1].Value.Length;
            switch (option.Rarity)
            {
                case RarityType.Common: return 1;
                case RarityType.Blue: return 2;
                case RarityType.Purple:
                case RarityType.Orange: return 3;
                default: return 0;
            }
        }

        public static string TierName(int tier)
        {
            switch (tier)
            {
                case 1: return "MK I, Common";
                case 2: return "MK II, Rare";
                case 3: return "MK III, Epic, Legendary";
                default: return "none";
            }
        }

        /// <summary>Whether a team match may equip a fabricator at this level.</summary>
        public static bool FabricatorLevelAllowed(int level)
        {
            return level <= 0 || !FleetLink.ShipRulesActive || LevelAllowed(level, FleetLink.FabricatorMaxLevel, FleetLink.IsTierAllowed);
        }

        /// <summary>The highest fabricator level up to <paramref name="level"/> a team match may equip (0 for none). Without ship rules there is no limit.</summary>
        public static int AllowedFabricatorLevel(int level)
        {
            if (level <= 0 || !FleetLink.ShipRulesActive) return Math.Max(0, level);
            return HighestLevel(level, FleetLink.FabricatorMaxLevel, FleetLink.IsTierAllowed);
        }

        internal static bool LevelAllowed(int level, int maxLevel, Func<int, bool> tierAllowed)
        {
            // A fabricator at level L counts as tier L+1, so it needs both L no higher than the
            // host's maximum and that tier allowed: level 1 checks tier 2, level 2 checks tier 3.
            return level <= 0 || (level <= maxLevel && tierAllowed(level + 1));
        }

        internal static int HighestLevel(int level, int maxLevel, Func<int, bool> tierAllowed)
        {
            // Walks down from the requested level to the first one allowed. With maximum 2 and
            // tier 3 refused, level 2 fails and 1 passes if tier 2 is allowed; when no level
            // passes the result is 0.
            for (int candidate = level; candidate > 0; candidate--)
                if (LevelAllowed(candidate, maxLevel, tierAllowed)) return candidate;
            return 0;
        }

        /// <summary>Whether a team match may start with this many alloys; -1 is the game's own amount.</summary>
        public static bool AlloysAllowed(int alloys)
        {
            return AllowedAlloys(alloys) == alloys;
        }

        /// <summary>The starting alloys clamped to what the match allows; -1 (the game's own) stays as it is.</summary>
        public static int AllowedAlloys(int alloys)
        {
            // -1 stays -1, and without ship rules nothing is clamped. This is why AlloysAllowed
            // can compare the result with its input to tell whether the amount passes.
            if (alloys < 0 || !FleetLink.ShipRulesActive) return alloys;
            return ClampAlloys(alloys, FleetLink.MaxStartAlloys);
        }

        internal static int ClampAlloys(int alloys, int max)
        {
            // A negative maximum means only the game's own amount is allowed, so any set amount
            // becomes -1. Otherwise the amount is capped: 500 with a maximum of 300 gives 300.
            if (alloys < 0 || max < 0) return -1;
            return Math.Min(alloys, max);
        }

        /// <summary>One change the match rules make to a CUSTOM ship's loadout.</summary>
        internal sealed class Issue
        {
            public string Name;
            public string Where;      // HARDPOINT 2, HARDPOINT 3 · LOADED or a shelf slot
            public string Why;
            public Option Option;     // The refused option - null when only a level or amount was changed.
            public string Instead;    // What the ship gets in its place, when that is worth saying.
            public string Part;       // "homunculus", "fabricator" or "alloys"; null for hardpoints and shelves.
            public int Hardpoint = -1;
            public int Rack = -1;
            public int Slot = -1;
        }

        /// <summary>
        /// Lists every part of one CUSTOM ship's loadout this match doesn't allow: hardpoints, their loads, shelf items,
        /// the homunculus, the fabricator level and the starting alloys. With <paramref name="fix"/> each of them is
        /// removed or clamped in <paramref name="config"/>.
        /// </summary>
        public static List<Issue> Check(HullInfo hull, HullConfig config, bool fix)
        {
            var issues = new List<Issue>();
            if (hull == null || config == null || !InMatch) return issues;
            // Iterates over a copy because fixing removes entries from config.Slots while the loop
            // runs.
            foreach (KeyValuePair<int, string> mounted in config.Slots.ToList())
            {
                string reason = Catalog.TryGetOption(mounted.Value, out Option o) ? WhyRefused(o) : null;
                if (reason == null) continue;
                issues.Add(new Issue { Name = RichText.Plain(o.Name), Where = HardpointName(hull, mounted.Key), Why = reason,
                    Option = o, Hardpoint = mounted.Key });
                if (!fix) continue;
                config.Slots.Remove(mounted.Key);
                // A removed hardpoint's loads go with it, so the ammo pass that follows never
                // reports loads of a weapon already taken out.
                config.Contents.Remove(mounted.Key);
            }
            // ToList is needed because Contents may have lost keys above. Loads are blanked in
            // place rather than removed so that the other slot indexes stay as they are.
            foreach (KeyValuePair<int, List<string>> ammo in config.Contents.ToList())
            {
                if (ammo.Value == null) continue;
                for (int index = 0; index < ammo.Value.Count; index++)
                {
                    string load = ammo.Value[index];
                    Option o = null;
                    // Empty entries are free slots and are skipped. An unknown code gives no
                    // reason and is left alone.
                    string reason = !string.IsNullOrEmpty(load) && Catalog.TryGetOption(load, out o) ? WhyRefused(o) : null;
                    if (reason == null) continue;
                    issues.Add(new Issue { Name = RichText.Plain(o.Name), Where = HardpointName(hull, ammo.Key) + " · LOADED", Why = reason, Option = o,
                        Hardpoint = ammo.Key });
                    if (fix) ammo.Value[index] = "";
                }
            }
            foreach (ShelfInfo rack in hull.Shelves)
            {
                // Only racks the hull has are checked, so storage keyed to a rack that isn't on
                // the hull is skipped.
                if (!config.Storage.TryGetValue(rack.CoreIndex, out List<string> shelf) || shelf == null) continue;
                for (int index = 0; index < shelf.Count; index++)
                {
                    string load = shelf[index];
                    Option o = null;
                    string reason = !string.IsNullOrEmpty(load) && Catalog.TryGetOption(load, out o) ? WhyRefused(o) : null;
                    if (reason == null) continue;
                    issues.Add(new Issue { Name = RichText.Plain(o.Name), Where = rack.Name + " · SLOT " + (index + 1), Why = reason, Option = o,
                        Rack = rack.CoreIndex, Slot = index });
                    if (fix) shelf[index] = "";
                }
            }
            Option blessing = null;
            string blessingReason = !string.IsNullOrEmpty(config.Homunculus) && Catalog.TryGetOption(config.Homunculus, out blessing) ? WhyRefused(blessing) : null;
            if (blessingReason != null)
            {
                issues.Add(new Issue { Name = RichText.Plain(blessing.Name), Where = "HOMUNCULUS", Why = blessingReason, Option = blessing, Part = "homunculus" });
                if (fix) config.Homunculus = "";
            }
            // Here the allowed level may be lower than the configured one. The Issue keeps the old
            // level in Name and the new one in Instead, and Option stays null, so Summary lists it
            // under "with" and not "without".
            int fabricator = AllowedFabricatorLevel(config.FabricatorLevel);
            if (fabricator != config.FabricatorLevel)
            {
                issues.Add(new Issue { Name = "FABRICATOR " + CustomLoadouts.FabricatorLevelName(config.FabricatorLevel), Where = "FABRICATOR",
                    Why = "This match's fabricators go up to " + CustomLoadouts.FabricatorLevelName(fabricator) + ".", Part = "fabricator",
                    Instead = "its fabricator at " + CustomLoadouts.FabricatorLevelName(fabricator) + " (not " + CustomLoadouts.FabricatorLevelName(config.FabricatorLevel) + ")" });
                if (fix) config.FabricatorLevel = fabricator;
            }
            int alloys = AllowedAlloys(config.Alloys);
            if (alloys != config.Alloys)
            {
                // Where = "FABRICATOR" groups the alloys with the fabricator. A clamp to -1 reads
                // as "the game's own alloys".
                issues.Add(new Issue { Name = config.Alloys + " ALLOYS", Where = "FABRICATOR", Part = "alloys",
                    Why = alloys < 0 ? "This match starts with the game's own alloys." : "This match allows up to " + alloys + " starting alloys.",
                    Instead = (alloys < 0 ? "the game's own alloys" : alloys + " alloys") + " (not " + config.Alloys + ")" });
                if (fix) config.Alloys = alloys;
            }
            return issues;
        }

        private static string HardpointName(HullInfo hull, int position)
        {
            // The label uses the socket's group, counted from 1, and not its index, so several
            // sockets in one group share one name. An index out of range gets a bare "HARDPOINT".
            return position < 0 || position >= hull.Sockets.Count ? "HARDPOINT" : "HARDPOINT " + (hull.Sockets[position].Group + 1);
        }

        /// <summary>A copy of a CUSTOM ship's loadout with everything this match doesn't allow taken out, and a notice of
        /// what was taken. Outside a team match the loadout is returned as it is.</summary>
        public static HullConfig ForMission(HullInfo hull, HullConfig config, int ship)
        {
            if (!InMatch) return config;
            // Check runs with fix on, which changes its config, so it works on a normalized clone
            // and the caller's loadout is left untouched.
            var taken = config.Clone().Normalized();
            List<Issue> removed = Check(hull, taken, true);
            if (removed.Count == 0) return taken;
            string summary = Summary(ship, removed);
            Log.Info(summary + " In detail: " + string.Join("; ", removed.Select(i => i.Name + " (" + i.Where + "): " + i.Why).ToArray()));
            // Notes pile up for every ship fixed this mission, and the whole list is published
            // each time, so the room notice always holds all of them. OnHubLoaded clears them.
            MissionNotes.Add(summary);
            RoomSync.PublishNotice(string.Join("\n", MissionNotes.ToArray()), false);
            return taken;
        }

        private static string Summary(int ship, List<Issue> removed)
        {
            // The ship's name is used in a team match or for ships from index 2 on. Any other case
            // gets the generic wording.
            string who = (FleetLink.IsTeamMatch || ship >= 2) ? FleetLink.ShipName(ship) + "'s CUSTOM loadout" : "the CUSTOM ship";
            var parts = new List<string>();
            // Only refused options count here, and identical names are merged: three of the same
            // mine read "3x" followed by the name.
            var gone = removed.Where(i => i.Option != null).GroupBy(i => i.Name)
                .Select(g => (g.Count() > 1 ? g.Count() + "x " : "") + g.Key).ToList();
            // Beyond 8 names the list shows 7 plus a count, so 10 names read as seven names and "3
            // more". Exactly 8 are all shown.
            if (gone.Count > 8) gone = gone.Take(7).Concat(new[] { (gone.Count - 7) + " more" }).ToList();
            if (gone.Count > 0) parts.Add("without " + string.Join(", ", gone.ToArray()));
            parts.AddRange(removed.Where(i => i.Instead != null).Select(i => "with " + i.Instead));
            return "Match rules: " + who + " starts " + string.Join("; ", parts.ToArray()) + ".";
        }

        /// <summary>The notices of this mission's loadout changes.</summary>
        private static readonly List<string> MissionNotes = new List<string>();

        /// <summary>Back at the hub there's no mission, so its notices are cleared.</summary>
        public static void OnHubLoaded()
        {
            MissionNotes.Clear();
            RoomSync.ClearNotice();
        }

        /// <summary>
        /// Every option the match rules may ban, one per line (<c>code|category|tier|name</c>), ordered by category.
        /// An option with no tier reads 0. Cached after the first successful build.
        /// </summary>
        public static string[] RuleOptions()
        {
            // A copy is returned so callers can't change the cache. An empty result is never
            // cached, so a call made before the game is ready tries again later.
            if (_ruleOptions != null) return (string[])_ruleOptions.Clone();
            if (!CustomizerRuntime.GameReady || !CustomLoadouts.Available) return new string[0];
            var seen = new HashSet<string>();
            var lines = new List<KeyValuePair<int, string>>();
            foreach (Option option in Catalog.SlotOptions.Concat(Catalog.ItemOptions).Concat(Catalog.HomunculusOptions))
            {
                // Always-banned options are left out because the host can't allow them. Duplicate
                // codes across the three catalog lists are listed once, under their first
                // occurrence.
                if (option == null || AlwaysBanned(option) != null || !seen.Add(option.Code)) continue;
                string category = RuleCategoryOf(option);
                int index = Array.IndexOf(Categories, category);
                // Categories outside the known list are dropped, so the host's rules can't name
                // them.
                if (index < 0) continue;
                lines.Add(new KeyValuePair<int, string>(index, option.Code + "|" + category + "|" + TierOf(option) + "|" + RuleName(option, category)));
            }
            if (lines.Count == 0) return new string[0];
            // OrderBy is stable, so options keep their catalog order within a category.
            _ruleOptions = lines.OrderBy(l => l.Key).Select(l => l.Value).ToArray();
            Log.Info("Void Crew Fleet's match rules can allow or refuse " + _ruleOptions.Length + " CUSTOM options.");
            return (string[])_ruleOptions.Clone();
        }

        private static string RuleName(Option option, string category)
        {
            string name = RichText.Plain(option.Name);
            string blessing = category == "HOMUNCULUS" ? Catalog.BlessingOf(option) : null;
            if (blessing != null)
            {
                string line = string.Join(" ", blessing.Split('\n').Select(RichText.Plain).ToArray());
                // The blessing is flattened to one line and cut to 90 characters: 87 plus "...".
                name += ": " + (line.Length > 90 ? line.Substring(0, 87) + "..." : line);
            }
            // "|" is the field separator in a rule line, so it can't stay inside a name.
            return name.Replace("|", "/");
        }

        /// <summary>What the current match's rules say: one (heading, detail) pair per rule, in reading order.</summary>
        public static List<KeyValuePair<string, string>> Describe()
        {
            var rules = new List<KeyValuePair<string, string>> { Rule("EVERY FLEET BATTLE", "No relics, Armory Exchange Key, extra Fabricator modules or Placeholder weapons on a CUSTOM ship. Relics found during the match are yours to use.") };
            if (!FleetLink.ShipRulesActive) { rules.Add(Rule("THE HOST'S RULES", "None set: everything else is allowed.")); return rules; }
            int[] tiers = Enumerable.Range(1, 3).Where(t => FleetLink.IsTierAllowed(t)).ToArray();
            rules.Add(Rule("TIERS", tiers.Length == 3 ? "All tiers." : tiers.Length == 0 ? "No tiered weapons, modules or items." : "Only " + string.Join(" and ", tiers.Select(t => "tier " + t + " (" + TierName(t) + ")").ToArray()) + "."));
            string[] refused = Categories.Where(c => !FleetLink.IsCategoryAllowed(c)).ToArray();
            rules.Add(Rule("CATEGORIES", refused.Length == 0 ? "All allowed." : "Not allowed: " + string.Join(", ", refused) + "."));
            // Lines with fewer than four fields are skipped, because the name is the fourth field.
            var named = RuleOptions().Select(line => line.Split('|')).Where(parts => parts.Length >= 4 && !FleetLink.IsItemAllowed(parts[0])).Select(parts => parts[3]).ToArray();
            rules.Add(Rule("BANNED", named.Length == 0 ? "Nothing on its own." : named.Length + ": " + string.Join(", ", named.Take(8).ToArray()) + (named.Length > 8 ? ", ..." : ".")));
            // Asking for the top level gives the highest fabricator level allowed.
            rules.Add(Rule("FABRICATOR", "Up to " + CustomLoadouts.FabricatorLevelName(AllowedFabricatorLevel(HullConfig.MaxFabricatorLevel)) + "."));
            int alloys = FleetLink.MaxStartAlloys;
            // int.MaxValue stands for no limit and a negative value for the game's own amount
            // only.
            rules.Add(Rule("STARTING ALLOYS", alloys < 0 ? "The game's own amount only." : alloys == int.MaxValue ? "No limit." : "Up to " + alloys + "."));
            return rules;
        }

        private static KeyValuePair<string, string> Rule(string name, string detail) { return new KeyValuePair<string, string>(name, detail); }
    }

    /// <summary>
    /// Shows a notice in the game's chat log and as a toast, and logs it.
    /// </summary>
    internal static class Notice
    {
        private const string Sender = "Ship Customizer";

        public static void Show(string message)
        {
            Log.Info(message);
            try
            {
                // The chat may not exist yet, and a failure there is only logged, so the toast
                // below is still shown.
                if (TextChat.Instance != null) TextChat.Instance.AddLog(new LogEntry(Sender, message));
            }
            catch (Exception e)
            {
                Log.Verbose("Could not show a notice in the chat: " + e.Message);
            }
            TerminalUi.ShowToast(message);
        }
    }
}
