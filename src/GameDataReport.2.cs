/*
 * Builds a plain-text report of the data the customizer reads from Catalog, the hulls, MatchRules
 * and the terminal's UI tree, and saves it as game-data.txt in LoadoutStore.Folder. Write appends
 * every section to one StringBuilder and writes the file only at the end. WriteHull, Describe and
 * WriteTree add their parts to that same builder. Per-loadout reads and rack descriptions catch
 * their own errors and print the message in place, so one unreadable entry leaves the rest of the
 * report intact.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CG.Client.Utils;
using CG.Ship.Hull;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;
using ResourceAssets;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// Writes a plain-text report of the game data the customizer uses: for each ship, its
    /// loadouts, hardpoint layout with positions and overlaps, storage racks with what they accept
    /// and reject, and the game loadouts' contents; then every weapon, module, storage item and
    /// homunculus variant, the Fleet Battle rule options, and the terminal's screen layout.
    /// </summary>
    internal static class GameDataReport
    {
        /// <summary>The most lines written for the terminal's screen layout.</summary>
        private const int MaxLayoutLines = 600;

        /// <summary>
        /// Any exception outside those local catches abandons the whole report: nothing is written
        /// and the failure is logged with the path. terminalRoot may be null, which only changes
        /// the layout section.
        /// </summary>
        public static void Write(VisualElement terminalRoot)
        {
            // The path is built before the try so the catch can name it in the log.
            string path = System.IO.Path.Combine(LoadoutStore.Folder, "game-data.txt");
            try
            {
                StringBuilder text = new StringBuilder();
                text.AppendLine("Void Crew Ship Customizer 0.9.0 game-data report");
                text.AppendLine("Written " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm") +
                                " | game " + UnityEngine.Application.version +
                                " | Unity " + UnityEngine.Application.unityVersion);
                text.AppendLine();

                text.AppendLine("== SHIPS ==");
                // A ship whose hull Catalog can't read gets a placeholder line, and the loop goes
                // on to the next ship.
                foreach (GUIDUnion guid in Catalog.ShipGuids())
                {
                    HullInfo hull;
                    if (Catalog.TryGetHull(guid, out hull)) WriteHull(text, hull);
                    else text.AppendLine("(could not read ship " + guid + ")");
                }

                text.AppendLine("== WEAPONS AND MODULES (" + Catalog.SlotOptions.Count + ") ==");
                foreach (Option option in Catalog.SlotOptions)
                {
                    // The width specifiers pad each field so the rows line up in columns. An
                    // option with no size shows "?" in the size column.
                    text.AppendLine(string.Format("  {0,-9} {1,-4} {2,-10} {3}  {4}{5}",
                        option.Category, option.HasSize ? Catalog.SizeName(option.Size) : "?",
                        Ui.RarityName(option.Rarity), option.Name, option.Code,
                        option.SingleInstance ? "  (one per ship)" : ""));
                    // UsualContents gives one code per item slot, with an empty string for an
                    // empty slot. The list is printed only if at least one slot is filled, and
                    // empty slots then show as "-". For example, slots ["", code, ""] print as "-,
                    // its name, -".
                    List<string> usual = Catalog.UsualContents(option);
                    text.AppendLine(string.Format("      power {0}{1}  ·  item slots {2}{3}",
                        option.PowerUse, option.PowerMade > 0 ? ", makes " + option.PowerMade : "",
                        Catalog.ContentSlotsOf(option).Count,
                        usual.Any(c => c.Length > 0)
                            ? "  ·  usual contents: " + string.Join(", ", usual.Select(c => c.Length > 0 ? NameOfItem(c) : "-").ToArray())
                            : ""));
                }
                text.AppendLine();

                text.AppendLine("== STORAGE ITEMS (" + Catalog.ItemOptions.Count + ") ==");
                foreach (Option option in Catalog.ItemOptions)
                    text.AppendLine(string.Format("  {0,-14} {1,-10} {2}  {3}",
                        option.Category,
                        Ui.RarityName(option.Rarity), option.Name, option.Code));
                text.AppendLine();

                text.AppendLine("== HOMUNCULUS VARIANTS IN GAME LOADOUTS ==");
                foreach (Option option in Catalog.HomunculusOptions)
                {
                    text.AppendLine("  " + option.Name + "  " + option.Code);
                    string body = option.Context != null ? option.Context.BodyText : null;
                    // Carriage returns are removed before newlines become " / ", so "a\r\nb"
                    // prints as "a / b" rather than leaving a stray break inside the line.
                    text.AppendLine("    description: " + (body ?? "(none)").Replace("\r", "").Replace("\n", " / "));
                    text.AppendLine("    blessing shown: " + (Catalog.BlessingOf(option) ?? "(none found)").Replace("\n", " / "));
                }
                text.AppendLine();

                // Each rule option is already one string in the form named in the heading, so it
                // is printed as it stands.
                string[] rules = MatchRules.RuleOptions();
                text.AppendLine("== FLEET BATTLE RULE OPTIONS (" + rules.Length + "; code|category|tier|name) ==");
                foreach (string row in rules) text.AppendLine("  " + row);
                text.AppendLine("  never in a Fleet Battle:");
                // AlwaysBanned gives a reason or null. Only options with a reason are listed, and
                // that reason is printed in parentheses.
                foreach (Option option in Catalog.SlotOptions.Concat(Catalog.ItemOptions))
                    if (MatchRules.AlwaysBanned(option) != null)
                        text.AppendLine("    " + RichText.Plain(option.Name) + "  " + option.Code +
                                        "  (" + MatchRules.AlwaysBanned(option) + ")");
                text.AppendLine();

                text.AppendLine("== TERMINAL SCREEN LAYOUT ==");
                if (terminalRoot != null)
                {
                    int lines = 0;
                    // The line counter starts at zero and is passed by ref, so every level of the
                    // recursion counts against the same MaxLayoutLines limit.
                    WriteTree(text, terminalRoot, 0, ref lines);
                }
                else text.AppendLine("  (terminal not available)");

                // The folder is created first so the write doesn't fail on a fresh install.
                // CreateDirectory does nothing if the folder already exists.
                System.IO.Directory.CreateDirectory(LoadoutStore.Folder);
                File.WriteAllText(path, text.ToString());
                Log.Info("Wrote the game-data report to " + path + ".");
            }
            catch (System.Exception ex)
            {
                Log.Failure("Writing the game-data report to " + path, ex);
            }
        }

        /// <summary>
        /// Prints one ship's block: its power and base loadout, its loadout list, its hardpoint
        /// sockets, its racks, and then what each game loadout puts on the ship.
        /// </summary>
        private static void WriteHull(StringBuilder text, HullInfo hull)
        {
            text.AppendLine(hull.Name + "  [" + hull.ShipGuid + "]");
            text.AppendLine("  Its own power, without generators: " + hull.BasePower);
            text.AppendLine("  CUSTOM is built on, and shown to other players as: " + LoadoutStore.PresetName(hull.BasePreset) +
                            "  [" + hull.BasePreset.AssetGuid + "]");
            text.AppendLine("  Loadouts (the terminal's list first, lowest rank first; then challenge and other loadouts):");
            foreach (ShipLoadoutDataDef preset in hull.Presets)
            {
                // Loadouts that are in Presets but not in RegularPresets are flagged as not
                // listed.
                text.AppendLine("    " + (hull.RegularPresets.Contains(preset) ? "" : "(not listed) ") +
                                LoadoutStore.PresetName(preset) + "  [" + preset.AssetGuid + "]");
            }

            text.AppendLine("  Hardpoint positions (" + hull.Sockets.Count + " in " + hull.GroupCount + " hardpoints):");
            foreach (SocketInfo socket in hull.Sockets)
                text.AppendLine(string.Format("    #{0,-2} {1}  hardpoint {2}  overlaps [{3}]  cells {4}",
                    socket.Index, Catalog.SizeName(socket.Size), socket.Group + 1,
                    string.Join(",", socket.Overlaps.Select(i => i.ToString()).ToArray()),
                    string.Join(" ", socket.Cells.Select(c => "(" + c.x.ToString("0.#") + "," + c.y.ToString("0.#") + "," + c.z.ToString("0.#") + ")").ToArray())));

            text.AppendLine("  Storage racks:");
            foreach (ShelfInfo shelf in hull.Shelves)
            {
                // The rack's first slot stands for the whole rack. A rack with no slots shows "?"
                // for what it accepts and "nothing" for what it rejects.
                CarryablesSocket first = shelf.Slots.FirstOrDefault();
                text.AppendLine(string.Format("    {0}: core system #{1} [{2}] {3} slots; accepts {4}; rejects {5}",
                    shelf.Name, shelf.CoreIndex, shelf.ModuleGuid, shelf.Slots.Count,
                    first != null ? Describe(first.accepted) : "?",
                    first != null && first.rejectedList != null && first.rejectedList.Length > 0
                        ? string.Join(", ", first.rejectedList.Select(Describe).ToArray()) : "nothing"));
            }

            text.AppendLine("  Game loadouts' contents:");
            foreach (ShipLoadoutDataDef preset in hull.Presets)
            {
                // Each loadout is read inside its own try, so an asset that throws adds a "could
                // not read" line and the next loadout is still written.
                try
                {
                    ShipLoadout loadout = preset.Asset.ShipLoadout;
                    text.AppendLine("    " + LoadoutStore.PresetName(preset) + ":");
                    foreach (ShipSocketEntry entry in loadout.Sockets)
                    {
                        // Empty hardpoints, and entries with no module, are skipped.
                        if (entry == null || entry.Module == null || entry.Module.IsNull) continue;
                        Option module = Catalog.OptionFor(entry);
                        // Only non-null, non-empty upgrades count. The "stocked with" list applies
                        // the same filter, so the count and the names agree.
                        int stocked = entry.Upgrades == null ? 0
                            : entry.Upgrades.Count(u => u != null && !u.IsNull);
                        text.AppendLine(string.Format("      hardpoint #{0}: {1} ({2}){3}",
                            entry.SocketId, module != null ? module.Name : "?",
                            module != null ? module.Code : entry.Module.AssetGuid.ToString(),
                            stocked > 0 ? ", stocked with " + string.Join(", ",
                                entry.Upgrades.Where(u => u != null && !u.IsNull).Select(u => NameOfItem(Catalog.CodeFor(u))).ToArray()) : ""));
                        if (entry.BuildBox != null && !entry.BuildBox.IsNull)
                            text.AppendLine("      hardpoint #" + entry.SocketId + " also has a crate: " + entry.BuildBox.AssetGuid);
                    }
                    foreach (ShipSocketEntry entry in loadout.CoreSystemSockets)
                    {
                        // Core systems with no real items are left out. Filled ones list every
                        // slot, with "-" for an empty one.
                        if (entry.Upgrades == null || entry.Upgrades.All(u => u == null || u.IsNull)) continue;
                        text.AppendLine(string.Format("      core system #{0} ({1}): {2}", entry.SocketId,
                            Catalog.HeaderOf(Catalog.ContextOf(entry.Module.AssetGuid), entry.Module.AssetGuid.ToString()),
                            string.Join(", ", entry.Upgrades.Select(u => u == null || u.IsNull ? "-" : NameOfItem(Catalog.CodeFor(u))).ToArray())));
                    }
                    if (loadout.HomunculusOverride != null && !loadout.HomunculusOverride.IsNull)
                        text.AppendLine("      homunculus: " + NameOfItem("i:" + loadout.HomunculusOverride.AssetGuid.AsHex()));
                    if (loadout.AdditionalAssets != null && loadout.AdditionalAssets.Count > 0)
                        text.AppendLine("      extra loose items: " + loadout.AdditionalAssets.Count);
                }
                catch (System.Exception ex) { text.AppendLine("      (could not read: " + ex.Message + ")"); }
            }
            text.AppendLine();
        }

        /// <summary>
        /// Falls back to the raw code when Catalog has no option for it, so unknown items still
        /// appear in the report.
        /// </summary>
        private static string NameOfItem(string code)
        {
            Option option;
            return Catalog.TryGetOption(code, out option) ? option.Name : code;
        }

        /// <summary>Reads a CsObjectReference through Harmony's reflection, whatever member names
        /// the binary uses, and says what kind of things it matches.</summary>
        private static string Describe(CsObjectReference reference)
        {
            // A null reference prints as "?".
            if (reference == null) return "?";
            try
            {
                Traverse t = Traverse.Create(reference);
                // The compare method is matched by its ToString name. "Type" adds the referenced
                // type, and "Prefab" adds the referenced item's name. Any other method prints by
                // name alone.
                object method = t.Field("compareMethod").GetValue();
                string detail = "";
                if (method != null && method.ToString() == "Type")
                {
                    object type = t.Field("type").Property("Type", null).GetValue();
                    detail = " " + (type != null ? type.ToString() : "?");
                }
                else if (method != null && method.ToString() == "Prefab")
                {
                    ResourceAssetRef value = t.Field("orbitObjectRef").GetValue() as ResourceAssetRef;
                    detail = " " + (value != null ? NameOfItem("i:" + value.AssetGuid.AsHex()) : "?");
                }
                return (method != null ? method.ToString() : "?") + detail;
            }
            catch (System.Exception ex) { return "? (" + ex.Message + ")"; }
        }

        /// <summary>
        /// Every element with position, size and style classes, indented by depth, skipping this
        /// mod's own elements.
        /// </summary>
        private static void WriteTree(StringBuilder text, VisualElement element, int depth, ref int lines)
        {
            // Recursion stops once MaxLayoutLines lines have been written, even partway through a
            // sibling list.
            if (lines >= MaxLayoutLines || element == null) return;
            // An element whose name starts with ShipCustomizer is skipped together with its whole
            // subtree.
            if (element.name != null && element.name.StartsWith("ShipCustomizer")) return;
            Rect bounds = element.worldBound;
            string classes = string.Join(" ", element.GetClasses().ToArray());
            // Indent is two spaces plus two per level, so depth 3 gets eight spaces. Position and
            // size come from worldBound, rounded to whole numbers.
            text.AppendLine(string.Format("{0}{1} \"{2}\" [{3}] x{4:0} y{5:0} w{6:0} h{7:0}{8}",
                new string(' ', 2 + depth * 2), element.GetType().Name, element.name, classes,
                bounds.x, bounds.y, bounds.width, bounds.height,
                element.resolvedStyle.display == DisplayStyle.None ? " hidden" : ""));
            lines++;
            // An element at depth 12 is still printed, but its children are not.
            if (depth >= 12) return;
            foreach (VisualElement child in element.Children()) WriteTree(text, child, depth + 1, ref lines);
        }
    }
}
