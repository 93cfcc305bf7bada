/*
 * Unit tests that call the layout code directly instead of driving a game process. A hull id and a
 * HullConfig are made into a share code and read back, and damaged input is refused with a reason.
 * A three-way merge of a change is applied part by part against what has changed since it was
 * seen. A config is normalised to the values this build accepts. InProcess supplies the game data:
 * it is made ready before share codes are used, and the merge test takes a hull and its rack slots
 * from it.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    public class LayoutTests
    {
        [Fact]
        public void A_share_code_reads_back_and_a_damaged_one_is_refused()
        {
            InProcess.Ready();
            var config = new HullConfig { Homunculus = "i:abc", Alloys = 250, FabricatorLevel = 1 };
            config.Slots[3] = "m:00112233445566778899aabbccddeeff";
            config.Storage[2] = new List<string> { "i:x", "" };
            // The hull id is upper case here, but it reads back in lower case, so TryRead
            // normalises its case.
            string hull = "00112233445566778899AABBCCDDEEFF";

            string code = ShareCodes.Make(hull, config);
            Assert.StartsWith("SC1-", code);
            // The code sits inside other text with a trailing full stop, so TryRead has to find it
            // within a longer message. The reason is passed as the assertion message, so a refusal
            // shows why.
            Assert.True(ShareCodes.TryRead("Here: " + code + ".", out var readHull, out var read, out var why), why);
            Assert.Equal(hull.ToLowerInvariant(), readHull);
            Assert.Equal(config.Slots, read.Slots);
            Assert.Equal(config.Storage[2], read.Storage[2]);
            Assert.Equal((250, 1, "i:abc"), (read.Alloys, read.FabricatorLevel, read.Homunculus));

            // Half a code still carries the SC1- prefix, so it must fail as damaged rather than as
            // missing.
            Assert.False(ShareCodes.TryRead(code.Substring(0, code.Length / 2), out _, out _, out why));
            Assert.Equal("the share code is damaged (was all of it copied?)", why);
            Assert.False(ShareCodes.TryRead("nothing here", out _, out _, out why));
            Assert.StartsWith("there is no share code", why);
        }

        [Fact]
        public void A_change_is_merged_part_by_part_and_a_part_changed_since_is_refused()
        {
            var hull = InProcess.Hull("Frigate");
            var racks = CustomLoadouts.RackSlots(hull);
            var seen = new HullConfig();
            seen.Slots[6] = "m:a";
            var current = seen.Clone();
            current.Homunculus = "i:theirs";         // someone else changed the homunculus since
            var wanted = seen.Clone();
            wanted.Slots[0] = "m:large";             // this change fits the large hardpoint...
            wanted.Homunculus = "i:mine";            // ...and picks another homunculus
            var applied = new List<string>();
            var refused = new List<string>();

            // Merge takes current (what is there now), seen (what the change was based on) and
            // wanted (its result), and records each part in applied or refused. Hardpoint 0 is
            // untouched since it was seen, so it is applied. The homunculus changed since then, so
            // it is refused. The null argument is the overwrite permission that the second call
            // passes.
            var merged = LayoutMerge.Merge(current, seen, wanted, wanted, hull.Sockets, racks, null, applied, refused);

            Assert.Equal(new[] { "hp:0" }, applied);
            Assert.Equal(new[] { LayoutMerge.Homunculus }, refused);
            Assert.Equal("m:large", merged.Slots[0]);
            Assert.Equal("m:a", merged.Slots[6]);
            // Slot 6 was not part of the change and keeps its value, and the refused homunculus
            // keeps the other choice.
            Assert.Equal("i:theirs", merged.Homunculus);
            // Allowed to overwrite its own earlier change, the same part goes through.
            merged = LayoutMerge.Merge(current, seen, wanted, wanted, hull.Sockets, racks, part => true, applied, refused);
            // With a permission callback that returns true, the part refused before is applied.
            Assert.Equal("i:mine", merged.Homunculus);
        }

        [Fact]
        public void A_config_is_normalised_to_what_this_build_knows()
        {
            var config = new HullConfig { Alloys = 250000, FabricatorLevel = 3, Homunculus = null };
            config.Slots[1] = "";
            config.Slots[2] = "m:b";
            config.Contents[1] = new List<string> { "i:x" };
            config.Contents[2] = new List<string> { null, "i:y" };
            config.Storage[5] = null;

            // Normalized changes the config in place and also returns it, which the final
            // assertion relies on.
            config.Normalized();

            // An empty slot string is dropped, so slot 1 goes and slot 2 stays.
            Assert.Equal(new[] { 2 }, config.Slots.Keys);
            // The contents of slot 1 go with the emptied slot, and the null in slot 2's contents
            // becomes an empty string.
            Assert.Equal(new[] { 2 }, config.Contents.Keys);
            Assert.Equal(new[] { "", "i:y" }, config.Contents[2]);
            Assert.Empty(config.Storage[5]);
            // Alloys of 250000 are clamped to MaxAlloys, fabricator level 3 becomes 2, and a null
            // homunculus becomes empty.
            Assert.Equal((HullConfig.MaxAlloys, 2, ""), (config.Alloys, config.FabricatorLevel, config.Homunculus));
            config.Alloys = -5;
            // A negative alloy count comes back as -1.
            Assert.Equal(-1, config.Normalized().Alloys);
        }
    }
}
