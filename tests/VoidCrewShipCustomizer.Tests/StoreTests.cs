/*
 * Covers custom-loadouts.json, where the CUSTOM loadouts persist. The file is written once edits
 * have settled and again when the host quits, and it is read back at the next start. When damaged,
 * it is restored from its .bak copy, and if it could not be read at start it is left untouched for
 * the whole session. Each test reuses one game folder across host processes, so a later start sees
 * what an earlier one wrote. Disposing a Host sends quit, which makes the final write.
 */
using System.IO;
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    public class StoreTests
    {
        private static string StoreFile(Host host) => Path.Combine(host.SaveFolder, "custom-loadouts.json");

        /// <summary>Fits a turret, lets the edit settle, then takes the autocannon off (not written before the save delay).</summary>
        private static void Edit(Host host)
        {
            host.Send("click CUSTOM #1");
            host.Send("click + #1");
            host.Send("click Point Defense Turret");
            host.Send("wait 2");
            // The file checked right after Edit therefore still lists the autocannon, because only
            // the turret edit had time to settle.
            host.Send("click Autocannon Mk I");
            host.Send("click EMPTY THIS HARDPOINT");
        }

        [Fact]
        public void Custom_loadouts_are_written_once_edits_settle_and_at_quit_and_read_at_the_next_start()
        {
            string game = Host.NewGameFolder();
            using (var host = new Host(game))
            {
                Edit(host);
                // This is read while the host still runs, before its quit.
                string written = File.ReadAllText(StoreFile(host));
                // Entries are stored as a prefix plus the entity's Guid, built here from the same
                // content file.
                Assert.Contains(InProcess.Code("m:", "Point Defense Turret"), written);
                Assert.Contains(InProcess.Code("w:", "Autocannon Mk I"), written);
            }
            // This is a second start on the same folder, and the removal was recorded by the quit
            // write when the first host was disposed.
            using (var again = new Host(game))
            {
                // The file is loaded when the CUSTOM loadout is first opened, and that is when the
                // message is printed.
                Assert.Contains("Loaded your Custom loadouts from " + StoreFile(again), again.Send("click CUSTOM #1"));
                var shown = again.Send("show");
                Host.InOrder(shown, "Power Generator", "Point Defense Turret", "Shield Generator", "SELECT");
                Assert.DoesNotContain("Autocannon Mk I", shown);
            }
        }

        [Fact]
        public void A_damaged_file_is_kept_aside_and_its_backup_brought_back()
        {
            string game = Host.NewGameFolder();
            using (var host = new Host(game)) Edit(host);
            string file = Path.Combine(game, "save", "ShipCustomizer", "custom-loadouts.json");
            // The backup holds a loadout with both the autocannon and the turret, the state shown
            // after it is restored.
            string good = File.ReadAllText(file + ".bak");
            File.WriteAllText(file, "{ not json");
            using (var host = new Host(game))
            {
                host.Send("click CUSTOM #1");
                Assert.Contains("Could not understand " + file + " (your Custom loadouts); it is kept as custom-loadouts.json.broken.", host.All);
                Assert.Contains("Brought back your Custom loadouts from custom-loadouts.json.bak", host.All);
                // The restored loadout comes from the backup, so the autocannon is back.
                Host.InOrder(host.Send("show"), "Power Generator", "Autocannon Mk I", "Point Defense Turret", "Shield Generator");
                host.Send("click Shield Generator");
                host.Send("click EMPTY THIS HARDPOINT");
                // Letting this edit settle writes the main file again over the damaged text.
                host.Send("wait 2");
            }
            Assert.Equal("{ not json", File.ReadAllText(file + ".broken"));
            // The backup keeps its earlier text, and the .broken copy keeps the damaged one.
            Assert.Equal(good, File.ReadAllText(file + ".bak"));
            Assert.DoesNotContain("not json", File.ReadAllText(file));
        }

        [Fact]
        public void Files_that_cannot_be_read_are_left_alone_for_the_session()
        {
            string game = Host.NewGameFolder();
            string folder = Path.Combine(game, "save", "ShipCustomizer");
            Directory.CreateDirectory(folder);
            string store = Path.Combine(folder, "custom-loadouts.json");
            string saved = Path.Combine(folder, "saved-loadouts.json");
            File.WriteAllText(store, "{}");
            File.WriteAllText(saved, "{}");
            using var host = new Host(game);
            // Both files are locked with no sharing while CUSTOM is first opened, which is when
            // they are read. The locks are released before any save is tried.
            using (new FileStream(store, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (new FileStream(saved, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                host.Send("click CUSTOM #1");
                host.Send("click SAVE LOADOUT");
            }
            // Even though the file is free again, saving a slot is refused for the rest of the
            // session.
            host.Send("click SLOT 1");
            Assert.Contains("Not saved: your saved loadouts file couldn't be read when the game started", host.Send("show"));
            host.Send("click + #1");
            host.Send("click Point Defense Turret");
            host.Send("wait 2");
            // The settled edit is not written either, and both files keep their contents.
            Assert.Contains("Your Custom loadouts are not saved this session: " + store + " could not be read when the game started.", host.All);
            Assert.Equal("{}", File.ReadAllText(store));
            Assert.Equal("{}", File.ReadAllText(saved));
        }
    }
}
