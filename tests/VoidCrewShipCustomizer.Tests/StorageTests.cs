/*
 * Exercises the storage-rack panel of the Frigate's CUSTOM loadout. It covers filling a slot from
 * the picker, copying an item by dragging it onto another slot, emptying every slot and loading
 * the racks from a built-in loadout. The second test turns off AnyItemOnAnyRack and checks that
 * rack rules grey out items in the picker and refuse a drag, leaving the count unchanged.
 */
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    public class StorageTests
    {
        [Fact]
        public void Rack_slots_are_set_copied_by_drag_emptied_and_loaded()
        {
            using var host = new Host();
            host.Send("click CUSTOM #1");
            // The Frigate has two racks of 4 and 6 slots, 10 in all, and 5 of them start filled.
            Host.InOrder(host.Send("click STORAGE (5)") + host.Send("show"),
                "STORAGE RACKS · FRIGATE", "5 of 10 slots filled. Click a slot to choose what the ship starts with there, or drag an item onto another slot to copy it.",
                "STORAGE RACK 1  ·  4 SLOTS", "Autocannon Ammo Box", "1", "Autocannon Ammo Box", "2", "+", "EMPTY", "3",
                "STORAGE RACK 2  ·  6 SLOTS", "Repair Kit", "1", "Alloy Scrap", "2", "Autocannon Mk II", "3", "EMPTY ALL", "LOAD RACKS");

            // EMPTY #1 is the first empty slot on the screen, which is rack 1 slot 3.
            Host.InOrder(host.Send("click EMPTY #1") + host.Send("show"), "STORAGE RACK 1  ·  SLOT 3", "Empty. Any item fits any rack slot; big items can stick out of small slots.");
            host.Send("click Railgun Slug Crate");
            // With slot 3 filled, EMPTY #1 now means slot 4. The drag copies rather than moves, so
            // the Repair Kit stays in rack 2 slot 1 and the count goes 5 + 1 + 1 = 7.
            host.Send("drag Repair Kit -> EMPTY #1");
            Host.InOrder(host.Send("show"), "7 of 10 slots filled. Click a slot to choose what the ship starts with there, or drag an item onto another slot to copy it.",
                "Autocannon Ammo Box", "Autocannon Ammo Box", "Railgun Slug Crate", "3", "Repair Kit", "4", "STORAGE RACK 2  ·  6 SLOTS", "Repair Kit", "1");

            host.Send("click EMPTY ALL");
            Assert.Contains("0 of 10 slots filled.", host.Send("show"));
            // Only the racks are loaded from Frigate Standard, which brings back its 5 items.
            host.Send("click LOAD RACKS");
            host.Send("click FRIGATE STANDARD");
            Assert.Contains("STORAGE (5)", host.Send("show"));
        }

        [Fact]
        public void Racks_keep_their_own_rules_unless_any_item_may_go_anywhere()
        {
            // Rack rules are enforced in this start, and ShowQuestItems is also set.
            using var host = Host.WithConfig("[Rules]", "AnyItemOnAnyRack = false", "ShowQuestItems = true");
            host.Send("click CUSTOM #1");
            host.Send("click STORAGE (5)");
            Host.InOrder(host.Send("click EMPTY #1") + host.Send("show"),
                "Empty. Greyed-out items are ones this rack normally refuses (see the AnyItemOnAnyRack setting).",
                "Repair Kit  (disabled)", "COMMON  (disabled)", "DOESN'T FIT THIS RACK  (disabled)", "Data Core  (disabled)");
            host.Send("click CLOSE");
            // The same kind of drag that worked in the first test is refused here, and the rack's
            // reason is reported.
            host.Send("drag Repair Kit -> EMPTY #1");
            var shown = host.Send("show");
            Assert.Contains("Repair Kit wasn't copied to STORAGE RACK 1 slot 3: DOESN'T FIT THIS RACK", shown);
            Assert.Contains("5 of 10 slots filled.", shown);
        }
    }
}
