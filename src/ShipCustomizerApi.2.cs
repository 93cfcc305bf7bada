using System;
using System.Collections.Generic;
using Photon.Pun;
using ResourceAssets;

namespace VoidCrewShipCustomizer
{
    // What other mods may call, for example Void Crew Fleet, to offer CUSTOM
    // for its extra ships.
    //
    // None of this may throw into the caller: another plugin calls it, and a throw
    // lands there, not in our code. Every entry point catches and logs.
    public static class ShipCustomizerApi
    {
        /// <summary>
        /// Lets calling plugins check which entry points this build offers.
        /// </summary>
        public const int ApiVersion = 1;

        // told (same thread) when ship 2's CUSTOM was switched off on its own
        public static event Action Ship2CustomCancelled;

        // told (same thread) when any ship's CUSTOM was switched off on its own
        public static event Action<int> ShipCustomCancelled;

        // the CUSTOM loadout def for a loadout guid, or null when it isn't one of
        // ours (or when something failed)
        public static ShipLoadoutDataDef GetDef(GUIDUnion loadout)
        {
            try
            {
                // Exceptions become null here, like every entry point, because a throw would land
                // in the calling plugin.
                return CustomLoadouts.TryGetDefOfCustomGuid(loadout, out ShipLoadoutDataDef def) ? def : null;
            }
            catch (Exception e)
            {
                Log.Failure("Looking up a CUSTOM loadout for another plugin", e);
                return null;
            }
        }

        // the game def standing in for a CUSTOM loadout, or null when there is no
        // stand-in
        public static ShipLoadoutDataDef GetStandIn(GUIDUnion loadout)
        {
            try
            {
                return GetDef(loadout) != null
                       && CustomLoadouts.TryGetHullOfCustomGuid(loadout, out HullInfo hull)
                    ? hull.BasePreset : null;
            }
            catch (Exception e)
            {
                Log.Failure("Looking up a CUSTOM loadout's stand-in for another plugin", e);
                return null;
            }
        }

        // The game's default loadout def for a ship type. Null when it isn't one of
        // the hulls this mod knows.
        public static ShipLoadoutDataDef GetDefaultLoadout(GUIDUnion shipGuid)
        {
            try
            {
                // A null guid or a ship type missing from the catalog gives null rather than a
                // lookup.
                return !shipGuid.IsNull && Catalog.ShipGuids().Contains(shipGuid)
                       && Catalog.TryGetHull(shipGuid, out HullInfo hull)
                       ? hull.BasePreset : null;
            }
            catch (Exception e)
            {
                Log.Failure("Looking up a ship type's default loadout for another plugin", e);
                return null;
            }
        }

        // Point the loadout terminal at a ship.
        public static void SetTerminalShip(int ship)
        {
            try
            {
                CustomLoadouts.SetTerminalShip(ship);
            }
            catch (Exception e)
            {
                Log.Failure("Switching the loadout terminal to ship " + ship, e);
            }
        }

        // Whether ship 2 may take this CUSTOM loadout. Null when it may; otherwise
        // why not.
        public static string CheckShip2(GUIDUnion loadout, int actorNumber)
            => CheckShip(2, loadout, actorNumber);

        // As above, for any ship in [2,6].
        public static string CheckShip(int ship, GUIDUnion loadout, int actorNumber)
        {
            try
            {
                // The order of these checks decides which reason the player sees first; the
                // room-wide checks come last, after the host check.
                if (!FleetLink.Running) return "Void Crew Fleet isn't running, so there is no ship " + ship + ".";
                if (ship < 2 || ship > 6) return "There is no ship " + ship + " that CUSTOM can be chosen for.";
                if (GetDef(loadout) == null
                    || !CustomLoadouts.TryGetHullOfCustomGuid(loadout, out HullInfo hull))
                    return "That CUSTOM loadout isn't available.";
                string wrong = CustomLoadouts.WrongType(ship, hull);
                if (wrong != null) return wrong;
                // The player and room checks below depend on the host's view of the room.
                if (!PhotonNetwork.IsMasterClient) return "Only the host can check this.";
                if (!RoomSync.PlayerHasMod(actorNumber))
                    return "You need Ship Customizer to choose CUSTOM.";
                List<string> shy = RoomSync.PlayersWithoutMod(false);
                if (shy.Count > 0)
                    return "Everyone in the room needs Ship Customizer for CUSTOM. Not yet: "
                           + string.Join(", ", shy.ToArray()) + ".";
                // Ships 3 to 6 add a second room-wide requirement on top of ship 2's.
                if (ship >= 3)
                {
                    List<string> old = RoomSync.PlayersWithoutManyShips(false);
                    if (old.Count > 0)
                        return "CUSTOM on ships 3 to 6 needs everyone on Ship Customizer 0.9.0 or newer. Not yet: "
                               + string.Join(", ", old.ToArray()) + ".";
                }
                // While the room mark is still pending, this returns a message instead of null,
                // and the player chooses again.
                if (!CustomLoadouts.EnsureRoomMarkedModded())
                    return "Marking the room [mod_session] first; choose CUSTOM again in a moment.";
                return null;
            }
            catch (Exception e)
            {
                Log.Failure("Checking CUSTOM for ship " + ship, e);
                return "CUSTOM could not be checked (see the BepInEx log).";
            }
        }

        // Turn ship 2's CUSTOM on for this loadout, or off when the loadout isn't
        // an available CUSTOM one.
        public static void SetShip2(GUIDUnion loadout) => SetShip(2, loadout);

        // As above, for any ship in [2,6].
        public static void SetShip(int ship, GUIDUnion loadout)
        {
            try
            {
                // A ship outside [2,6] is ignored without logging.
                if (ship < 2 || ship > 6) return;
                // Any guid that is not an available CUSTOM loadout turns CUSTOM off, so passing a
                // game loadout switches it off for that ship.
                if (FleetLink.Running && GetDef(loadout) != null
                    && CustomLoadouts.TryGetHullOfCustomGuid(loadout, out HullInfo hull))
                    CustomLoadouts.ActivateShipAsHost(ship, hull);
                else
                    CustomLoadouts.DeactivateShipAsHost(ship);
            }
            catch (Exception e)
            {
                Log.Failure("Choosing ship " + ship + "'s loadout", e);
            }
        }

        // The ship 2 CUSTOM loadout built for the mission, or null when it can't be.
        public static ShipLoadout BuildShip2(GUIDUnion loadout)
            => BuildShip(2, loadout);

        // As above, for any ship in [2,6].
        public static ShipLoadout BuildShip(int ship, GUIDUnion loadout)
        {
            try
            {
                // With Fleet not running the result is always null, and nothing is built.
                return FleetLink.Running ? CustomLoadouts.BuildShipForMission(ship, loadout) : null;
            } catch (Exception e)
            {
                Log.Failure("Building ship " + ship + "'s CUSTOM loadout", e);
                return null;
            }
        }

        // How many alloys ship 2's CUSTOM starts with, or -1 when the customizer
        // isn't available for it.
        public static int GetShip2Alloys(GUIDUnion loadout) => GetShipAlloys(2, loadout);

        // As above, for any ship in [2,6].
        public static int GetShipAlloys(int ship, GUIDUnion loadout)
        {
            try
            {
                if (!FleetLink.Running || ship < 2 || ship > 6
                    || GetDef(loadout) == null
                    || !CustomLoadouts.TryGetHullOfCustomGuid(loadout, out HullInfo hull))
                    return -1;
                // The stored alloy count goes through the match rules, so the result can differ
                // from what was saved.
                return MatchRules.AllowedAlloys(LoadoutStore.Get(hull, ship).Alloys);
            }
            catch (Exception e)
            {
                Log.Failure("Reading ship " + ship + "'s starting alloys", e);
                return -1;
            }
        }

        // The options for Void Crew Fleet's match rules, or empty when they could
        // not be listed.
        public static string[] GetRuleOptions()
        {
            try
            {
                return MatchRules.RuleOptions();
            }
            catch (Exception e)
            {
                Log.Failure("Listing the options for Void Crew Fleet's match rules", e);
                // The result is an empty array on failure, never null.
                return new string[0];
            }
        }

        internal static void RaiseShipCustomCancelled(int ship)
        {
            // The event is copied to a local first, so subscribing or unsubscribing during the
            // loop has no effect on it. Each handler is called on its own, so one that throws does
            // not stop the rest.
            Action<int> any = ShipCustomCancelled;
            if (any != null)
                foreach (Action<int> handler in any.GetInvocationList())
                    Notify(() => handler(ship), ship);
            // The ship-2-only event fires after the general one, and only for ship 2.
            if (ship != 2) return;
            Action all = Ship2CustomCancelled;
            if (all != null)
                foreach (Action handler in all.GetInvocationList())
                    Notify(handler, ship);
        }

        private static void Notify(Action handler, int ship)
        {
            // A handler's exception is logged and dropped, so it never reaches the code that
            // cancelled CUSTOM.
            try { handler(); }
            catch (Exception e) { Log.Failure("Telling another plugin that ship " + ship + "'s CUSTOM was switched off", e); }
        }
    }
}
