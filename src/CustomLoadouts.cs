using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CG.Game.SpaceObjects.Controllers;
using CG.Objects;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Space;
using CG.UI.MainMenu;
using Client.Player.Interactions;
using ClientStateMachine;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UnityEngine;
using UnityEngine.Localization;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// The "CUSTOM" loadout of each hull: a clone of the hull's base preset whose <see cref="ShipLoadout"/>
    /// is built from <see cref="LoadoutStore"/>, for up to <see cref="MaxShips"/> ships in a room. The host
    /// sets up the room's CUSTOM ships and applies the changes others send it; missions flown with one
    /// are marked modded.
    /// Built on first request, and rebuilt whenever it is marked stale.
    /// </summary>
    internal static class CustomLoadouts
    {
        public const string Header = "CUSTOM";

        /// <summary>The most ships a room can have (see <see cref="ValidShip"/>).</summary>
        public const int MaxShips = 6;

        /// <summary>Whether CUSTOM loadouts may be created.</summary>
        public static bool Available;

        static bool _otherShipCustomRun;
        static bool _missionIsSavedRun;

        /// <summary>The most contents kept for one module.</summary>
        const int MaxContentSlots = 16;

        /// <summary>The game's private header and body text of a context panel.</summary>
        static readonly FieldInfo HeaderTextField =
            AccessTools.Field(typeof(ContextInfo), "headerTextDefaultable");

        /// <summary>
        /// Null when the game has no such field; every use checks first, and the panel text is left
        /// as it was.
        /// </summary>
        static readonly FieldInfo BodyTextField =
            AccessTools.Field(typeof(ContextInfo), "bodyTextDefaultable");

        /// <summary>
        /// Both maps point to the same entries, filled together in TryGetDef and never removed:
        /// this one by ship GUID.
        /// </summary>
        static readonly Dictionary<GUIDUnion, Entry> ByShip = new Dictionary<GUIDUnion, Entry>();
        /// <summary>
        /// This one by CUSTOM GUID.
        /// </summary>
        static readonly Dictionary<GUIDUnion, Entry> ByGuid = new Dictionary<GUIDUnion, Entry>();

        /// <summary>The game's own loadout of each hull, kept as JSON so every rebuild starts from a clean copy and never copies a prefab's runtime state.</summary>
        static readonly Dictionary<GUIDUnion, JObject> BaseLoadouts = new Dictionary<GUIDUnion, JObject>();

        /// <summary>
        /// Indexed by ship number 1 to MaxShips; index 0 is never set through ValidShip.
        /// </summary>
        static readonly GUIDUnion[] ActiveShips = Enumerable.Repeat(GUIDUnion.Empty(), MaxShips + 1).ToArray();
        static readonly HullConfig[] RemoteConfigs = new HullConfig[MaxShips + 1];

        /// <summary>The hull whose CUSTOM loadout the host selects again back in the hub after a CUSTOM run.</summary>
        public static GUIDUnion ResumeShip = GUIDUnion.Empty();

        static int _terminalShip = 1;

        /// <summary>The host's CUSTOM layout of each ship, as this client last heard it.</summary>
        static readonly Dictionary<GUIDUnion, HullConfig>[] HostLayouts = PerShip();

        /// <summary>The layout of each ship the host last confirmed: what a change sent to the host began from.</summary>
        static readonly Dictionary<GUIDUnion, HullConfig>[] ConfirmedLayouts = PerShip();

        /// <summary>Who last changed each part of a ship's CUSTOM layout, by "&lt;hull hex&gt;/&lt;ship&gt;/&lt;part&gt;" (host only).</summary>
        static readonly Dictionary<string, string> PartEditors = new Dictionary<string, string>();

        /// <summary>The actor who last changed each part of a ship's CUSTOM layout, keyed like <see cref="PartEditors"/>.</summary>
        static readonly Dictionary<string, int> PartEditorActors = new Dictionary<string, int>();

        /// <summary>Who last changed each ship's CUSTOM layout, by "&lt;hull hex&gt;/&lt;ship&gt;", as told to this client.</summary>
        static readonly Dictionary<string, string> LayoutEditors = new Dictionary<string, string>();

        /// <summary>
        /// The last time a change by each player was toasted, in unscaled seconds.
        /// </summary>
        static readonly Dictionary<string, float> LastChangeToast = new Dictionary<string, float>();

        /// <summary>The CUSTOM ships of the mission being set up, to recognise them when they spawn (see OnShipSpawned).</summary>
        static readonly List<ShipPlan> ShipPlans = new List<ShipPlan>();

        /// <summary>Spawned CUSTOM ships still waiting for their fabricator level or module contents.</summary>
        static readonly List<PendingLevel> PendingLevels = new List<PendingLevel>();

        sealed class Entry
        {
            public HullInfo Hull;
            public GUIDUnion Guid;
            public ShipLoadoutDataDef Def;
            public ShipLoadoutData Data;
            /// <summary>
            /// A new entry starts stale, so its first EnsureBuilt builds it.
            /// </summary>
            public bool Stale = true;
        }

        /// <summary>
        /// One map for each index from 0 to MaxShips.
        /// </summary>
        static Dictionary<GUIDUnion, HullConfig>[] PerShip()
            => Enumerable.Range(0, MaxShips + 1).Select(i => new Dictionary<GUIDUnion, HullConfig>()).ToArray();

        /// <summary>The hull of the room's own ship when it flies CUSTOM (None when it doesn't).</summary>
        public static GUIDUnion ActiveShip => ActiveShips[1];

        /// <summary>The hull of a ship when it flies CUSTOM (None when it doesn't).</summary>
        public static GUIDUnion ActiveShipOf(int ship)
            => ValidShip(ship) ? ActiveShips[ship] : GUIDUnion.Empty();

        public static bool ValidShip(int ship) => ship >= 1 && ship <= MaxShips;

        /// <summary>Which ship is being set up at the terminal; always 1 unless Fleet is running.</summary>
        public static int TerminalShip => _terminalShip <= 1 || FleetLink.Running ? _terminalShip : 1;

        /// <summary>Records the CUSTOM choice the host shared for a ship.</summary>
        public static void SetRemoteChoice(int ship, GUIDUnion hullGuid, HullConfig config)
        {
            // Choices for invalid ship numbers are ignored.
            if (!ValidShip(ship)) return;
            ActiveShips[ship] = hullGuid;
            RemoteConfigs[ship] = config;
        }

        public static bool IsActive => !ActiveShip.IsNull;

        /// <summary>Whether a loadout is one of the CUSTOM ones.</summary>
        public static bool IsCustom(ShipLoadoutDataDef def) => def != null && ByGuid.ContainsKey(def.AssetGuid);

        /// <summary>The hull a CUSTOM loadout of ours was built for, by its GUID (None false).</summary>
        public static bool TryGetHullOfCustomGuid(GUIDUnion guid, out HullInfo hull)
        {
            if (!ByGuid.TryGetValue(guid, out var entry)) { hull = null; return false; }
            hull = entry.Hull;
            return hull != null;
        }

        /// <summary>
        /// The CUSTOM loadout of a CUSTOM GUID: the one already made, or created on demand when the
        /// GUID maps to a ship this game knows.
        /// </summary>
        public static bool TryGetDefOfCustomGuid(GUIDUnion guid, out ShipLoadoutDataDef def)
        {
            def = null;
            if (ByGuid.TryGetValue(guid, out var cached)) { def = cached.Def; return true; }
            if (!Available || guid.IsNull) return false;

            var ship = CustomGuidFor(guid);
            if (!Catalog.ShipGuids().Contains(ship)) return false;
            // CustomGuidFor undoes itself, so TryGetDef builds the entry under this same GUID; the
            // comparison only confirms it.
            return TryGetDef(ship, out def) && def.AssetGuid == guid;
        }

        /// <summary>The hull a CUSTOM loadout was built for, or None for any other loadout.</summary>
        public static bool TryGetHull(ShipLoadoutDataDef customDef, out HullInfo hull)
        {
            hull = null;
            return customDef != null && TryGetHullOfCustomGuid(customDef.AssetGuid, out hull);
        }

        /// <summary>The CUSTOM loadout of a hull, created on first request.</summary>
        public static bool TryGetDef(GUIDUnion shipGuid, out ShipLoadoutDataDef def)
        {
            def = null;
            if (!Available || shipGuid.IsNull) return false;

            // The entry is stored only after Create succeeds, so a hull that failed is tried again
            // on its next request.
            if (!ByShip.TryGetValue(shipGuid, out var entry))
            {
                if (!Catalog.TryGetHull(shipGuid, out var hull)) return false;
                try
                {
                    entry = Create(hull);
                }
                catch (Exception exc)
                {
                    Log.Error("Could not create the CUSTOM loadout for the " + hull.Name + ": " + exc);
                    return false;
                }
                ByShip[shipGuid] = entry;
                ByGuid[entry.Guid] = entry;
            }
            def = entry.Def;
            return true;
        }

        static Entry Create(HullInfo hull)
        {
            var guid = CustomGuidFor(hull.ShipGuid);

            var asset = ScriptableObject.CreateInstance<ShipLoadoutData>();
            asset.name = "ShipCustomizer " + hull.Name;
            asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
            asset.ContainerGuid = guid;
            // Starts from the base preset's loadout; EnsureBuilt replaces it on the first build,
            // since a new entry starts stale.
            asset.ShipLoadout = hull.BasePreset.Asset.ShipLoadout;

            if (!RuntimeAssetsRegister.Instance.HasAsset(guid)) // already registered if this GUID was handed out before
                RuntimeAssetsRegister.Instance.RegisterAsset(guid, asset, SessionModificationEffect.NoEffect, null);

            var def = new ShipLoadoutDataDef(guid, "");
            def.Ref.IsRuntime = true;
            def.LoadoutContextInfo = MakeContext(hull);

            Log.Info("Added a CUSTOM loadout for the " + hull.Name
                + " (shown to other players as " + LoadoutStore.PresetName(hull.BasePreset) + ").");
            return new Entry { Hull = hull, Guid = guid, Def = def, Data = asset };
        }

        /// <summary>Whether a loadout GUID is the CUSTOM GUID of a ship this game knows.</summary>
        public static bool LooksCustom(GUIDUnion guid)
        {
            if (guid.IsNull) return false;
            try
            {
                // A CUSTOM GUID maps back to a ship GUID; anything else maps to noise that no ship
                // has.
                return Catalog.ShipGuids().Contains(CustomGuidFor(guid));
            }
            // The ship catalogue might not have loaded yet: not ours, never a reason to throw out of a patch.
            catch { return false; }
        }

        /// <summary>The CUSTOM GUID of a ship: its GUID XORed with a fixed pattern, so mapping a CUSTOM GUID gives the ship back.</summary>
        static GUIDUnion CustomGuidFor(GUIDUnion ship)
            => new GUIDUnion(ship.m_Value0 ^ 0x50494853, ship.m_Value1 ^ 0x54535543,
                             ship.m_Value2 ^ 0x5A494D4F, ship.m_Value3 ^ 0x21215245);

        /// <summary>
        /// The preset's panel, with the header replaced: the game hard-codes the ship name there, which
        /// CUSTOM must not reuse.
        /// </summary>
        static ShipLoadoutContextInfo MakeContext(HullInfo hull)
        {
            // Instantiate gives this hull its own panel, so writing the header and body leaves the
            // preset's panel as it was.
            var context = UnityEngine.Object.Instantiate(hull.BasePreset.LoadoutContextInfo);
            context.name = "ShipCustomizer CUSTOM " + hull.Name;
            context.hideFlags = HideFlags.DontUnloadUnusedAsset;

            if (HeaderTextField != null)
                HeaderTextField.SetValue(context, new DefaultableLocalizedString(Header));
            // Rebuilt by EnsureBuilt once the layout is known.
            if (BodyTextField != null)
                BodyTextField.SetValue(context, new DefaultableLocalizedString("<b>Custom Loadout</b>"));
            return context;
        }

        /// <summary>The panel of a CUSTOM ship: how to fit it, its power, alloys and fabricator, and that its missions earn nothing.</summary>
        static string Description(HullInfo hull, HullConfig config)
        {
            var parts = new List<string> { PowerLine(hull, config) };
            // A negative alloy count means none was chosen, and nothing is shown for it.
            if (config.Alloys >= 0)
                parts.Add(config.Alloys + " alloys");
            // Level 0 is MK I, the default, and nothing is shown for it.
            if (config.FabricatorLevel > 0)
                parts.Add("fabricator " + FabricatorLevelName(config.FabricatorLevel));

            return "<b>Custom Loadout</b>\n"
                 + "<i>Click a hardpoint on the ship, or use HARDPOINTS, to fit any module or weapon.</i>\n"
                 + string.Join("  ·  ", parts.ToArray()) + "\n"
                 + "Missions flown with it are marked modded and earn no XP or rewards.";
        }

        /// <summary>Generation against use: modules draw power, the reactor supplies it. Being over the line just means the reactor is not enough at once.</summary>
        public static string PowerLine(HullInfo hull, HullConfig config)
        {
            int used = 0;
            int made = hull.BasePower;
            // Codes the catalogue doesn't know add nothing. With base power 4 and modules that use
            // 3 and 2, one of them making 2, this reads "Power: 5 of 6 made".
            foreach (string code in config.Slots.Values)
                if (Catalog.TryGetOption(code, out var option))
                {
                    used += option.PowerUse;
                    made += option.PowerMade;
                }
            string line = "Power: " + used + " of " + made + " made";
            return used <= made ? line : line + " (not everything can be on at once)";
        }

        /// <summary>
        /// The layout worth SHOWING at the terminal: on a client the host's layout of the ship when it
        /// has shared one, else this client's own.
        /// </summary>
        public static HullConfig ConfigToShow(HullInfo hull)
        {
            int ship = TerminalShip;
            if (!PhotonNetwork.IsMasterClient)
            {
                var host = HostLayout(hull, ship);
                if (host != null) return host;                                // what the missions are built from

                // Without the host's layout: the room's last shared choice, or the default while the
                // host's layout is still on its way.
                var stale = RemoteConfigs[ship];
                // A shared choice is shown only when the room flies this very hull.
                if (stale != null && RoomUses(hull)) return stale;

                // While the host's layout is on its way, the default is shown, never this client's
                // own.
                if (RoomSync.HostSharesLayouts()) return LoadoutStore.Default(hull);
            }
            return LoadoutStore.Get(hull, ship);
        }

        /// <summary>Whether this client may change the layout shown at the terminal.</summary>
        public static bool CanEdit(HullInfo hull)
        {
            // The team, the host's knowledge of this ship and a layout still on its way rule
            // first, on the host too.
            if (!TeamMayEdit() || !HostKnowsTerminalShip() || WaitingForHost(hull)) return false;
            if (PhotonNetwork.IsMasterClient) return true;

            // A change that goes to the host is the host's to rule on.
            if (EditsGoToHost(hull)) return true;

            // Against an older host, the room's shared CUSTOM ship stays the host's own.
            return RemoteConfigs[TerminalShip] == null || !RoomUses(hull);
        }

        /// <summary>True on a client whose host shares layouts but hasn't sent its layout of this hull yet.</summary>
        public static bool WaitingForHost(HullInfo hull)
            => !PhotonNetwork.IsMasterClient && RoomSync.HostSharesLayouts()
                                             && !HostLayouts[1].ContainsKey(hull.ShipGuid);

        /// <summary>Whether the player's team may change the ship at the terminal (Fleet's team rule; anyone with no player yet).</summary>
        public static bool TeamMayEdit()
        {
            var local = PhotonNetwork.LocalPlayer;
            return local == null || FleetLink.CanEditShip(local.ActorNumber, TerminalShip);
        }

        /// <summary>Whether the host can handle the ship at the terminal: ships 3 to 6 need a host that knows many ships.</summary>
        static bool HostKnowsTerminalShip()
            => TerminalShip < 3 || !PhotonNetwork.InRoom || RoomSync.HostKnowsManyShips();

        /// <summary>
        /// "This ship isn't editable" (shown on opening the panel while it is not, and on an attempt).
        /// With team mode it says whose choice it is; against an answerable host, that the host hasn't
        /// been heard from yet; otherwise that only the host can change it.
        /// </summary>
        public static string WhyNotEditable()
        {
            if (!TeamMayEdit())
            {
                var team = FleetLink.TeamNameOfShip(TerminalShip);
                return team == null
                    ? "Only this ship's team can change it."
                    : "This is the " + team + " team's ship: only its players can change it.";
            }
            // Must agree with HostKnowsTerminalShip (CanEdit's host rule).
            if (!HostKnowsTerminalShip())
                return "The host's Ship Customizer is older than 0.9.0, so ships 3 to 6 can't use CUSTOM.";
            // Reached only when the team and the host's knowledge of ships allow editing, in the
            // same order as CanEdit.
            if (RoomSync.HostSharesLayouts())
                return "The host's CUSTOM loadout of this ship is still on its way. Try again in a moment.";
            return "This is the host's CUSTOM loadout, and the host's Ship Customizer is older than 0.5.0, so only the host can change it.";
        }

        /// <summary>True on a client whose host shares its layouts: the change is <see cref="RoomSync.SendEdit">sent</see> and rules once the host agrees.</summary>
        public static bool EditsGoToHost(HullInfo hull)
            => !PhotonNetwork.IsMasterClient && HostLayouts[1].ContainsKey(hull.ShipGuid) && RoomSync.HostSharesLayouts();

        /// <summary>The host's layout of a hull for a ship: the ship's own, else ship 1's (the default in a team match), or null.</summary>
        public static HullConfig HostLayout(HullInfo hull, int ship)
        {
            if (!ValidShip(ship)) return null;
            if (ship >= 2 && HostLayouts[ship].TryGetValue(hull.ShipGuid, out var own)) return own;
            if (!HostLayouts[1].TryGetValue(hull.ShipGuid, out var first)) return null;
            // Ship 2 to 6 without its own layout follows ship 1's, except in a team match, where
            // it gets the hull's default. Ship 1 always gets ship 1's.
            return ship < 2 || !FleetLink.IsTeamMatch ? first : LoadoutStore.Default(hull);
        }

        /// <summary>The layout a ship has: the host's when changes go to the host, else this client's own.</summary>
        public static HullConfig LayoutOf(HullInfo hull, int ship)
            => EditsGoToHost(hull) ? HostLayout(hull, ship) : LoadoutStore.Get(hull, ship);

        /// <summary>Whether ship 2 to 6 has no layout of its own for a hull and follows ship 1's.</summary>
        public static bool FollowsShip1(HullInfo hull, int ship)
        {
            if (ship < 2 || !ValidShip(ship)) return false;
            return EditsGoToHost(hull)
                ? !HostLayouts[ship].ContainsKey(hull.ShipGuid)
                : !LoadoutStore.HasOwn(hull, ship);
        }

        /// <summary>Records the layout the host confirmed for a ship (null forgets it).</summary>
        public static void SetConfirmedLayout(int ship, GUIDUnion hullGuid, HullConfig config)
        {
            if (!ValidShip(ship)) return;
            if (config == null)
            {
                ConfirmedLayouts[ship].Remove(hullGuid);
                return;
            }
            ConfirmedLayouts[ship][hullGuid] = Normalize(config.Clone());
        }

        /// <summary>The layout a change of a ship begins from: the confirmed one, else the host's.</summary>
        static HullConfig ConfirmedLayout(HullInfo hull, int ship)
        {
            if (ship >= 2 && ConfirmedLayouts[ship].TryGetValue(hull.ShipGuid, out var own)) return own;
            // In a team match, ship 2 to 6 with no confirmed layout of its own starts from the
            // default, never from ship 1's.
            if (ship >= 2 && FleetLink.IsTeamMatch) return LoadoutStore.Default(hull);
            if (ConfirmedLayouts[1].TryGetValue(hull.ShipGuid, out var first)) return first;
            // With nothing confirmed, the host's layout as shown here is the starting point.
            return HostLayout(hull, ship);
        }

        /// <summary>Records the host's layout of a ship (null forgets it) and rebuilds its CUSTOM loadout.</summary>
        public static void SetHostLayout(int ship, GUIDUnion hullGuid, HullConfig config)
        {
            if (!ValidShip(ship)) return;
            if (config == null) HostLayouts[ship].Remove(hullGuid);
            else HostLayouts[ship][hullGuid] = Normalize(config);

            // An entry not built yet is built fresh on first request, so only an existing one is
            // marked stale.
            if (ByShip.ContainsKey(hullGuid) && Catalog.TryGetHull(hullGuid, out var hull))
                Refresh(hull);
        }

        /// <summary>Forgets everything the host shared about layouts.</summary>
        public static void ForgetHostLayouts()
        {
            foreach (var layouts in HostLayouts) layouts.Clear();
            foreach (var layouts in ConfirmedLayouts) layouts.Clear();
            LayoutEditors.Clear();
            RefreshAll();
        }

        /// <summary>
        /// Sends a change of a ship's CUSTOM layout to the host, with the layout it began from, and shows
        /// it here until the host answers. <paramref name="followShip1"/> drops the ship's own layout.
        /// Returns whether it was sent.
        /// </summary>
        public static bool SendEditToHost(HullInfo hull, int ship, HullConfig config, bool followShip1)
        {
            if (!ValidShip(ship)) return false;
            // The baseline is read before the shown layout is updated below; afterwards the
            // fallback to the host's layout would return this very change as its own starting
            // point.
            var baseline = ConfirmedLayout(hull, ship);
            if (!RoomSync.SendEdit(hull, ship, config, followShip1, baseline != null ? baseline.Clone() : null))
                return false;

            // Shown at once, before the host answers; the host's reply overwrites it through
            // SetHostLayout. Nothing changes locally when the send fails.
            if (followShip1) HostLayouts[ship].Remove(hull.ShipGuid);
            else HostLayouts[ship][hull.ShipGuid] = config;
            Refresh(hull);
            return true;
        }

        /// <summary>
        /// The host applies a change another player sent (see RoomSync.RoomEdit), keeping what others
        /// changed first, and tells the room and the changer.
        /// </summary>
        public static void ApplyEditAsHost(string who, int actor, RoomSync.RoomEdit edit)
        {
            // A malformed edit gets no answer at all.
            if (edit == null || string.IsNullOrEmpty(edit.Hull) || !ValidShip(edit.Ship)) return;

            // Ships 2 to 6 only exist while Fleet runs.
            if (edit.Ship >= 2 && !FleetLink.Running) return;
            var ship = new GUIDUnion(edit.Hull);
            if (!Catalog.ShipGuids().Contains(ship) || !Catalog.TryGetHull(ship, out var hull)) return;

            List<string> refusals = null;
            if (edit.FollowShip1)
            {
                if (edit.Ship < 2) return;            // ship 1 has no other ship to follow
                FollowShip1AsHost(hull, edit.Ship);
            }
            else
            {
                // A change with no layout is dropped without an answer.
                if (edit.Config == null) return;
                var asked = Sanitize(hull, edit.Config);
                var current = LoadoutStore.GetForEdit(hull, edit.Ship);

                // Where the change began: the baseline the changer sent. Without one, every part that
                // differs from the room's current layout counts as changed.
                var applied = new List<string>();
                var contested = new List<string>();
                HullConfig config;
                // From here on, applied collects the parts of this change that go through and
                // contested the parts kept as others left them. A part this same actor was the
                // last to set is passed as its own to overwrite.
                if (edit.Base != null)
                    config = LayoutMerge.Merge(current, edit.Base, edit.Config, asked, hull.Sockets, RackSlots(hull),
                          part => LastEditorActor(hull, edit.Ship, part) == actor, applied, contested);
                else
                {
                    // Without a baseline the whole sanitized change applies, and every part that
                    // differs from the room's current layout is listed in applied.
                    applied.AddRange(LayoutMerge.Changed(current, asked, hull.Sockets, RackSlots(hull)));
                    config = asked;
                }

                // Each contested part is named with who holds it; parts refused in the loop below
                // get their own reason.
                var reasons = contested.ToDictionary(p => p, p => EditorOf(hull, edit.Ship, p));
                var neighbours = DoubledSingles(hull, config, applied);
                // Putting a doubled part back to the current layout can bring back a
                // single-instance module that now collides with another applied part, so this
                // checks again. Each pass takes at least one part out of applied, so the loop
                // ends.
                while (neighbours.Count > 0)
                    {
                        foreach (var n in neighbours)
                        {
                            LayoutMerge.Copy(current, config, hull.Sockets, n.Key);
                            applied.Remove(n.Key);
                            contested.Add(n.Key);
                            reasons[n.Key] = "one " + n.Value + " per ship";
                        }
                        neighbours = DoubledSingles(hull, config, applied);
                    }
                refusals = contested.Select(p => PartName(hull, p) + " (" + reasons[p] + ")").ToList();
                if (contested.Count > 0)
                    Log.Info("Kept what others changed first, instead of " + who + "'s change: "
                        + string.Join(", ", refusals.ToArray()) + ".");
                if (applied.Count == 0)                  // nothing of theirs applies: only the refusals go back
                {
                    OnEdited(hull, actor, edit.N, edit.Ship, refusals);
                    return;
                }

                LoadoutStore.Set(hull, config, edit.Ship);
                // Only the applied parts are recorded as this player's.
                NoteEditors(hull, edit.Ship, applied, who, actor);
            }

            // A FollowShip1 edit reaches this point with no refusals.
            OnEdited(hull, actor, edit.N, edit.Ship, refusals);
            TerminalUi.OnLoadoutChangedRemotely();
            var what = Whose(edit.Ship) + "CUSTOM " + hull.Name;
            Log.Info(who + " changed " + what + ".");
            ToastChange(who, what);
        }

        /// <summary>Ships 2 to 6, and every ship in a team match, are named; otherwise nothing.</summary>
        public static string Whose(int ship)
            => ship >= 2 || FleetLink.IsTeamMatch ? FleetLink.ShipName(ship) + "'s " : "";

        /// <summary>
        /// The host refuses a player's change outright: the player is sent the ship's layouts back with
        /// the reason.
        /// </summary>
        public static void RefuseEditAsHost(int actor, RoomSync.RoomEdit edit, string why)
        {
            if (edit == null || string.IsNullOrEmpty(edit.Hull) || !ValidShip(edit.Ship)) return;
            var ship = new GUIDUnion(edit.Hull);
            if (!Catalog.ShipGuids().Contains(ship) || !Catalog.TryGetHull(ship, out var hull)) return;
            RoomSync.PublishLayouts(hull, actor, edit.N, edit.Ship, new List<string> { "your change, because " + why });
        }

        /// <summary>Size of each of a hull's storage racks, by its core system index (see LayoutMerge).</summary>
        public static Dictionary<int, int> RackSlots(HullInfo hull)
            => hull.Shelves.ToDictionary(s => s.CoreIndex, s => s.Slots.Count);

        /// <summary>Records who changed parts of a ship's CUSTOM layout.</summary>
        static void NoteEditors(HullInfo hull, int ship, IEnumerable<string> parts, string who, int actor)
        {
            foreach (var part in parts)
            {
                // Keys look like "<hull hex>/<ship>/<part>", the same in EditorOf, LastEditorActor
                // and FollowShip1AsHost.
                var key = hull.ShipGuid.AsHex() + "/" + ship + "/" + part;
                PartEditors[key] = who;
                PartEditorActors[key] = actor;
            }
        }

        static string EditorOf(HullInfo hull, int ship, string part)
            => PartEditors.TryGetValue(hull.ShipGuid.AsHex() + "/" + ship + "/" + part, out var who) ? who : "someone";

        /// <summary>
        /// The host drops a ship's own layout of a hull, so it follows ship 1's again, and forgets who
        /// changed its parts.
        /// </summary>
        public static void FollowShip1AsHost(HullInfo hull, int ship)
        {
            LoadoutStore.Forget(hull, ship);

            // The trailing slash keeps this ship's prefix from matching any other key.
            var prefix = hull.ShipGuid.AsHex() + "/" + ship + "/";
            // The keys are listed before removal, since a dictionary can't change while it is
            // enumerated.
            foreach (var key in PartEditors.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                PartEditors.Remove(key);
            foreach (var key in PartEditorActors.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                PartEditorActors.Remove(key);
        }

        /// <summary>Which actor last put a part of a ship's CUSTOM layout (-1 when nobody's: the layout's own).</summary>
        static int LastEditorActor(HullInfo hull, int ship, string part)
            => PartEditorActors.TryGetValue(hull.ShipGuid.AsHex() + "/" + ship + "/" + part, out var actor) ? actor : -1;

        /// <summary>
        /// The parts being applied that would give the result a second single-instance module.
        /// </summary>
        /// <remarks>
        /// Returns {refused part -> the module's name}. Where others already hold one of a kind, every
        /// one being applied is refused; otherwise all but the first.
        /// </remarks>
        static List<KeyValuePair<string, string>> DoubledSingles(
            HullInfo hull, HullConfig result, ICollection<string> applied)
        {
            var refusals = new List<KeyValuePair<string, string>>();
            var singles = new Dictionary<Type, List<string>>();
            var names = new Dictionary<Type, string>();
            // Fits outside this hull's sockets are skipped.
            foreach (var fit in result.Slots)
                if (fit.Key >= 0 && fit.Key < hull.Sockets.Count
                    && Catalog.TryGetHardpointOption(fit.Value, out var option) && option.SingleInstance
                    && option.ModuleType != null)
                {
                    if (!singles.TryGetValue(option.ModuleType, out var parts))
                        singles[option.ModuleType] = parts = new List<string>();
                    // Counted per hardpoint group, so two sockets of one group holding the same
                    // module count once.
                    var part = LayoutMerge.HardpointPart(hull.Sockets[fit.Key].Group);
                    if (!parts.Contains(part)) parts.Add(part);
                    names[option.ModuleType] = RichText.Plain(option.Name);
                }

            foreach (var group in singles.Where(g => g.Value.Count > 1))
            {
                var applying = group.Value.Where(applied.Contains).ToList();
                // When a part outside the change already holds this kind, every applied part of
                // that kind is refused. Otherwise the first in slot order is kept. With parts hp:1
                // and hp:4 and only hp:4 applied, hp:4 is refused; with both applied, hp:4 is
                // refused.
                IEnumerable<string> extras = applying.Count < group.Value.Count ? applying : applying.Skip(1);
                foreach (var extra in extras)
                    refusals.Add(new KeyValuePair<string, string>(extra, names[group.Key]));
            }
            return refusals;
        }

        /// <summary>
        /// The host's own change: the parts that differ between before and after are recorded as the
        /// host's.
        /// </summary>
        public static void NoteHostChange(HullInfo hull, int ship, HullConfig before, HullConfig after)
        {
            if (before == null || after == null) return;
            var host = PhotonNetwork.LocalPlayer;
            // Without a local player, the change is recorded as the host's, with actor 0.
            var who = host != null && !string.IsNullOrEmpty(host.NickName) ? host.NickName : "the host";
            NoteEditors(hull, ship, LayoutMerge.Changed(before, after, hull.Sockets, RackSlots(hull)),
                        who, host != null ? host.ActorNumber : 0);
        }

        /// <summary>Who last changed a part of a ship's CUSTOM layout, for the editor panel's caution box ("X changed its loadout").</summary>
        public static string LastEditorOf(HullInfo hull, string part)
            => PhotonNetwork.IsMasterClient
                ? EditorOf(hull, TerminalShip, part)
                : LayoutEditors.TryGetValue(hull.ShipGuid.AsHex() + "/" + TerminalShip, out var who) ? who : "someone";

        public static void OnChangedByOther(string who, int ship, GUIDUnion hullGuid)
        {
            // The caution box names which ship (LastEditorOf).
            LayoutEditors[hullGuid.AsHex() + "/" + ship] = who;

            // ... and the toast says WHICH ship.
            if (Catalog.TryGetHull(hullGuid, out var hull))
                ToastChange(who, Whose(ship) + "CUSTOM " + hull.Name);
        }

        static void ToastChange(string who, string what)
        {
            // One toast per player in any 8 seconds. A suppressed change does not move the
            // timestamp, so a burst still toasts again once 8 seconds have passed.
            if (LastChangeToast.TryGetValue(who, out var last) && Time.unscaledTime - last <= 8f)
                return;
            LastChangeToast[who] = Time.unscaledTime;
            TerminalUi.ShowToast(who + " changed " + what + ".");
        }

        /// <summary>How a stored part reads in a refusal notice (the room's layout keys, see LayoutMerge).</summary>
        public static string PartName(HullInfo hull, string part)
        {
            if (part == "homunculus") return "the homunculus";
            if (part == "alloys") return "the starting alloys";
            if (part == "fabricator") return "the fabricator level";
            // "hp:3" reads "HARDPOINT 4", and "rack:7:0" reads as the shelf's name followed by
            // "slot 1". Parts must be well formed, since int.Parse throws otherwise.
            if (part.StartsWith("hp:"))
                return "HARDPOINT " + (int.Parse(part.Substring(3)) + 1);

            if (part.StartsWith("rack:"))
            {
                var bits = part.Split(':');
                int rack = int.Parse(bits[1]);
                var shelf = hull.Shelves.FirstOrDefault(s => s.CoreIndex == rack);
                return (shelf != null ? shelf.Name : "a storage rack") + " slot " + (int.Parse(bits[2]) + 1);
            }
            return part;
        }

        /// <summary>A layout from elsewhere, made safe to use on this hull: <see cref="Shape"/> then <see cref="CheckCodes"/>.</summary>
        public static HullConfig Sanitize(HullInfo hull, HullConfig config)
            => CheckCodes(hull, Shape(hull, config));

        /// <summary>
        /// The layout trimmed to this hull's sockets and racks, with every code of a sane length.
        /// </summary>
        internal static HullConfig Shape(HullInfo hull, HullConfig config)
        {
            // CopiedFrom longer than 100 characters and codes longer than 80 become empty.
            var shaped = new HullConfig
            {
                CopiedFrom = config.CopiedFrom != null && config.CopiedFrom.Length <= 100 ? config.CopiedFrom : "",
                Homunculus = Code(config.Homunculus),
                Alloys = config.Alloys,
                FabricatorLevel = config.FabricatorLevel
            };

            if (config.Slots != null)
                foreach (var fit in config.Slots)
                    if (fit.Key >= 0 && fit.Key < hull.Sockets.Count && Code(fit.Value).Length > 0)
                        shaped.Slots[fit.Key] = fit.Value;       // compatibility is CheckCodes' business

            if (config.Storage != null)
                foreach (var shelf in hull.Shelves)
                    if (config.Storage.TryGetValue(shelf.CoreIndex, out var items) && items != null)
                        shaped.Storage[shelf.CoreIndex] = items.Take(shelf.Slots.Count).Select(Code).ToList();

            // Module contents: at most MaxContentSlots codes for each fitted module.
            if (config.Contents != null)
                foreach (var entry in config.Contents)
                    if (entry.Value != null && shaped.Slots.ContainsKey(entry.Key))
                        shaped.Contents[entry.Key] = entry.Value.Take(MaxContentSlots).Select(Code).ToList();

            return shaped.Normalized();
        }

        /// <summary>
        /// Keeps only the choices THIS client's catalogue knows and the game would accept where they
        /// are fitted.
        /// </summary>
        static HullConfig CheckCodes(HullInfo hull, HullConfig shaped)
        {
            var config = new HullConfig
            {
                CopiedFrom = shaped.CopiedFrom,
                Homunculus = shaped.Homunculus.Length > 0 && Catalog.IsHomunculus(shaped.Homunculus) ? shaped.Homunculus : "",
                Alloys = shaped.Alloys,
                FabricatorLevel = shaped.FabricatorLevel
            };

            // Slots are taken in config order, so of two overlapping fits or two single-instance
            // modules the first one wins.
            var taken = new HashSet<Type>();      // single-instance modules already fitted
            foreach (var fit in shaped.Slots)
                if (Catalog.TryGetHardpointOption(fit.Value, out var option))
                {
                    // Shape has already kept only keys inside hull.Sockets, which is why this
                    // index needs no check; CheckCodes requires Shape first.
                    var socket = hull.Sockets[fit.Key];
                    if (!Settings.AllowAnySize.Value && option.Size != socket.Size)
                        continue;                        // the game only fits a module in a hardpoint of matching size
                    if (socket.Overlaps.Any(config.Slots.ContainsKey))
                        continue;                        // covers a spot already filled
                    if (option.SingleInstance && option.ModuleType != null && !taken.Add(option.ModuleType))
                        continue;                        // one of its kind per ship
                    // The option's own code, as the catalogue has it, is what gets stored.
                    config.Slots[fit.Key] = option.Code;
                }

            foreach (var shelf in hull.Shelves)
                if (shaped.Storage.TryGetValue(shelf.CoreIndex, out var codes))
                    config.Storage[shelf.CoreIndex] = codes.Select(code => RackCode(shelf, code)).ToList();

            foreach (var entry in shaped.Contents)
                if (config.Slots.TryGetValue(entry.Key, out var code)
                    && Catalog.TryGetHardpointOption(code, out var option))
                {
                    var slots = Catalog.ContentSlotsOf(option);
                    // Contents beyond the module's slot count are dropped; each kept one is
                    // checked against the slot at its own index.
                    if (slots.Count > 0)                 // as many as the module has content slots
                        config.Contents[entry.Key] = entry.Value.Take(slots.Count)
                                                        .Select((c, i) => ContentCode(slots[i], c)).ToList();
                }

            return config.Normalized();
        }

        /// <summary>The content's own code when the module's content slot takes it, else empty.</summary>
        static string ContentCode(ContentSlot slot, string code)
            => code.Length > 0 && Catalog.TryGetRackOption(code, out var option)
               && Catalog.ContentSlotAccepts(slot, option) ? option.Code : "";

        /// <summary>The item's own code, when it exists and this rack would take it (see Catalog.ShelfAccepts).</summary>
        static string RackCode(ShelfInfo shelf, string code)
        {
            if (code.Length == 0 || !Catalog.TryGetRackOption(code, out var option))
                return "";
            // With AnyItemOnAnyRack the rack's own rules are skipped; the item still has to exist.
            return !Settings.AnyItemOnAnyRack.Value && !Catalog.ShelfAccepts(shelf, option) ? "" : option.Code;
        }

        /// <summary>Refuses a code longer than any choice's own (a hand-edited, malformed or hostile file).</summary>
        static string Code(string code) => code != null && code.Length <= 80 ? code : "";

        static HullConfig Normalize(HullConfig config)
            => config.Normalized();

        /// <summary>Whether the ship at the terminal flies this hull's CUSTOM loadout in the room.</summary>
        public static bool RoomUses(HullInfo hull) => ActiveShips[TerminalShip] == hull.ShipGuid;

        /// <summary>The loadout a ship flies in the room: ship 1's is the hub's selection, the others' their CUSTOM one (null when none).</summary>
        public static ShipLoadoutDataDef RoomChoice(int ship)
        {
            // Ship 1, and any number below it, follows the hub's own selection.
            if (ship <= 1)
            {
                var manager = HubShipManager.Instance;
                return manager != null ? manager.CurrentShipSelected : null;
            }
            return ValidShip(ship) && !ActiveShips[ship].IsNull && TryGetDef(ActiveShips[ship], out var def) ? def : null;
        }

        /// <summary>Whether a shown loadout is the base preset a CUSTOM loadout was built from.</summary>
        public static bool IsStandInFor(ShipLoadoutDataDef shown, ShipLoadoutDataDef custom)
            => shown != null && TryGetHull(custom, out var hull) && hull.BasePreset != null
               && shown.AssetGuid == hull.BasePreset.AssetGuid;

        /// <summary>
        /// Sets which ship the terminal changes; ships 2 to 6 only while Fleet runs.
        /// </summary>
        public static void SetTerminalShip(int ship)
        {
            TerminalUi.ExpectChoiceShown();

            // An invalid number falls back to ship 1.
            if (!ValidShip(ship)) ship = 1;
            if (ship >= 2 && !FleetLink.Running)
            {
                Log.WarnOnce("ship " + ship + " without fleet", "Ignored a request to set up ship " + ship
                    + ": Void Crew Fleet isn't running here and on the host.");
                ship = 1;
            }
            // Nothing is rebuilt when the ship stays the same.
            if (_terminalShip == ship) return;

            _terminalShip = ship;
            RefreshAll();
            TerminalUi.OnTerminalShipChanged();
        }

        /// <summary>Forgets the terminal the pilot was at (a hall loaded without a terminal, or a new room).</summary>
        public static void ResetTerminalShip()
        {
            if (_terminalShip == 1) return;
            _terminalShip = 1;
            RefreshAll();
        }

        /// <summary>Fleet started or ended: its ships exist only while it runs.</summary>
        public static void OnFleetRunningChanged(bool running)
        {
            if (!running) _terminalShip = 1;
            RefreshAll();
            TerminalUi.OnTerminalShipChanged();
        }

        /// <summary>The room's ships changed in number.</summary>
        public static void OnShipsChanged()
        {
            // When the room has fewer ships than the terminal's, the terminal goes back to ship 1.
            bool gone = _terminalShip > FleetLink.ShipCount;
            if (gone) _terminalShip = 1;
            RefreshAll();
            if (gone) TerminalUi.OnTerminalShipChanged();
            else TerminalUi.OnLoadoutChangedRemotely();
        }

        /// <summary>The game's name for a ship, for the refusals below.</summary>
        public static string HullName(GUIDUnion shipGuid)
            => !shipGuid.IsNull && Catalog.ShipGuids().Contains(shipGuid) && Catalog.TryGetHull(shipGuid, out var hull)
                ? hull.Name : "different ship";

        /// <summary>Why a ship can't fly this hull in the match (null when it can): the match may require a hull.</summary>
        public static string WrongType(int ship, HullInfo hull)
        {
            var required = FleetLink.HullOfShip(ship);
            // No required hull, or the same one, allows it.
            if (required.IsNull || required == hull.ShipGuid) return null;
            return FleetLink.ShipName(ship) + " must be a " + HullName(required)
                 + " in this match, so it can't use the CUSTOM " + hull.Name + ".";
        }

        public static void Refresh(HullInfo hull)
        {
            // Marks only; the rebuild waits for the next EnsureBuilt or TryMapToCustom.
            if (ByShip.TryGetValue(hull.ShipGuid, out var entry)) entry.Stale = true;
        }

        public static void RefreshAll()
        {
            foreach (var entry in ByShip.Values) entry.Stale = true;
        }

        /// <summary>
        /// Rebuilds the loadout and panel of this one CUSTOM ship if its config changed. Cheap: the hull
        /// is a JSON copy of a loadout cached on first use.
        /// </summary>
        public static void EnsureBuilt(ShipLoadoutDataDef def)
        {
            if (def == null || !ByGuid.TryGetValue(def.AssetGuid, out var entry) || !entry.Stale) return;
            var hull = entry.Hull;
            try
            {
                var config = ConfigToShow(hull);          // _terminalShip: the seat the panel is about
                entry.Data.ShipLoadout = Build(hull, config);
                if (BodyTextField != null)
                    BodyTextField.SetValue(entry.Def.LoadoutContextInfo, new DefaultableLocalizedString(Description(hull, config)));
                // Cleared only after a successful build, so a failure is retried, and logged
                // again, on the next call.
                entry.Stale = false;
            }
            catch (Exception exc)
            {
                Log.Failure("Building the CUSTOM loadout of the " + hull.Name, exc);
            }
        }

        /// <summary>
        /// Copies a hull's own preset loadout (as JSON, so the copy owns its state objects) and fills its
        /// sockets and racks with the chosen modules and items.
        /// </summary>
        public static ShipLoadout Build(HullInfo hull, HullConfig config)
        {
            if (!BaseLoadouts.TryGetValue(hull.ShipGuid, out var baseJson))
            {
                baseJson = hull.BasePreset.Asset.ShipLoadout.AsJObject();
                BaseLoadouts[hull.ShipGuid] = baseJson;
            }

            // A new object from the cached JSON on every build, so no two builds share state
            // objects.
            var loadout = ShipLoadout.FromJObject(baseJson);
            // Every hardpoint module of the preset is dropped: the ship gets only the modules
            // fitted here.
            loadout.Sockets = new List<ShipSocketEntry>();

            // Holds only accepted positions, so when two fits overlap, the one met first in
            // config.Slots wins.
            var used = new HashSet<int>();            // positions already covered
            var single = new HashSet<Type>();         // single-instance modules: one per ship
            foreach (var fit in config.Slots)
            {
                if (fit.Key >= 0 && fit.Key < hull.Sockets.Count)
                {
                    if (hull.Sockets[fit.Key].Overlaps.Any(used.Contains))
                    {
                        // Warned once per hull and position.
                        Log.WarnOnce("overlap " + hull.ShipGuid + fit.Key,
                            "Hardpoint position " + fit.Key + " of the " + hull.Name
                            + " overlaps a module that is already fitted, so it is left empty.");
                        continue;
                    }
                    if (!Catalog.TryGetHardpointOption(fit.Value, out var option) || !Catalog.CanSpawn(option.PrefabGuid))
                    {
                        // A module the game no longer has or can't spawn: the hardpoint stays empty.
                        Log.WarnOnce("unknown " + fit.Value, "The CUSTOM " + hull.Name + " has a module the game no longer has ("
                                     + fit.Value + "); that hardpoint is left empty.");
                        continue;
                    }
                    if (option.SingleInstance && option.ModuleType != null && !single.Add(option.ModuleType))
                    {
                        Log.WarnOnce("single " + hull.ShipGuid + fit.Key,
                            "The CUSTOM " + hull.Name + " has a second " + RichText.Plain(option.Name)
                            + " (one per ship), so hardpoint position " + fit.Key + " is left empty.");
                        continue;
                    }
                    // When contents are chosen, the entry starts empty and is filled after
                    // spawning.
                    var entry = SocketEntryFor(option, fit.Key, config.Contents != null && config.Contents.ContainsKey(fit.Key));
                    if (entry != null)
                    {
                        loadout.Sockets.Add(entry);
                        used.Add(fit.Key);
                    }
                }
                // else: a socket this hull doesn't have; it stays in the stored layout.
            }

            foreach (var shelf in hull.Shelves)
            {
                config.Storage.TryGetValue(shelf.CoreIndex, out var items);
                // The preset's own rack at this core index is removed even when its module can't
                // be spawned; the next line then leaves the ship without that rack.
                loadout.CoreSystemSockets.RemoveAll(delegate (ShipSocketEntry core) { return core != null && core.SocketId == shelf.CoreIndex; });
                // Without a spawnable rack module, the rack is left out.
                if (!Catalog.CanSpawn(shelf.ModuleGuid)) continue;

                var core = new ShipSocketEntry
                {
                    SocketId = shelf.CoreIndex, 
                    Module = new GameObjectRef(new ResourceAssetRef(shelf.ModuleGuid)),
                    BuildBox = new CarryableRef(),
                    Upgrades = new ShipAssetRef[0]    // a null array fails to encode
                };
                loadout.CoreSystemSockets.Add(core);

                // Always a full-length array, one entry per slot, so each item keeps its position.
                var upgrades = new ShipAssetRef[shelf.Slots.Count];
                for (int i = 0; i < upgrades.Length; i++)
                    upgrades[i] = ItemFor(items != null && i < items.Count ? items[i] : "", hull);
                core.Upgrades = upgrades;
            }

            // An empty override leaves the game's own homunculus in place.
            loadout.HomunculusOverride = new CarryableRef();
            // Only a known crew member that is carryable and spawnable replaces the default.
            if (!string.IsNullOrEmpty(config.Homunculus) && Catalog.TryGetOption(config.Homunculus, out var crew)
                && Catalog.IsCarryable(crew.Guid)                 // a layout typed on disk may name anything
                && Catalog.CanSpawn(crew.Guid))
                loadout.HomunculusOverride = new CarryableRef(crew.Guid);

            return loadout;
        }

        /// <summary>One socket entry: the game's own copy of its module's entry when it has one and no contents were chosen, else a new one.</summary>
        static ShipSocketEntry SocketEntryFor(Option option, int socketIndex, bool chosenContents)
        {
            ShipSocketEntry entry = null;
            // Copied only when no contents were chosen and the setting allows it; a failed copy
            // falls back to a new entry.
            if (!chosenContents && Settings.CopyPresetModuleContents.Value
                && Catalog.TryGetPresetContents(option.Guid, out var copy))
                try
                {
                    entry = copy.ToObject<ShipSocketEntry>();
                }
                catch (Exception exc)
                {
                    Log.Verbose("Could not copy the contents of " + option.Name + " from the game's loadouts: " + exc.Message);
                }
            entry = entry ?? new ShipSocketEntry();

            entry.SocketId = socketIndex;
            entry.Module = new GameObjectRef(new ResourceAssetRef(option.PrefabGuid));
            entry.BuildBox = new CarryableRef();
            if (entry.Upgrades == null || chosenContents) entry.Upgrades = new ShipAssetRef[0];  // a null array fails to encode; chosen contents are filled in after spawning

            // Copied contents only keep what the game gives that module by default and the match allows.
            entry.Upgrades = entry.Upgrades.Select(u => u != null && !u.IsNull && Catalog.CanSpawn(u.AssetGuid) && Catalog.IsDefaultContent(u) && KeepsToMatchRules(u) ? u : new ShipAssetRef()).ToArray();
            if (option.Kind == OptionKind.Weapon)
                entry.ExtraData = WeaponData(option.Guid);
            return entry;
        }

        /// <summary>False only for an item of a match's own bans, which a ship's copied contents brought in.</summary>
        static bool KeepsToMatchRules(ShipAssetRef content)
            => !MatchRules.InMatch || !Catalog.TryGetOption(Catalog.CodeFor(content), out var option)
               || MatchRules.WhyRefused(option) == null;

        /// <summary>What one rack slot holds: a weapon crate with its weapon data, an item, or nothing.</summary>
        static ShipAssetRef ItemFor(string code, HullInfo hull)
        {
            if (string.IsNullOrEmpty(code)) return new ShipAssetRef();

            if (!Catalog.TryGetRackOption(code, out var option))
            {
                Log.WarnOnce("unknown " + code, "The CUSTOM " + hull.Name + " has a storage item the game no longer has ("
                             + code + "); that rack slot is left empty.");
                return new ShipAssetRef();
            }
            if (option.Kind == OptionKind.WeaponCrate)
            {
                if (!Catalog.CanSpawn(option.PrefabGuid)) return new ShipAssetRef();
                return new ShipAssetRef(new ResourceAssetRef(option.PrefabGuid)) { ExtraData = WeaponData(option.Guid) };
            }
            if (option.Kind != OptionKind.Item || !Catalog.CanSpawn(option.Guid)) return new ShipAssetRef();
            return new ShipAssetRef(new ResourceAssetRef(option.Guid));
        }

        /// <summary>The extra data a weapon is spawned with: a reference to its composite weapon data.</summary>
        static JObject WeaponData(GUIDUnion weapon)
        {
            var def = CompositeWeaponDataContainer.Instance.GetAssetDefById(weapon);
            return JObject.FromObject(new CompositeWeaponDataRef(def.Ref));
        }

        /// <summary>
        /// Maps the room's selected base preset to its CUSTOM loadout while CUSTOM is active, building it
        /// if it is stale.
        /// </summary>
        public static bool TryMapToCustom(ShipLoadoutDataDef selected, out ShipLoadoutDataDef custom)
        {
            custom = null;
            // A CUSTOM selection is never mapped again.
            if (selected == null || !IsActive || IsCustom(selected)) return false;
            // Only ship 1's hull is mapped, and only when its entry already exists; nothing is
            // created here.
            if (!ByShip.TryGetValue(ActiveShip, out var entry) || entry.Hull.BasePreset == null) return false;
            // Only the exact base preset of the active hull maps to its CUSTOM loadout.
            if (selected.AssetGuid != entry.Hull.BasePreset.AssetGuid) return false;

            custom = entry.Def;
            if (entry.Stale) EnsureBuilt(custom);
            return true;
        }

        /// <summary>
        /// The host makes the room's ship fly the CUSTOM loadout of a hull and tells the room.
        /// </summary>
        public static void ActivateAsHost(HullInfo hull)
        {
            // Compared before the overwrite. The choice is published and the session registered as
            // modded even when it didn't change.
            bool changed = ActiveShip != hull.ShipGuid;
            ActiveShips[1] = hull.ShipGuid;
            RemoteConfigs[1] = null;       // the host's own layout now
            Refresh(hull);
            RoomSync.PublishCustom(1, hull, LoadoutStore.Get(hull, 1));
            ModdingUtils.RegisterSessionMod();

            if (changed) Log.Info("The room's loadout is now your CUSTOM " + hull.Name
                                  + " (" + Describe(LoadoutStore.Get(hull, 1)) + ").");
        }

        /// <summary>The room's ship stops flying CUSTOM, and the room is told.</summary>
        public static void DeactivateAsHost()
        {
            if (!IsActive) return;
            // Read before the choice is cleared.
            var was = Catalog.TryGetHull(ActiveShip, out var hull) ? hull.Name : "ship";
            ActiveShips[1] = GUIDUnion.Empty();
            RoomSync.ClearCustom(1);
            Log.Info("The room's loadout is no longer the CUSTOM " + was + ".");
        }

        /// <summary>
        /// A hull's CUSTOM layout changed: rebuilds it and, on the host, shares it again for every ship
        /// flying it, with the layouts and any refusals.
        /// </summary>
        public static void OnEdited(HullInfo hull, int by = 0, int n = 0, int ship = 0, List<string> refused = null)
        {
            Refresh(hull);
            if (!PhotonNetwork.IsMasterClient) return;

            // Every ship flying this hull is shared again, since ship 2 to 6 may follow ship 1's
            // layout.
            for (int s = 1; s <= MaxShips; s++)
                if (ActiveShips[s] == hull.ShipGuid)
                    RoomSync.PublishCustom(s, hull, LoadoutStore.Get(hull, s));
            RoomSync.PublishLayouts(hull, by, n, ship, refused);
        }

        /// <summary>The host shares every ship's CUSTOM choice again.</summary>
        public static void ShareChoicesAgain()
        {
            if (!PhotonNetwork.IsMasterClient) return;

            for (int s = 1; s <= MaxShips; s++)
                if (!ActiveShips[s].IsNull && Catalog.TryGetHull(ActiveShips[s], out var hull))
                    RoomSync.PublishCustom(s, hull, LoadoutStore.Get(hull, s));
        }

        /// <summary>
        /// The host makes ship 2 to 6 fly the CUSTOM loadout of a hull and tells the room.
        /// </summary>
        public static void ActivateShipAsHost(int ship, HullInfo hull)
        {
            // Ship 1, and any number outside 2 to 6, is ignored here.
            if (ship < 2 || !ValidShip(ship)) return;          // ship 1 has its own activate/deactivate (above)

            bool changed = ActiveShips[ship] != hull.ShipGuid;
            ActiveShips[ship] = hull.ShipGuid;
            RemoteConfigs[ship] = null;
            Refresh(hull);
            RoomSync.PublishCustom(ship, hull, LoadoutStore.Get(hull, ship));
            ModdingUtils.RegisterSessionMod();

            if (!changed) return;
            Log.Info(FleetLink.ShipName(ship) + "'s loadout is now its CUSTOM " + hull.Name + " ("
                     + Describe(LoadoutStore.Get(hull, ship)) + ").");
            TerminalUi.OnRoomChoiceChanged(ship);
        }

        /// <summary>Ship 2 to 6 stops flying CUSTOM, and the room is told.</summary>
        public static void DeactivateShipAsHost(int ship)
        {
            // Nothing happens when the ship flies no CUSTOM loadout.
            if (ship < 2 || !ValidShip(ship) || ActiveShips[ship].IsNull) return;

            var was = Catalog.TryGetHull(ActiveShips[ship], out var hull) ? hull.Name : "ship";
            ActiveShips[ship] = GUIDUnion.Empty();
            RoomSync.ClearCustom(ship);
            Log.Info(FleetLink.ShipName(ship) + "'s loadout is no longer the CUSTOM " + was + ".");
        }

        /// <summary>
        /// The host builds the loadout ship 2 to 6 starts a mission with, from its CUSTOM GUID; null when
        /// the ship must start with its preset instead (the player is told why).
        /// </summary>
        public static ShipLoadout BuildShipForMission(int ship, GUIDUnion guid)
        {
            // TryGetDefOfCustomGuid creates the entry when needed, so the hull lookup after it can
            // succeed.
            if (ship < 2 || !ValidShip(ship) || !PhotonNetwork.IsMasterClient
                || !TryGetDefOfCustomGuid(guid, out _) || !TryGetHullOfCustomGuid(guid, out var hull))
                return null;

            var name = FleetLink.ShipName(ship);
            var instead = name + " starts with " + LoadoutStore.PresetName(hull.BasePreset) + " instead of CUSTOM: ";
            var wrong = WrongType(ship, hull);
            if (wrong != null)
            {
                Notice.Show(wrong);
                return null;
            }

            var missing = RoomSync.PlayersWithoutMod(false);
            if (missing.Count > 0)
            {
                Notice.Show(instead + string.Join(", ", missing.ToArray())
                            + " doesn't have Ship Customizer, and nobody may earn progression in a CUSTOM run.");
                return null;
            }
            // Only ships 3 to 6 need every player to know many ships.
            var older = ship >= 3 ? RoomSync.PlayersWithoutManyShips(false) : new List<string>();
            // Checked only when those ships are set up.
            if (older.Count > 0)
            {
                Notice.Show(instead + string.Join(", ", older.ToArray())
                            + " has a Ship Customizer older than 0.9.0, which ships 3 to 6 need.");
                return null;
            }
            // Marks the room when it isn't marked yet; the ship starts CUSTOM only once the mark
            // holds.
            if (!EnsureRoomMarkedModded())
            {
                Notice.Show(instead + "the room is not marked [mod_session] yet.");
                return null;
            }

            // The match rules are applied to a layout before it is built for a mission.
            var config = MatchRules.ForMission(hull, LoadoutStore.Get(hull, ship), ship);
            var loadout = Build(hull, config);
            // OnMissionStarting reads this flag to count the whole run as CUSTOM, so it only
            // counts when this runs before that call. ResetMissionState clears it back in the hub.
            _otherShipCustomRun = true;
            ProgressionGuard.SetHostRun(true);
            ModdingUtils.RegisterSessionMod();
            RoomSync.CloseForCustomMission();
            // Built before OnMissionStarting: the quest terminal's choice tells whether this is a
            // saved run, since the flag still holds the last mission's.
            _missionIsSavedRun = Gameplay.Hub.HubQuestManager.Instance != null
                && Gameplay.Hub.HubQuestManager.Instance.QuestStartType == Gameplay.Hub.HubQuestManager.SessionStartType.PreservedSession;
            RememberShip(hull, loadout, config, name);
            Log.Info(name + " starts with its CUSTOM " + hull.Name + ": " + Describe(config) + ".");
            return loadout;
        }

        /// <summary>
        /// The host starts a mission: the room's ship is given its CUSTOM loadout when it flies one, and
        /// progression is paused for any CUSTOM run (a saved one too).
        /// </summary>
        public static void OnMissionStarting(GameSession session, PreservedGameSession preserved)
        {
            if (!PhotonNetwork.IsMasterClient || session == null) return;
            // RememberShip reads this to zero the fabricator level of a saved run, so it is set
            // before ship 1 is remembered. Ships 2 to 6, built before this call, set it in
            // BuildShipForMission.
            _missionIsSavedRun = preserved != null;

            bool customRun = false;
            HullInfo hull = null;
            HullConfig config = null;
            ShipLoadout loadout = null;
            // A saved run is CUSTOM by its stored record, not by the current choice; no loadout is
            // built, so the session keeps the ship it saved.
            if (preserved != null)
            {
                customRun = LoadoutStore.WasCustomRun(preserved.GameSessionID);
                if (customRun)
                {
                    LoadoutStore.RememberCustomRun(preserved.GameSessionID);
                    Log.Info("Continuing a saved run that was started with a CUSTOM loadout; progression stays paused.");
                }
            }
            else if (IsActive && session.ToLoadShipData != null && Catalog.TryGetHull(ActiveShip, out hull)
                     && hull.BasePreset != null && session.ToLoadShipGuid == hull.BasePreset.AssetGuid)
            {
                var missing = RoomSync.PlayersWithoutMod(false);
                var wrong = WrongType(1, hull);
                // A missing mod is reported first, then a required hull, then an unmarked room.
                if (missing.Count > 0)
                    Notice.Show("This mission starts with " + LoadoutStore.PresetName(hull.BasePreset) + " instead of CUSTOM: "
                                + string.Join(", ", missing.ToArray())
                                + " doesn't have Ship Customizer, and nobody may earn progression in a CUSTOM run.");
                else if (wrong != null)
                    Notice.Show(wrong);
                else if (!EnsureRoomMarkedModded())
                    Notice.Show("This mission starts with " + LoadoutStore.PresetName(hull.BasePreset)
                                + " instead of CUSTOM: the room is not marked [mod_session] yet.");
                else
                {
                    config = MatchRules.ForMission(hull, LoadoutStore.Get(hull, 1), 1);
                    loadout = Build(hull, config);
                    customRun = true;
                }
            }

            if (customRun && preserved != null)
            {
                var missing = RoomSync.PlayersWithoutMod(false);
                if (missing.Count > 0)
                    Log.Warn("Continuing a saved CUSTOM run while " + string.Join(", ", missing.ToArray())
                             + " doesn't have Ship Customizer; their progression can't be paused.");
            }

            bool ship1Custom = customRun;
            // Another ship flying CUSTOM makes a new run CUSTOM even when ship 1 does not. A saved
            // run goes by its own record instead.
            if (_otherShipCustomRun && preserved == null) customRun = true;
            // Only a new run flown with ship 1's CUSTOM loadout brings that loadout back in the
            // hub.
            ResumeShip = ship1Custom && preserved == null ? ActiveShip : GUIDUnion.Empty();
            // Called on every mission start, so a plain run also turns the guard off.
            ProgressionGuard.SetHostRun(customRun);
            if (customRun)
            {
                ModdingUtils.RegisterSessionMod();
                RoomSync.CloseForCustomMission();
            }
            if (loadout == null) return;

            session.ToLoadShipData = loadout;
            // A negative alloy count keeps the game's own starting alloys.
            if (config.Alloys >= 0) session.InitialAlloys = config.Alloys;
            RememberShip(hull, loadout, config, FleetLink.Running ? FleetLink.ShipName(1) : "The ship");
            Log.Info("Starting the mission with your CUSTOM " + hull.Name + ": " + Describe(config) + ".");
        }

        /// <summary>Whether the room is marked modded, marking it first when it isn't.</summary>
        public static bool EnsureRoomMarkedModded()
        {
            if (ModdingUtils.IsCurrentSessionModded()) return true;
            ModdingUtils.RegisterSessionMod();
            // Checked again, because registering does not by itself prove the room is marked.
            return ModdingUtils.IsCurrentSessionModded();
        }

        /// <summary>Remembers a CUSTOM ship of the mission being set up, to finish it once it spawns.</summary>
        static void RememberShip(HullInfo hull, ShipLoadout loadout, HullConfig config, string which)
        {
            // Contents are kept only for hardpoints that Build actually filled.
            var built = new HashSet<int>(loadout.Sockets.Where(s => s != null).Select(s => s.SocketId));
            ShipPlans.Add(new ShipPlan
            {
                Hull = hull.Name,
                Which = which,
                Loadout = loadout,
                Json = JsonOf(loadout),
                Racks = new HashSet<int>(hull.Shelves.Select(s => s.CoreIndex)),
                FabricatorLevel = _missionIsSavedRun ? 0 : config.FabricatorLevel,
                Contents = config.Contents == null
                    ? new Dictionary<int, List<string>>()
                    : config.Contents.Where(c => built.Contains(c.Key) && c.Value != null)
                                     .ToDictionary(c => c.Key, c => c.Value.ToList())
            });
        }

        /// <summary>
        /// A loadout that can't be written as JSON gives null, and its plan can then be found only
        /// by reference.
        /// </summary>
        static string JsonOf(ShipLoadout loadout)
        {
            try
            {
                return loadout.AsJObject().ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception exc)
            {
                Log.Verbose("Could not read a loadout as JSON: " + exc.Message);
                return null;
            }
        }

        /// <summary>
        /// The host sees a ship spawn: if it is one of the mission's CUSTOM ships, its racks are checked
        /// and its fabricator level and module contents are queued.
        /// </summary>
        public static void OnShipSpawned(ShipLoadout loadout, PlayerControlledShip ship)
        {
            if (!PhotonNetwork.IsMasterClient || loadout == null || ship == null || ShipPlans.Count == 0) return;

            // The plan is found by the very loadout object Build returned.
            var plan = ShipPlans.FirstOrDefault(p => ReferenceEquals(p.Loadout, loadout));
            string which;
            if (plan != null)
            {
                plan.Spawns++;
                // The plan stays listed, so a second ship spawned from it is found too and named
                // as a copy.
                which = plan.Spawns > 1 ? "A copy of " + plan.Which : plan.Which;
            }
            else
            {
                // A Fleet that knows many ships hands back the very loadout; an older one may pass a copy.
                if (FleetLink.KnowsManyShips) return;
                var json = JsonOf(loadout);
                // A plan whose JSON could not be read never matches here.
                plan = json == null ? null : ShipPlans.FirstOrDefault(p => p.Json == json);
                if (plan == null) return;
                which = "The copy of the CUSTOM " + plan.Hull;
            }

            CheckRacks(plan, which, loadout, ship);
            // Queued only when a level or contents are left to set.
            if (plan.FabricatorLevel > 0 || plan.Contents.Count > 0)
                PendingLevels.Add(new PendingLevel
                {
                    Ship = ship,
                    Level = plan.FabricatorLevel,
                    Contents = plan.Contents.ToDictionary(c => c.Key, c => c.Value.ToList()),
                    Which = which
                });
        }

        /// <summary>Puts every storage rack slot of a spawned CUSTOM ship back to what its loadout holds.</summary>
        static void CheckRacks(ShipPlan plan, string which, ShipLoadout loadout, PlayerControlledShip ship)
        {
            if (ship.CoreSystems == null) return;

            int fixedSlots = 0;
            foreach (var core in loadout.CoreSystemSockets.Where(c => c != null && plan.Racks.Contains(c.SocketId) && c.Upgrades != null))
            {
                // The ship's core systems are taken by the socket id's position in that list.
                var module = ship.CoreSystems.ElementAtOrDefault(core.SocketId);
                if (module == null) continue;

                var sockets = module.CarryablesSockets.ToList();
                // Only slots that exist both on the spawned rack and in the loadout are compared.
                for (int i = 0; i < sockets.Count && i < core.Upgrades.Length; i++)
                {
                    var socket = sockets[i];
                    if (socket == null) continue;

                    var wanted = core.Upgrades[i];
                    var want = wanted != null && !wanted.IsNull ? wanted.AssetRef.AssetGuid : GUIDUnion.Empty();
                    var held = socket.Payload;
                    var have = held != null ? held.assetGuid : GUIDUnion.Empty();
                    if (have == want) continue;

                    Log.Warn(which + "'s storage rack slot " + (i + 1) + " (core system " + core.SocketId + ") held "
                             + (held != null ? NameOfItem(have) : "nothing") + " instead of "
                             + (want.IsNull ? "nothing" : NameOfItem(want)) + "; fixing it.");
                    // The wrong item is destroyed first, so the slot is free for the wanted one.
                    if (held != null) socket.DestroyStoredCarryable();
                    if (!want.IsNull) PutInSlot(socket, want, wanted.ExtraData);
                    fixedSlots++;
                }
            }
            if (fixedSlots > 0)
                Log.Warn("Put " + fixedSlots + " storage rack slot(s) of " + which.ToLowerInvariant() + " back to its CUSTOM loadout.");
        }

        /// <summary>Spawns an item over the network and puts it in a slot.</summary>
        static void PutInSlot(CarryablesSocket socket, GUIDUnion item, JObject extraData)
        {
            var data = new Dictionary<byte, object> { { 1, socket.photonView.ViewID } };
            if (extraData != null)
                data.Add(0, extraData.ToString(Newtonsoft.Json.Formatting.None));

            // Spawned at the socket's own position; nothing is inserted when the object has no
            // CarryableObject.
            var spawned = CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID(item, socket.WorldPosition, socket.WorldRotation, data);
            var carryable = spawned != null ? spawned.GetComponent<CarryableObject>() : null;
            if (carryable != null)
                socket.TryInsertCarryable(carryable);
        }

        /// <summary>
        /// An item the catalogue doesn't know is named by its GUID in hex.
        /// </summary>
        static string NameOfItem(GUIDUnion guid)
            => Catalog.TryGetOption("i:" + guid.AsHex(), out var option) ? option.Name : guid.AsHex();

        /// <summary>
        /// The host gives spawned CUSTOM ships their fabricator level and module contents, a second after
        /// they first appear, and gives up after a minute.
        /// </summary>
        public static void ApplyFabricatorLevels()
        {
            if (PendingLevels.Count == 0 || !PhotonNetwork.IsMasterClient || GameSessionManager.InHub) return;

            // Walks backwards so RemoveAt doesn't shift entries not yet visited.
            for (int i = PendingLevels.Count - 1; i >= 0; i--)
            {
                var pending = PendingLevels[i];
                // Unity's == reports a destroyed ship as null, so a ship gone before its turn is
                // dropped.
                if (pending.Ship == null)
                {
                    PendingLevels.RemoveAt(i);
                    continue;
                }
                // Since is stamped on the first pass that sees the ship, not when the plan is
                // queued.
                if (pending.Since < 0f) pending.Since = Time.unscaledTime;
                float waited = Time.unscaledTime - pending.Since;
                // The first second after the ship is seen is only waited out; nothing is applied
                // before it.
                if (waited < 1f) continue;

                // Zeroed once set, so the tier is applied only once.
                if (pending.Level > 0 && SetFabricatorLevel(pending.Ship, pending.Level, pending.Which))
                    pending.Level = 0;
                if (pending.Contents.Count > 0)
                    FillContents(pending.Ship, pending.Contents, pending.Which);

                if (pending.Level == 0 && pending.Contents.Count == 0)
                    PendingLevels.RemoveAt(i);
                else if (waited > 60f)
                {
                    if (pending.Level > 0)
                        Log.Warn(pending.Which + "'s fabricator could not be set to its CUSTOM level, so it starts at MK I.");
                    if (pending.Contents.Count > 0)
                        Log.Warn(pending.Which + ": " + pending.Contents.Count + " module(s) could not be loaded with their chosen contents.");
                    PendingLevels.RemoveAt(i);
                }
            }
        }

        /// <summary>Puts the chosen contents in the modules that are installed; the rest wait for the next try.</summary>
        static void FillContents(PlayerControlledShip ship, Dictionary<int, List<string>> contents, string which)
        {
            var controller = ship.GetComponent<BuildSocketController>();
            if (controller == null || controller.Sockets == null)
            {
                // Without a build socket controller there is nowhere to put contents, so all of
                // them are dropped.
                contents.Clear();
                return;
            }

            foreach (var entry in contents.ToList())
            {
                if (entry.Key < 0 || entry.Key >= controller.Sockets.Count || controller.Sockets[entry.Key] == null)
                {
                    contents.Remove(entry.Key);
                    continue;
                }
                var module = controller.Sockets[entry.Key].InstalledModule;
                // Kept for the next pass until the module is installed.
                if (module == null) continue;            // not installed yet

                var sockets = module.CarryablesSockets.Where(s => s != null).ToList();
                for (int i = 0; i < entry.Value.Count; i++)
                {
                    // A skipped entry still uses up its index, so later items keep their own slot
                    // position.
                    if (string.IsNullOrEmpty(entry.Value[i]) || !Catalog.TryGetRackOption(entry.Value[i], out var item)
                        || item.Kind != OptionKind.Item)
                        continue;

                    // Its own slot when that one is free and takes it, else the first that does.
                    var socket = i < sockets.Count && sockets[i].Payload == null
                                 && Catalog.SocketAccepts(sockets[i], item, null, false, "a module slot")
                        ? sockets[i]
                        : sockets.FirstOrDefault(s => s.Payload == null && Catalog.SocketAccepts(s, item, null, false, "a module slot"));
                    if (socket == null)
                        Log.Warn(which + ": the " + RichText.Plain(item.Name) + " chosen for hardpoint " + entry.Key
                                 + " has no free slot that takes it, so it was left out.");
                    else
                        PutInSlot(socket, item.Guid, null);
                }
                // One pass per installed module: items without a free slot that takes them are
                // left out, not retried.
                contents.Remove(entry.Key);
            }
        }

        /// <summary>Sets a ship's fabricator tier, capped at what the mission has; false while the fabricator isn't ready.</summary>
        static bool SetFabricatorLevel(PlayerControlledShip ship, int level, string which)
        {
            try
            {
                var fabricator = ship.GetModule<FabricatorModule>();
                if (fabricator == null || fabricator.ResolvedFabricatorTiers == null || fabricator.ResolvedFabricatorTiers.Count == 0)
                    return false;

                // Capped at tier 2 and at the last tier the mission has: level 2 with two tiers
                // gives tier 1, MK II, logged as the highest this mission has.
                int tier = Math.Max(0, Math.Min(level, Math.Min(HullConfig.MaxFabricatorLevel, fabricator.ResolvedFabricatorTiers.Count - 1)));
                if (fabricator.CurrentTier != tier)
                    fabricator.SetFabricatorTier(tier);
                Log.Info(which + "'s fabricator starts at " + FabricatorLevelName(tier)
                         + (tier < level ? " (the highest this mission has)" : "") + ".");
                return true;
            }
            catch (Exception exc)
            {
                // Any exception counts as not ready yet, so the next pass tries again until the
                // minute runs out.
                Log.Verbose("The fabricator isn't ready for its CUSTOM level yet: " + exc.Message);
                return false;
            }
        }

        /// <summary>A short line about a layout: modules, items, alloys and fabricator level.</summary>
        public static string Summary(HullConfig config)
        {
            var parts = new List<string>
            {
                config.FittedCount + (config.FittedCount == 1 ? " module" : " modules"),
                config.StoredCount + (config.StoredCount == 1 ? " item" : " items")
            };
            if (config.Alloys >= 0)
                parts.Add(config.Alloys + " alloys");
            if (config.FabricatorLevel > 0)
                parts.Add("fabricator " + FabricatorLevelName(config.FabricatorLevel));
            return string.Join("  ·  ", parts.ToArray());
        }

        public static string FabricatorLevelName(int level)
            => level == 2 ? "MK III" : level == 1 ? "MK II" : "MK I";

        static void ResetMissionState()
        {
            _otherShipCustomRun = false;
            ShipPlans.Clear();
            PendingLevels.Clear();
        }

        /// <summary>
        /// Back in the hub: forgets the last mission's plans and, on the host, selects the CUSTOM loadout
        /// again for the hull the CUSTOM run was flown with.
        /// </summary>
        public static void OnHubLoaded(HubShipManager manager)
        {
            ResetMissionState();
            MatchRules.OnHubLoaded();              // before ResumeShip
            if (!PhotonNetwork.IsMasterClient || ResumeShip.IsNull || manager == null) return;

            var resume = ResumeShip;
            // Cleared before the checks, so it is tried once, whether or not it succeeds.
            ResumeShip = GUIDUnion.Empty();
            // Only while the hub still has that hull's base preset selected.
            if (!Catalog.TryGetHull(resume, out var hull)
                || manager.SelectedShipGuid != hull.BasePreset.AssetGuid
                || !TryGetDef(resume, out var def)) return;
            // Only when the hub still has that hull's base preset selected, checked above.
            manager.SelectShip(def.AssetGuid.AsIntArray());
        }

        /// <summary>
        /// A new room: forgets every ship's CUSTOM choice, the host's layouts and who changed them.
        /// </summary>
        public static void OnRoomChanged()
        {
            // Starts from index 0 so the unused slot is cleared as well.
            for (int s = 0; s <= MaxShips; s++)
            {
                ActiveShips[s] = GUIDUnion.Empty();
                RemoteConfigs[s] = null;
                HostLayouts[s].Clear();
                ConfirmedLayouts[s].Clear();
            }
            ResumeShip = GUIDUnion.Empty();
            ResetMissionState();
            _terminalShip = 1;

            PartEditors.Clear();
            PartEditorActors.Clear();
            TerminalUi.OnTerminalShipChanged();
            LayoutEditors.Clear();
            LastChangeToast.Clear();
            RefreshAll();
        }

        public static string Describe(HullConfig config)
        {
            var fitted = new List<string>();
            foreach (var code in config.Slots.Values)
                fitted.Add(Catalog.TryGetOption(code, out var option) ? option.Name : code);

            string text = (fitted.Count == 0 ? "no modules" : string.Join(", ", fitted.ToArray()))
                          + "; " + config.StoredCount + " items in storage";
            if (config.Alloys >= 0) text += "; " + config.Alloys + " alloys";
            if (config.FabricatorLevel > 0) text += "; fabricator " + FabricatorLevelName(config.FabricatorLevel);
            return text;
        }

        /// <summary>
        /// One CUSTOM ship of the mission being set up, kept until the hub loads or the room
        /// changes.
        /// </summary>
        sealed class ShipPlan
        {
            public string Hull;
            public string Which;                       // for the log
            public ShipLoadout Loadout;                // matched by reference when Fleet hands it back
            public string Json;                        // content fallback for an older Fleet
            public HashSet<int> Racks;
            public int FabricatorLevel;                // 0 for a saved run
            public Dictionary<int, List<string>> Contents;   // chosen contents of fitted modules; an EMPTY list is a configured empty module
            public int Spawns;                         // how many ships were spawned from it
        }

        /// <summary>
        /// A spawned CUSTOM ship waiting for its fabricator level and contents; dropped once both
        /// are set or after a minute.
        /// </summary>
        sealed class PendingLevel
        {
            public PlayerControlledShip Ship;
            public int Level;                          // 0 when only contents are left to set
            public Dictionary<int, List<string>> Contents;   // module index to entries
            public string Which;
            public float Since = -1f;                  // when the ship was first seen (the level waits a second)
        }
    }
}
