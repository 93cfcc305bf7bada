/*
 * Checks the catalog the customiser builds from the game: a hull's hardpoints, their overlaps, its
 * racks, base preset and base power; which options fit each hardpoint size, rack and module
 * content slot; the usual contents a preset gives a module; and how two options with one name are
 * told apart. Each test calls InProcess.Hull or InProcess.Ready before it reads Catalog, and
 * InProcess.Code builds each lookup code from a kind prefix and a name.
 */
using System.Collections.Generic;
using System.Linq;
using CG.Ship.Hull;
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void A_hull_has_its_hardpoints_racks_and_what_fits_each()
        {
            var hull = InProcess.Hull("Frigate");
            Assert.Equal("Frigate", hull.Name);
            Assert.Equal(7, hull.Sockets.Count);
            Assert.Equal(3, hull.GroupCount);
            // The large hardpoint shares its cells with the long and the small one beside it.
            Assert.Equal(new[] { 1, 2 }, hull.Sockets[0].Overlaps.OrderBy(i => i));
            Assert.Equal(new[] { "STORAGE RACK 1", "STORAGE RACK 2" }, hull.Shelves.Select(s => s.Name));
            Assert.Equal(new[] { 4, 6 }, hull.Shelves.Select(s => s.Slots.Count));
            Assert.Equal("Frigate Standard", LoadoutStore.PresetName(hull.BasePreset));
            Assert.Equal(4, hull.BasePower);

            // Both sides are sorted, so this checks only which options are Large, not the order
            // the catalog lists them in.
            var large = Catalog.SlotOptions.Where(o => o.Size == BuildSize.Large).Select(o => o.Name);
            Assert.Equal(new[] { "Heavy Lance", "Armor Plating", "Power Generator" }.OrderBy(n => n), large.OrderBy(n => n));
            // The && reads SingleInstance only when the lookup succeeds, so a missing Thruster
            // Booster fails the assertion instead of testing a default option.
            Assert.True(Catalog.TryGetOption(InProcess.Code("m:", "Thruster Booster"), out var booster) && booster.SingleInstance);

            // The ammo rack takes ammo only; the cargo rack anything but quest items.
            Catalog.TryGetOption(InProcess.Code("i:", "Autocannon Ammo Box"), out var ammo);
            Catalog.TryGetOption(InProcess.Code("i:", "Repair Kit"), out var kit);
            Catalog.TryGetOption(InProcess.Code("i:", "Data Core"), out var quest);
            Assert.True(Catalog.ShelfAccepts(hull.Shelves[0], ammo));
            Assert.False(Catalog.ShelfAccepts(hull.Shelves[0], kit));
            Assert.True(Catalog.ShelfAccepts(hull.Shelves[1], kit));
            Assert.False(Catalog.ShelfAccepts(hull.Shelves[1], quest));
            // The quest item is still found by its code, but it must not appear in ItemOptions.
            Assert.DoesNotContain(Catalog.ItemOptions, o => o.Guid == quest.Guid);
        }

        [Fact]
        public void Module_slots_take_only_what_fits_them_and_presets_give_usual_contents()
        {
            InProcess.Ready();
            Catalog.TryGetOption(InProcess.Code("m:", "Supply Locker"), out var locker);
            Catalog.TryGetOption(InProcess.Code("m:", "Shield Generator"), out var shield);
            Catalog.TryGetOption(InProcess.Code("w:", "Autocannon Mk I"), out var cannon);
            Catalog.TryGetOption(InProcess.Code("i:", "Autocannon Ammo Box"), out var ammo);
            // Looked up by this path-like name rather than by Power Cell, because two item options
            // share that display name, as the last test shows.
            Catalog.TryGetOption(InProcess.Code("i:", "Items/PowerCell_Standard"), out var cell);

            var slots = Catalog.ContentSlotsOf(locker);
            Assert.Equal(3, slots.Count);
            Assert.Equal("AMMO", Catalog.KindOf(slots[0]));
            Assert.True(Catalog.ContentSlotAccepts(slots[0], ammo));
            Assert.False(Catalog.ContentSlotAccepts(slots[0], cell));
            // A shield's slots are on its battery loader; a weapon's are its magazine and mod rack.
            Assert.True(Catalog.ContentSlotAccepts(Catalog.ContentSlotsOf(shield).Single(), cell));
            Assert.Equal(3, Catalog.ContentSlotsOf(cannon).Count);

            // One entry per content slot, in slot order, with an empty string for a slot the
            // preset leaves empty: the locker's three slots give ammo, ammo and nothing.
            Assert.Equal(new List<string> { ammo.Code, ammo.Code, "" }, Catalog.UsualContents(locker));
            Assert.Equal(new List<string> { cell.Code }, Catalog.UsualContents(shield));
        }

        [Fact]
        public void Same_named_options_are_told_apart()
        {
            InProcess.Ready();
            var cells = Catalog.ItemOptions.Where(o => o.Name == "Power Cell").ToList();
            Assert.Equal(2, cells.Count);
            var entries = cells.Select(o => new PickerPanel.Entry { Name = o.Name, Detail = "COMMON", Code = o.Code }).ToList();
            // Each entry's note comes from its option's VariantNote, or is null when the code is
            // unknown; the expected details show the note joined to the existing COMMON with "  ·
            // ", and both sides are sorted so the order of the two cells doesn't matter.
            PickerPanel.TellApart(entries, e => Catalog.TryGetOption(e.Code, out var o) ? Catalog.VariantNote(o) : null);
            Assert.Equal(new[] { "COMMON  ·  PowerCell_Overcharged", "COMMON  ·  PowerCell_Standard" }, entries.Select(e => e.Detail).OrderBy(d => d));
        }
    }
}
