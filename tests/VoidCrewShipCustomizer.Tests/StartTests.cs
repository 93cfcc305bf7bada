/*
 * Checks how the plug-in starts. When enabled, it prints its messages and writes its config. When
 * turned off, or when its config can't be parsed, it leaves the game untouched. Its runtime object
 * is rebuilt after being destroyed. The first two tests run the host process, while the last loads
 * the plug-in inside the test process through the shared InProcess setup.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace VoidCrewShipCustomizer.Tests
{
    public class StartTests
    {
        [Fact]
        public void The_plugin_patches_the_game_lists_itself_once_and_writes_its_config()
        {
            using var host = new Host();
            Assert.Contains("All game patches are in; the CUSTOM loadout is available", host.Startup);
            Assert.Contains("Void Crew Ship Customizer 0.9.3 is running. Your Custom loadouts are saved in " + host.SaveFolder, host.Startup);
            // Carriage returns are dropped so the line end matches on any platform, and the
            // trailing newline shows that no other mod follows on that line.
            Assert.Contains("Mods: Ship Customizer\n", host.Startup.Replace("\r", ""));
            Assert.DoesNotContain("Could not patch", host.Startup);
            Assert.Contains("Enabled = true", File.ReadAllText(host.Config));
            Assert.Contains("CUSTOM", host.Send("show"));
            Assert.Contains("is running", File.ReadAllText(Path.Combine(host.Game, "BepInEx", "LogOutput.log")));
        }

        [Fact]
        public void Turned_off_or_with_an_unreadable_config_the_game_is_left_alone()
        {
            using (var host = Host.WithConfig("[General]", "Enabled = false"))
            {
                Assert.Contains("is turned off in its config (General > Enabled)", host.Startup);
                Assert.DoesNotContain("patches", host.Startup);
                Assert.DoesNotContain("CUSTOM", host.Send("show"));
            }

            using (var host = Host.WithConfig("this is not a setting"))
            {
                Assert.Contains("could not read its settings file (" + host.Config + "), so it is not running", host.Startup);
                Assert.DoesNotContain("CUSTOM", host.Send("show"));
                // The unparseable file is left exactly as written and is not replaced with
                // defaults.
                Assert.Equal("this is not a setting\n", File.ReadAllText(host.Config));
            }
        }

        [Fact]
        public void A_destroyed_runtime_is_made_again()
        {
            InProcess.Ready();
            // Loads the plug-in assembly through the chainloader, under a manager GameObject, and
            // one frame runs before the runtime is looked up.
            Chainloader.Load(typeof(Plugin).Assembly.Location, new GameObject("BepInEx_Manager"));
            PlayerLoop.Step(0.1f);
            var runtime = Object.FindObjectsOfType<CustomizerRuntime>().Single();

            // Destroys the runtime's GameObject, then runs two frames before the checks.
            Object.Destroy(runtime.gameObject);
            PlayerLoop.Step(0.1f);
            PlayerLoop.Step(0.1f);

            // A destroyed Unity object compares equal to null, so the old runtime is gone while
            // exactly one new one exists.
            Assert.True(runtime == null);
            Assert.Single(Object.FindObjectsOfType<CustomizerRuntime>());
            Assert.Contains("recreating it", File.ReadAllText(Path.Combine(InProcess.Folder, "BepInEx", "LogOutput.log")));
        }
    }
}
