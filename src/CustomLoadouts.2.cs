using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CG.Game.SpaceObjects.Controllers;
using CG.Network;
using CG.Objects;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Space;
using CG.UI.MainMenu;
using Client.Player.Interactions;
using Gameplay.CompositeWeapons;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;
using UnityEngine.Localization;

namespace VoidCrewShipCustomizer;

/// <summary>
/// The room's custom loadouts, one per hull you have built one for.
///
/// Each one is a <see cref="ShipLoadoutData"/> registered in the runtime asset register under a
/// guid derived from its hull's, and we remember which hull owns it - the guid alone doesn't say.
/// </summary>
internal static class CustomLoadouts
{
    /// <summary>The heading of a custom loadout, shown on its terminal and in the ship card.</summary>
    public const string Header = "CUSTOM";

    /// <summary>The ships one room can have.</summary>
    public const int MaxShips = 6;

    /// <summary>
    /// Until set, no CUSTOM loadout is created or found by guid.
    /// </summary>
    public static bool Available;

    /// <summary>
    /// Set when a later ship is built CUSTOM for this mission, making the whole new run CUSTOM.
    /// Cleared with the mission state.
    /// </summary>
    private static bool _otherShipCustomRun;
    /// <summary>
    /// Set at mission start, and as ships 2 to 6 are built before it, and read by RememberShip,
    /// so a saved run's fabricator level is left alone.
    /// </summary>
    private static bool _missionIsSavedRun;

    /// <summary>
    /// The most content items one module may carry in a shaped config.
    /// </summary>
    private const int MaxContentSlots = 16;

    private sealed class Entry
    {
        public HullInfo Hull;
        public GUIDUnion Guid;
        public ShipLoadoutDataDef Def;
        public ShipLoadoutData Data;
    }

    /// <summary>
    /// Both maps share one Entry per hull: this one is keyed by hull guid, the other by CUSTOM
    /// guid. They are filled together in TryGetDef.
    /// </summary>
    private static readonly Dictionary<GUIDUnion, Entry> ByShip = new();
    private static readonly Dictionary<GUIDUnion, Entry> ByGuid = new();

    /// <summary>
    /// Private fields read by reflection. Either may be null, and then the card keeps the preset's
    /// text for that part.
    /// </summary>
    private static readonly FieldInfo HeaderTextField =
        AccessTools.Field(typeof(ContextInfo), "headerTextDefaultable");
    private static readonly FieldInfo BodyTextField =
        AccessTools.Field(typeof(ContextInfo), "bodyTextDefaultable");

    /// <summary>Every ship's own layout, slot 0 unused.</summary>
    private static Dictionary<GUIDUnion, HullConfig>[] PerShip() =>
        Enumerable.Range(0, MaxShips + 1).Select(_ => new Dictionary<GUIDUnion, HullConfig>()).ToArray();

    /// <summary>
    /// Indexed by ship number, 1 to MaxShips; 0 is unused. An empty guid means that ship uses a
    /// vanilla loadout.
    /// </summary>
    private static readonly GUIDUnion[] ActiveShips = Enumerable.Repeat(GUIDUnion.Empty(), MaxShips + 1).ToArray();
    /// <summary>
    /// What the host announced for each ship, used on clients only. The host clears its own entry
    /// when it activates a ship.
    /// </summary>
    private static readonly HullConfig[] RemoteConfigs = new HullConfig[MaxShips + 1];

    /// <summary>The hull whose CUSTOM loadout is selected again when the host returns to the hub.</summary>
    public static GUIDUnion ResumeShip = GUIDUnion.Empty();

    /// <summary>The hull ship 1 starts with, which is whatever the room means by "the CUSTOM loadout".</summary>
    public static GUIDUnion ActiveShip => ActiveShips[1];

    /// <summary>Ships past the first need Fleet running; without it the terminal is on ship 1.</summary>
    public static int TerminalShip => !FleetLink.Running && _terminalShip > 1 ? 1 : _terminalShip;

    /// The loadout that is CUSTOM on one of the room's ships, per ship.
    public static GUIDUnion ActiveShipOf(int ship) =>
        ValidShip(ship) ? ActiveShips[ship] : GUIDUnion.Empty();

    public static bool ValidShip(int ship) => ship is >= 1 and <= MaxShips;

    /// <summary>What a room-mate's announcement says ship <paramref name="ship"/> is using.</summary>
    public static void SetRemoteChoice(int ship, GUIDUnion hullGuid, HullConfig config)
    {
        if (!ValidShip(ship)) return;
        ActiveShips[ship] = hullGuid;
        RemoteConfigs[ship] = config;
    }

    public static bool IsActive => !ActiveShip.IsNull;

    public static bool IsCustom(ShipLoadoutDataDef def) => def != null && ByGuid.ContainsKey(def.AssetGuid);

    public static bool TryGetHullOfCustomGuid(GUIDUnion guid, out HullInfo hull)
    {
        hull = ByGuid.TryGetValue(guid, out var entry) ? entry.Hull : null;
        return hull != null;
    }

    public static bool TryGetDefOfCustomGuid(GUIDUnion guid, out ShipLoadoutDataDef def)
    {
        def = null;
        if (ByGuid.TryGetValue(guid, out var entry))
        {
            def = entry.Def;
            return true;
        }
        // Not created yet: xoring the guid again gives back its hull's guid. If that is a known
        // hull, TryGetDef creates the entry, so a custom guid heard before its hull was opened
        // still resolves.
        if (!Available || guid.IsNull) return false;
        var fromShip = CustomGuidFor(guid);
        if (!Catalog.ShipGuids().Contains(fromShip)) return false;
        return TryGetDef(fromShip, out def) && def.AssetGuid == guid;
    }

    public static bool TryGetHull(ShipLoadoutDataDef customDef, out HullInfo hull)
    {
        hull = null;
        return customDef != null && TryGetHullOfCustomGuid(customDef.AssetGuid, out hull);
    }

    /// <summary>The registered CUSTOM loadout for a hull, created the first time it is asked for.</summary>
    public static bool TryGetDef(GUIDUnion shipGuid, out ShipLoadoutDataDef def)
    {
        def = null;
        if (!Available || shipGuid.IsNull) return false;

        // Created lazily. A failed creation caches nothing, so the next call tries again.
        if (!ByShip.TryGetValue(shipGuid, out var entry))
        {
            if (!Catalog.TryGetHull(shipGuid, out var hull)) return false;
            try { entry = Create(hull); }
            catch (Exception e) { Log.Error("Could not create the CUSTOM loadout for the " + hull.Name + ": " + e); return false; }
            ByShip[shipGuid] = entry;
            ByGuid[entry.Guid] = entry;
        }
        def = entry.Def;
        return true;
    }

    private static Entry Create(HullInfo hull)
    {
        var customGuid = CustomGuidFor(hull.ShipGuid);

        var data = ScriptableObject.CreateInstance<ShipLoadoutData>();
        data.name = "ShipCustomizer " + hull.Name;
        // Only static dictionaries hold this asset, so this flag keeps Unity from unloading it as
        // unused.
        data.hideFlags = HideFlags.DontUnloadUnusedAsset;
        data.ContainerGuid = customGuid;
        data.ShipLoadout = Build(hull, ConfigToShow(hull));

        if (!RuntimeAssetsRegister.Instance.HasAsset(customGuid))
            RuntimeAssetsRegister.Instance.RegisterAsset(customGuid, data);

        var def = new ShipLoadoutDataDef(customGuid, "")
        {
            Ref = { IsRuntime = true },
            LoadoutContextInfo = MakeContext(hull)
        };

        Log.Info("Added a CUSTOM loadout for the " + hull.Name + " (shown to other players as " + LoadoutStore.PresetName(hull.BasePreset) + ").");
        return new Entry { Hull = hull, Guid = customGuid, Def = def, Data = data };
    }

    /// <summary>Is this loadout one of ours? Works before the loadout has been created.</summary>
    public static bool LooksCustom(GUIDUnion guid)
    {
        // A hull guid and a custom guid can't be told apart by their bits, so this xors the guid
        // and checks whether the result is a known hull. Any failure in the check reads as not
        // custom.
        if (guid.IsNull) return false;
        try { return Catalog.ShipGuids().Contains(CustomGuidFor(guid)); }
        catch { return false; }
    }

    /// <summary>
    /// The _CUSTOM guid of a ship, and the inverse of itself: this xors, so it also maps a
    /// _CUSTOM guid back to its ship.
    /// </summary>
    private static GUIDUnion CustomGuidFor(GUIDUnion ship) =>
        new(ship.m_Value0 ^ 0x50494853, ship.m_Value1 ^ 0x54535543,
            ship.m_Value2 ^ 0x5A494D4F, ship.m_Value3 ^ 0x21215245);

    /// <summary>
    /// The contextual info of a hull's CUSTOM card, copied from the hull's own preset with its
    /// header and body text replaced.
    /// </summary>
    private static ShipLoadoutContextInfo MakeContext(HullInfo hull)
    {
        // A clone, so changing its text never alters the preset's own card.
        var context = UnityEngine.Object.Instantiate(hull.BasePreset.LoadoutContextInfo);
        context.name = "ShipCustomizer CUSTOM " + hull.Name;
        context.hideFlags = HideFlags.DontUnloadUnusedAsset;
        if (HeaderTextField != null)
            HeaderTextField.SetValue(context, new DefaultableLocalizedString(Header, null));
        if (BodyTextField != null)
            BodyTextField.SetValue(context, new DefaultableLocalizedString(Description(hull, ConfigToShow(hull)), null));
        return context;
    }

    /// <summary>The card text.</summary>
    private static string Description(HullInfo hull, HullConfig config)
    {
        var parts = new List<string> { PowerLine(hull, config) };
        // A negative alloy count means "not set" and is left out.
        if (config.Alloys >= 0) parts.Add(config.Alloys + " alloys");
        if (config.FabricatorLevel > 0) parts.Add("fabricator " + FabricatorLevelName(config.FabricatorLevel));

        return "<b>Custom Loadout</b>\n" +
               "<i>Click a hardpoint on the ship, or use HARDPOINTS, to fit any module or weapon.</i>\n" +
               string.Join("  ·  ", parts) +
               "\nMissions flown with it are marked modded and earn no XP or rewards.";
    }

    /// <summary>The card's power line: what the fitted modules use against what the hull and its modules make.</summary>
    public static string PowerLine(HullInfo hull, HullConfig config)
    {
        var used = 0;
        // Options with unknown codes count for nothing. Example: base power 10, modules using 6
        // and 7, one making 4 gives "Power: 13 of 14 made".
        var made = hull.BasePower;
        foreach (var optionCode in config.Slots.Values)
            if (Catalog.TryGetOption(optionCode, out var o)) { used += o.PowerUse; made += o.PowerMade; }

        var line = "Power: " + used + " of " + made + " made";
        return used <= made ? line : line + " (not everything can be on at once)";
    }

    /// <summary>
    /// What the terminal should show right now for a hull: the room's custom layout if the host
    /// has one, otherwise your own layout for that hull.
    /// </summary>
    public static HullConfig ConfigToShow(HullInfo hull)
    {
        var ship = TerminalShip;
        // The host always shows its own store. A client prefers the host's shared layout, then the
        // host's announced config if the terminal's ship uses this hull.
        if (!PhotonNetwork.IsMasterClient)
        {
            var room = HostLayout(hull, ship);
            if (room != null) return room;

            var c = RemoteConfigs[ship];
            if (c != null && RoomUses(hull)) return c;
        }
        return LoadoutStore.Get(hull, ship);
    }

    /// <summary>Whether this terminal (its ship) may change what is fitted.</summary>
    public static bool CanEdit(HullInfo hull)
    {
        if (!TeamMayEdit() || !HostKnowsTerminalShip()) return false;
        // A client edits its own copy when no host config is shown for this hull, or sends the
        // change to the host when the host shares layouts.
        return PhotonNetwork.IsMasterClient || EditsGoToHost(hull) || RemoteConfigs[TerminalShip] == null || !RoomUses(hull);
    }

    /// <summary>The local player's team may edit the terminal's ship (see <see cref="FleetLink.CanEditShip"/>).</summary>
    public static bool TeamMayEdit()
    {
        var me = PhotonNetwork.LocalPlayer;
        // With no local player, as when offline, editing is allowed.
        return me == null || FleetLink.CanEditShip(me.ActorNumber, TerminalShip);
    }

    /// <summary>Ships past the first two need a host that knows about them.</summary>
    private static bool HostKnowsTerminalShip()
        => TerminalShip < 3 || !PhotonNetwork.InRoom || RoomSync.HostKnowsManyShips();

    /// <summary>Why the current loadout can't be changed right now, for both the terminal and the click refusal.</summary>
    public static string WhyNotEditable()
    {
        if (!TeamMayEdit())
        {
            var team = FleetLink.TeamNameOfShip(TerminalShip);
            return team == null ? "Only this ship's team can change it." : "This is the " + team + " team's ship: only its players can change it.";
        }
        if (!HostKnowsTerminalShip())
            // Only ships past the first two can reach a host that doesn't know there are that many.
            return "The host's Ship Customizer is older than 0.9.0, so ships 3 to 6 can't use CUSTOM.";
        // Reached when the team and ship-count checks pass, so the remaining refusal is CanEdit's
        // host-only case.
        return "This is the host's CUSTOM loadout, and the host's Ship Customizer is older than 0.5.0, so only the host can change it.";
    }

    /// <summary>Does a change to this hull's loadout have to go through the host for it to happen at all?</summary>
    public static bool EditsGoToHost(HullInfo hull) =>
        !PhotonNetwork.IsMasterClient && HostLayouts[1].ContainsKey(hull.ShipGuid) && RoomSync.HostSharesLayouts();

    /// <summary>
    /// The layout the host has for one of its ships. Later ships without one of their own follow
    /// ship 1, except in a team match, where they get the hull's default.
    /// Null means nothing, not "use your own".
    /// </summary>
    public static HullConfig HostLayout(HullInfo hull, int ship)
    {
        if (!ValidShip(ship)) return null;
        // In a team match a later ship with no layout of its own gets the hull's default, not ship
        // 1's.
        if (ship >= 2 && HostLayouts[ship].TryGetValue(hull.ShipGuid, out var own)) return own;
        if (!HostLayouts[1].TryGetValue(hull.ShipGuid, out var first)) return null;
        if (ship < 2 || !FleetLink.IsTeamMatch) return first;
        return LoadoutStore.Default(hull);
    }

    /// <summary>The layout of a ship: the host's where edits go to the host, your own elsewhere.</summary>
    public static HullConfig LayoutOf(HullInfo hull, int ship) =>
        EditsGoToHost(hull) ? HostLayout(hull, ship) : LoadoutStore.Get(hull, ship);

    /// <summary>Whether a later ship has no layout of its own for this hull and so follows ship 1.</summary>
    public static bool FollowsShip1(HullInfo hull, int ship) =>
        ship >= 2 && ValidShip(ship) &&
        (EditsGoToHost(hull) ? !HostLayouts[ship].ContainsKey(hull.ShipGuid) : !LoadoutStore.HasOwn(hull, ship));

    /// <summary>Records what a terminal showed for its ship, to base an edit on. Null clears it.</summary>
    public static void SetConfirmedLayout(int ship, GUIDUnion hullGuid, HullConfig config)
    {
        if (!ValidShip(ship)) return;
        if (config == null)
        {
            ConfirmedLayouts[ship].Remove(hullGuid);
            return;
        }
        // Stored as a normalized clone, so later changes to the caller's config don't move the
        // base.
        ConfirmedLayouts[ship][hullGuid] = Normalize(config.Clone());
    }

    private static HullConfig ConfirmedLayout(HullInfo hull, int ship)
    {
        if (ship >= 2 && ConfirmedLayouts[ship].TryGetValue(hull.ShipGuid, out var own)) return own;
        if (ship >= 2 && FleetLink.IsTeamMatch) return LoadoutStore.Default(hull);
        return ConfirmedLayouts[1].TryGetValue(hull.ShipGuid, out var first) ? first : HostLayout(hull, ship);
    }

    /// <summary>Records the host's layout for one of its ships. Null clears it.</summary>
    public static void SetHostLayout(int ship, GUIDUnion hullGuid, HullConfig config)
    {
        if (!ValidShip(ship)) return;
        if (config == null) HostLayouts[ship].Remove(hullGuid);
        else HostLayouts[ship][hullGuid] = Normalize(config);
        // Only a loadout already created is rebuilt. One created later reads the current layouts
        // anyway.
        if (ByShip.ContainsKey(hullGuid) && Catalog.TryGetHull(hullGuid, out var hull)) Refresh(hull);
    }

    /// <summary>Drops every ship's received layouts.</summary>
    public static void ForgetHostLayouts()
    {
        foreach (var layouts in HostLayouts) layouts.Clear();
        foreach (var layouts in ConfirmedLayouts) layouts.Clear();
        LayoutEditors.Clear();
        // Every created loadout falls back to the local layouts.
        RefreshAll();
    }

    /// <summary>
    /// Asks the host to change one of the room's layouts. Returns whether there is a host channel
    /// to ask at all, so the caller knows whether it still has anything to do locally.
    /// </summary>
    public static bool SendEditToHost(HullInfo hull, int ship, HullConfig config, bool followShip1)
    {
        if (!ValidShip(ship)) return false;
        // What this terminal showed last for the ship being edited, for the host to merge against.
        var confirmed = ConfirmedLayout(hull, ship);
        if (!RoomSync.SendEdit(hull, ship, config, followShip1, confirmed?.Clone()))
            return false;
        // Shown at once, without waiting for the host. Removing the ship's own entry makes
        // HostLayout fall back to ship 1's.
        if (followShip1) HostLayouts[ship].Remove(hull.ShipGuid);
        else HostLayouts[ship][hull.ShipGuid] = config;
        Refresh(hull);
        return true;
    }

    /// <summary>
    /// Merges another player's change onto the host's own copy of that ship's layout and
    /// announces the result to the room. Only called on the host.
    /// </summary>
    public static void ApplyEditAsHost(string who, int actor, RoomSync.RoomEdit edit)
    {
        if (edit == null || string.IsNullOrEmpty(edit.Hull) || !ValidShip(edit.Ship)) return;
        // Ships past the first exist only with Fleet running.
        if (edit.Ship >= 2 && !FleetLink.Running) return;
        var hullGuid = new GUIDUnion(edit.Hull);
        if (!Catalog.ShipGuids().Contains(hullGuid) || !Catalog.TryGetHull(hullGuid, out var hull)) return;

        // Following ship 1 drops that ship's own layout for this hull; ship 1 can't follow itself.
        if (edit.FollowShip1)
        {
            // Ship 1 can't follow itself. With FollowShip1 the config block is skipped, so nothing
            // is refused and the change is still announced.
            if (edit.Ship < 2) return;
            LoadoutStore.Forget(hull, edit.Ship);
        }

        List<string> refused = null;
        if (!edit.FollowShip1)
        {
            if (edit.Config == null) return;
            var theirs = Sanitize(hull, edit.Config);

            // With a base, a three-way merge keeps what others changed first where it conflicts.
            var current = LoadoutStore.GetForEdit(hull, edit.Ship);
            var mine = new List<string>();
            var kept = new List<string>();
            HullConfig config;
            if (edit.Base != null)
            {
                config = LayoutMerge.Merge(current, Sanitize(hull, edit.Base), theirs,
                    hull.Sockets, RackSlots(hull), mine, kept);
            }
            else
            {
                // No base, no three-way merge: the changes are all theirs.
                mine.AddRange(LayoutMerge.Changed(current, theirs, hull.Sockets, RackSlots(hull)));
                config = theirs;
            }
            // Example: a kept "hp:2" with no recorded editor reads "HARDPOINT 3 (someone)".
            refused = kept.Select(p => PartName(hull, p) + " (" + EditorOf(hull, edit.Ship, p) + ")").ToList();
            if (kept.Count > 0)
                Log.Info("Kept what others changed first, instead of " + who + "'s change" +
                         ": " + string.Join(", ", refused) + ".");

            // A change that changes nothing is answered but not announced.
            if (mine.Count == 0 && kept.Count == 0 && edit.Base != null)
            {
                OnEdited(hull, actor, edit.N, edit.Ship, refused);
                return;
            }

            // Only the sender's accepted parts are credited to them; kept parts keep their earlier
            // editor.
            LoadoutStore.Set(hull, config, edit.Ship);
            NoteEditors(hull, edit.Ship, mine, who);
        }
        OnEdited(hull, actor, edit.N, edit.Ship, refused);
        // The host's own terminal may be showing the card this change just changed.
        TerminalUi.OnLoadoutChangedRemotely();

        var changed = Whose(edit.Ship) + "CUSTOM " + hull.Name;
        Log.Info(who + " changed " + changed + ".");
        ToastChange(who, changed);
    }

    /// <summary>Whose loadout a name means: the ship's name, for later ships and in a team match.</summary>
    public static string Whose(int ship) =>
        ship >= 2 || FleetLink.IsTeamMatch ? FleetLink.ShipName(ship) + "'s " : "";

    public static void RefuseEditAsHost(int actor, RoomSync.RoomEdit edit, string why)
    {
        if (edit == null || string.IsNullOrEmpty(edit.Hull) || !ValidShip(edit.Ship)) return;
        var hullGuid = new GUIDUnion(edit.Hull);
        if (!Catalog.ShipGuids().Contains(hullGuid) || !Catalog.TryGetHull(hullGuid, out var hull)) return;
        // The sender gets the current layout back, with its whole change listed as refused.
        RoomSync.PublishLayouts(hull, actor, edit.N, edit.Ship, new List<string> { "your change, because " + why });
    }

    /// <summary>Rack index -> slot count, for the merge to know what "the same slot" means for each hull.</summary>
    public static Dictionary<int, int> RackSlots(HullInfo hull) =>
        hull.Shelves.ToDictionary(s => s.CoreIndex, s => s.Slots.Count);

    /// <summary>Remembers who fitted/stowed each changed part (per ship), so a refused part can be named.</summary>
    private static void NoteEditors(HullInfo hull, int ship, IEnumerable<string> parts, string who)
    {
        // The key is hull hex, ship and part, for example ".../2/hp:0". The latest editor replaces
        // the earlier one.
        foreach (var part in parts) PartEditors[hull.ShipGuid.AsHex() + "/" + ship + "/" + part] = who;
    }

    /// <summary>Who last changed a part of a ship's layout, as the host recorded it.</summary>
    private static string EditorOf(HullInfo hull, int ship, string part) =>
        PartEditors.TryGetValue(hull.ShipGuid.AsHex() + "/" + ship + "/" + part, out var who) ? who : "someone";

    /// <summary>Records the host's own change to a ship's layout, so later refusals can name who made it.</summary>
    public static void NoteHostChange(HullInfo hull, int ship, HullConfig before, HullConfig after)
    {
        if (before == null || after == null) return;
        var who = PhotonNetwork.LocalPlayer != null && !string.IsNullOrEmpty(PhotonNetwork.LocalPlayer.NickName)
            ? PhotonNetwork.LocalPlayer.NickName : "the host";
        NoteEditors(hull, ship, LayoutMerge.Changed(before, after, hull.Sockets, RackSlots(hull)), who);
    }

    /// <summary>Who last changed this part of this hull's layout.</summary>
    public static string LastEditorOf(HullInfo hull, string part) =>
        PhotonNetwork.IsMasterClient
            ? EditorOf(hull, TerminalShip, part)
            : LayoutEditors.TryGetValue(hull.ShipGuid.AsHex() + "/" + TerminalShip, out var who) ? who : "someone";

    /// <summary>Records and announces another player's change to one of the room's layouts.</summary>
    public static void OnChangedByOther(string who, int ship, GUIDUnion hullGuid)
    {
        // Recorded before the hull check, so the name is kept even for a hull this copy doesn't
        // know.
        LayoutEditors[hullGuid.AsHex() + "/" + ship] = who;
        if (!Catalog.TryGetHull(hullGuid, out var hull)) return;

        ToastChange(who, Whose(ship) + "CUSTOM " + hull.Name);
    }

    /// <summary>Announces a change, at most once every few seconds per player.</summary>
    private static void ToastChange(string who, string what)
    {
        // Per name, using unscaled time, so pause and time scale don't matter. A suppressed change
        // doesn't restart the wait. Example: changes at 10 s, 15 s and 19 s show toasts at 10 s
        // and 19 s only.
        if (LastChangeToast.TryGetValue(who, out var last) && Time.unscaledTime - last <= 8f) return;
        LastChangeToast[who] = Time.unscaledTime;
        TerminalUi.ShowToast(who + " changed " + what + ".");
    }

    /// <summary>The readable name of one part: "HARDPOINT 2", "the starting alloys", a rack slot.</summary>
    public static string PartName(HullInfo hull, string part)
    {
        if (part is "homunculus") return "the homunculus";
        if (part is "alloys") return "the starting alloys";
        if (part is "fabricator") return "the fabricator level";
        // Zero-based in the part, one-based on screen: "hp:2" reads "HARDPOINT 3". A part that
        // isn't a number throws.
        if (part.StartsWith("hp:")) return "HARDPOINT " + (int.Parse(part.Substring(3)) + 1);
        if (part.StartsWith("rack:"))
        {
            // "rack:5:0" reads as the name of the shelf with core index 5, followed by " slot 1".
            var p = part.Split(':');
            var rack = int.Parse(p[1]);
            var shelf = hull.Shelves.FirstOrDefault(s => s.CoreIndex == rack);
            return (shelf != null ? shelf.Name : "a storage rack") + " slot " + (int.Parse(p[2]) + 1);
        }
        return part;
    }

    /// <summary>
    /// Keeps only codes the game knows are valid for this hull, and drops extra sockets,
    /// shelves and rack slots. The result is what gets built into the loadout and what
    /// gets shared.
    /// </summary>
    public static HullConfig Sanitize(HullInfo hull, HullConfig config) => CheckCodes(hull, Shape(hull, config));

    /// <summary>
    /// The shape of a config, checked against the hull's own layout only: sockets and shelves it
    /// doesn't have, too many rack slots or contents, and overlong codes are dropped.
    /// </summary>
    internal static HullConfig Shape(HullInfo hull, HullConfig config)
    {
        // CopiedFrom over 100 characters is cleared. Code turns null or over-80-character strings
        // into empty.
        var clean = new HullConfig
        {
            CopiedFrom = config.CopiedFrom is { Length: <= 100 }
                ? config.CopiedFrom : "",
            Homunculus = Code(config.Homunculus),
            Alloys = config.Alloys,
            FabricatorLevel = config.FabricatorLevel,
        };
        if (config.Slots != null)
            foreach (var kv in config.Slots)
                if (kv.Key >= 0 && kv.Key < hull.Sockets.Count && Code(kv.Value).Length > 0)
                    clean.Slots[kv.Key] = kv.Value;
        // Only shelves the hull has, trimmed to their slot count. An overlong code becomes an
        // empty slot rather than shifting the ones after it.
        if (config.Storage != null)
            foreach (var shelf in hull.Shelves)
                if (config.Storage.TryGetValue(shelf.CoreIndex, out var codes) && codes != null)
                    clean.Storage[shelf.CoreIndex] =
                        codes.Take(shelf.Slots.Count).Select(Code).ToList();
        // Contents are kept only for sockets that kept a module.
        if (config.Contents != null)
            foreach (var kv in config.Contents)
                if (kv.Value != null && clean.Slots.ContainsKey(kv.Key))
                    clean.Contents[kv.Key] = kv.Value.Take(MaxContentSlots).Select(Code).ToList();

        return clean.Normalized();
    }

    /// <summary>Everything about a shaped config that has to check out against the game's own lists.</summary>
    private static HullConfig CheckCodes(HullInfo hull, HullConfig shaped)
    {
        // Shape must run before this: the code below indexes hull.Sockets by slot key with no
        // range check and reads Storage and Contents without null checks, which only a shaped
        // config guarantees.
        var clean = new HullConfig
        {
            CopiedFrom = shaped.CopiedFrom,
            Homunculus = shaped.Homunculus.Length > 0 && Catalog.IsHomunculus(shaped.Homunculus) ? shaped.Homunculus : "",
            Alloys = shaped.Alloys,
            FabricatorLevel = shaped.FabricatorLevel
        };
        // A one-per-ship module is kept only once: the first in hardpoint-index order.
        var singles = new HashSet<Type>();
        foreach (var kv in shaped.Slots)
            if (Catalog.TryGetHardpointOption(kv.Value, out var o))
            {
                var node = hull.Sockets[kv.Key];
                // The module's size must match the hardpoint's unless AllowAnySize is on.
                if (!Settings.AllowAnySize.Value && o.Size != node.Size) continue;
                // A hardpoint that overlaps one already kept stays empty.
                if (node.Overlaps.Any(clean.Slots.ContainsKey)) continue;
                if (o.SingleInstance && o.ModuleType != null && !singles.Add(o.ModuleType)) continue;
                // The catalog's code is stored, not the incoming string.
                clean.Slots[kv.Key] = o.Code;
            }
        foreach (var shelf in hull.Shelves)
            if (shaped.Storage.TryGetValue(shelf.CoreIndex, out var codes))
                clean.Storage[shelf.CoreIndex] =
                    codes.Select(code => RackCode(shelf, code)).ToList();
        // An item is only kept in a module's content slot that accepts it.
        foreach (var kv in shaped.Contents)
            if (clean.Slots.TryGetValue(kv.Key, out var moduleCode) &&
                Catalog.TryGetHardpointOption(moduleCode, out var moduleOptions))
            {
                var slots = Catalog.ContentSlotsOf(moduleOptions);
                if (slots.Count > 0)
                    clean.Contents[kv.Key] = kv.Value
                        .Take(slots.Count).Select((c, i) => ContentCode(slots[i], c)).ToList();
            }
        return clean.Normalized();
    }

    /// <summary>One content slot check: the item's code if the slot accepts it, else empty.</summary>
    private static string ContentCode(ContentSlot slot, string code)
    {
        if (code.Length == 0 || !Catalog.TryGetRackOption(code, out var o) || !Catalog.ContentSlotAccepts(slot, o)) return "";
        return o.Code;
    }

    /// <summary>One rack slot check: the item's code if the shelf accepts it (or any item is allowed on any rack), else empty.</summary>
    private static string RackCode(ShelfInfo shelf, string code)
    {
        if (code.Length == 0 || !Catalog.TryGetRackOption(code, out var o)) return "";
        if (!Settings.AnyItemOnAnyRack.Value && !Catalog.ShelfAccepts(shelf, o)) return "";
        return o.Code;
    }

    private static string Code(string code) => code is { Length: <= 80 } ? code : "";

    /// <summary>A config in canonical form, so the same fit never reads as a change.</summary>
    private static HullConfig Normalize(HullConfig config) => config.Normalized();

    /// <summary>
    /// Compared against the terminal's ship, not ship 1.
    /// </summary>
    public static bool RoomUses(HullInfo hull) => ActiveShips[TerminalShip] == hull.ShipGuid;

    /// <summary>Which of the room's ships this terminal is set up for; ships past the first need Fleet.</summary>
    public static void SetTerminalShip(int ship)
    {
        // An invalid ship falls back to 1, and so does a later ship without Fleet, with one
        // warning.
        if (!ValidShip(ship)) ship = 1;
        if (ship > 1 && !FleetLink.Running)
        {
            Log.WarnOnce("ship " + ship + " without fleet",
                "Ignored a request to set up ship " + ship + ": Void Crew Fleet isn't running here and on the host.");
            ship = 1;
        }
        // No change means no refresh and no UI notice.
        if (_terminalShip == ship) return;
        _terminalShip = ship;
        RefreshAll();
        TerminalUi.OnTerminalShipChanged();
    }

    private static int _terminalShip = 1;

    public static void ResetTerminalShip()
    {
        if (_terminalShip == 1) return;
        _terminalShip = 1;
        RefreshAll();
    }

    public static void OnFleetRunningChanged(bool running)
    {
        // Later ships don't exist without Fleet, so the terminal goes back to ship 1.
        if (!running) _terminalShip = 1;
        RefreshAll();
        TerminalUi.OnTerminalShipChanged();
    }

    public static void OnShipsChanged()
    {
        // The terminal's ship can disappear when the ship count drops.
        var outOfRange = _terminalShip > FleetLink.ShipCount;
        if (outOfRange) _terminalShip = 1;
        RefreshAll();
        if (outOfRange) TerminalUi.OnTerminalShipChanged();
        else TerminalUi.OnLoadoutChangedRemotely();
    }

    public static string HullName(GUIDUnion shipGuid)
    {
        if (shipGuid.IsNull || !Catalog.ShipGuids().Contains(shipGuid) || !Catalog.TryGetHull(shipGuid, out var hull))
            return "different ship";
        return hull.Name;
    }

    /// <summary>Why a ship can't use this hull's CUSTOM loadout in a match that fixes its hull; null when it can.</summary>
    public static string WrongType(int ship, HullInfo hull)
    {
        var required = FleetLink.HullOfShip(ship);
        // Null when the match fixes no hull, or fixes this one.
        if (required.IsNull || required == hull.ShipGuid) return null;
        return FleetLink.ShipName(ship) + " must be a " + HullName(required) + " in this match, so it can't use the CUSTOM " + hull.Name + ".";
    }

    /// <summary>Rebuilds a hull's registered CUSTOM loadout and its card text from what the terminal should show.</summary>
    public static void Refresh(HullInfo hull)
    {
        if (!ByShip.TryGetValue(hull.ShipGuid, out var entry)) return;
        try
        {
            var config = ConfigToShow(hull);
            // Rebuilt into the same registered ShipLoadoutData instance, so anything holding this
            // def or guid sees the new loadout without registering again.
            entry.Data.ShipLoadout = Build(hull, config);
            if (BodyTextField != null)
                BodyTextField.SetValue(entry.Def.LoadoutContextInfo, new DefaultableLocalizedString(Description(hull, config), null));
        }
        catch (Exception e)
        {
            Log.Failure("Rebuilding the CUSTOM loadout of the " + hull.Name, e);
        }
    }

    public static void RefreshAll()
    {
        foreach (var entry in ByShip.Values) Refresh(entry.Hull);
    }

    /// <summary>A copy of the hull's preset loadout with its hardpoints, racks and homunculus replaced by the config's.</summary>
    public static ShipLoadout Build(HullInfo hull, HullConfig config)
    {
        // A deep copy made through JSON, so edits never touch the preset's own loadout.
        var loadout = ShipLoadout.FromJObject(hull.BasePreset.Asset.ShipLoadout.AsJObject());
        // Hardpoints come only from the config. The preset's fitted modules are all dropped.
        loadout.Sockets = new List<ShipSocketEntry>();
        var fitted = new HashSet<int>();
        foreach (var kv in config.Slots)
        {
            if (kv.Key < 0 || kv.Key >= hull.Sockets.Count) continue;
            // Checked against modules fitted so far, so the earlier key wins. A key joins the
            // fitted set only once its entry is actually built.
            if (hull.Sockets[kv.Key].Overlaps.Any(fitted.Contains))
                Log.WarnOnce("overlap " + hull.ShipGuid + kv.Key,
                    "Hardpoint position " + kv.Key + " of the " + hull.Name + " overlaps a module that is already fitted, so it is left empty.");
            else if (!Catalog.TryGetHardpointOption(kv.Value, out var option) || !Catalog.CanSpawn(option.PrefabGuid))
                Log.WarnOnce("unknown " + kv.Value,
                    "The CUSTOM " + hull.Name + " has a module the game no longer has (" + kv.Value + "); that hardpoint is left empty.");
            else
            {
                var entry = SocketEntryFor(option, kv.Key, config.Contents != null && config.Contents.ContainsKey(kv.Key));
                if (entry != null)
                {
                    loadout.Sockets.Add(entry);
                    fitted.Add(kv.Key);
                }
            }
        }
        foreach (var shelf in hull.Shelves)
        {
            config.Storage.TryGetValue(shelf.CoreIndex, out var codes);
            // The preset's own rack at this core index is removed first, so each index has exactly
            // one entry.
            loadout.CoreSystemSockets.RemoveAll(c => c != null && c.SocketId == shelf.CoreIndex);
            // The preset's rack is already gone at this point, so an unspawnable rack module
            // leaves that core socket empty.
            if (!Catalog.CanSpawn(shelf.ModuleGuid)) continue;
            var rack = new ShipSocketEntry
            {
                SocketId = shelf.CoreIndex,
                Module = new GameObjectRef(new ResourceAssetRef(shelf.ModuleGuid, false)),
                BuildBox = new CarryableRef(),
                Upgrades = new ShipAssetRef[0]
            };
            loadout.CoreSystemSockets.Add(rack);
            var items = new ShipAssetRef[shelf.Slots.Count];
            for (var i = 0; i < items.Length; i++)
                items[i] = ItemFor(codes != null && i < codes.Count ? codes[i] : "", hull);
            rack.Upgrades = items;
        }
        // Cleared first so the preset's override never carries over. Only a known carryable that
        // can spawn replaces it.
        loadout.HomunculusOverride = new CarryableRef();
        if (!string.IsNullOrEmpty(config.Homunculus) && Catalog.TryGetOption(config.Homunculus, out var homunculus) &&
            Catalog.IsCarryable(homunculus.Guid) && Catalog.CanSpawn(homunculus.Guid))
            loadout.HomunculusOverride = new CarryableRef(homunculus.Guid);
        return loadout;
    }

    /// <summary>
    /// The loadout entry for one fitted module. Without chosen contents, its default contents can
    /// be copied from the game's own loadouts.
    /// </summary>
    private static ShipSocketEntry SocketEntryFor(Option option, int socketIndex, bool chosenContents)
    {
        ShipSocketEntry entry = null;
        // Preset contents are copied only when the config chose none and the setting allows it.
        if (!chosenContents && Settings.CopyPresetModuleContents.Value && Catalog.TryGetPresetContents(option.Guid, out var preset))
        {
            try { entry = preset.ToObject<ShipSocketEntry>(); }
            catch (Exception e) { Log.Verbose("Could not copy the contents of " + option.Name + " from the game's loadouts: " + e.Message); }
        }
        if (entry == null) entry = new ShipSocketEntry();
        entry.SocketId = socketIndex;
        entry.Module = new GameObjectRef(new ResourceAssetRef(option.PrefabGuid, false));
        entry.BuildBox = new CarryableRef();
        // Chosen contents start empty here; they are filled after the ship spawns. Copied contents
        // keep their positions, and any unusable item becomes an empty entry.
        if (entry.Upgrades == null || chosenContents) entry.Upgrades = new ShipAssetRef[0];
        entry.Upgrades = entry.Upgrades
            .Select(u => u != null && !u.IsNull && Catalog.CanSpawn(u.AssetGuid) && Catalog.IsDefaultContent(u) && KeepsToMatchRules(u)
                ? u : new ShipAssetRef())
            .ToArray();
        if (option.Kind == OptionKind.Weapon) entry.ExtraData = WeaponData(option.Guid);
        return entry;
    }

    private static bool KeepsToMatchRules(ShipAssetRef content)
    {
        // Outside a match every content item is kept, and so is one the catalog can't name.
        if (!MatchRules.InMatch) return true;
        return !Catalog.TryGetOption(Catalog.CodeFor(content), out var o) || MatchRules.WhyRefused(o) == null;
    }

    /// <summary>The loadout entry for one rack slot.</summary>
    private static ShipAssetRef ItemFor(string code, HullInfo hull)
    {
        if (string.IsNullOrEmpty(code)) return new ShipAssetRef();
        if (!Catalog.TryGetRackOption(code, out var o))
        {
            Log.WarnOnce("unknown " + code,
                "The CUSTOM " + hull.Name + " has a storage item the game no longer has (" + code + "); that rack slot is left empty.");
            return new ShipAssetRef();
        }
        // A weapon crate spawns the crate prefab, carrying the weapon's data.
        if (o.Kind == OptionKind.WeaponCrate)
        {
            if (!Catalog.CanSpawn(o.PrefabGuid)) return new ShipAssetRef();
            return new ShipAssetRef(new ResourceAssetRef(o.PrefabGuid, false)) { ExtraData = WeaponData(o.Guid) };
        }
        if (o.Kind != OptionKind.Item || !Catalog.CanSpawn(o.Guid)) return new ShipAssetRef();
        return new ShipAssetRef(new ResourceAssetRef(o.Guid, false));
    }

    private static JObject WeaponData(GUIDUnion weapon) =>
        JObject.FromObject(new CompositeWeaponDataRef(CompositeWeaponDataContainer.Instance.GetAssetDefById(weapon, true).Ref));

    /// <summary>Maps the selected preset of the active hull to its CUSTOM loadout.</summary>
    public static bool TryMapToCustom(ShipLoadoutDataDef selected, out ShipLoadoutDataDef custom)
    {
        custom = null;
        // Only the base preset of ship 1's active hull maps, and an already-CUSTOM def is never
        // remapped.
        if (selected == null || !IsActive || IsCustom(selected)) return false;
        if (!ByShip.TryGetValue(ActiveShip, out var entry) || entry.Hull.BasePreset == null) return false;
        if (selected.AssetGuid != entry.Hull.BasePreset.AssetGuid) return false;
        custom = entry.Def;
        return true;
    }

    /// <summary>Every ship's layout as the host has it.</summary>
    private static readonly Dictionary<GUIDUnion, HullConfig>[] HostLayouts = PerShip();

    /// <summary>The layout each terminal said it had, to base an edit on. 0 is unused.</summary>
    private static readonly Dictionary<GUIDUnion, HullConfig>[] ConfirmedLayouts = PerShip();

    /// <summary>Who last fitted or stowed each part of which ship's layout, as the host recorded it.</summary>
    private static readonly Dictionary<string, string> PartEditors = new();

    private static readonly Dictionary<string, string> LayoutEditors = new();

    /// <summary>When each player's change was last announced.</summary>
    private static readonly Dictionary<string, float> LastChangeToast = new();

    /// <summary>The loadouts the host built for this mission's ships, for when they spawn.</summary>
    private static readonly List<ShipPlan> ShipPlans = new();

    /// <summary>Spawned ships still waiting for their fabricator level and module contents.</summary>
    private static readonly List<PendingLevel> PendingLevels = new();

    /// <summary>Makes the room's loadout (ship 1) a CUSTOM one of this hull.</summary>
    public static void ActivateAsHost(HullInfo hull)
    {
        var changed = ActiveShip != hull.ShipGuid;
        ActiveShips[1] = hull.ShipGuid;
        // The host's own store is what counts now, so any announced config is dropped.
        RemoteConfigs[1] = null;
        Refresh(hull);
        RoomSync.PublishCustom(1, hull, LoadoutStore.Get(hull, 1));
        ModdingUtils.RegisterSessionMod();
        if (changed)
            Log.Info("The room's loadout is now your CUSTOM " + hull.Name + " (" + Describe(LoadoutStore.Get(hull, 1)) + ").");
    }

    /// <summary>The host put the room back on a vanilla loadout.</summary>
    public static void DeactivateAsHost()
    {
        if (!IsActive) return;
        var name = Catalog.TryGetHull(ActiveShip, out var hull) ? hull.Name : "ship";
        ActiveShips[1] = GUIDUnion.Empty();
        RoomSync.ClearCustom(1);
        Log.Info("The room's loadout is no longer the CUSTOM " + name + ".");
    }

    public static void OnEdited(HullInfo hull, int by = 0, int n = 0, int ship = 0, List<string> refused = null)
    {
        Refresh(hull);
        // Only the host announces what the room's CUSTOM loadouts are.
        if (!PhotonNetwork.IsMasterClient) return;
        // Several ships can use the same hull's CUSTOM loadout, so each of them is announced
        // again.
        for (var s = 1; s <= MaxShips; s++)
            if (ActiveShips[s] == hull.ShipGuid) RoomSync.PublishCustom(s, hull, LoadoutStore.Get(hull, s));
        RoomSync.PublishLayouts(hull, by, n, ship, refused);
    }

    /// <summary>Re-sends every ship's active CUSTOM loadout, so a new copy of the mod finds out what the host has.</summary>
    public static void ShareChoicesAgain()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        for (var s = 1; s <= MaxShips; s++)
            if (!ActiveShips[s].IsNull && Catalog.TryGetHull(ActiveShips[s], out var activeHull))
                RoomSync.PublishCustom(s, activeHull, LoadoutStore.Get(activeHull, s));
    }

    /// <summary>Makes one of the room's later ships' loadout a CUSTOM one of this hull. Ship 1 has its own path.</summary>
    public static void ActivateShipAsHost(int ship, HullInfo hull)
    {
        // Ship 1 goes through ActivateAsHost instead.
        if (ship < 2 || !ValidShip(ship)) return;
        var changed = ActiveShips[ship] != hull.ShipGuid;
        ActiveShips[ship] = hull.ShipGuid;
        RemoteConfigs[ship] = null;
        Refresh(hull);
        RoomSync.PublishCustom(ship, hull, LoadoutStore.Get(hull, ship));
        ModdingUtils.RegisterSessionMod();
        if (changed)
            Log.Info(FleetLink.ShipName(ship) + "'s loadout is now its CUSTOM " + hull.Name +
                     " (" + Describe(LoadoutStore.Get(hull, ship)) + ").");
    }

    /// <summary>Puts a later ship back on a vanilla loadout.</summary>
    public static void DeactivateShipAsHost(int ship)
    {
        if (ship < 2 || !ValidShip(ship) || ActiveShips[ship].IsNull) return;
        var name = Catalog.TryGetHull(ActiveShips[ship], out var hull) ? hull.Name : "ship";
        ActiveShips[ship] = GUIDUnion.Empty();
        RoomSync.ClearCustom(ship);
        Log.Info(FleetLink.ShipName(ship) + "'s loadout is no longer the CUSTOM " + name + ".");
    }

    /// <summary>
    /// A later ship's CUSTOM loadout at mission start, host-side only. Null when it can't be used;
    /// the game's own loadout is used then.
    /// </summary>
    public static ShipLoadout BuildShipForMission(int ship, GUIDUnion guid)
    {
        // Returning null leaves the game's own loadout for this ship. Every refusal below happens
        // before any run state is set.
        if (ship < 2 || !ValidShip(ship) || !PhotonNetwork.IsMasterClient || !TryGetDefOfCustomGuid(guid, out var def) ||
            !TryGetHullOfCustomGuid(guid, out var hull)) return null;
        var which = FleetLink.ShipName(ship);
        var were = which + " starts with " + LoadoutStore.PresetName(hull.BasePreset) + " instead of " + "CUSTOM: ";
        var wrongType = WrongType(ship, hull);
        if (wrongType != null) { Notice.Show(wrongType); return null; }
        var stragglers = RoomSync.PlayersWithoutMod(false);
        if (stragglers.Count > 0)
        {
            Notice.Show(were + string.Join(", ", stragglers) + " doesn't have Ship Customizer, and nobody may earn progression in a CUSTOM run.");
            return null;
        }
        var noFleetV2 = ship >= 3 ? RoomSync.PlayersWithoutManyShips(false) : new List<string>();
        if (noFleetV2.Count > 0)
        {
            Notice.Show(were + string.Join(", ", noFleetV2) + " has a Ship Customizer older than 0.9.0, which ships 3 to 6 need.");
            return null;
        }
        // The last check, after the wrong-hull, missing-mod and old-version checks for ships 3 to
        // 6.
        if (!EnsureRoomMarkedModded())
        {
            Notice.Show(were + "the room is not marked [mod_session] yet.");
            return null;
        }
        var config = MatchRules.ForMission(hull, LoadoutStore.Get(hull, ship), ship);
        var loadout = Build(hull, config);
        // Set per built ship. OnMissionStarting reads the flag, so it only counts if this runs
        // before it.
        _otherShipCustomRun = true;
        ProgressionGuard.SetHostRun(true);
        ModdingUtils.RegisterSessionMod();
        RoomSync.CloseForCustomMission();
        // Built before OnMissionStarting: the quest terminal's choice tells whether this is a
        // saved run, since the flag still holds the last mission's.
        _missionIsSavedRun = Gameplay.Hub.HubQuestManager.Instance != null
            && Gameplay.Hub.HubQuestManager.Instance.QuestStartType == Gameplay.Hub.HubQuestManager.SessionStartType.PreservedSession;
        RememberShip(hull, loadout, config, which);
        Log.Info(which + " starts with its CUSTOM " + hull.Name + ": " + Describe(config) + ".");
        return loadout;
    }

    /// <summary>
    /// On the host, as a mission starts: puts ship 1's CUSTOM loadout into the session when the
    /// room can use it, and marks a CUSTOM run (new or continued) as modded.
    /// </summary>
    public static void OnMissionStarting(GameSession session, PreservedGameSession preserved)
    {
        if (!PhotonNetwork.IsMasterClient || session == null) return;
        _missionIsSavedRun = preserved != null;
        var fromSavedRun = false;
        HullInfo hull = null;
        HullConfig config = null;
        ShipLoadout loadout = null;
        if (preserved != null)
        {
            fromSavedRun = LoadoutStore.WasCustomRun(preserved.GameSessionID);
            if (fromSavedRun)
            {
                LoadoutStore.RememberCustomRun(preserved.GameSessionID);
                Log.Info("Continuing a saved run that was started with a CUSTOM loadout; progression stays paused.");
            }
        }
        else if (IsActive && session.ToLoadShipData != null &&
                 Catalog.TryGetHull(ActiveShip, out hull) &&
                 hull.BasePreset != null && session.ToLoadShipGuid == hull.BasePreset.AssetGuid)
        {
            // One room can't mix CUSTOM and vanilla progression: name anyone who can't follow along.
            var stragglers = RoomSync.PlayersWithoutMod(false);
            var wrongType = WrongType(1, hull);
            if (stragglers.Count > 0)
                Notice.Show("This mission starts with " + LoadoutStore.PresetName(hull.BasePreset) + " instead of " +
                            "CUSTOM: " + string.Join(", ", stragglers) + " doesn't have Ship Customizer, and " +
                            "nobody may earn progression in a CUSTOM run.");
            else if (wrongType != null) Notice.Show(wrongType);
            else if (!EnsureRoomMarkedModded())
                Notice.Show("This mission starts with " + LoadoutStore.PresetName(hull.BasePreset) + " instead of " +
                            "CUSTOM: the room is not marked [mod_session] yet.");
            else
            {
                config = MatchRules.ForMission(hull, LoadoutStore.Get(hull, 1), 1);
                loadout = Build(hull, config);
                // From here on fromSavedRun means "this run is CUSTOM", whether it is new or
                // continued.
                fromSavedRun = true;
            }
        }

        // Only continued saved runs get this warning. A new run with such players was refused
        // above.
        if (fromSavedRun && preserved != null)
        {
            var stragglers = RoomSync.PlayersWithoutMod(false);
            if (stragglers.Count > 0)
                Log.Warn("Continuing a saved CUSTOM run while " + string.Join(", ", stragglers) + " doesn't have Ship Customizer; their progression can't be paused.");
        }

        var ship1Custom = fromSavedRun;
        // A later ship's CUSTOM loadout makes the whole new run a CUSTOM one.
        if (_otherShipCustomRun && preserved == null) fromSavedRun = true;

        // Only a new run where ship 1 itself was CUSTOM is reselected back in the hub.
        ResumeShip = ship1Custom && preserved == null ? ActiveShip : GUIDUnion.Empty();

        ProgressionGuard.SetHostRun(fromSavedRun);
        if (fromSavedRun)
        {
            ModdingUtils.RegisterSessionMod();
            RoomSync.CloseForCustomMission();
        }

        // Null for saved runs, refusals and non-CUSTOM selections. The session's ship is then left
        // as the game chose it.
        if (loadout == null) return;
        session.ToLoadShipData = loadout;
        // A negative alloy count leaves the game's starting value.
        if (config.Alloys >= 0) session.InitialAlloys = config.Alloys;
        RememberShip(hull, loadout, config, FleetLink.Running ? FleetLink.ShipName(1) : "The ship");
        Log.Info("Starting the mission with your CUSTOM " + hull.Name + ": " + Describe(config) + ".");
    }

    public static bool EnsureRoomMarkedModded()
    {
        // Registers once and checks again. False means the mark did not take, and callers refuse
        // the CUSTOM start.
        if (ModdingUtils.IsCurrentSessionModded()) return true;
        ModdingUtils.RegisterSessionMod();
        return ModdingUtils.IsCurrentSessionModded();
    }

    /// <summary>A CUSTOM loadout the host built for this mission, with what has to be done once it spawns.</summary>
    private sealed class ShipPlan
    {
        public string Hull;       // whose CUSTOM loadout, for messages only
        public string Which;      // whose loadout this is, for messages only
        public ShipLoadout Loadout; // the exact loadout the host built and gave the game
        public string Json;       // its JSON, to recognise a copy of it
        public HashSet<int> Racks;
        public int FabricatorLevel;
        public Dictionary<int, List<string>> Contents; // filled socket index -> [item codes], in socket order
        /// <summary>
        /// Counts spawns by reference, to name later ones as copies.
        /// </summary>
        public int Spawns;        // the game can spawn the same loadout more than once
    }

    private sealed class PendingLevel
    {
        public PlayerControlledShip Ship;
        public int Level;         // 0 = none
        public Dictionary<int, List<string>> Contents;
        public string Which;
        /// <summary>
        /// Negative means ApplyFabricatorLevels hasn't seen this ship yet.
        /// </summary>
        public float Since = -1f;
    }

    /// <summary>Records this mission's ship's racks, fabricator level and module contents, for when it spawns.</summary>
    private static void RememberShip(HullInfo hull, ShipLoadout loadout, HullConfig config, string which)
    {
        // Contents are remembered only for sockets that actually got a module in the built
        // loadout.
        var built = new HashSet<int>(loadout.Sockets.Where(s => s != null).Select(s => s.SocketId));
        ShipPlans.Add(new ShipPlan
        {
            Hull = hull.Name, Which = which, Loadout = loadout, Json = JsonOf(loadout),
            Racks = new HashSet<int>(hull.Shelves.Select(s => s.CoreIndex)),
            // A saved run keeps the fabricator level it had.
            FabricatorLevel = _missionIsSavedRun ? 0 : config.FabricatorLevel,
            Contents = config.Contents == null ? new() : config.Contents
                .Where(c => built.Contains(c.Key) && c.Value != null).ToDictionary(c => c.Key, c => c.Value.ToList())
        });
    }

    private static string JsonOf(ShipLoadout loadout)
    {
        try { return loadout.AsJObject().ToString(Formatting.None); }
        catch (Exception e)
        {
            Log.Verbose("Could not read a loadout as JSON: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// A ship just spawned on the host. If it is one of the CUSTOM loadouts built for this
    /// mission (matched by reference, or by its JSON), its racks are checked and its fabricator
    /// level and module contents are queued.
    /// </summary>
    public static void OnShipSpawned(ShipLoadout loadout, PlayerControlledShip ship)
    {
        if (!PhotonNetwork.IsMasterClient || loadout == null || ship == null || ShipPlans.Count == 0) return;
        // A reference match comes first. A JSON match catches a copy the game made of the same
        // loadout.
        var plan = ShipPlans.FirstOrDefault(p => p.Loadout == loadout);
        string which;
        if (plan != null)
        {
            plan.Spawns++;
            which = plan.Spawns > 1 ? "A copy of " + plan.Which : plan.Which;
        }
        else
        {
            // When Fleet knows about many ships, only a reference match counts.
            if (FleetLink.KnowsManyShips) return;
            var json = JsonOf(loadout);
            // A loadout that can't be read as JSON matches nothing.
            plan = json == null ? null : ShipPlans.FirstOrDefault(p => p.Json == json);
            if (plan == null) return;
            which = "The copy of the CUSTOM " + plan.Hull;
        }
        CheckRacks(plan, which, loadout, ship);
        if (plan.FabricatorLevel > 0 || plan.Contents.Count > 0)
            PendingLevels.Add(new PendingLevel
            {
                Ship = ship, Level = plan.FabricatorLevel, Contents = plan.Contents.ToDictionary(c => c.Key, c => c.Value.ToList()), Which = which
            });
    }

    /// <summary>
    /// Checks every storage-rack slot of a spawned CUSTOM loadout against what is actually in it,
    /// and puts back whatever is not there.
    /// </summary>
    private static void CheckRacks(ShipPlan plan, string which, ShipLoadout loadout, PlayerControlledShip ship)
    {
        if (ship.CoreSystems == null) return;
        var fixedSlots = 0;
        foreach (var entry in loadout.CoreSystemSockets.Where(c => c != null && plan.Racks.Contains(c.SocketId) && c.Upgrades != null))
        {
            // Core systems are looked up by the rack's SocketId as a list index.
            var module = ship.CoreSystems.ElementAtOrDefault(entry.SocketId);
            if (module == null) continue;
            var sockets = module.CarryablesSockets.ToList();
            // Only positions both the rack and the planned entry have are compared.
            for (var s = 0; s < sockets.Count && s < entry.Upgrades.Length; s++)
            {
                var socket = sockets[s];
                if (socket == null) continue;
                var want = entry.Upgrades[s];
                var want_guid = want is { IsNull: false } ? want.AssetRef.AssetGuid : GUIDUnion.Empty();
                var payload = socket.Payload;
                var has_guid = payload != null ? payload.assetGuid : GUIDUnion.Empty();
                // Both empty also counts as a match.
                if (has_guid == want_guid) continue;

                Log.Warn(which + "'s storage rack slot " + (s + 1) + " (core system " + entry.SocketId +
                    ") held " + (payload != null ? NameOfItem(has_guid) : "nothing") + " instead of " +
                    (want_guid.IsNull ? "nothing" : NameOfItem(want_guid)) + "; fixing it.");
                // The wrong item is destroyed before the wanted one is spawned into the same
                // socket.
                if (payload != null) socket.DestroyStoredCarryable();
                if (!want_guid.IsNull) PutInSlot(socket, want_guid, want.ExtraData);
                fixedSlots++;
            }
        }
        if (fixedSlots > 0)
            Log.Warn("Put " + fixedSlots + " storage rack slot(s) of " + which.ToLowerInvariant() +
                     " back to its CUSTOM loadout.");
    }

    /// <summary>Spawns one item (with its extra data, if any) and inserts it into a carryables socket.</summary>
    private static void PutInSlot(CarryablesSocket socket, GUIDUnion item, JObject extraData)
    {
        var data = new Dictionary<byte, object> { [(byte)1] = socket.photonView.ViewID };
        if (extraData != null) data.Add((byte)0, extraData.ToString(Formatting.None));
        var spawned = ObjectFactory.InstantiateSpaceObjectByGUID(item, socket.WorldPosition, socket.WorldRotation, data);
        var carryable = spawned != null ? spawned.GetComponent<CarryableObject>() : null;
        if (carryable != null) socket.TryInsertCarryable(carryable);
    }

    private static string NameOfItem(GUIDUnion guid) =>
        Catalog.TryGetOption("i:" + guid.AsHex(), out var o) ? o.Name : guid.AsHex();

    public static void ApplyFabricatorLevels()
    {
        if (PendingLevels.Count == 0 || !PhotonNetwork.IsMasterClient || GameSessionManager.InHub) return;
        // Walks backwards so RemoveAt never skips the next entry.
        for (var i = PendingLevels.Count - 1; i >= 0; i--)
        {
            var pending = PendingLevels[i];
            // A destroyed Unity ship compares equal to null, so its entry is dropped.
            if (pending.Ship == null) { PendingLevels.RemoveAt(i); continue; }
            // The clock starts the first time a ship is seen here. Nothing is tried for a second,
            // then every call retries until both jobs are done or 60 seconds pass.
            if (pending.Since < 0f) pending.Since = Time.unscaledTime;
            var waited = Time.unscaledTime - pending.Since;
            if (waited < 1f) continue;

            // The level is cleared only once it has been set. A fabricator that isn't ready keeps
            // it pending.
            if (pending.Level > 0 && SetFabricatorLevel(pending.Ship, pending.Level, pending.Which))
                pending.Level = 0;
            if (pending.Contents.Count > 0) FillContents(pending.Ship, pending.Contents, pending.Which);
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

    /// <summary>
    /// Loads a CUSTOM loadout's chosen items into the slots of each spawned module: the slot at
    /// the same position if it is free and takes the item, else the first free one that does.
    /// </summary>
    private static void FillContents(PlayerControlledShip ship, Dictionary<int, List<string>> contents, string which)
    {
        var controller = ship.GetComponent<BuildSocketController>();
        // Without a build-socket controller there is nothing to fill. Clearing the contents lets
        // the pending entry finish.
        if (controller == null || controller.Sockets == null) { contents.Clear(); return; }
        foreach (var kv in contents.ToList())
        {
            // Sockets out of range or missing are dropped for good.
            if (kv.Key < 0 || kv.Key >= controller.Sockets.Count || controller.Sockets[kv.Key] == null)
            {
                contents.Remove(kv.Key);
                continue;
            }
            var module = controller.Sockets[kv.Key].InstalledModule;
            if (module == null) continue; // not installed yet: try again later
            var slots = module.CarryablesSockets.Where(s => s != null).ToList();
            for (var i = 0; i < kv.Value.Count; i++)
            {
                if (string.IsNullOrEmpty(kv.Value[i]) || !Catalog.TryGetRackOption(kv.Value[i], out var option) || option.Kind != OptionKind.Item) continue;
                // The slot at the same position is preferred if it is free and takes the item.
                // Otherwise the first free slot that does is used.
                var socket = i < slots.Count && slots[i].Payload == null && Catalog.SocketAccepts(slots[i], option, null, false, "a module slot")
                    ? slots[i]
                    : slots.FirstOrDefault(s => s.Payload == null && Catalog.SocketAccepts(s, option, null, false, "a module slot"));
                if (socket == null)
                {
                    Log.Warn(which + ": the " + RichText.Plain(option.Name) + " chosen for hardpoint " + kv.Key + " has no free slot that takes it, so it was left out.");
                    continue;
                }
                PutInSlot(socket, option.Guid, null);
            }
            // Removed once tried, even if some items had no slot, so a socket is never filled
            // twice.
            contents.Remove(kv.Key);
        }
    }

    private static bool SetFabricatorLevel(PlayerControlledShip ship, int level, string which)
    {
        try
        {
            var fabricator = ship.GetModule<FabricatorModule>();
            if (fabricator == null || fabricator.ResolvedFabricatorTiers == null || fabricator.ResolvedFabricatorTiers.Count == 0) return false;
            // Clamped to the tiers this mission has, at most MK III. Example: level 2 with two
            // resolved tiers gives tier 1, shown as "MK II (the highest this mission has)".
            var tier = Math.Max(0, Math.Min(level, Math.Min(2, fabricator.ResolvedFabricatorTiers.Count - 1)));
            if (fabricator.CurrentTier != tier) fabricator.SetFabricatorTier(tier);
            Log.Info(which + "'s fabricator starts at " + FabricatorLevelName(tier) +
                     (tier < level ? " (the highest this mission has)" : "") + ".");
            return true;
        }
        catch (Exception e)
        {
            Log.Verbose("The fabricator isn't ready for its CUSTOM level yet: " + e.Message);
            return false;
        }
    }

    public static string Summary(HullConfig config)
    {
        var parts = new List<string> { config.FittedCount + (config.FittedCount == 1 ? " module" : " modules") };
        parts.Add(config.StoredCount + (config.StoredCount == 1 ? " item" : " items"));
        if (config.Alloys >= 0) parts.Add(config.Alloys + " alloys");
        if (config.FabricatorLevel > 0) parts.Add("fabricator " + FabricatorLevelName(config.FabricatorLevel));
        return string.Join("  ·  ", parts);
    }

    /// <summary>"MK I", "MK II" or "MK III".</summary>
    public static string FabricatorLevelName(int level) => level switch { 2 => "MK III", 1 => "MK II", _ => "MK I" };

    private static void ResetMissionState()
    {
        _otherShipCustomRun = false;
        ShipPlans.Clear();
        PendingLevels.Clear();
    }

    /// <summary>Back in the hub: the host selects the CUSTOM loadout again if the mission was flown with it.</summary>
    public static void OnHubLoaded(HubShipManager manager)
    {
        // Mission state is reset on every copy; only the host goes on to reselect.
        ResetMissionState();
        MatchRules.OnHubLoaded();
        if (!PhotonNetwork.IsMasterClient || ResumeShip.IsNull || manager == null) return;
        var resume = ResumeShip;
        ResumeShip = GUIDUnion.Empty();
        // Reselects only when the hub still has this hull's base preset selected. ResumeShip is
        // used at most once.
        if (!Catalog.TryGetHull(resume, out var hull) || manager.SelectedShipGuid != hull.BasePreset.AssetGuid ||
            !TryGetDef(resume, out var def)) return;
        manager.SelectShip(def.AssetGuid.AsIntArray());
    }

    /// <summary>A new room: nothing of the last one's choices and layouts carries over.</summary>
    public static void OnRoomChanged()
    {
        // Slot 0 is included, though unused, so every array starts clean.
        for (var s = 0; s <= MaxShips; s++)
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
        LayoutEditors.Clear();
        LastChangeToast.Clear();
        RefreshAll();
    }

    public static string Describe(HullConfig config)
    {
        var modules = new List<string>();
        foreach (var code in config.Slots.Values)
            modules.Add(Catalog.TryGetOption(code, out var o) ? o.Name : code);
        var text = (modules.Count == 0 ? "no modules" : string.Join(", ", modules)) + "; " + config.StoredCount + " items in storage";
        if (config.Alloys >= 0) text += "; " + config.Alloys + " alloys";
        if (config.FabricatorLevel > 0) text += "; fabricator " + FabricatorLevelName(config.FabricatorLevel);
        return text;
    }
}
