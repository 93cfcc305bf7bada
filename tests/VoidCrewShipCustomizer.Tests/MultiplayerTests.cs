/*
 * Multiplayer tests that start several Host processes on one relay and room and step them one
 * after another with Settle, so that what one sends reaches the others. They check that a guest
 * follows and edits the host's CUSTOM, and that the host merges a guest's change while keeping the
 * parts it changed first. They also cover a team match making the other team's ship view only, the
 * next host taking over CUSTOM, and a player without the mod closing CUSTOM off.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    /// <summary>CUSTOM in a room: start processes joined through the stand-in relay, the first one hosting.</summary>
    public class MultiplayerTests
    {
        /// <summary>
        /// The room defaults to "room"; a null game folder leaves the choice to Host.
        /// </summary>
        private static Host Join(string relay, string nick, string game = null, string room = "room") =>
            new Host(game, "--relay", relay, "--room", room, "--nick", nick);

        /// <summary>Lets each process run a second of game time, in this order, so what one sent reaches the next.</summary>
        private static void Settle(params Host[] hosts)
        {
            // Each "wait 1" returns before the next process is stepped, so the order of the
            // arguments is the order in which messages can travel. For example, Settle(guest,
            // host, guest) sends a change, lets the host handle it, and lets its answer come back.
            foreach (var host in hosts) host.Send("wait 1");
        }

        /// <summary>Whether the check comes true within a few seconds (what a process prints on its error output comes late).</summary>
        private static bool Eventually(Func<bool> check)
        {
            // Polls up to 200 times at 25 ms, about 5 seconds, then checks once more so that a
            // late success still counts.
            for (int i = 0; i < 200 && !check(); i++) Thread.Sleep(25);
            return check();
        }

        /// <summary>The host picks the Destroyer's CUSTOM for the room.</summary>
        private static void HostPicksCustom(Host host, Host guest)
        {
            // Settling first lets both processes join before the host makes its pick.
            Settle(host, guest);
            host.Script("click CUSTOM", "click SELECT");
            Settle(host, guest);
        }

        [Fact]
        public void The_guest_follows_the_hosts_custom_and_its_change_goes_through_the_host()
        {
            string relay = Host.Relay();
            using var host = Join(relay, "Alice");
            using var guest = Join(relay, "Bob");
            HostPicksCustom(host, guest);
            // The guest sees the host's pick as SHARED, so it may edit it.
            Host.InOrder(guest.Send("show"), "Heavy Lance", "SELECTED: CUSTOM", "CUSTOM", "SHARED", "HARDPOINTS");

            guest.Script("click HARDPOINTS", "click Heavy Lance", "click Autocannon Mk II");
            Settle(guest, host, guest);
            // The host applied the guest's change and shows who made it.
            Host.InOrder(host.Send("show"), "Autocannon Mk II", "SELECTED: CUSTOM", "Bob changed CUSTOM Destroyer.");
            Assert.Contains("[Info   :Void Crew Ship Customizer] Bob changed CUSTOM Destroyer.", host.All);
            Assert.Contains("Autocannon Mk II", guest.Send("show"));

            // A new choice of the host's that arrives while a list is open is shown once it closes.
            guest.Send("click CLOSE");
            // The guest opens a list before the host picks something else.
            guest.Send("click HARDPOINTS");
            host.Script("click Frigate Standard", "click SELECT");
            Settle(host, guest);
            // The host's new choice stays hidden while the guest's list is open.
            Assert.DoesNotContain("The Frigate as it leaves the yard.", guest.Send("show"));
            guest.Send("click CLOSE");
            Host.InOrder(guest.Send("show"), "Frigate Standard", "The Frigate as it leaves the yard.", "SELECTED: Frigate Standard");
        }

        [Fact]
        public void The_host_merges_a_guests_change_and_keeps_the_parts_it_changed_first()
        {
            string relay = Host.Relay();
            using var host = Join(relay, "Alice");
            using var guest = Join(relay, "Bob");
            HostPicksCustom(host, guest);

            // The guest loads the Siege from a list drawn before the host refitted hardpoint 1.
            guest.Send("click LOAD LOADOUT");
            // The host refits hardpoint 1 while the guest's list is open, so the guest's load is
            // based on an older view.
            host.Script("click HARDPOINTS", "click Heavy Lance", "click Autocannon Mk I", "click CLOSE");
            guest.Send("click DESTROYER SIEGE");
            Settle(guest, host, guest);
            const string refused = "Not changed, because someone else changed it just before you: HARDPOINT 1 (Alice). You see their choice now.";
            // The rest of the Siege, such as the Armor Plating, is applied, while hardpoint 1
            // keeps the host's choice.
            Host.InOrder(host.Send("show"), "Autocannon Mk I", "Armor Plating", "STORAGE (0)");
            Assert.Contains("Kept what others changed first, instead of Bob's change: HARDPOINT 1 (Alice).", host.All);
            Host.InOrder(guest.Send("show"), "Autocannon Mk I", "Armor Plating", refused);

            // A change of nothing but a part the host changed since is refused whole.
            guest.Script("click CLOSE", "click HARDPOINTS", "click Autocannon Mk I");
            host.Script("click HARDPOINTS", "click Autocannon Mk I", "click Autocannon Mk II", "click CLOSE");
            guest.Send("click Placeholder Cannon");
            Settle(guest, host, guest);
            // Only the first merge logged a change. The second consisted only of a refused part
            // and left no new line.
            Assert.Single(Regex.Matches(host.All, Regex.Escape("] Bob changed CUSTOM Destroyer.")));
            // The guest was told of a refusal twice, once for each change.
            Assert.Equal(2, Regex.Matches(guest.All, Regex.Escape("[Info   :Void Crew Ship Customizer] " + refused)).Count);
            Assert.Contains("Autocannon Mk II", guest.Send("show"));
        }

        [Fact]
        public void In_a_team_match_the_other_teams_ship_is_view_only_and_a_change_of_it_is_refused()
        {
            string relay = Host.Relay();
            const string fleet = "com.dalvevel.voidcrew.fleet";
            // Both configs put only player 1 on red, and the guest is not player 1, so it starts
            // off red.
            using var host = new Host(Host.WriteConfig(Host.NewGameFolder(), fleet, "[Match]", "TeamMatch = true", "[Teams]", "RedPlayers = 1"),
                "--relay", relay, "--room", "room", "--nick", "Alice", "--fleet");
            string guestGame = Host.WriteConfig(Host.NewGameFolder(), fleet, "[Match]", "TeamMatch = true", "[Teams]", "RedPlayers = 1");
            using var guest = new Host(guestGame, "--relay", relay, "--room", "room", "--nick", "Bob", "--fleet");
            HostPicksCustom(host, guest);
            Assert.Contains("RED 1 · VIEW ONLY", guest.Send("show"));

            // The guest's Fleet now puts it on the red team, but the host's does not.
            File.WriteAllText(Path.Combine(guestGame, "BepInEx", "config", fleet + ".cfg"), "[Match]\nTeamMatch = true\n[Teams]\nRedPlayers = 1, 2\n");
            Settle(guest);
            Assert.Contains("RED 1 · SHARED", guest.Send("show"));
            guest.Script("click HARDPOINTS", "click Heavy Lance", "click Autocannon Mk II");
            Settle(guest, host, guest);
            Assert.Contains("Ignored Bob's change to ship 1's CUSTOM loadout: it belongs to the other team.", host.All);
            Assert.Contains("your change, because that ship belongs to the other team", guest.All);
            // After the refusal the guest sees the Heavy Lance again.
            Assert.Contains("Heavy Lance", guest.Send("show"));
        }

        [Fact]
        public void When_the_host_leaves_the_next_host_shares_its_own_custom_and_takes_the_changes()
        {
            string relay = Host.Relay();
            // The relay runs in the first process: this one stays, in another room.
            using var relayKeeper = Join(relay, "Relay", room: "lobby");
            using var first = Join(relay, "Alice");
            using var next = Join(relay, "Bob");
            using var guest = Join(relay, "Carol");
            Settle(first, next, guest);
            // Alice joined first and hosts, and her edit reaches the guest.
            first.Script("click CUSTOM", "click SELECT", "click HARDPOINTS", "click Heavy Lance", "click Autocannon Mk I");
            Settle(first, next, guest);
            Assert.Contains("Autocannon Mk I", guest.Send("show"));

            // Disposing of the first host hands the room to Bob.
            first.Dispose();
            Settle(next, guest, next, guest);
            // Bob shares his own CUSTOM, which still has the Heavy Lance, not Alice's edit.
            Host.InOrder(next.Send("show"), "Heavy Lance", "SELECTED: CUSTOM", "CUSTOM", "SHARED");
            Host.InOrder(guest.Send("show"), "Heavy Lance", "SELECTED: CUSTOM", "CUSTOM", "SHARED");

            guest.Script("click HARDPOINTS", "click Heavy Lance", "click Autocannon Mk II");
            Settle(guest, next, guest);
            // The new host takes the guest's change and names who made it.
            Assert.Contains("Carol changed CUSTOM Destroyer.", next.Send("show"));
            Assert.Contains("Autocannon Mk II", next.Send("show"));
        }

        [Fact]
        public void A_player_without_the_mod_turns_custom_off_and_keeps_the_saved_custom_run_from_resuming()
        {
            string relay = Host.Relay();
            using var host = Join(relay, "Alice");
            host.Script("click CUSTOM", "click SELECT");
            // Starting a CUSTOM mission closes the room to new players.
            Assert.Contains("The room is closed to new players until the CUSTOM mission is over.", host.Send("mission"));
            string without = Host.WriteConfig(Host.NewGameFolder(), Plugin.Guid, "[General]", "Enabled = false");
            // A player with the mod turned off is refused while the room is closed. Eventually
            // waits because this message arrives late on the error output.
            using (var refused = Join(relay, "Dan", without))
                Assert.True(Eventually(() => refused.All.Contains("Could not join the room 'room': the room is closed")), refused.All);
            // Returning to the hub opens the room again.
            Assert.Contains("the room is open to new players again", host.Send("hub"));

            using var guest = Join(relay, "Dan", without);
            host.Send("wait 1");
            // Resuming a saved CUSTOM mission needs everyone to have the mod, and Dan has not
            // reported it.
            Assert.Contains("so everyone needs Ship Customizer to continue it. Not yet: Dan.", host.Send("mission saved"));
            // Someone who just joined gets 90 seconds to report the mod.
            Assert.Contains("SELECTED: CUSTOM", host.Send("show"));
            // 91 seconds takes the host past the grace time, and the extra 5 seconds let the
            // switch-off take effect.
            host.Send("wait 91");
            host.Send("wait 5");
            // The switch-off is announced exactly once.
            Assert.Single(Regex.Matches(host.All, Regex.Escape("[chat] Ship Customizer: CUSTOM was switched off: Dan joined without Ship Customizer.")));
            Assert.Contains("SELECTED: Destroyer Standard", host.Send("show"));

            // While Dan is in the room, choosing CUSTOM again is refused and the standard loadout
            // stays.
            Assert.Contains("Everyone in the room needs Ship Customizer for CUSTOM. Not yet: Dan.", host.Script("click CUSTOM", "click SELECT"));
            Assert.Contains("SELECTED: Destroyer Standard", host.Send("show"));
        }
    }
}
