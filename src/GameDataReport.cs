/*
 * Builds a plain-text report of the ship hulls, slot modules, storage items, homunculus variants,
 * Fleet Battle rule options and the terminal's UI element tree, then writes it into the loadout
 * folder. UpToDate reads only the first two lines, so the caller can skip writing when the header
 * and the game and Unity versions still match. Write builds the whole text in one StringBuilder
 * and writes the file once at the end, so an exception before that point leaves any existing file
 * as it was. WriteHull, NameOfItem, Describe and WriteTree each add one section or value to that
 * builder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CG.Ship.Hull;
using HarmonyLib;
using ResourceAssets;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewShipCustomizer
{
    // What the mod knows about the ships, the storage items and the terminal screen, written
    // next to the loadout files.
    internal static class GameDataReport
    {
        private static string ReportPath
        {
            get { return Path.Combine(LoadoutStore.Folder, "game-data.txt"); }
        }

        // The first line of a report; Versions ends its second.
        private static string FirstLine
        {
            get { return "Void Crew Ship Customizer 0.9.3 game-data report"; }
        }

        /// <summary>
        /// The tail of the report's second line. UpToDate compares with EndsWith because the line
        /// begins with a timestamp that changes on every write.
        /// </summary>
        private static string Versions
        {
            get { return "| game " + Application.version + " | Unity " + Application.unityVersion; }
        }

        // Whether the file already matches this game version.
        public static bool UpToDate()
        {
            try
            {
                if (!File.Exists(ReportPath)) return false;
                // Take(2) reads no further than two lines. A file with fewer lines gives Count <
                // 2, so it counts as out of date.
                List<string> lines = File.ReadLines(ReportPath).Take(2).ToList();
                return lines.Count == 2 && lines[0] == FirstLine && lines[1].EndsWith(Versions, StringComparison.Ordinal);
            }
            catch
            {
                // Any read error counts as out of date, which makes the caller write the report
                // again.
                return false;
            }
        }

        /// <summary>
        /// terminalRoot may be null. In that case the layout section gets a placeholder line
        /// instead of the element tree.
        /// </summary>
        public static void Write(VisualElement terminalRoot)
        {
            // The path is read before the try so that the catch can name it in the log.
            string path = ReportPath;
            try
            {
                StringBuilder text = new StringBuilder();
                text.AppendLine(FirstLine);
                // Versions must end this line for UpToDate's EndsWith check to match.
                text.AppendLine("Written " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + Versions);
                text.AppendLine();

                text.AppendLine("== SHIPS ==");
                foreach (GUIDUnion guid in Catalog.ShipGuids())
                {
                    HullInfo hull;
                    // A hull that can't be read gets a placeholder line, and the loop moves on to
                    // the other ships.
                    if (!Catalog.TryGetHull(guid, out hull))
                    {
                        text.AppendLine("(could not read ship " + guid + ")");
                        continue;
                    }

                    WriteHull(text, hull);
                }

                text.AppendLine("== WEAPONS AND MODULES (" + Catalog.SlotOptions.Count + ") ==");
                foreach (Option option in Catalog.SlotOptions)
                {
                    // Padded columns: category, size ("?" when the option has no size), rarity,
                    // name, code, and a one-per-ship marker.
                    text.AppendLine(string.Format("  {0,-9} {1,-4} {2,-10} {3}  {4}{5}",
                        option.Category, option.HasSize ? Catalog.SizeName(option.Size) : "?",
                        Ui.RarityName(option.Rarity), option.Name, option.Code,
                        option.SingleInstance ? "  (one per ship)" : ""));

                    // UsualContents has one entry per item slot, with empty strings for empty
                    // slots. The suffix appears only if at least one slot is filled, and empty
                    // ones show as "-". For example, contents ["", X] print "usual contents: -, "
                    // followed by X's name.
                    List<string> contents = Catalog.UsualContents(option);
                    // "makes N" is added only when PowerMade is above zero.
                    text.AppendLine(string.Format("      power {0}{1}  ·  item slots {2}{3}",
                        option.PowerUse, option.PowerMade > 0 ? ", makes " + option.PowerMade : "",
                        Catalog.ContentSlotsOf(option).Count,
                        contents.Any(c => c.Length > 0)
                            ? "  ·  usual contents: " + string.Join(", ", contents.Select(c => c.Length > 0 ? NameOfItem(c) : "-").ToArray())
                            : ""));
                }

                text.AppendLine();
                text.AppendLine("== STORAGE ITEMS (" + Catalog.ItemOptions.Count + ") ==");
                foreach (Option option in Catalog.ItemOptions)
                    text.AppendLine(string.Format("  {0,-14} {1,-10} {2}  {3}",
                        option.Category, Ui.RarityName(option.Rarity), option.Name, option.Code));

                text.AppendLine();
                text.AppendLine("== HOMUNCULUS VARIANTS IN GAME LOADOUTS ==");
                foreach (Option option in Catalog.HomunculusOptions)
                {
                    text.AppendLine("  " + option.Name + "  " + option.Code);
                    string description = option.Context != null ? option.Context.BodyText : null;
                    // "\r" is dropped and "\n" becomes " / " so that every description stays on
                    // one report line.
                    text.AppendLine("    description: " + (description ?? "(none)").Replace("\r", "").Replace("\n", " / "));
                    text.AppendLine("    blessing shown: " + (Catalog.BlessingOf(option) ?? "(none found)").Replace("\n", " / "));
                }

                text.AppendLine();
                // Each rule comes as a preformatted string. The header describes it as
                // code|category|tier|name.
                string[] rules = MatchRules.RuleOptions();
                text.AppendLine("== FLEET BATTLE RULE OPTIONS (" + rules.Length + "; code|category|tier|name) ==");
                foreach (string rule in rules)
                    text.AppendLine("  " + rule);
                text.AppendLine("  never in a Fleet Battle:");
                // AlwaysBanned gives a reason string for options that are never allowed, or null
                // otherwise. It is called again on the next line to print that reason.
                foreach (Option option in Catalog.SlotOptions.Concat(Catalog.ItemOptions).Where(o => MatchRules.AlwaysBanned(o) != null))
                    text.AppendLine("    " + RichText.Plain(option.Name) + "  " + option.Code + "  (" + MatchRules.AlwaysBanned(option) + ")");

                text.AppendLine();
                text.AppendLine("== TERMINAL SCREEN LAYOUT ==");
                if (terminalRoot != null)
                {
                    // The counter is passed by ref through the whole recursion, so MaxLayoutLines
                    // limits the total for the tree rather than each branch.
                    int lines = 0;
                    WriteTree(text, terminalRoot, 0, ref lines);
                }
                else
                {
                    text.AppendLine("  (terminal not available)");
                }

                // The folder may not exist yet on a first run. CreateDirectory does nothing if it
                // already exists.
                Directory.CreateDirectory(LoadoutStore.Folder);
                File.WriteAllText(path, text.ToString());
                Log.Info("Wrote the game-data report to " + path + ".");
            }
            catch (Exception ex)
            {
                // The failure is only logged. Because the file is written in one call at the end,
                // an earlier exception writes nothing.
                Log.Failure("Writing the game-data report to " + path, ex);
            }
        }

        /// <summary>
        /// Writes one hull's block: its name and power, its base preset, every preset, its
        /// hardpoints, its storage racks, and what each preset installs. A blank line ends the
        /// block.
        /// </summary>
        private static void WriteHull(StringBuilder text, HullInfo hull)
        {
            text.AppendLine(hull.Name + "  [" + hull.ShipGuid + "]");
            text.AppendLine("  Its own power, without generators: " + hull.BasePower);
            text.AppendLine("  CUSTOM is built on, and shown to other players as: " + LoadoutStore.PresetName(hull.BasePreset) + "  [" + hull.BasePreset.AssetGuid + "]");
            text.AppendLine("  Loadouts (the terminal's list first, lowest rank first; then challenge and other loadouts):");
            // Presets that aren't in RegularPresets are marked "(not listed)".
            foreach (ShipLoadoutDataDef preset in hull.Presets)
                text.AppendLine("    " + (hull.RegularPresets.Contains(preset) ? "" : "(not listed) ") + LoadoutStore.PresetName(preset) + "  [" + preset.AssetGuid + "]");

            text.AppendLine("  Hardpoint positions (" + hull.Sockets.Count + " in " + hull.GroupCount + " hardpoints):");
            // Hardpoint groups are printed 1-based (Group + 1), while socket indices are printed
            // as stored. Cell coordinates use "0.#", so 4 prints as "4" and -2.5 as "-2.5".
            foreach (SocketInfo socket in hull.Sockets)
                text.AppendLine(string.Format("    #{0,-2} {1}  hardpoint {2}  overlaps [{3}]  cells {4}",
                    socket.Index, Catalog.SizeName(socket.Size), socket.Group + 1,
                    string.Join(",", socket.Overlaps.Select(i => i.ToString()).ToArray()),
                    string.Join(" ", socket.Cells.Select(c => "(" + c.x.ToString("0.#") + "," + c.y.ToString("0.#") + "," + c.z.ToString("0.#") + ")").ToArray())));

            text.AppendLine("  Storage racks:");
            foreach (ShelfInfo shelf in hull.Shelves)
            {
                // Only a rack's first slot is inspected, so the accepts and rejects columns
                // describe that slot. A rack with no slots shows "?".
                CarryablesSocket slot = shelf.Slots.FirstOrDefault();
                text.AppendLine(string.Format("    {0}: core system #{1} [{2}] {3} slots; accepts {4}; rejects {5}",
                    shelf.Name, shelf.CoreIndex, shelf.ModuleGuid, shelf.Slots.Count,
                    slot != null ? Describe(slot.accepted) : "?",
                    slot != null && slot.rejectedList != null && slot.rejectedList.Length > 0 ? string.Join(", ", slot.rejectedList.Select(Describe).ToArray()) : "nothing"));
            }

            text.AppendLine("  Game loadouts' contents:");
            foreach (ShipLoadoutDataDef preset in hull.Presets)
            {
                // Each preset has its own try, so one unreadable preset becomes a "(could not
                // read: …)" line while the others still print.
                try
                {
                    ShipLoadout loadout = preset.Asset.ShipLoadout;
                    text.AppendLine("    " + LoadoutStore.PresetName(preset) + ":");
                    foreach (ShipSocketEntry entry in loadout.Sockets)
                    {
                        // Hardpoints with no module in this preset are skipped.
                        if (entry == null || entry.Module == null || entry.Module.IsNull) continue;
                        Option module = Catalog.OptionFor(entry);
                        // Counts the real upgrades. With zero the "stocked with" suffix is left
                        // off.
                        int stocked = entry.Upgrades != null ? entry.Upgrades.Count(u => u != null && !u.IsNull) : 0;
                        text.AppendLine(string.Format("      hardpoint #{0}: {1} ({2}){3}", entry.SocketId,
                            module != null ? module.Name : "?", module != null ? module.Code : entry.Module.AssetGuid.ToString(),
                            stocked > 0 ? ", stocked with " + string.Join(", ", entry.Upgrades.Where(u => u != null && !u.IsNull).Select(u => NameOfItem(Catalog.CodeFor(u))).ToArray()) : ""));
                        if (entry.BuildBox != null && !entry.BuildBox.IsNull)
                            text.AppendLine("      hardpoint #" + entry.SocketId + " also has a crate: " + entry.BuildBox.AssetGuid);
                    }
                    foreach (ShipSocketEntry entry in loadout.CoreSystemSockets)
                    {
                        // Core systems whose upgrades are all empty are skipped. Otherwise every
                        // upgrade prints by position, with "-" for empty ones.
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
                catch (Exception ex)
                {
                    text.AppendLine("      (could not read: " + ex.Message + ")");
                }
            }
            text.AppendLine();
        }

        /// <summary>
        /// Returns the catalog's name for the code, or the code itself when the lookup fails.
        /// </summary>
        private static string NameOfItem(string code)
        {
            Option option;
            return Catalog.TryGetOption(code, out option) ? option.Name : code;
        }

        /// <summary>
        /// Reads the reference's private fields through Harmony's Traverse and returns its compare
        /// method name, followed by a type or item name for BY_TYPE and BY_PREFAB. It returns "?"
        /// for null, and "? (message)" if the reflection throws.
        /// </summary>
        private static string Describe(CG.Client.Utils.CsObjectReference reference)
        {
            if (reference == null) return "?";
            try
            {
                Traverse traverse = Traverse.Create(reference);
                object method = traverse.Field("compareMethod").GetValue();
                string detail = "";
                if (method != null && method.ToString() == "BY_TYPE")
                {
                    object t = traverse.Field("type").Property("Type").GetValue();
                    detail = " " + (t != null ? t.ToString() : "?");
                }
                else if (method != null && method.ToString() == "BY_PREFAB")
                {
                    ResourceAssetRef prefab = traverse.Field("orbitObjectRef").GetValue() as ResourceAssetRef;
                    detail = " " + (prefab != null ? NameOfItem("i:" + prefab.AssetGuid.AsHex()) : "?");
                }
                return (method != null ? method.ToString() : "?") + detail;
            }
            catch (Exception ex)
            {
                return "? (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// The most element lines the terminal layout section may hold.
        /// </summary>
        private const int MaxLayoutLines = 600;

        private static void WriteTree(StringBuilder text, VisualElement element, int depth, ref int lines)
        {
            // The limit is checked before writing, so the section never goes past MaxLayoutLines
            // lines.
            if (lines >= MaxLayoutLines || element == null) return;
            // The customizer's own screen is left out.
            if (element.name != null && element.name.StartsWith("ShipCustomizer")) return;
            // worldBound gives the element's on-screen rectangle. The format below rounds each
            // value to a whole number.
            Rect bound = element.worldBound;
            string classes = string.Join(" ", element.GetClasses().ToArray());
            // Indentation is 2 + 2·depth spaces, so depth 3 gives 8. " hidden" marks elements
            // whose resolved display is None.
            text.AppendLine(string.Format("{0}{1} \"{2}\" [{3}] x{4:0} y{5:0} w{6:0} h{7:0}{8}",
                new string(' ', 2 + depth * 2), element.GetType().Name, element.name, classes,
                bound.x, bound.y, bound.width, bound.height,
                element.resolvedStyle.display == DisplayStyle.None ? " hidden" : ""));
            lines++;
            // An element at depth 12 is still printed, but its children are not, so the tree stops
            // at depth 12.
            if (depth >= 12) return;
            foreach (VisualElement child in element.Children())
                WriteTree(text, child, depth + 1, ref lines);
        }
    }
}
