/*
 * The mod's options, each a BepInEx config entry that Bind creates; until Bind runs with the
 * plugin's config file, every field here is null.
 */
using BepInEx.Configuration;

namespace VoidCrewShipCustomizer
{
    /// <summary>Options, kept in the mod's BepInEx config file.</summary>
    internal static class Settings
    {
        /// <summary>
        /// Callers read these through Value, so a read made before Bind has run throws a
        /// NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> AllowAnySize;
        public static ConfigEntry<bool> AnyItemOnAnyRack;
        public static ConfigEntry<bool> CopyPresetModuleContents;
        public static ConfigEntry<bool> ShowQuestItems;
        public static ConfigEntry<bool> WriteGameDataReport;
        public static ConfigEntry<bool> VerboseLogging;

        /// <summary>
        /// Each call pairs a section and key with a default and a description; a value already
        /// stored in the file under that section and key is used instead of the default.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Section and key together identify the stored value, so renaming either one leaves
            // the player's earlier choice behind and starts again from the default.
            Enabled = config.Bind("General", "Enabled", true,
                "Turn the Ship Customizer on or off. When off, the CUSTOM loadout is not offered and the game is untouched.");

            AllowAnySize = config.Bind("Rules", "AllowAnySize", false,
                "Let any module or weapon go in any slot, whatever its size. Off by default: a 2x1 module in a 1x1 slot can stick through walls or block a corridor.");
            AnyItemOnAnyRack = config.Bind("Rules", "AnyItemOnAnyRack", true,
                "Let any item go in any storage rack slot, both when setting up a CUSTOM loadout and during a CUSTOM run. Big items can stick out of small slots. Turn off to keep each rack's usual rules (for example ammo only).");
            CopyPresetModuleContents = config.Bind("Rules", "CopyPresetModuleContents", true,
                "When you fit a module or weapon that one of the game's own loadouts also uses, it starts with the same contents that loadout gives it (for example a loaded ammo crate or power cell).");
            ShowQuestItems = config.Bind("Rules", "ShowQuestItems", false,
                "List quest items in the storage-rack picker. Starting a mission with them can confuse its objectives.");

            WriteGameDataReport = config.Bind("Diagnostics", "WriteGameDataReport", true,
                "After an update of the mod or the game, when the ship loadout terminal first loads, write every ship, slot, module, weapon and item the customizer found to 'ShipCustomizer\\game-data.txt' in the game's save folder (%USERPROFILE%\\AppData\\LocalLow\\Hutlihut Games ApS\\Void Crew).");
            VerboseLogging = config.Bind("Diagnostics", "VerboseLogging", false,
                "Write extra detail to the BepInEx log.");
        }
    }
}
