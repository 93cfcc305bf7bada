using System;
using BepInEx;
using HarmonyLib;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewShipCustomizer {
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin {
        public const string Guid = "com.dalvevel.voidcrew.shipcustomizer";
        public const string Name = "Void Crew Ship Customizer";
        public const string Version = "0.9.3";

        private static readonly GUIDUnion ModId = new GUIDUnion("5c0ffee55ea7c0de5c0ffee55ea7c0de");

        private GameObject _runtime;
        private bool _running;

        private void Awake() {
            Log.Init(Logger);

            try {
                Settings.Bind(Config);
            }
            catch (Exception e) {
                Log.Error("Void Crew Ship Customizer " + Version + " could not read its settings file (" +
                    Config.ConfigFilePath + "), so it is not running. Delete that file and start the game again. Details: " + e);
                // Nothing else starts without settings, because the Enabled check below needs
                // them.
                return;
            }

            if (!Settings.Enabled.Value) {
                Log.Info("Void Crew Ship Customizer " + Version + " is turned off in its config (General > Enabled).");
                return;
            }

            Log.Info("Void Crew Ship Customizer " + Version + " | Unity "
                + Application.unityVersion + " | game " + Application.version
                + " | BepInEx " + typeof(BaseUnityPlugin).Assembly.GetName().Version
                + ", Harmony " + typeof(Harmony).Assembly.GetName().Version);

            // Each phase is protected on its own, so a failure in one still lets the rest work.
            Step("Applying the game patches", () => Patches.Apply(new Harmony(Guid)));
            Step("Adding the plugin to the game's mod list", RegisterWithGame);
            // Only the runtime step sets _running, so if creating the runtime fails, Update never
            // tries to restart it.
            _running = Step("Starting the customizer", CreateRuntime);

            if (_running) {
                Log.Info("Void Crew Ship Customizer " + Version + " is running. Your Custom loadouts are saved in " + LoadoutStore.Folder + ".");
            }
        }

        // If the game ever destroys the runtime object, recreate it so the plugin is not left dead.
        private void Update() {
            // Unity's == null is also true for a destroyed object, not only for an unassigned
            // field.
            if (_running && _runtime == null) {
                Log.Warn("The plugin's runtime object was destroyed by the game; recreating it.");
                // If recreating fails, _running turns false and no further restart is tried, so a
                // broken runtime does not log an error every frame.
                _running = Step("Restarting the customizer", CreateRuntime);
            }
        }

        // Wraps one phase of startup so a failure in it cannot stop the other phases, and says what failed.
        private static bool Step(string what, Action step) {
            try {
                step();
                return true;
            }
            catch (Exception e) {
                Log.Error(what + " failed, so part of the plugin may not work. Please send BepInEx\\LogOutput.log with a bug report. Details: " + e);
                return false;
            }
        }

        // Adds the plugin to the game's list of external mods, unless it is already there.
        private static void RegisterWithGame() {
            var register = RuntimeAssetsRegister.Instance;
            // Returning early when the id is already listed keeps a repeat call from registering
            // the same mod twice.
            if (register.GetRegisteredModIds().Contains(ModId))
                return;

            register.RegisterExternalMod(ModId, default(SessionModificationEffect), new RuntimeAssetInfo {
                Name = "VoidCrewShipCustomizer " + Version,
                DisplayName = "Ship Customizer",
            });
        }

        private void CreateRuntime() {
            _runtime = new GameObject("VoidCrewShipCustomizer");
            // DontDestroyOnLoad keeps the runtime alive across scene loads. HideAndDontSave keeps
            // it out of the hierarchy and out of saved scenes.
            DontDestroyOnLoad(_runtime);
            _runtime.hideFlags = HideFlags.HideAndDontSave;
            _runtime.AddComponent<CustomizerRuntime>();
        }
    }
}
