/*
 * Drives the customiser through the Host's text commands to check the hardpoint pickers, fitting,
 * emptying and loading content slots, and how the AllowAnySize and CopyPresetModuleContents rules
 * change them. Then, in process, it checks that CustomLoadouts.Sanitize keeps only what fits a
 * hull and that Hardpoints.LinkOverlaps links hardpoints built on one centre. Host.InOrder takes
 * the shown text and the strings expected in it.
 */
using System.Collections.Generic;
using CG.Ship.Hull;
using UnityEngine;
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    public class HardpointTests
    {
        [Fact]
        public void Hardpoints_are_fitted_emptied_and_loaded_from_their_pickers()
        {
            using var host = new Host();
            host.Send("click CUSTOM #1");
            // The reply to the click and the screen after it are joined, so one InOrder check
            // covers both.
            Host.InOrder(host.Send("click + #1") + host.Send("show"),
                "SMALL HARDPOINT (1x1)", "Empty. Pick what to fit here. Power: 5 of 10 made.",
                "Railgun", "2x1  ·  PURPLE  ·  POWER 4  ·  takes the whole hardpoint", "REPLACES AUTOCANNON MK I");
            host.Send("click Point Defense Turret");
            Host.InOrder(host.Send("show"), "Power Generator", "Autocannon Mk I", "Point Defense Turret", "Shield Generator");

            Host.InOrder(host.Send("click Autocannon Mk I") + host.Send("show"),
                "EMPTY THIS HARDPOINT", "CONTENTS", "What the Autocannon Mk I starts loaded with  ·  LOADED: Autocannon Ammo Box.", "FITTED");
            host.Send("click EMPTY THIS HARDPOINT");
            Assert.DoesNotContain("Autocannon Mk I", host.Send("show"));

            // From the HARDPOINTS list a pick comes back to the list.
            host.Send("click HARDPOINTS");
            host.Send("click EMPTY");
            host.Send("click Supply Locker");
            // Picked from the list, the Supply Locker gets the preset's usual contents, two ammo
            // boxes; the second test turns CopyPresetModuleContents off and gets none.
            Host.InOrder(host.Send("show"), "HARDPOINTS · FRIGATE", "Supply Locker",
                "HARDPOINT 2  ·  STARBOARD, MIDSHIPS  ·  2x1  ·  COMMON  ·  LOADED: Autocannon Ammo Box, Autocannon Ammo Box");

            // A content slot takes what the player picks for it.
            host.Send("click CLOSE");
            host.Send("click Shield Generator");
            host.Send("click CONTENTS");
            host.Send("click SLOT 1  ·  AMMO");
            // #2 picks the second of the two options that are both named Power Cell.
            host.Send("click Power Cell #2");
            Host.InOrder(host.Send("show"), "CONTENTS · SHIELD GENERATOR", "SLOT 1  ·  AMMO", "Power Cell");
            // Reopening the slot shows both same-named cells told apart by their variant notes,
            // with the one just fitted marked IN THIS SLOT.
            Host.InOrder(host.Send("click SLOT 1  ·  AMMO") + host.Send("show"),
                "COMMON  ·  PowerCell_Standard", "Power Cell", "COMMON  ·  PowerCell_Overcharged", "IN THIS SLOT");
        }

        [Fact]
        public void Any_size_and_no_preset_contents_change_what_is_offered_and_fitted()
        {
            // Unlike in the first test, the 1x1 hardpoint offers the 2x2 Heavy Lance, and the
            // Supply Locker is fitted at 1x1 with no preset contents.
            using var host = Host.WithConfig("[Rules]", "AllowAnySize = true", "CopyPresetModuleContents = false");
            host.Send("click CUSTOM #1");
            Host.InOrder(host.Send("click + #1") + host.Send("show"),
                "SMALL HARDPOINT (1x1)", "Empty. Pick what to fit here. Power: 5 of 10 made. (Any size allowed: see the AllowAnySize setting.)",
                "Heavy Lance", "2x2  ·  ORANGE  ·  POWER 6");
            host.Send("click Supply Locker");
            host.Send("click HARDPOINTS");
            var list = host.Send("show");
            Assert.Contains("HARDPOINT 2  ·  STARBOARD, MIDSHIPS  ·  1x1  ·  COMMON", list);
            Assert.DoesNotContain("LOADED: Autocannon Ammo Box, Autocannon Ammo Box", list);
        }

        [Fact]
        public void A_layout_keeps_only_what_fits_the_hull()
        {
            var hull = InProcess.Hull("Destroyer");
            string booster = InProcess.Code("m:", "Thruster Booster");
            var config = new HullConfig();
            config.Slots[0] = InProcess.Code("m:", "Power Generator");      // 2x2 in the 2x2 hardpoint
            config.Slots[1] = InProcess.Code("m:", "Shield Generator");     // overlaps hardpoint 0
            config.Slots[2] = booster;
            config.Slots[4] = booster;                                        // a second one per ship
            config.Slots[6] = InProcess.Code("m:", "Supply Locker");        // 2x1 in a 2x2 hardpoint
            config.Slots[5] = InProcess.Code("m:", "Shield Generator");
            config.Contents[5] = new List<string> { InProcess.Code("i:", "Autocannon Ammo Box") };  // a shield takes power cells

            var clean = CustomLoadouts.Sanitize(hull, config);

            // Slot 1 goes because it overlaps hardpoint 0, slot 4 because it is a second Thruster
            // Booster, and slot 6 because it doesn't fill its hardpoint.
            Assert.Equal(new[] { 0, 2, 5 }, clean.Slots.Keys);
            // Slot 5 keeps its single content entry, but as an empty string, because the ammo box
            // doesn't fit a shield.
            Assert.Equal(new[] { "" }, clean.Contents[5]);
        }

        [Fact]
        public void Hardpoints_on_one_centre_overlap_whatever_their_sizes()
        {
            // A 2x2 hardpoint's cells lie half a cell from the centre of a 1x1 hardpoint's cell.
            SocketInfo At(int index, BuildSize size, float x) => new SocketInfo
                { Index = index, Size = size, Cells = Hardpoints.CellsFor(size, new Vector3(x, 0, 0), Vector3.right, Vector3.forward) };
            // Hardpoint 0 (2x2) and hardpoint 1 (1x1) share the centre x = 0; hardpoint 2 sits at
            // x = 6, apart from both.
            var sockets = new List<SocketInfo> { At(0, BuildSize.Large, 0), At(1, BuildSize.Regular, 0), At(2, BuildSize.Regular, 6) };

            // The one overlapping pair gives 2 here and is listed on hardpoint 0 as [1]; hardpoint
            // 2 overlaps nothing.
            Assert.Equal(2, Hardpoints.LinkOverlaps(sockets));
            Assert.Equal(new[] { 1 }, sockets[0].Overlaps);
        }
    }
}
