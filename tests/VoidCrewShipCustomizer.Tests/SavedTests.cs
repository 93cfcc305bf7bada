/*
 * Drives the saved-loadout slots and share codes through the host process, checking the printed
 * screen after each click. Saving onto an occupied slot, or clearing one, takes two clicks: the
 * first click only asks for confirmation. Slots persist in saved-loadouts.json in the save folder.
 * A share code carries a loadout into another game, but only onto the hull it came from.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    public class SavedTests
    {
        [Fact]
        public void Loadouts_are_saved_in_slots_replaced_and_cleared_on_a_second_click_and_loaded_back()
        {
            using var host = new Host();
            host.Send("click CUSTOM #1");
            host.Send("click SAVE LOADOUT");
            host.Send("click SLOT 1");                                  // an empty slot saves at once
            // Removing the autocannon makes slot 2 hold a loadout that differs from slot 1.
            host.Send("click Autocannon Mk I");
            host.Send("click EMPTY THIS HARDPOINT");
            host.Send("click SAVE LOADOUT");
            host.Send("click SLOT 2");
            host.Send("click SAVE LOADOUT");
            // Slot 1 is occupied now, so this click shows a confirmation instead of saving, and
            // the test never confirms it.
            Host.InOrder(host.Send("click SLOT 1") + host.Send("show"), "SLOT 1", "CLICK AGAIN TO REPLACE");
            // After CLEAR, each slot is offered as a CLEAR SLOT n button.
            host.Send("click CLEAR");
            Host.InOrder(host.Send("click CLEAR SLOT 2") + host.Send("show"), "CLEAR SLOT 2", "CLICK AGAIN TO CLEAR");
            // A second click on the same slot confirms and empties it.
            host.Send("click CLEAR SLOT 2");
            Assert.Contains("Slot 2 is empty again.", host.All);

            // Slot 1 still holds the loadout from before the hardpoint was emptied: the first click replaced nothing.
            Assert.Matches(@"SLOT 1\s+Saved [^\n]*  ·  3 modules  ·  5 items", host.Send("click LOAD LOADOUT") + host.Send("show"));
            host.Send("click SLOT 1");
            Host.InOrder(host.Send("show"), "Power Generator", "Autocannon Mk I", "Shield Generator", "SELECT");
            host.Send("click LOAD LOADOUT");
            // ALL opens the full loadout list, and EMPTY EVERYTHING leaves no stored items.
            host.Send("click ALL");
            host.Send("click EMPTY EVERYTHING");
            Assert.Contains("STORAGE (0)", host.Send("show"));
            host.Send("click LOAD LOADOUT");
            host.Send("click ALL");
            // Loading another hull's built-in loadout replaces both weapons and racks. InOrder
            // needs two separate Point Defense Turret lines.
            host.Send("click FRIGATE GUNSHIP");
            Host.InOrder(host.Send("show"), "Railgun", "Autocannon Mk II", "Point Defense Turret", "Point Defense Turret", "STORAGE (4)");

            // The file on disk must still hold slot 1 and must no longer hold the cleared slot 2.
            var saved = File.ReadAllText(Path.Combine(host.SaveFolder, "saved-loadouts.json"));
            Assert.Contains("\"Slot\": 1", saved);
            Assert.DoesNotContain("\"Slot\": 2", saved);
        }

        [Fact]
        public void A_share_code_is_copied_and_pasted_in_another_game_and_a_wrong_one_is_refused()
        {
            string code;
            // The code is copied in one host process and pasted in a fresh one, so only the text
            // carries the loadout across.
            using (var first = new Host())
            {
                first.Send("click CUSTOM #1");
                first.Send("click + #1");
                first.Send("click Point Defense Turret");
                first.Send("click SAVE LOADOUT");
                first.Send("click COPY AS A SHARE CODE");
                // Single fails unless the clipboard prints exactly one non-log line.
                code = Host.Lines(first.Send("clipboard")).Single();
            }
            Assert.StartsWith("SC1-", code);

            using var second = new Host();
            second.Send("clipboard " + code);
            second.Send("click CUSTOM #1");
            second.Send("click LOAD LOADOUT");
            second.Send("click PASTE A SHARE CODE");
            // The pasted loadout keeps the added turret, which gives four modules instead of
            // three.
            Host.InOrder(second.Send("show"), "Power Generator", "Autocannon Mk I", "Point Defense Turret", "Shield Generator",
                "Loaded the share code: 4 modules  ·  5 items.");

            // CUSTOM #2 is the Destroyer's, so the Frigate's code is refused there.
            second.Send("click CUSTOM #2");
            second.Send("click LOAD LOADOUT");
            second.Send("click PASTE A SHARE CODE");
            Assert.Contains("That share code is for the Frigate: pick that ship first.", second.Send("show"));
            // Cut to a length that base64 can't have.
            second.Send("clipboard " + code.Substring(0, 4 + (code.Length - 4) / 4 * 4 - 3));
            second.Send("click LOAD LOADOUT");
            second.Send("click PASTE A SHARE CODE");
            Assert.Contains("Nothing was loaded: the share code is damaged (was all of it copied?).", second.Send("show"));
        }
    }
}
