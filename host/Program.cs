// The start: runs the plug-in in the stand-in game. It does BepInEx's part (the game folder, the
// config and log files, loading the plug-ins), Unity's part (the frame loop and the save folder)
// and the game's part (the content, the hub and the ship loadout terminal), then takes the
// player's input, one command a line on standard input. After each command it prints a line
// ">" so a script can tell the command is done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using CG.Game;
using CG.Profile;
using CG.Ship.Hull;
using CG.Ship.Modules;
using Gameplay.Hub;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;
using UnityEngine.UIElements;
using VoidCrew.Level.Data.Entities;

namespace VoidCrewHost
{
    /// <summary>
    /// Program keeps no game state of its own: commands act through static members such as
    /// Scene.SceneLoader and PhotonNetwork, and game time moves only when Frames or Wait step
    /// PlayerLoop.
    /// </summary>
    public static class Program
    {
        /// <summary>Game time one frame takes.</summary>
        private const float FrameSeconds = 0.1f;
        /// <summary>Frames run after every command, so what it started (UI timers, polls) settles.</summary>
        private const int SettleFrames = 5;

        /// <summary>
        /// Strips rich-text tags before text is shown or compared, so "&lt;b&gt;Save&lt;/b&gt;"
        /// reads as "Save"; a tag is any "&lt;" up to the next "&gt;".
        /// </summary>
        private static readonly Regex Tag = new Regex("<[^>]*>");

        /// <summary>
        /// Returns 2 for an unknown option, 1 when the room join is refused, and 0 after "quit" or
        /// the end of standard input.
        /// </summary>
        public static int Main(string[] args)
        {
            string game = Path.Combine(Environment.CurrentDirectory, "game");
            string content = GameContent.DefaultPath;
            string room = null, relay = null, nick = "Player";
            var plugins = new List<string> { "VoidCrewShipCustomizer.dll" };
            for (int i = 0; i < args.Length; i++)
            {
                // An option with a value reads the argument after it by advancing i; if such an
                // option comes last, args[++i] throws before any setup has run.
                switch (args[i])
                {
                    case "--game": game = Path.GetFullPath(args[++i]); break;
                    case "--content": content = Path.GetFullPath(args[++i]); break;
                    case "--room": room = args[++i]; break;
                    case "--relay": relay = args[++i]; break;
                    case "--nick": nick = args[++i]; break;
                    case "--fleet": plugins.Add("VoidCrewFleet.dll"); break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i] +
                            "; options: --game DIR --content FILE --fleet --room NAME --relay HOST:PORT --nick NAME");
                        return 2;
                }
            }

            // BepInEx's and Unity's part: the game folder, its config, log and save folders.
            Paths.SetGamePath(game);
            Application.persistentDataPath = Path.Combine(game, "save");
            Directory.CreateDirectory(Application.persistentDataPath);
            // The ?? operator binds tighter than ?:, so with --relay the room is the --room value
            // or "room", and without a relay it is always "local"; "--room alpha" alone still
            // joins "local".
            try { PhotonNetwork.JoinRoom(relay != null ? room ?? "room" : "local", relay, nick); }
            catch (InvalidOperationException e)
            {
                // The relay refused the join (a room closed for a CUSTOM mission).
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            // One GameObject hosts every plug-in, and each DLL is loaded from beside the host's
            // own assembly, not from the game folder.
            var loader = new GameObject("BepInEx_Manager");
            foreach (var plugin in plugins) Chainloader.Load(Path.Combine(AppContext.BaseDirectory, plugin), loader);
            // This must come after the loads, because WatchApiEvents looks for the API type among
            // assemblies already loaded and does nothing when the type is not there.
            WatchApiEvents();

            // The game's part: the content and the hub, then the terminal.
            Scene.SceneLoader.Boot(content);
            Console.WriteLine("Mods: " + string.Join(", ", RuntimeAssetsRegister.Instance.RegisteredMods.Select(m => m.DisplayName)));
            // Five 0.1 s frames let the hub settle before the terminal opens, and five more let
            // the terminal's UI settle before the first ">".
            Frames(SettleFrames);
            EnterTerminal();
            Frames(SettleFrames);

            Console.WriteLine(">");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Trimming lets " quit " count as quit. A blank line runs nothing but still gets
                // its ">", so a script that reads one ">" per line stays in step.
                line = line.Trim();
                if (line == "quit") break;
                if (line.Length > 0)
                {
                    // When a command throws, "error: " and the exception's full ToString are
                    // printed and the loop goes on; that command's settle frames, which run at the
                    // end of Run, are skipped.
                    try { Run(line); }
                    catch (Exception e) { Console.WriteLine("error: " + e); }
                }
                Console.WriteLine(">");
            }
            PlayerLoop.Quit();
            PhotonNetwork.LeaveRoom();
            return 0;
        }

        /// <summary>
        /// Steps game time with no real-time pause, so Frames(SettleFrames) advances 5 × 0.1 = 0.5
        /// s at once, unlike Wait.
        /// </summary>
        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) PlayerLoop.Step(FrameSeconds);
        }

        private static void EnterTerminal()
        {
            var terminal = Scene.SceneLoader.Terminal;
            if (terminal != null) terminal.OnEnterUI();
        }

        /// <summary>
        /// The first space splits the command from its argument, which is trimmed: "click   Save
        /// #2" gives "click" and "Save #2". Commands that return instead of break skip the final
        /// settle frames; mission and api run frames of their own.
        /// </summary>
        private static void Run(string line)
        {
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (command)
            {
                case "show": Show(Scene.SceneLoader.Screen.visualTree, 0); return;
                case "click": Click(rest); break;
                case "clipboard":
                    // The argument is trimmed, so spaces at its ends cannot be copied and empty
                    // text cannot be set; a bare "clipboard" prints the buffer instead.
                    if (rest.Length > 0) GUIUtility.systemCopyBuffer = rest;
                    else Console.WriteLine(GUIUtility.systemCopyBuffer);
                    return;
                // The invariant culture makes "0.5" mean half a second on every machine; a
                // non-number throws a FormatException, which Main prints.
                case "wait": Wait(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); return;
                case "mission": Mission(rest == "saved"); return;
                case "reward": Reward(); return;
                case "hub":
                    if (GameSessionManager.InHub)
                    {
                        Console.WriteLine("already in the hub");
                        return;
                    }
                    // Only the master client, or a process that is in no room, reloads the hub;
                    // any other client makes no load call but still runs the settle frames and
                    // reopens its terminal.
                    if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) Scene.SceneLoader.LoadHub();
                    Frames(SettleFrames);
                    EnterTerminal();
                    break;
                case "leave":
                case "enter":
                    if (Scene.SceneLoader.Terminal == null)
                    {
                        Console.WriteLine("no terminal here");
                        return;
                    }
                    if (command == "leave") Scene.SceneLoader.Terminal.OnLeaveUI();
                    else EnterTerminal();
                    break;
                case "api": Api(rest); return;
                case "drag": Drag(rest); break;
                default: Console.WriteLine("unknown command " + command + "; commands: show, click TEXT [#N], clipboard [TEXT], wait SECONDS, mission [saved], reward, hub, leave, enter, drag FROM -> TO, api METHOD ARGS, quit"); return;
            }
            Frames(SettleFrames);
        }

        /// <summary>Runs frames for that much game time, giving the other players' processes time too.</summary>
        private static void Wait(float seconds)
        {
            // Steps 0.1 s at a time until the target is reached, with 0.001 s of slack for float
            // rounding in the running sum. "wait 1" runs ten steps and sleeps about 50 ms in all,
            // "wait 0.25" runs three steps (0.3 s), and zero or less runs none.
            for (float waited = 0f; waited < seconds - 0.001f; waited += FrameSeconds)
            {
                PlayerLoop.Step(FrameSeconds);
                System.Threading.Thread.Sleep(5);
            }
        }

        // ---- the screen ----

        private static bool Visible(VisualElement element)
        {
            // An element counts as visible only if neither it nor any ancestor has display None,
            // since a hidden parent hides its whole subtree, and only if it is still attached to a
            // panel.
            for (var e = element; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return element.panel != null;
        }

        /// <summary>
        /// Only text elements such as labels and buttons have text; any other element, or a null
        /// text, gives "", which never matches a non-empty search.
        /// </summary>
        private static string TextOf(VisualElement element) =>
            element is TextElement text ? Tag.Replace(text.text ?? "", "").Trim() : "";

        /// <summary>
        /// A hidden element ends the walk for its whole subtree. Elements without text print
        /// nothing but still deepen the indent, so the indent follows tree depth: a label "A\nB" at
        /// depth 1 prints "  A" and then "    B".
        /// </summary>
        private static void Show(VisualElement element, int depth)
        {
            if (element.resolvedStyle.display == DisplayStyle.None) return;
            string text = TextOf(element);
            if (text.Length > 0)
            {
                string indent = new string(' ', depth * 2);
                Console.WriteLine(indent + string.Join("\n" + indent + "  ", text.Split('\n')) + (element.enabledInHierarchy ? "" : "  (disabled)"));
            }
            foreach (var child in element.Children()) Show(child, depth + 1);
        }

        private static IEnumerable<VisualElement> All(VisualElement element)
        {
            // Walks depth first, each parent before its children and the children in order; this
            // is the screen order that Click and Drag count in.
            yield return element;
            foreach (var child in element.Children())
                foreach (var e in All(child)) yield return e;
        }

        /// <summary>The element a click on this one reaches: itself or the nearest ancestor that takes clicks.</summary>
        private static VisualElement ClickTarget(VisualElement element)
        {
            for (var e = element; e != null; e = e.parent)
                if (e.HasCallback<ClickEvent>()) return e;
            return null;
        }

        /// <summary>"TEXT" clicks the topmost visible element with that text that takes clicks; "TEXT #N" the Nth in screen order.</summary>
        private static void Click(string what)
        {
            int nth = 0;
            // Only a trailing space, "#" and digits form a number: "Save #2" gives "Save" and 2,
            // "Save#2" is searched as the whole text, and "#0" counts as no number.
            var numbered = Regex.Match(what, @"^(.*?)\s+#(\d+)$");
            if (numbered.Success)
            {
                what = numbered.Groups[1].Value;
                nth = int.Parse(numbered.Groups[2].Value);
            }
            var matches = All(Scene.SceneLoader.Screen.visualTree)
                .Where(e => Visible(e) && TextOf(e) == what && ClickTarget(e) != null).ToList();
            if (matches.Count == 0 || nth > matches.Count)
            {
                Console.WriteLine("nothing to click: " + what);
                return;
            }
            // Without a number, the last match in tree order (the one drawn latest) is used; "#N"
            // counts from 1, and a number past the matches was refused above. The click then goes
            // to the nearest element up the tree with a click callback, so two matching labels
            // inside one such element click the same thing.
            var target = ClickTarget(nth > 0 ? matches[nth - 1] : matches[matches.Count - 1]);
            // Only a ClickEvent is sent, straight to the element holding the callback, with no
            // pointer down or up before it.
            target.SendEvent(new ClickEvent { pointerId = 0, button = 0 });
        }

        /// <summary>"FROM -> TO": drags the element with the text FROM onto the one with the text TO ("TEXT #N" the Nth).</summary>
        private static void Drag(string what)
        {
            // Anything but exactly one "->" gives a part count other than two and is refused; "A
            // -> B #2" drags the first visible A onto the second B.
            var parts = what.Split(new[] { "->" }, StringSplitOptions.None).Select(p => p.Trim()).ToArray();
            VisualElement Find(string text)
            {
                var numbered = Regex.Match(text, @"^(.*?)\s+#(\d+)$");
                // Unlike Click, the default is the first match, and a match need not reach a click
                // target to be counted. ClickTarget is applied afterwards and may give null, which
                // is reported as nothing to drag.
                int nth = numbered.Success ? int.Parse(numbered.Groups[2].Value) : 1;
                string label = numbered.Success ? numbered.Groups[1].Value : text;
                var found = All(Scene.SceneLoader.Screen.visualTree).Where(e => Visible(e) && TextOf(e) == label).Skip(nth - 1).FirstOrDefault();
                return found != null ? ClickTarget(found) : null;
            }
            var from = parts.Length == 2 ? Find(parts[0]) : null;
            var to = parts.Length == 2 ? Find(parts[1]) : null;
            if (from == null || to == null)
            {
                Console.WriteLine("nothing to drag: " + what);
                return;
            }
            // The renderer's part: the two elements get boxes side by side, their contents inside
            // them, the scrolling areas the whole screen; everything else no room at all.
            foreach (var e in All(Scene.SceneLoader.Screen.visualTree))
                e.worldBound = e.parent == null ? new Rect(0, 0, 2000, 2000) : new Rect(0, 0, 0, 0);
            // The viewports are widened after the blanket reset, so the reset does not zero them,
            // and before the two boxes are set, so the boxes lie inside them.
            foreach (var scroll in All(Scene.SceneLoader.Screen.visualTree).OfType<ScrollView>())
                scroll.contentViewport.worldBound = new Rect(0, 0, 2000, 2000);
            // Every element inside each end gets that end's box, so a point inside one box meets
            // only that end's elements. The boxes run from x 100 to 232 and from 400 to 532 and
            // never overlap; their centres are (166, 166) and (466, 166).
            foreach (var e in All(from)) e.worldBound = new Rect(100, 100, 132, 132);
            foreach (var e in All(to)) e.worldBound = new Rect(400, 100, 132, 132);
            var start = Center(from.worldBound);
            var end = Center(to.worldBound);
            // All three events go to the element picked at the start, which may be a child of
            // FROM. The move and the release both carry the centre of TO's box.
            var pressed = Scene.SceneLoader.Screen.Pick(start);
            pressed.SendEvent(new PointerDownEvent { position = start, pointerId = 0, button = 0 });
            pressed.SendEvent(new PointerMoveEvent { position = end, pointerId = 0, button = 0 });
            pressed.SendEvent(new PointerUpEvent { position = end, pointerId = 0, button = 0 });
        }

        private static Vector2 Center(Rect r) => new Vector2(r.x + r.width / 2, r.y + r.height / 2);

        // ---- the game ----

        /// <summary>Starts the selected run (or the saved one) as the quest terminal does, and prints the ship.</summary>
        private static void Mission(bool saved)
        {
            // Only the master client with a quest manager starts a run; every other process just
            // waits and prints the ship its own session holds.
            var quests = HubQuestManager.Instance;
            if (PhotonNetwork.IsMasterClient && quests != null)
            {
                if (saved)
                {
                    // If selecting does not switch the start type to PreservedSession, nothing is
                    // started and only the settle frames run.
                    quests.SelectPreservedSessionQuest();
                    if (quests.QuestStartType != HubQuestManager.SessionStartType.PreservedSession)
                    {
                        Console.WriteLine("the saved run is not selected");
                        Frames(SettleFrames);
                        return;
                    }
                }
                quests.StartQuest(quests.QuestStartType);
            }
            // Long enough for the plug-in's poll to set the fabricator and the module contents.
            Wait(2f);
            PrintShip();
        }

        private static void PrintShip()
        {
            var ship = ClientGame.Current.PlayerShip;
            if (GameSessionManager.InHub || ship == null)
            {
                Console.WriteLine("no mission");
                return;
            }
            Console.WriteLine("Mission " + GameSessionManager.ActiveSession.GameSessionID + ": " + GameContent.NameOf(ship.assetGuid));
            var sockets = ship.GetComponent<CG.Game.SpaceObjects.Controllers.BuildSocketController>().Sockets;
            // Hardpoint numbers are socket indices counted from 0; empty sockets are skipped, so
            // gaps such as 0 then 2 can appear.
            for (int i = 0; i < sockets.Count; i++)
            {
                var module = sockets[i].InstalledModule;
                if (module == null) continue;
                Console.WriteLine("  hardpoint " + i + ": " + GameContent.NameOf(module.assetGuid) + Contents(module));
            }
            // Core systems are told apart by class, and any that is neither a fabricator nor a
            // shelf prints as the homunculus. The tier label is the list entry at CurrentTier, so
            // with the three labels ShipBuilder sets, CurrentTier 1 prints MK II.
            foreach (var core in ship.CoreSystems)
            {
                if (core is FabricatorModule fabricator)
                    Console.WriteLine("  fabricator: " + fabricator.ResolvedFabricatorTiers[fabricator.CurrentTier] + ", " + fabricator.Alloys + " alloys");
                else if (core is CarryablesShelf)
                    Console.WriteLine("  " + GameContent.NameOf(core.assetGuid) + ":" + Contents(core));
                else
                    Console.WriteLine("  homunculus:" + Contents(core));
            }
        }

        /// <summary>
        /// Gives one entry per slot in slot order, with "-" for an empty slot, as in " [Ammo, -]";
        /// a module without slots gives "" and no brackets.
        /// </summary>
        private static string Contents(CellModule module)
        {
            var slots = module.CarryablesSockets.ToList();
            return slots.Count == 0 ? "" : " [" + string.Join(", ", slots.Select(s => s.Payload != null ? GameContent.NameOf(s.Payload.assetGuid) : "-")) + "]";
        }

        /// <summary>
        /// After the rewards are handed out, each line shows one profile store beside the counts
        /// held by its cloud, Steam or room sync objects.
        /// </summary>
        private static void Reward()
        {
            CG.Game.Player.MissionRewards.HandOut();
            var profile = PlayerProfile.Instance;
            Console.WriteLine("Rewards: " + string.Join(", ", profile.Rewards.Items) + " (cloud " + CG.Cloud.CloudRewardsProfileSync.Instance.Items.Count + ")");
            Console.WriteLine("Achievements: " + string.Join(", ", profile.Achievements.Completed) + " (steam " + SteamPlayerAchievementsSync.Instance.Completed.Count
                + ", cloud " + CG.Cloud.CloudPlayerAchievementsSync.Instance.Completed.Count + ")");
            Console.WriteLine("Quest progress: " + string.Join(", ", profile.Data.QuestProgress.Select(q => q.Key + " " + q.Value))
                + " (cloud " + CG.Cloud.CloudPlayerProfileDataSync.Instance.QuestProgress.Count + ", room " + profile.RoomData.QuestProgress.Count + ")");
            Console.WriteLine("Stats: " + CG.Game.Player.MissionRewards.MissionsFlown.Name + " " + CG.Game.Player.MissionRewards.MissionsFlown.Value
                + " (submitted " + profile.Metrics.Submitted.Count + ", cloud " + CloudPlayerTrackedMetricSync.Instance.Submitted.Count
                + ", steam " + SteamPlayerTrackedMetrics.Instance.Submitted.Count + ")");
            Console.WriteLine("Daily quest: " + CG.Game.Player.MissionRewards.DailyQuest.Name + " " + CG.Game.Player.MissionRewards.DailyQuest.Progress);
        }

        // ---- the API, as another mod calls it ----

        private static Type ApiType => AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType("VoidCrewShipCustomizer.ShipCustomizerApi", false)).FirstOrDefault(t => t != null);

        /// <summary>
        /// ApiType searches every loaded assembly each time it is read and gives null when none
        /// holds the type; in that case no handler is attached.
        /// </summary>
        private static void WatchApiEvents()
        {
            var api = ApiType;
            if (api == null) return;
            // A missing event gives null and is skipped. The handlers are static, and their
            // delegate types must match the events' own types for AddEventHandler to accept them.
            api.GetEvent("ShipCustomCancelled")?.AddEventHandler(null, (Action<int>)(ship => Console.WriteLine("[api event] ShipCustomCancelled " + ship)));
            api.GetEvent("Ship2CustomCancelled")?.AddEventHandler(null, (Action)(() => Console.WriteLine("[api event] Ship2CustomCancelled")));
        }

        private static void Api(string rest)
        {
            // Empty words are dropped, so a run of spaces counts as one and no argument can
            // contain a space.
            var words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var api = ApiType;
            // The method is chosen by name and parameter count, taking the first in GetMethods
            // order, so overloads with the same count are not told apart; "api METHOD 5 SELECTED"
            // needs a METHOD with two parameters.
            var method = words.Length == 0 || api == null ? null
                : api.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == words[0] && m.GetParameters().Length == words.Length - 1);
            if (method == null)
            {
                Console.WriteLine("no such API method: " + rest);
                return;
            }
            var parameters = method.GetParameters();
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++) values[i] = Argument(words[i + 1], parameters[i].ParameterType);
            var result = method.Invoke(null, values);
            Console.WriteLine(method.ReturnType == typeof(void) ? "done" : Describe(result));
            Frames(SettleFrames);
        }

        /// <summary>
        /// An argument: a number, a hex id, SELECTED (the hub's selection as other mods read it), a
        /// ship or loadout by its name, or CUSTOM:SHIP (that hull's CUSTOM, as the terminal lists it).
        /// </summary>
        private static object Argument(string word, Type type)
        {
            // Tried in order: int and string parameters take the word as it is. Every other
            // parameter gets a GUIDUnion, from a hex id, SELECTED, CUSTOM:, or a ship or loadout
            // name; a word that matches none gives the empty id rather than an error.
            if (type == typeof(int)) return int.Parse(word);
            if (type == typeof(string)) return word;
            if (GUIDUnion.IsValidString(word)) return new GUIDUnion(word);
            if (word == "SELECTED") return HubShipManager.Instance?.CurrentShipSelected?.AssetGuid ?? GUIDUnion.Empty();
            if (word.StartsWith("CUSTOM:"))
            {
                // Substring(7) drops "CUSTOM:". Only definitions held as userData by elements now
                // in the screen's tree are found, so the terminal must be showing that hull's
                // list.
                var ship = Named(word.Substring(7));
                var listed = All(Scene.SceneLoader.Screen.visualTree).Select(e => e.userData).OfType<ShipLoadoutDataDef>();
                return listed.FirstOrDefault(d => d.ShipGuid == ship && d.ToString() == "CUSTOM")?.AssetGuid ?? GUIDUnion.Empty();
            }
            return Named(word);
        }

        private static GUIDUnion Named(string name)
        {
            // Ships are searched before loadouts and case is ignored, so a loadout named like a
            // ship can be reached only by its hex id.
            var ship = GameContent.File.Ships.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (ship != null) return new GUIDUnion(ship.Guid);
            var loadout = GameContent.File.Loadouts.FirstOrDefault(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return loadout != null ? new GUIDUnion(loadout.Guid) : GUIDUnion.Empty();
        }

        private static string Describe(object result)
        {
            switch (result)
            {
                case null: return "null";
                // Argument accepts the hex id printed here, so the result of one call can be
                // passed to the next.
                case ShipLoadoutDataDef def: return def + " [" + def.AssetGuid.AsHex() + "]";
                case ShipLoadout loadout:
                    return "loadout of " + GameContent.NameOf(loadout.ReferenceShip.AssetGuid) + ": " + loadout.Sockets.Count + " modules, "
                        + loadout.GetAllResourceInfos(false).Count + " stored items";
                case string[] lines: return lines.Length + " lines\n" + string.Join("\n", lines);
                default: return result.ToString();
            }
        }
    }
}
