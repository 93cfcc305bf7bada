/*
 * Plugin entry point: Awake binds the settings, stops early if they cannot be read or the plugin
 * is switched off, then logs the versions and runs three setup steps through Step. Step catches
 * and logs each step's exception, so a failed patch or mod-list registration does not stop the
 * others. The last step creates a hidden persistent object carrying CustomizerRuntime. Its outcome
 * sets _running, which Update checks each frame so the object is recreated if it disappears.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewShipCustomizer
{
    [BepInPlugin("com.dalvevel.voidcrew.shipcustomizer", "Void Crew Ship Customizer", "0.9.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.dalvevel.voidcrew.shipcustomizer";
        public const string Name = "Void Crew Ship Customizer";
        public const string Version = "0.9.0";
        /// <summary>
        /// A fixed id, checked before registering so the game's mod list never gets the plugin
        /// twice.
        /// </summary>
        private static readonly GUIDUnion ModId = new GUIDUnion("5c0ffee55ea7c0de5c0ffee55ea7c0de");

        private GameObject _runtime;
        /// <summary>
        /// True only while the latest CreateRuntime call succeeded; a failed start or restart
        /// clears it, so Update does not retry every frame.
        /// </summary>
        private bool _running;

        private void Awake()
        {
            Log.Init(Logger);
            try
            {
                // Must succeed before Settings.Enabled is read below; a failure here leaves the
                // plugin inactive for the whole session.
                Settings.Bind(Config);
            }
            catch (Exception e)
            {
                Log.Error("Void Crew Ship Customizer " + Version + " could not read its settings file ("
                          + Config.ConfigFilePath + "), so it is not running. Delete that file and start the "
                          + "game again. Details: " + e);
                return;
            }

            if (!Settings.Enabled.Value)
            {
                Log.Info("Void Crew Ship Customizer " + Version + " is turned off in its config (General > Enabled).");
                return;
            }

            Log.Info("Void Crew Ship Customizer " + Version + " | Unity " + Application.unityVersion + " | game "
                     + Application.version + " | BepInEx " + typeof(BaseUnityPlugin).Assembly.GetName().Version
                     + ", Harmony " + typeof(Harmony).Assembly.GetName().Version);

            // Every step is isolated: a failure here is reported instead of escaping Awake (which
            // would leave a half-built, silent plugin) or kill the other steps.
            Step("Applying the game patches", () => Patches.Apply(new Harmony(Guid)));
            Step("Adding the plugin to the game's mod list", RegisterWithGame);
            // Only this step decides _running; failures in the two steps above are logged but
            // still let the runtime start.
            _running = Step("Starting the customizer", CreateRuntime);

            if (_running)
                Log.Info(Name + " " + Version + " is running. Your Custom loadouts are saved in "
                         + LoadoutStore.Folder + ".");
        }

        // If the game destroys the otherwise never-destroyed runtime object anyway, the plugin must
        // say so and come back rather than silently going dark for the rest of the session.
        private void Update()
        {
            if (_running && _runtime == null)
            {
                Log.Warn("The plugin's runtime object was destroyed by the game; recreating it.");
                // If recreation throws, _running becomes false and no further restarts are tried.
                _running = Step("Restarting the customizer", CreateRuntime);
            }
        }

        /// <summary>
        /// Returns whether the step ran without throwing; exceptions are logged and never rethrown.
        /// </summary>
        private static bool Step(string what, Action step)
        {
            try
            {
                step();
                return true;
            }
            catch (Exception e)
            {
                Log.Error(what + " failed, so part of the plugin may not work. Please send "
                          + "BepInEx\\LogOutput.log with a bug report. Details: " + e);
                return false;
            }
        }

        // Lists the plugin in the game's own mod list, once.
        private static void RegisterWithGame()
        {
            var register = RuntimeAssetsRegister.Instance;
            if (register.GetRegisteredModIds().Contains(ModId)) return;
            register.RegisterExternalMod(ModId, SessionModificationEffect.DoesNotEffectSessionModification,
                new RuntimeAssetInfo { Name = "VoidCrewShipCustomizer " + Version, DisplayName = "Ship Customizer" });
        }

        private void CreateRuntime()
        {
            _runtime = new GameObject("VoidCrewShipCustomizer");
            // DontDestroyOnLoad keeps the object across scene loads, and HideAndDontSave hides it
            // from the hierarchy and keeps it out of saves.
            DontDestroyOnLoad(_runtime);
            _runtime.hideFlags = HideFlags.HideAndDontSave;
            _runtime.AddComponent<CustomizerRuntime>();
        }
    }
}
