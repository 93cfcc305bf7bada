/*
 * End-to-end tests of one player's run with a CUSTOM loadout. A Host process is driven through the
 * menu, a mission is started, and the printed ship state, rewards and log are checked. They cover
 * the ship being built from CUSTOM, the homunculus, alloys and fabricator level it starts with,
 * the limits a match puts on those, and progression being held during a CUSTOM run and released in
 * the hub. A guest's progression is held the same way, even after its host's room closes.
 */
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    public class MissionTests
    {
        [Fact]
        public void The_ship_starts_as_its_custom_loadout_and_custom_is_chosen_again_in_the_hub()
        {
            using var host = new Host();
            host.Send("click CUSTOM #1");
            host.Send("click STORAGE (5)");
            host.Send("drag Repair Kit -> EMPTY #1");      // the ammo rack refuses it outside a CUSTOM run
            host.Send("click CLOSE");
            host.Send("click + #1");
            host.Send("click Point Defense Turret");
            // SELECT comes after the edits, so the mission starts with them.
            host.Send("click SELECT");

            // InOrder checks that these lines appear in this order in the mission output. A "-" is
            // an empty place, so the Repair Kit dragged in earlier sits in the ammo rack.
            Host.InOrder(host.Send("mission"), "hardpoint 0: Power Generator", "hardpoint 4: Autocannon Mk I [Autocannon Ammo Box, -, -]",
                "hardpoint 5: Point Defense Turret", "hardpoint 6: Shield Generator [Power Cell]", "fabricator: MK I, 100 alloys",
                "homunculus: [Homunculus]", "Ammo Rack: [Autocannon Ammo Box, Autocannon Ammo Box, Repair Kit, -]",
                "Cargo Rack: [Repair Kit, Alloy Scrap, Weapon Crate, -, -, -]");
            Assert.Contains("Starting the mission with your CUSTOM Frigate", host.All);

            host.Send("hub");
            // CUSTOM is still selected after returning to the hub.
            Assert.Contains("SELECTED: CUSTOM", host.Send("show"));
        }

        [Fact]
        public void Homunculus_alloys_and_fabricator_level_are_chosen_and_the_ship_starts_with_them()
        {
            using var host = new Host();
            host.Send("click CUSTOM #1");
            // The output of the click and of show are joined, so InOrder checks the list as a
            // whole.
            Host.InOrder(host.Send("click HOMUNCULUS") + host.Send("show"), "STANDARD HOMUNCULUS", "CHOSEN",
                "Engineer Homunculus", "Repairs take a quarter less time.", "Gunner Homunculus", "Weapons reload 10% faster.");
            host.Send("click Gunner Homunculus");
            Host.InOrder(host.Send("click FABRICATOR") + host.Send("show"), "GAME DEFAULT", "CHOSEN", "0 ALLOYS", "10000 ALLOYS",
                "FABRICATOR MK I", "CHOSEN", "FABRICATOR MK II", "FABRICATOR MK III");
            host.Send("click 300 ALLOYS");
            host.Send("click FABRICATOR");
            host.Send("click FABRICATOR MK III");
            // The summary line shows the chosen alloys and fabricator level before SELECT.
            Assert.Contains("Power: 5 of 10 made  ·  300 alloys  ·  fabricator MK III", host.Send("show"));
            host.Send("click SELECT");

            Host.InOrder(host.Send("mission"), "fabricator: MK III, 300 alloys", "homunculus: [Gunner Homunculus]");
        }

        [Fact]
        public void A_match_limits_the_alloys_and_fabricator_levels_offered()
        {
            // FabricatorMaxLevel = 1 allows up to MK II and MaxStartAlloys = 250 caps the alloys.
            // The menu then states both limits and disables what goes beyond them.
            string game = FleetConfig.Game("[Match]", "TeamMatch = true", "[Teams]", "RedPlayers = 1",
                "[Rules]", "RulesActive = true", "FabricatorMaxLevel = 1", "MaxStartAlloys = 250");
            using var host = new Host(game, "--fleet");
            host.Send("click CUSTOM #1");
            Host.InOrder(host.Send("click FABRICATOR") + host.Send("show"),
                "What the ship's fabricator starts with: alloys to print and upgrade with, and its level. Saved runs keep what they had. This match allows up to 250 alloys and a fabricator up to MK II.",
                "250 ALLOYS", "300 ALLOYS  (disabled)", "NOT ALLOWED IN THIS MATCH  (disabled)",
                "FABRICATOR MK II", "FABRICATOR MK III  (disabled)", "NOT ALLOWED IN THIS MATCH  (disabled)");
        }

        [Fact]
        public void Progression_waits_while_a_custom_run_is_on_and_comes_back_in_the_hub()
        {
            using var host = new Host();
            host.Send("mission");                                   // an ordinary run earns as usual
            // The first ordinary run gives one 500 XP entry.
            Assert.Contains("Rewards: 500 XP (cloud 1)", host.Send("reward"));
            host.Send("hub");
            host.Send("click CUSTOM #1");
            host.Send("click SELECT");
            host.Send("mission");

            // During the CUSTOM run, the reward output still shows only the first run's XP.
            // Achievements, quest progress, stats and the daily quest are listed in this order as
            // held back.
            var held = host.Send("reward");
            Host.InOrder(held, "Rewards: 500 XP (cloud 1)", "Achievements: First Flight (steam 1, cloud 1)",
                "Quest progress: Campaign 1 (cloud 1, room 1)", "Stats: Missions flown 1 (submitted 1, cloud 1, steam 1)", "Daily quest: Daily: fly a mission 1");
            Assert.Contains("Skipped mission rewards and XP because this run uses a CUSTOM loadout.", host.All);
            host.Send("reward");
            // A second reward call in the same run must not log the skipped-achievements message
            // again.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(host.All, "Skipped achievements"));

            host.Send("hub");
            // Returning to the hub releases the held run, so a second 500 XP entry appears.
            Assert.Contains("Rewards: 500 XP, 500 XP (cloud 2)", host.Send("reward"));
        }

        [Fact]
        public void A_guest_in_the_hosts_custom_run_is_held_back_until_its_hub_even_when_the_room_goes()
        {
            string relay = Host.Relay();
            // Both processes join room "guard" on the same relay, and the first one hosts. The
            // host is not in a using, because the test disposes of it part way through.
            var host = new Host(null, "--relay", relay, "--room", "guard", "--nick", "Host");
            using var guest = new Host(null, "--relay", relay, "--room", "guard", "--nick", "Guest");
            host.Send("click CUSTOM #1");
            host.Send("click SELECT");
            host.Send("mission");
            guest.Send("wait 2");
            // The guest's rewards are held as soon as the host's CUSTOM mission starts.
            Assert.Contains("Rewards:  (cloud 0)", guest.Send("reward"));
            Assert.Contains("This mission was started with a CUSTOM loadout, so your progression is paused", guest.All);

            host.Dispose();                                          // the room goes with its host
            guest.Send("wait 2");
            // With the host gone the guest is still held, until it reaches its own hub.
            Assert.Contains("Rewards:  (cloud 0)", guest.Send("reward"));
            guest.Send("hub");
            Assert.Contains("Rewards: 500 XP (cloud 1)", guest.Send("reward"));
        }
    }
}
