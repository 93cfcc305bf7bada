/*
 * End-to-end tests of match rules. Each one writes a Fleet config with FleetConfig.Game, starts a
 * game process with Host, and drives its menu with text commands, checking what the screen shows.
 * Parts that break a rule are counted, each listed with its place, a reason and a GO THERE link.
 * They can be taken off the saved loadout. At mission start they are stripped only from the
 * mission's copy. TeamMatch and With build the config lines that every test shares.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    public class MatchRulesTests
    {
        // A red team match; the player (actor 1) is red, so ship 1 is theirs.
        private static readonly string[] TeamMatch = { "[Match]", "TeamMatch = true", "[Teams]", "RedPlayers = 1", "[Rules]", "RulesActive = true" };

        /// <summary>
        /// The rule lines are appended after TeamMatch, so they fall under its [Rules] section,
        /// which comes last.
        /// </summary>
        private static string[] With(params string[] rules)
        {
            var lines = new string[TeamMatch.Length + rules.Length];
            TeamMatch.CopyTo(lines, 0);
            rules.CopyTo(lines, TeamMatch.Length);
            return lines;
        }

        [Fact]
        public void Broken_rules_are_counted_gone_to_taken_off_and_what_is_left_comes_off_at_the_mission_start()
        {
            // The Destroyer's CUSTOM starts as its preset: a Heavy Lance and a Thruster Booster, both tier 3.
            string game = FleetConfig.Game(With("AllowedTiers = 1,2"));
            using var host = new Host(game, "--fleet");
            host.Send("click CUSTOM");
            host.Send("click BREAKS MATCH RULES (2)");
            string rules = host.Send("show");
            Assert.Contains("HARDPOINT 1  ·  Tier 3 (MK III, Epic, Legendary) isn't allowed in this match.", rules);
            // There is one GO THERE link for each broken part.
            Assert.Equal(2, Regex.Matches(rules, "GO THERE").Count);

            // "#1" picks the first of the buttons with that label.
            host.Send("click GO THERE #1");
            string hardpoint = host.Send("show");
            Assert.Contains("LARGE HARDPOINT (2x2)", hardpoint);
            Assert.Contains("FITTED · NOT ALLOWED IN THIS MATCH", hardpoint);
            host.Send("click CLOSE");

            host.Send("click BREAKS MATCH RULES (2)");
            // Taking the parts off changes the saved CUSTOM loadout, so both the button and the
            // Heavy Lance are gone afterwards.
            host.Send("click TAKE OFF WHAT BREAKS THE RULES");
            string kept = host.Send("show");
            Assert.Contains("MATCH RULES", kept);
            Assert.DoesNotContain("BREAKS", kept);
            Assert.DoesNotContain("Heavy Lance", kept);

            // The host bans the Supply Locker while the player waits.
            FleetConfig.Write(game, With("AllowedTiers = 1,2", "BannedItems = m:413581a55568092423169029574f200d"));
            // The wait lets the running process pick up the rewritten config file, and the count
            // returns to 1.
            host.Send("wait 1.5");
            Assert.Contains("BREAKS MATCH RULES (1)", host.Send("show"));
            host.Send("click SELECT");
            string mission = host.Send("mission");
            // Only the text from "Mission " on is searched, because output before it may still
            // name the item.
            Assert.DoesNotContain("Supply Locker", mission.Substring(mission.IndexOf("Mission ")));
            Assert.Contains("Power Generator", mission);
            host.Send("wait 1");
            const string notice = "[chat] Ship Customizer: Match rules: RED 1's CUSTOM loadout starts without Supply Locker.";
            // The chat notice must appear exactly once across the whole output.
            Assert.Single(Regex.Matches(host.All, Regex.Escape(notice)));

            // Only the mission's copy was cleaned.
            host.Send("hub");
            // Back in the hub the saved loadout still breaks the rule, because only the mission's
            // copy was cleaned.
            Assert.Contains("BREAKS MATCH RULES (1)", host.Send("show"));
        }

        [Fact]
        public void Each_rule_names_what_breaks_it()
        {
            // There are five rules, and each is broken by one part of the loadout written below.
            string game = FleetConfig.Game(With("AllowedTiers = 1,2", "BannedCategories = DEFENSE", "BannedItems = i:ecfd69cc922cb69acfc16d0c41c47f60",
                "FabricatorMaxLevel = 0", "MaxStartAlloys = 50"));
            // The Frigate's CUSTOM: a Heavy Lance (tier 3), a Shield Generator (DEFENSE), a Repair Kit (banned), fabricator MK II, 200 alloys.
            Directory.CreateDirectory(Path.Combine(game, "save", "ShipCustomizer"));
            // The loadout is written into the save folder before the process starts, keyed by the
            // Frigate's id, so the game loads it as the Frigate's CUSTOM.
            File.WriteAllText(Path.Combine(game, "save", "ShipCustomizer", "custom-loadouts.json"),
                "{\"Ships\":{\"" + FleetConfig.FrigateHex + "\":{\"Slots\":{\"0\":\"w:373ef8a8110a50ddba05467dc6fe2ce1\",\"6\":\"m:3a1602c2190c3c9a79fe79cb417a16f9\"}," +
                "\"Storage\":{\"3\":[\"i:ecfd69cc922cb69acfc16d0c41c47f60\"]},\"FabricatorLevel\":1,\"Alloys\":200}}}");
            using var host = new Host(game, "--fleet");
            host.Send("click CUSTOM #1");
            host.Send("click BREAKS MATCH RULES (5)");
            string rules = host.Send("show");
            Assert.Contains("HARDPOINT 1  ·  Tier 3 (MK III, Epic, Legendary) isn't allowed in this match.", rules);
            Assert.Contains("HARDPOINT 3  ·  DEFENSE aren't allowed in this match.", rules);
            Assert.Contains("STORAGE RACK 2 · SLOT 1  ·  Banned in this match.", rules);
            // FabricatorMaxLevel 0 reads as MK I, just as the saved level 1 reads as MK II.
            Assert.Contains("FABRICATOR  ·  This match's fabricators go up to MK I.", rules);
            Assert.Contains("FABRICATOR  ·  This match allows up to 50 starting alloys.", rules);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Always_banned_options_are_hidden_in_a_team_match_and_offered_outside_one(bool teamMatch)
        {
            // Outside a team match the config has no teams and no rules.
            string game = FleetConfig.Game(teamMatch ? TeamMatch : new[] { "[Match]", "TeamMatch = false" });
            using var host = new Host(game, "--fleet");
            host.Send("click CUSTOM #1");
            host.Send("click +");
            string hardpoint = host.Send("show");
            host.Send("click CLOSE");
            host.Send("click STORAGE (5)");
            host.Send("click EMPTY");
            string rack = host.Send("show");
            // Each name must be shown exactly when this is not a team match, and the message says
            // which way the check failed.
            foreach (var (shown, name) in new[] { (hardpoint, "Placeholder Cannon"), (hardpoint, "Auxiliary Fabricator"),
                                                   (rack, "Ancient Relic"), (rack, "Armory Exchange Key") })
                Assert.True(shown.Contains(name) != teamMatch, name + (teamMatch ? " shown in a team match" : " not offered outside one"));
            // Ordinary options are offered either way.
            Assert.Contains("Autocannon Mk I", hardpoint);
            Assert.Contains("Repair Kit", rack);
        }
    }
}
