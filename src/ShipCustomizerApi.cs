using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// The way other mods talk to this one. Other mods find this class and its members by name through reflection, so this class's name and
    /// the names of its members are a public API and must not be renamed.
    /// <para>
    /// Every member catches and logs its own exceptions rather than letting them through to the calling mod.
    /// </para>
    /// </summary>
    public static class ShipCustomizerApi
    {
        public const int ApiVersion = 1;

        /// <summary>CUSTOM was switched off for ship 2. Kept for plugins that only know about ship 2.</summary>
        public static event Action Ship2CustomCancelled;

        /// <summary>CUSTOM was switched off for the given ship.</summary>
        public static event Action<int> ShipCustomCancelled;

        /// <summary>
        /// The definition behind a CUSTOM loadout guid, or null when the guid is not a CUSTOM one this mod made.
        /// </summary>
        public static ShipLoadoutDataDef GetDef(GUIDUnion loadout)
        {
            try
            {
                ShipLoadoutDataDef def;
                // Throwing is never passed to the calling mod; null covers both "not CUSTOM" and a
                // failure.
                return CustomLoadouts.TryGetDefOfCustomGuid(loadout, out def) ? def : null;
            }
            catch (Exception e)
            {
                Log.Failure("Looking up a CUSTOM loadout for another plugin", e);
                return null;
            }
        }

        /// <summary>
        /// The game's own loadout a CUSTOM one is built on top of, or null when the guid is not a CUSTOM one this mod made.
        /// </summary>
        public static ShipLoadoutDataDef GetStandIn(GUIDUnion loadout)
        {
            try
            {
                HullInfo hull;
                // GetDef is checked first, so a guid that is not a CUSTOM one gives null without a
                // hull lookup.
                return GetDef(loadout) != null && CustomLoadouts.TryGetHullOfCustomGuid(loadout, out hull)
                    ? hull.BasePreset
                    : null;
            }
            catch (Exception e)
            {
                Log.Failure("Looking up a CUSTOM loadout's stand-in for another plugin", e);
                return null;
            }
        }

        /// <summary>
        /// The game's own default loadout for a ship type, or null when the ship is not one this mod knows a hull for.
        /// </summary>
        public static ShipLoadoutDataDef GetDefaultLoadout(GUIDUnion shipGuid)
        {
            try
            {
                HullInfo hull;
                // The guid must be a known ship guid and also have a hull.
                return !shipGuid.IsNull && Catalog.ShipGuids().Contains(shipGuid) && Catalog.TryGetHull(shipGuid, out hull)
                    ? hull.BasePreset
                    : null;
            }
            catch (Exception e)
            {
                Log.Failure("Looking up a ship type's default loadout for another plugin", e);
                return null;
            }
        }

        /// <summary>Switches the loadout terminal to showing the given ship.</summary>
        public static void SetTerminalShip(int ship)
        {
            try
            {
                CustomLoadouts.SetTerminalShip(ship);
            }
            catch (Exception e)
            {
                Log.Failure($"Switching the loadout terminal to ship {ship}", e);
            }
        }

        /// <summary>CheckShip for ship 2.</summary>
        public static string CheckShip2(GUIDUnion loadout, int actorNumber)
        {
            return CheckShip(2, loadout, actorNumber);
        }

        /// <summary>
        /// A message for why `loadout` cannot be chosen for `ship` by the given player, or null when it can. Only the host can check this.
        /// </summary>
        public static string CheckShip(int ship, GUIDUnion loadout, int actorNumber)
        {
            try
            {
                // Checks that need nothing from the room come first, so a client still learns why
                // a loadout cannot fit before being told only the host can check.
                if (!FleetLink.Running) return $"Void Crew Fleet isn't running, so there is no ship {ship}.";
                // Only ships 2 to 6 can take CUSTOM here.
                if (ship < 2 || ship > CustomLoadouts.MaxShips) return $"There is no ship {ship} that CUSTOM can be chosen for.";
                HullInfo hull;
                if (GetDef(loadout) == null || !CustomLoadouts.TryGetHullOfCustomGuid(loadout, out hull)) return "That CUSTOM loadout isn't available.";
                string why = CustomLoadouts.WrongType(ship, hull);
                if (why != null) return why;
                // The player checks below read the room's mod state, which only the host is asked
                // for.
                if (!PhotonNetwork.IsMasterClient) return "Only the host can check this.";
                if (!RoomSync.PlayerHasMod(actorNumber)) return "You need Ship Customizer to choose CUSTOM.";
                List<string> without = RoomSync.PlayersWithoutMod(false);
                if (without.Count > 0) return $"Everyone in the room needs Ship Customizer for CUSTOM. Not yet: {string.Join(", ", without.ToArray())}.";
                // Ships 3 to 6 need a newer mod on every player than ship 2 does.
                if (ship >= 3)
                {
                    List<string> oldVersion = RoomSync.PlayersWithoutManyShips(false);
                    if (oldVersion.Count > 0) return $"CUSTOM on ships 3 to 6 needs everyone on Ship Customizer 0.9.0 or newer. Not yet: {string.Join(", ", oldVersion.ToArray())}.";
                }

                // This runs last, so the room is only marked once every other check has passed.
                // While marking is still under way it returns false, and the player chooses again.
                if (!CustomLoadouts.EnsureRoomMarkedModded())
                {
                    return "Marking the room [mod_session] first; choose CUSTOM again in a moment.";
                }

                return null;
            }
            catch (Exception e)
            {
                Log.Failure($"Checking CUSTOM for ship {ship}", e);
                return "CUSTOM could not be checked (see the BepInEx log).";
            }
        }

        /// <summary>SetShip for ship 2.</summary>
        public static void SetShip2(GUIDUnion loadout)
        {
            SetShip(2, loadout);
        }

        /// <summary>
        /// Turns CUSTOM on for a ship when `loadout` is a CUSTOM one and Void Crew Fleet is running, and off otherwise.
        /// </summary>
        public static void SetShip(int ship, GUIDUnion loadout)
        {
            try
            {
                // A ship out of range is left as it is: neither turned on nor off.
                if (ship < 2 || ship > CustomLoadouts.MaxShips) return;
                HullInfo hull;
                // Any other guid, such as one of the game's own loadouts, turns CUSTOM off for
                // that ship.
                if (FleetLink.Running && GetDef(loadout) != null && CustomLoadouts.TryGetHullOfCustomGuid(loadout, out hull))
                {
                    CustomLoadouts.ActivateShipAsHost(ship, hull);
                }
                else
                {
                    CustomLoadouts.DeactivateShipAsHost(ship);
                }
            }
            catch (Exception e)
            {
                Log.Failure($"Choosing ship {ship}'s loadout", e);
            }
        }

        /// <summary>BuildShip for ship 2.</summary>
        public static ShipLoadout BuildShip2(GUIDUnion loadout)
        {
            return BuildShip(2, loadout);
        }

        /// <summary>
        /// The ship's CUSTOM loadout as it is built for a mission, or null when Void Crew Fleet is not running or it could not be built.
        /// </summary>
        public static ShipLoadout BuildShip(int ship, GUIDUnion loadout)
        {
            try
            {
                return FleetLink.Running ? CustomLoadouts.BuildShipForMission(ship, loadout) : null;
            }
            catch (Exception e)
            {
                Log.Failure($"Building ship {ship}'s CUSTOM loadout", e);
                return null;
            }
        }

        /// <summary>GetShipAlloys for ship 2.</summary>
        public static int GetShip2Alloys(GUIDUnion loadout)
        {
            return GetShipAlloys(2, loadout);
        }

        public static int GetShipAlloys(int ship, GUIDUnion loadout)
        {
            try
            {
                HullInfo hull;
                // -1 means there is no CUSTOM alloy count: Fleet not running, ship out of range,
                // not a CUSTOM guid, or a failure. Callers must tell it apart from 0.
                return !FleetLink.Running
                    || ship < 2
                    || ship > CustomLoadouts.MaxShips
                    || GetDef(loadout) == null
                    || !CustomLoadouts.TryGetHullOfCustomGuid(loadout, out hull)
                    ? -1
                    : MatchRules.AllowedAlloys(LoadoutStore.Get(hull, ship).Alloys);
            }
            catch (Exception e)
            {
                Log.Failure($"Reading ship {ship}'s starting alloys", e);
                return -1;
            }
        }

        public static string[] GetRuleOptions()
        {
            try
            {
                return MatchRules.RuleOptions();
            }
            catch (Exception e)
            {
                Log.Failure("Listing the options for Void Crew Fleet's match rules", e);
                // An empty array rather than null, so the caller can loop over it as it is.
                return new string[0];
            }
        }

        internal static void RaiseShipCustomCancelled(int ship)
        {
            // Each handler is called on its own. Invoking the event directly would stop at the
            // first handler that throws, and the rest would never hear.
            if (ShipCustomCancelled != null)
            {
                foreach (Action<int> handler in ShipCustomCancelled.GetInvocationList().Cast<Action<int>>())
                    Notify(() => handler(ship), ship);
            }

            // And the ship 2 event, for plugins that only know about ship 2.
            if (ship != 2) return;
            Action older = Ship2CustomCancelled;
            if (older == null) return;
            foreach (Action handler in older.GetInvocationList().Cast<Action>()) Notify(handler, ship);
        }

        private static void Notify(Action handler, int ship)
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                Log.Failure($"Telling another plugin that ship {ship}'s CUSTOM was switched off", e);
            }
        }
    }
}
