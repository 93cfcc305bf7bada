/*
 * Tests of two outward-facing features: the game-data report written to the save folder, and the
 * "api" text commands that other mods use, whose answer is the last line of output. The report
 * test runs three processes one after another, two on the same folder. The api test puts a host
 * and a guest without the mod in one room. It then walks from reading defs, through setting a ship
 * and the guest's grace time running out, to building that ship once the guest has left.
 */
using System.IO;
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    public class ReportApiTests
    {
        /// <summary>What an api command answered: its last line, after any log lines.</summary>
        private static string Result(string output) => System.Linq.Enumerable.Last(Host.Lines(output));

        [Fact]
        public void The_game_data_report_is_written_once_after_an_update_and_not_when_turned_off()
        {
            string game = Host.NewGameFolder();
            string report = Path.Combine(game, "save", "ShipCustomizer", "game-data.txt");
            // The first start in a fresh folder writes the report.
            using (var host = new Host(game))
            {
                host.Send("wait 2");
                Assert.Contains("Wrote the game-data report to " + report, host.All);
            }
            string text = File.ReadAllText(report);
            Host.InOrder(text, "Void Crew Ship Customizer 0.9.3 game-data report", "== SHIPS ==", "Frigate  [" + InProcess.Code("", "Frigate") + "]");
            Assert.Contains("STORAGE RACK 1: core system #2 [", text);
            Assert.Contains("4 slots; accepts BY_TYPE CG.Ship.Pickups.AmmoBox; rejects nothing", text);
            Assert.Contains("8 slots; accepts ANY; rejects BY_TYPE CG.Objects.QuestItem, BY_PREFAB Ancient Relic", text);

            // A second start on the same folder writes nothing, and the file stays byte for byte
            // the same.
            using (var again = new Host(game))
            {
                again.Send("wait 2");
                Assert.DoesNotContain("Wrote the game-data report", again.All);
            }
            Assert.Equal(text, File.ReadAllText(report));

            // With WriteGameDataReport off, no report appears in that process's save folder.
            using (var off = Host.WithConfig("[Diagnostics]", "WriteGameDataReport = false"))
            {
                off.Send("wait 2");
                Assert.False(File.Exists(Path.Combine(off.SaveFolder, "game-data.txt")));
            }
        }

        [Fact]
        public void Other_mods_read_and_set_ships_through_the_api_and_hear_when_custom_is_cancelled()
        {
            string relay = Host.Relay();
            using var host = new Host(null, "--fleet", "--relay", relay, "--room", "api", "--nick", "Host");
            string off = Host.WriteConfig(Host.NewGameFolder(), Plugin.Guid, "[General]", "Enabled = false");
            // The guest is not in a using, because it is disposed of part way through.
            var guest = new Host(off, "--relay", relay, "--room", "api", "--nick", "Guest");
            host.Send("wait 1");

            Assert.Matches(@"^Frigate Standard \[[0-9a-f]{32}\]", Result(host.Send("api GetDefaultLoadout Frigate")));
            Assert.Matches(@"^CUSTOM \[[0-9a-f]{32}\]", Result(host.Send("api GetDef CUSTOM:Frigate")));
            Assert.StartsWith("Frigate Standard [", Result(host.Send("api GetStandIn CUSTOM:Frigate")));
            // A plain hull code is not a def the api knows, so GetDef answers null.
            Assert.Equal("null", Result(host.Send("api GetDef " + InProcess.Code("", "Frigate"))));
            // The terminal is pointed at ship 2, so the CUSTOM opened next belongs to SHIP 2.
            host.Send("api SetTerminalShip 2");
            host.Send("click CUSTOM #1");
            Host.InOrder(host.Send("show"), "CUSTOM", "SHIP 2", "HARDPOINTS");
            Assert.StartsWith("There is no ship 7 that CUSTOM can be chosen for.", Result(host.Send("api CheckShip 7 CUSTOM:Frigate 1")));
            // CheckShip answers with the reason a choice is not allowed; here it is the guest
            // without the mod.
            Assert.StartsWith("Everyone in the room needs Ship Customizer for CUSTOM. Not yet: Guest.", Result(host.Send("api CheckShip 2 CUSTOM:Frigate 1")));

            host.Send("api SetShip 2 CUSTOM:Frigate");
            host.Send("wait 91");                                      // the guest's time to report its mod runs out
            // Both cancel events are raised, in this order, and carriage returns are removed so
            // the check works on any line ending.
            Assert.Contains("[api event] ShipCustomCancelled 2\n[api event] Ship2CustomCancelled", host.All.Replace("\r", ""));
            Assert.Contains("CUSTOM was switched off on SHIP 2: Guest joined without Ship Customizer.", host.All);

            guest.Dispose();
            host.Send("wait 1");
            // With the guest gone, CheckShip answers null because nothing stands in the way.
            Assert.Equal("null", Result(host.Send("api CheckShip 2 CUSTOM:Frigate 1")));
            host.Send("click FABRICATOR");
            host.Send("click 300 ALLOYS");
            // The alloy choice made in the menu reads back through the api.
            Assert.StartsWith("300", Result(host.Send("api GetShipAlloys 2 CUSTOM:Frigate")));
            Assert.StartsWith("loadout of Frigate: 3 modules, 5 stored items", Result(host.Send("api BuildShip 2 CUSTOM:Frigate")));
            // GetRuleOptions lists 26 lines.
            Assert.Contains("26 lines\n", host.Send("api GetRuleOptions").Replace("\r", ""));
        }
    }
}
