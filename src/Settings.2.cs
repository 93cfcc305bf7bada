/*
 * Declares the plugin's options and registers them with BepInEx in Bind, grouped under General,
 * Rules and Diagnostics. Every field stays null until Bind has run, so Bind must be called before
 * any setting's Value is read. Each call passes section, key, default value and the description
 * shown in the config file. If the config file already holds a value for that key, BepInEx keeps
 * it in place of the default.
 */
using BepInEx;
using BepInEx.Configuration;

namespace VoidCrewShipCustomizer
{
    // Settings read from the plugin's BepInEx config file. What the customizer
    // found in the game's data can be written to ShipCustomizer\game-data.txt so
    // the choices can be checked.
    internal static class Settings
    {
        public static ConfigEntry<bool> Enabled;

        public static ConfigEntry<bool> AllowAnySize;
        public static ConfigEntry<bool> AnyItemOnAnyRack;
        public static ConfigEntry<bool> CopyPresetModuleContents;
        public static ConfigEntry<bool> ShowQuestItems;

        public static ConfigEntry<bool> WriteGameDataReport;
        public static ConfigEntry<bool> VerboseLogging;

        /// <summary>
        /// The section and key strings name entries in the config file, so renaming one starts that
        /// option again from its default.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true,
                "Turn the Ship Customizer on or off. When off, the CUSTOM loadout is not offered and the game is untouched.");

            // Defaults to false because of the size problems its description names. The other
            // Rules switches default on, except ShowQuestItems.
            AllowAnySize = config.Bind("Rules", "AllowAnySize", false,
                "Let any module or weapon go in any slot, whatever its size. Off by default: a 2x1 module in a 1x1 slot can stick through walls or block a corridor.");
            AnyItemOnAnyRack = config.Bind("Rules", "AnyItemOnAnyRack", true,
                "Let any item go in any storage rack slot, both when setting up a CUSTOM loadout and during a CUSTOM run. Big items can stick out of small slots. Turn off to keep each rack's usual rules (for example ammo only).");
            CopyPresetModuleContents = config.Bind("Rules", "CopyPresetModuleContents", true,
                "When you fit a module or weapon that one of the game's own loadouts also uses, it starts with the same contents that loadout gives it (for example a loaded ammo crate or power cell).");
            ShowQuestItems = config.Bind("Rules", "ShowQuestItems", false,
                "List quest items in the storage-rack picker. Starting a mission with them can confuse its objectives.");

            // On by default. The description says it is written the first time the terminal opens,
            // not at every start.
            WriteGameDataReport = config.Bind("Diagnostics", "WriteGameDataReport", true,
                "The first time you open the ship loadout terminal, write every ship, slot, module, weapon and item the customizer found to 'ShipCustomizer\\game-data.txt' in the game's save folder (%USERPROFILE%\\AppData\\LocalLow\\Hutlihut Games ApS\\Void Crew).");
            VerboseLogging = config.Bind("Diagnostics", "VerboseLogging", false,
                "Write extra detail to the BepInEx log.");
        }
    }
}
