/*
 * Checks how the customiser follows the Fleet plug-in's match set-up. The Host tests write Fleet's
 * config into a new game folder through FleetConfig, start the game with or without --fleet, and
 * drive it with text commands (click, show, api, wait), checking the text it shows: team rights
 * per ship, a config change picked up while running, the hull a match requires, and the one-ship
 * fallback when Fleet is missing or turned off. The last test runs in process against the older
 * FleetApi below, clearing FleetLink's static state first and restoring it afterwards.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    /// <summary>The Fleet stand-in's config file in a game folder.</summary>
    internal static class FleetConfig
    {
        /// <summary>
        /// Hull values for the ShipNHull keys of Fleet's [Match] section, as the first test does
        /// when it writes Ship1Hull.
        /// </summary>
        public const string FrigateHex = "3d3c298d6acfbd2626ecb1308f429b9a";
        public const string DestroyerHex = "2a4c3c2d7e45bec220e50ed1213451fd";

        /// <summary>A new game folder with these lines in Fleet's config.</summary>
        public static string Game(params string[] lines) => Write(Host.NewGameFolder(), lines);

        /// <summary>Writes Fleet's config (read at the start, and again by Fleet when it changes).</summary>
        public static string Write(string game, params string[] lines) => Host.WriteConfig(game, FleetLink.PluginGuid, lines);
    }

    public class FleetTests
    {
        [Fact]
        public void Each_fleet_ship_has_its_custom_with_its_team_rights_and_the_hull_the_match_requires()
        {
            // The player (actor 1) is on the blue team: the red ship 1 is view only, ship 2 is theirs.
            string game = FleetConfig.Game("[Match]", "TeamMatch = true", "ShipCount = 2");
            // Started with --fleet; the false case of the second test shows the game started
            // without it.
            using var host = new Host(game, "--fleet");
            host.Send("click CUSTOM #1");
            string red = host.Send("show");
            Assert.Contains("RED 1 · VIEW ONLY", red);
            Assert.DoesNotContain("LOAD LOADOUT", red);

            host.Send("api SetTerminalShip 2");
            string blue = host.Send("show");
            // Line endings are normalised so the check that BLUE 1 ends its line, with nothing
            // such as VIEW ONLY after it, holds with either kind of line ending.
            Assert.Contains("BLUE 1\n", blue.Replace("\r", ""));
            Assert.Contains("LOAD LOADOUT", blue);

            // Changed while it runs: no teams, and ship 1 must fly the Destroyer.
            FleetConfig.Write(game, "[Match]", "TeamMatch = false", "ShipCount = 2", "Ship1Hull = " + FleetConfig.DestroyerHex);
            // Gives Fleet time to read the rewritten config before the next show.
            host.Send("wait 1.5");
            Assert.Contains("SHIP 2", host.Send("show"));
            host.Send("click LOAD LOADOUT");
            Assert.Contains("SAME AS SHIP 1", host.Send("show"));
            host.Send("click CLOSE");

            host.Send("api SetTerminalShip 1");
            // Ship 1 must now fly a Destroyer while its CUSTOM loadout is a Frigate, so selecting
            // it is refused and the Frigate Standard preset stays selected.
            Assert.Contains("WRONG SHIP TYPE", host.Send("show"));
            host.Send("click SELECT");
            string refused = host.Send("show");
            Assert.Contains("SHIP 1 must be a Destroyer in this match, so it can't use the CUSTOM Frigate.", refused);
            Assert.Contains("SELECTED: Frigate Standard", refused);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Without_fleet_or_with_it_turned_off_there_is_one_ship(bool installedButOff)
        {
            // Teams and three ships are configured, but Fleet is disabled, so the game is expected
            // to have one ship only, with --fleet or without it.
            string game = FleetConfig.Game("[General]", "Enabled = false", "[Match]", "TeamMatch = true", "ShipCount = 3");
            using var host = installedButOff ? new Host(game, "--fleet") : new Host(game);
            string set = host.Send("api SetTerminalShip 2");
            Assert.Contains("Ignored a request to set up ship 2: Void Crew Fleet isn't running", set);
            // The turned-off notice may come at startup or in reply to the request, so both texts
            // are searched together.
            if (installedButOff) Assert.Contains("Void Crew Fleet is turned off in its config", host.Startup + set);
            host.Send("click CUSTOM #1");
            string shown = host.Send("show");
            Assert.DoesNotContain("SHIP 2", shown);
            Assert.DoesNotContain("RED", shown);
            Assert.Contains("Void Crew Fleet isn't running, so there is no ship 2.", host.Send("api CheckShip 2 CUSTOM:Frigate 1"));
        }

        [Fact]
        public void A_fleet_api_without_the_ship_members_keeps_its_teams_for_two_ships()
        {
            InProcess.Ready();
            // FleetLink's assignable private statics (neither const nor readonly) are saved here
            // so the finally block can put them back for other tests.
            var fields = typeof(FleetLink).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => !f.IsLiteral && !f.IsInitOnly).ToList();
            var saved = fields.ToDictionary(f => f, f => f.GetValue(null));
            bool ready = CustomizerRuntime.GameReady;
            try
            {
                // Each is reset to its type's default, zero for value types and null otherwise, so
                // FleetLink starts from a blank state instead of whatever earlier tests left.
                foreach (var f in fields) f.SetValue(null, f.FieldType.IsValueType ? System.Activator.CreateInstance(f.FieldType) : null);
                CustomizerRuntime.GameReady = true;
                // Listed without an instance: FleetLink finds the API (VoidCrewFleet.FleetApi below) among the loaded assemblies.
                Chainloader.PluginInfos[FleetLink.PluginGuid] = new PluginInfo();

                Assert.True(FleetLink.RunningHere);
                Assert.False(FleetLink.KnowsManyShips);
                // Worked from the FleetApi below: ship 1 is team 1 and named RED 1, ship 2 is team
                // 0 and named BLUE 1; ship 2's Color.clear comes back as null; and actor 1 can't
                // edit ship 1 because 1 % 2 is not 0.
                Assert.Equal(2, FleetLink.ShipCount);
                Assert.True(FleetLink.HullOfShip(2).IsNull);
                Assert.True(FleetLink.IsTeamMatch);
                Assert.Equal(new[] { "RED 1", "BLUE 1" }, new[] { FleetLink.ShipName(1), FleetLink.ShipName(2) });
                Assert.Equal(Color.red, FleetLink.ShipColor(1));
                Assert.Null(FleetLink.ShipColor(2));
                Assert.False(FleetLink.CanEditShip(1, 1));
            }
            finally
            {
                // Runs even when an assertion fails, so later tests never see this fake Fleet
                // entry or the changed statics.
                Chainloader.PluginInfos.Remove(FleetLink.PluginGuid);
                foreach (var f in fields) f.SetValue(null, saved[f]);
                CustomizerRuntime.GameReady = ready;
            }
        }
    }
}

namespace VoidCrewFleet
{
    /// <summary>An older Fleet's API as FleetLink reads it: teams, no rules, no ship count, hulls or names.</summary>
    public static class FleetApi
    {
        public static readonly int ApiVersion = 1;
        public static bool IsTeamMatch => true;
        /// <summary>
        /// Odd ships are team 1 and even ships team 0; only even ships can be edited, and only odd
        /// ships get a colour.
        /// </summary>
        public static int TeamOfShip(int ship) => ship % 2;
        public static bool CanEditShip(int actorNumber, int ship) => ship % 2 == 0;
        public static Color ShipColor(int ship) => ship % 2 == 1 ? Color.red : Color.clear;
    }
}
