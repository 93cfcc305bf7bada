/*
 * Checks the loadout terminal's screen: CUSTOM appears last in each hull's list, its toolbar
 * shows, and selecting it sets the room's loadout. Leaving the terminal closes an open panel while
 * keeping the selection.
 */
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    public class TerminalTests
    {
        [Fact]
        public void Custom_comes_last_in_each_hulls_list_shows_its_toolbar_and_is_selected()
        {
            using var host = new Host();
            Host.InOrder(host.Send("show"),
                "FRIGATE", "Frigate Standard", "Frigate Gunship  (disabled)", "CUSTOM",
                "DESTROYER", "Destroyer Standard", "Destroyer Siege", "CUSTOM", "SELECTED: Frigate Standard");

            // CUSTOM #1 is the first CUSTOM on the screen, which is the Frigate's.
            var custom = host.Send("click CUSTOM #1") + host.Send("show");
            // The Frigate's CUSTOM starts as its base loadout, with a "+" on the free hardpoint it offers.
            Host.InOrder(custom, "Power Generator", "Autocannon Mk I", "+", "Shield Generator", "SELECT",
                "CUSTOM", "HARDPOINTS", "STORAGE (5)", "HOMUNCULUS", "FABRICATOR", "SAVE LOADOUT", "LOAD LOADOUT");

            host.Send("click SELECT");
            Assert.Contains("SELECTED: CUSTOM", host.Send("show"));
            Assert.Contains("The room's loadout is now your CUSTOM Frigate", host.All);
        }

        [Fact]
        public void Leaving_the_terminal_closes_the_list_left_open()
        {
            using var host = new Host();
            // The HARDPOINTS panel is still open when the terminal is left.
            host.Script("click CUSTOM #1", "click SELECT", "click HARDPOINTS", "leave");
            Assert.DoesNotContain("SHIP LOADOUT TERMINAL", host.Send("show"));

            host.Send("enter");
            string screen = host.Send("show");
            Host.InOrder(screen, "SHIP LOADOUT TERMINAL", "SELECTED: CUSTOM", "HARDPOINTS", "LOAD LOADOUT");
            // After re-entering, the toolbar button is back, but the panel's own heading is not.
            Assert.DoesNotContain("HARDPOINTS · FRIGATE", screen);
        }
    }
}
