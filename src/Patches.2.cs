using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using ResourceAssets;
using UI.ShipLoadoutTerminal;
using UI.PowerTerminal;
using UnityEngine.UIElements;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// The game hooks. Every patch is applied by name and checked; a patch that is
    /// missing only disables its own feature instead of breaking the game.
    /// If the CUSTOM loadout cannot work everywhere, it is turned off entirely.
    /// </summary>
    internal static class Patches
    {
        private static Harmony _harmony;

        public static void Apply(Harmony harmony)
        {
            // _harmony has to be set before any call to Patch, because Patch reads it. The
            // required chain below joins its calls with & rather than &&, so every patch is still
            // tried and logged after one of them fails.
            _harmony = harmony;

            // These make the CUSTOM ship real; without any one of them it stays out.
            bool required =
                  Patch("HubShipManager", "SelectShip", "SelectShipPrefix")
                & Patch("HubShipManager", "get_CurrentShipSelected", null, "CurrentShipSelectedPostfix")
                & Patch("CG.GameLoopStateMachine.GameStates.GSIngame", "TransitionTo", "TransitionToPrefix")
                & Patch("UI.ShipLoadoutTerminal.LoadoutList", "SetSource", "SetSourcePrefix")
                & Patch("UI.ShipLoadoutTerminal.LoadoutList", "Sort", "SortPrefix")
                & Patch("UI.ShipLoadoutTerminal.LoadoutList", "BindItem", "BindItemPrefix")
                & Patch("UI.ShipLoadoutTerminal.ModuleLayout", "Show", null, "ModuleLayoutShowPostfix")
                & Patch("UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "Display", null, "DisplayPostfix")
                & Patch("CG.Profile.PlayerRewardsCollection", "AddItem", "BlockRewardsPrefix")
                & PatchSelectionNotice();

            // These patches are optional. If one fails, only its own feature is lost and the value
            // of required does not change.
            Patch("HubShipManager", "Start", null, "HubStartPostfix");
            Patch("Gameplay.Hub.HubQuestManager", "SelectPreservedSessionQuest", "SelectSavedRunPrefix");
            Patch("Gameplay.Hub.HubQuestManager", "StartQuest", "StartQuestPrefix");
            Patch("UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "OnDestroy", "TerminalDestroyPrefix");
            Patch("UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "OnLeaveUI", null, "TerminalLeavePostfix");
            Patch("CG.Ship.Hull.CarryablesSocket", "DoesAccept", "RackAcceptsPrefix");
            Patch("ShipLoadout", "InitializeShip", null, "InitializeShipPostfix");

            // Progression that happens outside the mission loop (lobby achievements,
            // daily/weekly quest rewards) that would otherwise be granted during a CUSTOM run.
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
            Patch("Metaquest", "OnMetricProgress", "BlockDailyQuestsPrefix");

            // Available is set only after every patch has been tried, so a partly patched game
            // never offers CUSTOM.
            CustomLoadouts.Available = required;
            if (required)
            {
                Log.Info("All game patches are in; the CUSTOM loadout is available at the ship loadout terminal.");
            }
            else
            {
                Log.Error("Some patches the CUSTOM loadout needs could not be applied (see above), so it is turned off. The game itself is unaffected.");
            }
        }

        /// <summary>A selection happens in HubShipManager.NotifyShipSelected; we need the
        /// locally selected ship there too.</summary>
        private static bool PatchSelectionNotice()
        {
            try
            {
                _currentShip = AccessTools.FieldRefAccess<HubShipManager, ShipLoadoutDataDef>("_currentShipSelected");
                _selectionChanged = AccessTools.Field(typeof(HubShipManager), "ShipSelectionChanged");
            }
            catch (Exception ex)
            {
                Log.Error("Could not find HubShipManager's selection fields (the game may have changed): " + ex.Message);
                return false;
            }
            if (_currentShip == null || _selectionChanged == null)
            {
                Log.Error("Could not find HubShipManager's selection fields (the game may have changed).");
                return false;
            }
            return Patch("HubShipManager", "NotifyShipSelected", "NotifyShipSelectedPrefix");
        }

        /// <summary>
        /// Returns false if the type or method cannot be found or Harmony throws, and logs the
        /// reason. Prefix and postfix names are looked up in this class, and a null name is
        /// skipped. On success the method is patched with both hooks in one go.
        /// </summary>
        private static bool Patch(string typeName, string methodName, string prefix, string postfix = null)
        {
            try
            {
                Type type = AccessTools.TypeByName(typeName);
                // TypeByName returns null instead of throwing, so a missing type is turned into an
                // exception here. That way it takes the same log-and-return-false path as a
                // missing method.
                if (type == null) throw new MissingMemberException("type " + typeName + " not found");
                MethodBase method = AccessTools.Method(type, methodName);
                if (method == null) throw new MissingMethodException(typeName, methodName);

                PatchProcessor processor = _harmony.CreateProcessor(method);
                if (prefix != null)
                    processor.AddPrefix(new HarmonyMethod(AccessTools.Method(typeof(Patches), prefix)));
                if (postfix != null)
                    processor.AddPostfix(new HarmonyMethod(AccessTools.Method(typeof(Patches), postfix)));
                processor.Patch();

                Log.Verbose("Patched " + typeName + "." + methodName + ".");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Could not patch " + typeName + "." + methodName + " (the game may have changed): " + ex.Message);
                return false;
            }
        }

        // ------------------------------------------------------- the button that starts a run

        /// <summary>Selecting the CUSTOM card (or cancelling a confirm box) passes through here.</summary>
        private static bool SelectShipPrefix(HubShipManager __instance, ref int[] guid)
        {
            try
            {
                GUIDUnion selected = new GUIDUnion(guid);
                HullInfo hull;
                ShipLoadoutDataDef def;

                // A guid counts as CUSTOM only when it maps to both a def and a hull. The checks
                // below run in a fixed order: everyone has the mod, then the hull type, then host
                // or guest, then the room mark. Only after all of them does the host activate
                // CUSTOM.
                if (CustomLoadouts.TryGetDefOfCustomGuid(selected, out def)
                    && CustomLoadouts.TryGetHullOfCustomGuid(selected, out hull))
                {
                    // The false argument is passed on to PlayersWithoutMod as it stands. An empty
                    // list means nobody in the room is missing the mod.
                    List<string> missing = RoomSync.PlayersWithoutMod(false);
                    if (missing.Count > 0)
                    {
                        Notice.Show("Everyone in the room needs Ship Customizer for CUSTOM. Not yet: "
                            + string.Join(", ", missing.ToArray()) + ". (Just joined? Try again in a few seconds.)");
                        TerminalUi.OnSelectRefused();
                        return false;
                    }
                    string wrongType = CustomLoadouts.WrongType(1, hull);
                    if (wrongType != null)
                    {
                        TerminalUi.Toast(wrongType);
                        TerminalUi.OnSelectRefused();
                        return false;
                    }
                    // Each refusal calls OnSelectRefused and returns false, so the game never
                    // selects the CUSTOM guid itself.
                    if (!PhotonNetwork.IsMasterClient)
                    {
                        // A CUSTOM mission is a host-authoritative run, so a guest chooses it too,
                        // but only once the whole room shares the host's layouts.
                        if (RoomSync.HostSharesLayouts()) return true;
                        TerminalUi.Toast("Only the host can choose CUSTOM here: the host's Ship Customizer is older than 0.5.0.");
                        TerminalUi.OnSelectRefused();
                        return false;
                    }

                    // The room is marked before ActivateAsHost. If the mark cannot be confirmed,
                    // nothing is activated and the player has to choose again.
                    if (!CustomLoadouts.EnsureRoomMarkedModded())
                    {
                        // The mark cannot be confirmed yet, so do not start now.
                        TerminalUi.Toast("Marking the room [mod_session] first; choose CUSTOM again in a moment.");
                        TerminalUi.OnSelectRefused();
                        return false;
                    }
                    CustomLoadouts.ActivateAsHost(hull);
                    // guid is a ref parameter, so the original SelectShip runs with the hull's
                    // base preset guid instead of the CUSTOM guid. The game only ever handles a
                    // built-in loadout. CUSTOM is applied later from the state that ActivateAsHost
                    // set.
                    guid = hull.BasePreset.AssetGuid.AsIntArray();
                    return true;
                }

                // Any other ship chosen: CUSTOM must not stay in force.
                if (CustomLoadouts.LooksCustom(selected))
                {
                    Log.Warn("Ignored a choice of a CUSTOM loadout, because CUSTOM is not available here.");
                    TerminalUi.OnSelectRefused();
                    return false;
                }
                // Only the host clears CUSTOM when another ship is chosen. A guest's choice leaves
                // the host's state alone.
                if (PhotonNetwork.IsMasterClient) CustomLoadouts.DeactivateAsHost();
            }
            catch (Exception ex)
            {
                Log.Failure("Choosing a ship loadout", ex);
                // After a failure, a CUSTOM-looking guid is still refused. Any other guid falls
                // through so the game's own selection goes ahead.
                if (CustomLoadouts.LooksCustom(new GUIDUnion(guid)))
                {
                    TerminalUi.OnSelectRefused();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Displaying the chosen ship is done separately; this replaces the original
        /// so that listeners are told about the CUSTOM layout for CUSTOM guids.
        /// </summary>
        private static bool NotifyShipSelectedPrefix(HubShipManager __instance, int[] guid)
        {
            ShipLoadoutDataDef shown;
            try
            {
                GUIDUnion selected = new GUIDUnion(guid);
                HullInfo hull;
                // A CUSTOM guid is stored as its base preset, so SelectedShipGuid and _currentShip
                // always hold a built-in loadout. Only the event below receives the CUSTOM def.
                if (CustomLoadouts.TryGetHullOfCustomGuid(selected, out hull))
                    selected = hull.BasePreset.AssetGuid;

                __instance.SelectedShipGuid = selected;
                // A null guid gives a null def, and that null is passed on to the listeners.
                ShipLoadoutDataDef def = selected.IsNull
                    ? null
                    : ShipLoadoutDataContainer.Instance.GetAssetDefById(selected, true);
                _currentShip(__instance) = def;

                ShipLoadoutDataDef display;
                shown = CustomLoadouts.TryMapToCustom(def, out display) ? display : def;
            }
            catch (Exception ex)
            {
                Log.Failure("Showing the chosen ship loadout", ex);
                // Nothing has been invoked yet at this point, so running the original does not
                // notify listeners twice.
                return true; // let the original run and do it its own way
            }

            // The event field is read through reflection. If it is null there are no subscribers,
            // and the original is still skipped.
            object evt = _selectionChanged.GetValue(__instance);
            var action = evt as Action<ShipLoadoutDataDef>;
            if (action != null) action(shown);
            return false;
        }

        /// <summary>
        /// The ship shown in the preview and elsewhere reads this; make it show the CUSTOM loadout.
        /// The mission itself reads GUIDs and is handled by TransitionToPrefix.
        /// </summary>
        private static void CurrentShipSelectedPostfix(ref ShipLoadoutDataDef __result)
        {
            try
            {
                ShipLoadoutDataDef display;
                // A null result is left as it is. Only a def that maps to CUSTOM is replaced.
                if (__result != null && CustomLoadouts.TryMapToCustom(__result, out display))
                    __result = display;
            }
            catch (Exception ex)
            {
                Log.Failure("Reading the chosen ship loadout", ex);
            }
        }
        private static FieldInfo _selectionChanged;
        private static AccessTools.FieldRef<HubShipManager, ShipLoadoutDataDef> _currentShip;

        /// <summary>The ship GSIngame is about to spawn.</summary>
        private static void TransitionToPrefix(GameSession gameSession, PreservedGameSession preservedGameSession)
        {
            try
            {
                // GameReady is set before the swap, so it stays true even if OnMissionStarting
                // throws.
                CustomizerRuntime.GameReady = true;
                CustomLoadouts.OnMissionStarting(gameSession, preservedGameSession);
            }
            catch (Exception ex)
            {
                Log.Failure("Swapping in the CUSTOM ship at mission start (the mission starts with the stand-in loadout instead)", ex);
            }
        }

        /// <summary>
        /// As host, refuses to pick a saved run that was started with CUSTOM while
        /// someone in the room lacks the mod.
        /// </summary>
        private static bool SelectSavedRunPrefix()
        {
            try
            {
                // Only the host enforces this rule. Guests always go through.
                if (!PhotonNetwork.IsMasterClient) return true;

                PreservedGameSession saved = CG.Profile.PlayerProfile.Instance.PreservedSession.PreservedSession;
                // With no saved session, or one that was not marked as a CUSTOM run, the game
                // proceeds unchanged.
                if (saved == null || !LoadoutStore.WasCustomRun(saved.GameSessionID)) return true;

                List<string> missing = RoomSync.PlayersWithoutMod(false);
                if (missing.Count == 0) return true;

                Notice.Show("Your saved run was started with CUSTOM, so everyone needs Ship Customizer to continue it. Not yet: "
                    + string.Join(", ", missing.ToArray()) + ".");
                return false;
            }
            catch (Exception ex)
            {
                Log.Failure("Checking the saved run", ex);
                return true;
            }
        }

        // When the last refusal notice was shown, so it is not repeated too often.
        private static float _lastStartRefusal = -100;

        /// <summary>
        /// Last-moment guard when continuing a saved CUSTOM run: it does not start
        /// while someone in the room lacks the mod. The notice is shown at most
        /// every ten seconds.
        /// </summary>
        private static bool StartQuestPrefix(Gameplay.Hub.HubQuestManager.SessionStartType startType)
        {
            try
            {
                // Only the host continuing an existing session is checked. New sessions go
                // through.
                if (!PhotonNetwork.IsMasterClient || startType != Gameplay.Hub.HubQuestManager.SessionStartType.ContinueExistingSession)
                    return true;

                PreservedGameSession saved = CG.Profile.PlayerProfile.Instance.PreservedSession.PreservedSession;
                if (saved == null || !LoadoutStore.WasCustomRun(saved.GameSessionID)) return true;

                List<string> missing = RoomSync.PlayersWithoutMod(false);
                if (missing.Count == 0) return true;

                // unscaledTime keeps the ten-second spacing working while the game is paused or
                // time is scaled. Because _lastStartRefusal starts at -100, the first refusal
                // always shows: at t=5, 5 - (-100) = 105, which is more than 10.
                if (UnityEngine.Time.unscaledTime - _lastStartRefusal > 10)
                {
                    _lastStartRefusal = UnityEngine.Time.unscaledTime;
                    Notice.Show("The saved CUSTOM run waits for everyone to have Ship Customizer. Not yet: "
                        + string.Join(", ", missing.ToArray()) + ".");
                }
                // The start is blocked on every call, even when the notice was held back.
                return false;
            }
            catch (Exception ex)
            {
                Log.Failure("Checking the saved CUSTOM run before it starts", ex);
                return true;
            }
        }

        /// <summary>The hub has loaded.</summary>
        private static void HubStartPostfix(HubShipManager __instance)
        {
            try
            {
                CustomizerRuntime.GameReady = true;
                ProgressionGuard.OnHubLoaded();
                // Guard state is reset before the room is reopened, and both happen before CUSTOM
                // is chosen again for this hub.
                RoomSync.ReopenAfterCustomMission();
                CustomLoadouts.OnHubLoaded(__instance);
            }
            catch (Exception ex)
            {
                Log.Failure("Choosing the CUSTOM loadout again in the hub", ex);
            }
        }
        // ------------------------------------------------------------------ the list

        private static void SetSourcePrefix(LoadoutList __instance, List<ShipLoadoutDataDef> loadouts)
        {
            try
            {
                // Lists that ignore rank requirements are left alone. An empty or null list is
                // skipped because loadouts[0] is read below.
                if (!CustomLoadouts.Available || loadouts == null || loadouts.Count == 0 || __instance.IgnoreRankRequirements)
                    return;
                // SetSource can get a list that already holds CUSTOM, so it is not added twice.
                if (loadouts.Exists(CustomLoadouts.IsCustom))
                    return;

                // Only the terminal for the ship that is out works: a list built for another
                // hull must not end up with a CUSTOM entry for a ship that cannot fly it.
                GUIDUnion relevant = FleetLink.HullOfShip(CustomLoadouts.TerminalShip);
                // A null hull means no terminal ship is known, and then no filter is applied.
                if (!relevant.IsNull && relevant != loadouts[0].ShipGuid)
                    return;

                ShipLoadoutDataDef def;
                // The CUSTOM entry takes its hull from the first entry, so every entry is assumed
                // to share that hull.
                if (CustomLoadouts.TryGetDef(loadouts[0].ShipGuid, out def))
                    loadouts.Add(def);
            }
            catch (Exception ex)
            {
                Log.Failure("Adding CUSTOM to the loadout list", ex);
            }
        }

        /// <summary>Keep CUSTOM last; the built-ins keep the game's own order.</summary>
        private static bool SortPrefix(ShipLoadoutDataDef a, ShipLoadoutDataDef b, ref int __result)
        {
            bool custA = CustomLoadouts.IsCustom(a);
            bool custB = CustomLoadouts.IsCustom(b);
            // When neither side is CUSTOM, the game's own comparer decides. Example: with CUSTOM
            // as a and a built-in as b the result is 1, so CUSTOM sorts after. Two CUSTOM entries
            // compare equal.
            if (!custA && !custB)
                return true;
            __result = custA == custB ? 0 : (custA ? 1 : -1);
            return false;
        }

        private static bool BindItemPrefix(VisualElement item, ShipLoadoutDataDef loadout)
        {
            // Built-in entries are drawn by the game. A CUSTOM entry never reaches the original,
            // even when drawing it fails.
            if (!CustomLoadouts.IsCustom(loadout))
                return true;
            try
            {
                TerminalUi.BindListEntry(item, loadout);
            }
            catch (Exception ex)
            {
                Log.Failure("Drawing the CUSTOM list entry", ex);
            }
            return false;
        }

        // ----------------------------------------------------------------- the detail

        private static void ModuleLayoutShowPostfix(
            ShipLoadout loadout,
            ShipLoadoutDataDef data,
            List<SlotVE> ___slots,
            Button ___selectButton,
            VisualElement ___moduleLayoutAnchor)
        {
            try
            {
                TerminalUi.OnLayoutShown(loadout, data, ___slots, ___selectButton, ___moduleLayoutAnchor);
            }
            catch (Exception ex)
            {
                Log.Failure("Drawing the CUSTOM hardpoints", ex);
            }
        }

        private static void DisplayPostfix(ShipLoadoutTerminal __instance, ShipLoadoutDataDef def, VisualElement ___root)
        {
            try
            {
                // GameReady is set here, at mission start and when the hub loads, whichever comes
                // first.
                CustomizerRuntime.GameReady = true;
                TerminalUi.OnTerminalDisplayed(__instance, def, ___root);
            }
            catch (Exception ex)
            {
                Log.Failure("Updating the loadout terminal", ex);
            }
        }

        private static void TerminalDestroyPrefix(ShipLoadoutTerminal __instance)
        {
            try { TerminalUi.OnTerminalDestroyed(__instance); }
            catch (Exception ex) { Log.Failure("Cleaning up the loadout terminal", ex); }
        }

        private static void TerminalLeavePostfix()
        {
            try { TerminalUi.OnLeftTerminal(); }
            catch (Exception ex) { Log.Failure("Closing the Ship Customizer pop-ups", ex); }
        }

        // ---------------------------------------------------------- storage hardware

        /// <summary>
        /// While the guard is active and the setting is on, a shelf socket lets any
        /// item in that its socket actor accepts, without the lock.
        /// </summary>
        private static bool RackAcceptsPrefix(CG.Ship.Hull.CarryablesSocket __instance, CG.Objects.CarryableObject carryable, ref bool __result)
        {
            try
            {
                // The game's test runs unchanged unless the guard is active, the item is present
                // and the setting is on. Only sockets on a shelf module are affected.
                if (!ProgressionGuard.Active || carryable == null || !Settings.AnyItemOnAnyRack.Value)
                    return true;
                if (!(__instance.Module is CG.Ship.Hull.CarryablesShelf))
                    return true;
                // equal to the game's own test, minus the lock: kit still goes in kit sockets etc.
                __result = __instance.CarryablesSocketActor != null && __instance.CarryablesSocketActor.DoesAccept(carryable);
                return false;
            }
            catch
            {
                // Any error falls back to the game's own test.
                return true;
            }
        }

        /// <summary>Once a ship is built, CUSTOM gets to check it.</summary>
        private static void InitializeShipPostfix(ShipLoadout __instance, CG.Space.PlayerControlledShip __result)
        {
            try { CustomLoadouts.OnShipSpawned(__instance, __result); }
            catch (Exception ex)
            {
                Log.Failure("Checking the CUSTOM ship's storage racks", ex);
            }
        }

        // ------------------------------------------------------------ progression guard

        private static bool BlockRewardsPrefix() { return !ProgressionGuard.Block("mission rewards and XP"); }
        /// <summary>
        /// Each of these returns the negation of Block. When Block reports true, the game method is
        /// skipped and nothing is recorded. Otherwise it runs as normal. The rewards prefix is
        /// shared by two hooks.
        /// </summary>
        private static bool BlockAchievementsPrefix() { return !ProgressionGuard.Block("achievements"); }
        private static bool BlockQuestProgressPrefix() { return !ProgressionGuard.Block("quest progress"); }
        private static bool BlockStatsPrefix() { return !ProgressionGuard.Block("tracked stats"); }
        private static bool BlockDailyQuestsPrefix() { return !ProgressionGuard.Block("daily and weekly quest progress"); }
    }
}
