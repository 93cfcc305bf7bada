using System;
using System.Collections.Generic;
using System.Reflection;
using CG.Objects;
using CG.Profile;
using CG.Ship.Hull;
using CG.Space;
using Gameplay.Hub;
using HarmonyLib;
using Photon.Pun;
using ResourceAssets;
using UI.PowerTerminal;
using UI.ShipLoadoutTerminal;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewShipCustomizer;

/// <summary>
/// The game code the mod reaches into, non-public where it has to. Each patch is applied
/// on its own: if one the CUSTOM loadout needs fails, the CUSTOM loadout is turned off,
/// and the game itself is left untouched.
/// </summary>
internal static class Patches
{
    private static Harmony _harmony;
    private static AccessTools.FieldRef<HubShipManager, ShipLoadoutDataDef> _currentShip;
    private static FieldInfo _selectionChanged;

    public static void Apply(Harmony harmony)
    {
        _harmony = harmony;
        // Each result is combined with &= rather than &&, so every patch is still tried after one
        // fails and each failure gets logged.
        bool ok = true;

        // choosing (and reading back, and showing) the chosen ship loadout at the terminal
        ok &= Patch("HubShipManager", "SelectShip", "SelectShipPrefix");
        ok &= Patch("HubShipManager", "get_CurrentShipSelected", null, "CurrentShipSelectedPostfix");
        ok &= Patch("CG.GameLoopStateMachine.GameStates.GSIngame", "TransitionTo", "TransitionToPrefix");

        // offering the custom loadout in the terminal's list, and painting it
        ok &= Patch("UI.ShipLoadoutTerminal.LoadoutList", "SetSource", "SetSourcePrefix");
        ok &= Patch("UI.ShipLoadoutTerminal.LoadoutList", "Sort", "SortPrefix");
        ok &= Patch("UI.ShipLoadoutTerminal.LoadoutList", "BindItem", "BindItemPrefix");
        ok &= Patch("UI.ShipLoadoutTerminal.ModuleLayout", "Show", null, "ModuleLayoutShowPostfix");
        ok &= Patch("UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "Display", "DisplayPrefix", "DisplayPostfix");

        // rewards are kept back while progression is blocked
        ok &= Patch("CG.Profile.PlayerRewardsCollection", "AddItem", "BlockRewardsPrefix");
        ok &= PatchSelectionNotice();

        ok &= Patch("HubShipManager", "Start", null, "HubStartPostfix");

        // a saved run started with CUSTOM is only continued while everyone has the mod
        Patch("Gameplay.Hub.HubQuestManager", "SelectPreservedSessionQuest", "SelectSavedRunPrefix");
        // From here on the results are not added to ok: a failure below is logged but leaves
        // CUSTOM available.
        Patch("Gameplay.Hub.HubQuestManager", "StartQuest", "StartQuestPrefix");

        Patch("UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "OnDestroy", "TerminalDestroyPrefix");
        Patch("UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "OnLeaveUI", null, "TerminalLeavePostfix");
        Patch("UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "ShowSelection", null, "ShowSelectionPostfix");
        Patch("UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "OnEnterUI", null, "TerminalEnterPostfix");

        // storage racks
        Patch("CG.Ship.Hull.CarryablesSocket", "DoesAccept", "RackAcceptsPrefix");

        Patch("ShipLoadout", "InitializeShip", null, "InitializeShipPostfix");

        // the other progression paths are held back the same way
        Patch("CG.Cloud.CloudRewardsProfileSync", "AddItem", "BlockRewardsPrefix");
        Patch("CG.Profile.PlayerAchievements", "SetAchievementComplete", "BlockAchievementsPrefix");
        Patch("SteamPlayerAchievementsSync", "SetAchievementComplete", "BlockAchievementsPrefix");
        Patch("CG.Cloud.CloudPlayerAchievementsSync", "SetAchievementComplete", "BlockAchievementsPrefix");
        Patch("CG.Profile.PlayerProfileData", "AddQuestProgress", "BlockQuestProgressPrefix");
        Patch("CG.Cloud.CloudPlayerProfileDataSync", "AddQuestProgress", "BlockQuestProgressPrefix");
        Patch("CG.Profile.PhotonPlayerDataSync", "AddQuestProgress", "BlockQuestProgressPrefix");
        Patch("TrackedMetric", "OnMetricProgressChange", "BlockStatsPrefix");
        Patch("CG.Profile.PlayerTrackedMetrics", "SubmitProgress", "BlockStatsPrefix");
        Patch("CloudPlayerTrackedMetricSync", "SubmitProgress", "BlockStatsPrefix");
        Patch("SteamPlayerTrackedMetrics", "SubmitProgress", "BlockStatsPrefix");
        // daily and weekly quests track the same way stats do
        Patch("Metaquest", "OnMetricProgress", "BlockDailyQuestsPrefix");

        // Only the patches combined into ok above decide this. One failure among them turns CUSTOM
        // off for the whole session.
        CustomLoadouts.Available = ok;
        if (ok)
        {
            Log.Info("All game patches are in; the CUSTOM loadout is available at the ship loadout terminal.");
        }
        else
        {
            Log.Error("Some patches the CUSTOM loadout needs could not be applied (see above), so it is turned off. The game itself is unaffected.");
        }
    }

    /// <summary>
    /// Looks up the fields HubShipManager.NotifyShipSelected writes, then patches it so the
    /// room is shown the loadout that was picked.
    /// </summary>
    private static bool PatchSelectionNotice()
    {
        try
        {
            // FieldRefAccess can throw when the field is missing, while AccessTools.Field returns
            // null, so both cases are checked.
            _currentShip = AccessTools.FieldRefAccess<HubShipManager, ShipLoadoutDataDef>("_currentShipSelected");
            _selectionChanged = AccessTools.Field(typeof(HubShipManager), "ShipSelectionChanged");
        }
        catch (Exception e)
        {
            Log.Error("Could not find HubShipManager's selection fields (the game may have changed): " + e.Message);
            return false;
        }
        if (_currentShip == null || _selectionChanged == null)
        {
            Log.Error("Could not find HubShipManager's selection fields (the game may have changed).");
            return false;
        }
        // Patched only after both fields are found, because NotifyShipSelectedPrefix uses them
        // without checking for null.
        return Patch("HubShipManager", "NotifyShipSelected", "NotifyShipSelectedPrefix");
    }

    // Returns false when the method could not be patched.
    private static bool Patch(string typeName, string methodName, string prefix, string postfix = null)
    {
        // A missing type, a missing method or a patching error is logged and returned as false,
        // never thrown, so Apply goes on with the next patch.
        try
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null)
            {
                throw new MissingMemberException("type " + typeName + " not found");
            }
            MethodBase method = AccessTools.Method(type, methodName);
            if (method == null)
            {
                throw new MissingMethodException(typeName, methodName);
            }
            // Each method gets its own processor, so a failure here leaves the patches already
            // applied in place.
            PatchProcessor processor = _harmony.CreateProcessor(method);
            if (prefix != null)
            {
                processor.AddPrefix(new HarmonyMethod(AccessTools.Method(typeof(Patches), prefix)));
            }
            if (postfix != null)
            {
                processor.AddPostfix(new HarmonyMethod(AccessTools.Method(typeof(Patches), postfix)));
            }
            processor.Patch();
            Log.Verbose("Patched " + typeName + "." + methodName + ".");
            return true;
        }
        catch (Exception e)
        {
            Log.Error("Could not patch " + typeName + "." + methodName + " (the game may have changed): " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// The player picked a loadout at the terminal. The stand-in (the CUSTOM loadout's base
    /// loadout) is always chosen through the game's own GUID. Only the host activates the
    /// custom hull.
    /// </summary>
    private static bool SelectShipPrefix(HubShipManager __instance, ref int[] guid, bool __runOriginal)
    {
        // Another prefix has already skipped SelectShip, so it is kept skipped and nothing here
        // runs.
        if (!__runOriginal)
        {
            return false;
        }
        try
        {
            GUIDUnion pick = new GUIDUnion(guid);
            HullInfo hull;
            ShipLoadoutDataDef source;
            if (CustomLoadouts.TryGetDefOfCustomGuid(pick, out source) &&
                CustomLoadouts.TryGetHullOfCustomGuid(pick, out hull))
            {
                List<string> lacking = RoomSync.PlayersWithoutMod(false);
                if (lacking.Count > 0)
                {
                    Notice.Show("Everyone in the room needs Ship Customizer for CUSTOM. Not yet: " +
                                string.Join(", ", lacking.ToArray()) + ". (Just joined? Try again in a few seconds.)");
                    TerminalUi.OnSelectRefused();  // the game's select animation already ran; put it back
                    return false;
                }
                // A non-null result is the message to show, and the pick is refused.
                string wrong = CustomLoadouts.WrongType(1, hull);
                if (wrong != null)
                {
                    TerminalUi.Toast(wrong);
                    TerminalUi.OnSelectRefused();  // the game's select animation already ran; put it back
                    return false;
                }
                if (!PhotonNetwork.IsMasterClient)
                {
                    // the game's flow is kept whole when the host shares the layouts
                    if (RoomSync.HostSharesLayouts())
                    {
                        // The guid is left as the custom id here; only the host path below
                        // rewrites it.
                        return true;
                    }
                    TerminalUi.Toast("Only the host can choose CUSTOM here: the host's Ship Customizer is older than 0.5.0.");
                    TerminalUi.OnSelectRefused();
                    return false;
                }

                // When the room is not marked yet, the pick is refused and the player has to
                // choose CUSTOM again.
                if (!CustomLoadouts.EnsureRoomMarkedModded())
                {
                    TerminalUi.Toast("Marking the room [mod_session] first; choose CUSTOM again in a moment.");
                    TerminalUi.OnSelectRefused();
                    return false;
                }
                // The hull is activated before the guid is rewritten; after the rewrite the pick
                // no longer names the custom id.
                CustomLoadouts.ActivateAsHost(hull);
                // The ref parameter passes the base preset's GUID to the game's SelectShip in
                // place of the custom id.
                guid = hull.BasePreset.AssetGuid.AsIntArray();
                return true;
            }
            if (CustomLoadouts.LooksCustom(pick))
            {
                Log.Warn("Ignored a choice of a CUSTOM loadout, because CUSTOM is not available here.");
                TerminalUi.OnSelectRefused();
                return false;
            }
            // The host picked an ordinary loadout, so any active custom hull is dropped.
            if (PhotonNetwork.IsMasterClient)
            {
                CustomLoadouts.DeactivateAsHost();
            }
        }
        catch (Exception e)
        {
            Log.Failure("Choosing a ship loadout", e);
            GUIDUnion pick = new GUIDUnion(guid);
            if (CustomLoadouts.LooksCustom(pick))
            {
                // CUSTOM was chosen, but the mod failed: keep whatever was current before
                TerminalUi.OnSelectRefused();
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Replaces NotifyShipSelected when it succeeds (returns false). If anything throws before the
    /// event is raised, the game's own method runs instead.
    /// </summary>
    private static bool NotifyShipSelectedPrefix(HubShipManager __instance, int[] guid)
    {
        ShipLoadoutDataDef shown;
        Action<ShipLoadoutDataDef> changed;
        try
        {
            GUIDUnion picked = new GUIDUnion(guid);
            HullInfo hull;
            if (CustomLoadouts.TryGetHullOfCustomGuid(picked, out hull))
            {
                // never hand a custom id to the game's own code
                picked = hull.BasePreset.AssetGuid;
            }
            // The game's fields always hold the base preset; the CUSTOM def is only what listeners
            // are given.
            __instance.SelectedShipGuid = picked;
            // A null GUID leaves the current selection null.
            ShipLoadoutDataDef chosen = picked.IsNull
                ? null
                : ResourceAssetContainer<ShipLoadoutDataContainer, ShipLoadoutData, ShipLoadoutDataDef>.Instance.GetAssetDefById(picked, true);
            _currentShip(__instance) = chosen;
            // shown to everyone: the CUSTOM loadout when it maps to one, else the chosen one
            ShipLoadoutDataDef shownDef;
            shown = CustomLoadouts.TryMapToCustom(chosen, out shownDef) ? shownDef : chosen;
        }
        catch (Exception e)
        {
            Log.Failure("Showing the chosen ship loadout", e);
            return true;
        }
        // The event is raised outside the try, so a throwing listener cannot also make the
        // original method run. The field is null when nobody subscribed.
        changed = _selectionChanged.GetValue(__instance) as Action<ShipLoadoutDataDef>;
        if (changed != null)
        {
            changed(shown);
        }
        return false;
    }

    // Whatever paths the game takes, the terminal sees the name the player picked.
    private static void CurrentShipSelectedPostfix(ref ShipLoadoutDataDef __result)
    {
        try
        {
            ShipLoadoutDataDef mapped;
            // A null result passes through unchanged.
            if (__result != null && CustomLoadouts.TryMapToCustom(__result, out mapped))
            {
                __result = mapped;
            }
        }
        catch (Exception e)
        {
            Log.Failure("Reading the chosen ship loadout", e);
        }
    }

    // A mission is about to start: pending rack edits are applied, the store is flushed and the custom ship is put in.
    private static void TransitionToPrefix(GameSession gameSession, PreservedGameSession preservedGameSession)
    {
        try
        {
            // Set first so it holds even if a later step throws.
            CustomizerRuntime.GameReady = true;
            // Pending edits are applied before the flush so they are part of what is stored for
            // the mission.
            RoomSync.ApplyPendingEdits();

            LoadoutStore.Flush(true);

            CustomLoadouts.OnMissionStarting(gameSession, preservedGameSession);
        }
        catch (Exception e)
        {
            Log.Failure("Swapping in the CUSTOM ship at mission start (the mission starts with the stand-in loadout instead)", e);
        }
    }

    /// <summary>
    /// The saved run, chosen in session select: a run started with CUSTOM is refused while
    /// someone in the room lacks the mod.
    /// </summary>
    private static bool SelectSavedRunPrefix()
    {
        try
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return true;
            }
            PreservedGameSession saved = PlayerProfile.Instance.PreservedSession.PreservedSession;
            if (saved == null || !LoadoutStore.WasCustomRun(saved.GameSessionID))
            {
                return true;
            }
            List<string> lacking = RoomSync.PlayersWithoutMod(false);
            if (lacking.Count == 0)
            {
                return true;
            }
            Notice.Show("Your saved run was started with CUSTOM, so everyone needs Ship Customizer to continue it. Not yet: " +
                       string.Join(", ", lacking.ToArray()) + ".");
            return false;
        }
        catch (Exception e)
        {
            Log.Failure("Checking the saved run", e);
            // Fails open: an error here lets the saved run continue.
            return true;   // do not get in the way of the game's own run control
        }
    }

    /// <summary>
    /// The saved CUSTOM run can also be resumed from the quest terminal's Start. Refused
    /// while someone lacks the mod, with the notice shown at most every ten seconds.
    /// </summary>
    private static bool StartQuestPrefix(HubQuestManager.SessionStartType startType)
    {
        try
        {
            // Only the host's resume of a preserved session is checked; every other start type
            // passes.
            if (!PhotonNetwork.IsMasterClient || startType != HubQuestManager.SessionStartType.PreservedSession)
            {
                return true;
            }
            PreservedGameSession saved = PlayerProfile.Instance.PreservedSession.PreservedSession;
            if (saved == null || !LoadoutStore.WasCustomRun(saved.GameSessionID))
            {
                return true;
            }
            List<string> lacking = RoomSync.PlayersWithoutMod(false);
            if (lacking.Count == 0)
            {
                return true;
            }
            // The first refusal always shows the notice: unscaledTime starts near 0 and 0 - (-100)
            // = 100 > 10. After that, repeated Starts within ten seconds are refused silently.
            if (Time.unscaledTime - _lastStartRefusal > 10f)
            {
                _lastStartRefusal = Time.unscaledTime;
                Notice.Show("The saved CUSTOM run waits for everyone to have Ship Customizer. Not yet: " + string.Join(", ", lacking.ToArray()) + ".");
            }
            return false;
        }
        catch (Exception e)
        {
            Log.Failure("Checking the saved CUSTOM run before it starts", e);
            // Fails open, as the session select check does.
            return true;
        }
    }

    /// <summary>
    /// Far enough in the past that the first refusal is never throttled.
    /// </summary>
    private static float _lastStartRefusal = -100f;

    private static void HubStartPostfix(HubShipManager __instance)
    {
        // Set outside the try blocks. Each step after it has its own try, so one failure does not
        // skip the others.
        CustomizerRuntime.GameReady = true;
        try
        {
            ProgressionGuard.OnHubLoaded();
        }
        catch (Exception e)
        {
            Log.Failure("Turning progression back on in the hub", e);
        }
        try
        {
            RoomSync.ReopenAfterCustomMission();
        }
        catch (Exception e)
        {
            Log.Failure("Opening the room again after a CUSTOM mission", e);
        }
        try
        {
            CustomLoadouts.OnHubLoaded(__instance);
        }
        catch (Exception e)
        {
            Log.Failure("Choosing the CUSTOM loadout again in the hub", e);
        }
    }

    // ---- the terminal UI: list, badges, module layout ----

    private static void SetSourcePrefix(LoadoutList __instance, List<ShipLoadoutDataDef> loadouts)
    {
        try
        {
            // Lists that ignore rank requirements, and empty lists, are left as the game gave
            // them.
            if (!CustomLoadouts.Available || loadouts == null || loadouts.Count == 0 || __instance.IgnoreRankRequirements)
            {
                return;
            }
            // The list is changed in place, so this keeps CUSTOM from being added twice when the
            // same list comes back.
            if (loadouts.Exists(CustomLoadouts.IsCustom))
            {
                return;
            }
            // only add CUSTOM to a list of the terminal ship's own hull
            GUIDUnion flown = FleetLink.HullOfShip(CustomLoadouts.TerminalShip);
            // A null hull for the terminal ship does not block adding CUSTOM.
            if (!flown.IsNull && flown != loadouts[0].ShipGuid)
            {
                return;
            }
            ShipLoadoutDataDef custom;
            // The first entry's ShipGuid is taken as the hull for the whole list.
            if (CustomLoadouts.TryGetDef(loadouts[0].ShipGuid, out custom))
            {
                loadouts.Add(custom);
            }
        }
        catch (Exception e)
        {
            Log.Failure("Adding CUSTOM to the loadout list", e);
        }
    }

    private static bool SortPrefix(ShipLoadoutDataDef a, ShipLoadoutDataDef b, ref int __result)
    {
        bool ca = CustomLoadouts.IsCustom(a);
        bool cb = CustomLoadouts.IsCustom(b);
        if (!ca && !cb)
        {
            // With no CUSTOM entry involved, the game's comparison decides.
            return true;
        }
        // CUSTOM always sorts after the game's loadouts. For example, (CUSTOM, other) gives 1,
        // (other, CUSTOM) gives -1, and two CUSTOM entries compare equal.
        __result = ca == cb ? 0 : (ca ? 1 : -1);
        return false;
    }

    /// <summary>
    /// The terminal paints an entry: CUSTOM entries are drawn by the mod, all others by the game.
    /// </summary>
    private static bool BindItemPrefix(VisualElement item, ShipLoadoutDataDef loadout)
    {
        if (!CustomLoadouts.IsCustom(loadout))
        {
            return true;
        }
        try
        {
            TerminalUi.BindListEntry(item, loadout);
        }
        catch (Exception e)
        {
            Log.Failure("Drawing the CUSTOM list entry", e);
        }
        // Returns false even when drawing failed, so the game never paints a CUSTOM entry itself.
        return false;
    }

    private static void ModuleLayoutShowPostfix(ShipLoadout loadout, ShipLoadoutDataDef data, List<SlotVE> ___slots, Button ___selectButton, VisualElement ___moduleLayoutAnchor)
    {
        try
        {
            TerminalUi.OnLayoutShown(loadout, data, ___slots, ___selectButton, ___moduleLayoutAnchor);
        }
        catch (Exception e)
        {
            Log.Failure("Drawing the CUSTOM hardpoints", e);
        }
    }

    private static void DisplayPrefix(ShipLoadoutDataDef def)
    {
        try
        {
            CustomLoadouts.EnsureBuilt(def);
        }
        catch (Exception e)
        {
            Log.Failure("Building the CUSTOM loadout to show", e);
        }
    }

    private static void DisplayPostfix(ShipLoadoutTerminal __instance, ShipLoadoutDataDef def, VisualElement ___root)
    {
        try
        {
            CustomizerRuntime.GameReady = true;
            TerminalUi.OnTerminalDisplayed(__instance, def, ___root);
        }
        catch (Exception e)
        {
            Log.Failure("Updating the loadout terminal", e);
        }
    }

    private static void TerminalDestroyPrefix(ShipLoadoutTerminal __instance)
    {
        try
        {
            TerminalUi.OnTerminalDestroyed(__instance);
        }
        catch (Exception e)
        {
            Log.Failure("Cleaning up the loadout terminal", e);
        }
    }

    // The terminal is left: the mod's pop-ups are closed.
    private static void TerminalLeavePostfix()
    {
        try
        {
            TerminalUi.OnLeftTerminal();
        }
        catch (Exception e)
        {
            Log.Failure("Closing the Ship Customizer pop-ups", e);
        }
    }

    private static void ShowSelectionPostfix(ShipLoadoutTerminal __instance)
    {
        try
        {
            TerminalUi.OnShipOneChoiceShown(__instance);
        }
        catch (Exception e)
        {
            Log.Failure("Showing the room's choice on the loadout terminal", e);
        }
    }

    private static void TerminalEnterPostfix(ShipLoadoutTerminal __instance)
    {
        try
        {
            TerminalUi.OnEnteredTerminal(__instance);
        }
        catch (Exception e)
        {
            Log.Failure("Showing the room's choice as the terminal is used", e);
        }
    }

    // ---- shelf racks ----

    private static bool RackAcceptsPrefix(CarryablesSocket __instance, CarryableObject carryable, ref bool __result)
    {
        try
        {
            // Only shelf racks are overridden, and only while progression is blocked and the
            // setting is on. In every other case the game decides.
            if (!ProgressionGuard.Active || carryable == null || !Settings.AnyItemOnAnyRack.Value || !(__instance.Module is CarryablesShelf))
            {
                return true;
            }
            // Acceptance then rests on the socket actor alone; with no actor the item is refused.
            __result = __instance.CarryablesSocketActor != null && __instance.CarryablesSocketActor.DoesAccept(carryable);
            return false;
        }
        catch
        {
            return true;   // never touch the game's rack logic over our own check failing
        }
    }

    private static void InitializeShipPostfix(ShipLoadout __instance, PlayerControlledShip __result)
    {
        try
        {
            CustomLoadouts.OnShipSpawned(__instance, __result);
        }
        catch (Exception e)
        {
            Log.Failure("Checking the CUSTOM ship's storage racks", e);
        }
    }

    // ---- progression held back while blocked ----

    private static bool BlockRewardsPrefix()
    {
        // Block returning true skips the game's method, so nothing is granted; false lets it run
        // as usual.
        return !ProgressionGuard.Block("mission rewards and XP");
    }

    private static bool BlockAchievementsPrefix()
    {
        return !ProgressionGuard.Block("achievements");
    }

    private static bool BlockQuestProgressPrefix()
    {
        return !ProgressionGuard.Block("quest progress");
    }

    private static bool BlockStatsPrefix()
    {
        return !ProgressionGuard.Block("tracked stats");
    }

    /// <summary>The daily and weekly quests.</summary>
    private static bool BlockDailyQuestsPrefix()
    {
        return !ProgressionGuard.Block("daily and weekly quest progress");
    }
}
