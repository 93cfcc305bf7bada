using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// Marks hosted rooms with the game's [mod_session] tag, which the game's modding guidelines
    /// ask for from mods that change the session. Once the game is ready, it also polls the room's
    /// customizer info, the progression pause and the fabricator's CUSTOM level four times a second.
    /// </summary>
    internal sealed class CustomizerRuntime : MonoBehaviour
    {
        /// <summary>
        /// Four polls a second; the timer runs on unscaled time so a paused or slowed game clock
        /// keeps the refresh going.
        /// </summary>
        private const float PollSeconds = 0.25f;

        private float _nextPoll;

        public static bool GameReady;

        private void Start()
        {
            // Without the game's loadout support nothing here changes the session, so the room is
            // left unmarked.
            if (!CustomLoadouts.Available) return;

            try
            {
                ModdingUtils.RegisterSessionMod();
                Log.Info("Rooms you host are marked [mod_session] (the game's tag for mods that change " +
                         "the session), as Void Crew's modding guidelines ask.");
            }
            catch (Exception ex)
            {
                Log.Failure("Marking hosted rooms as [mod_session]", ex);
            }
        }

        private void Update()
        {
            // Writes the CUSTOM loadouts once edits have settled; cheap while there are none.
            LoadoutStore.Flush(false);

            // Nothing polls until GameReady is set, because the room and loadout state the polls
            // read may not exist before then.
            if (!GameReady || Time.unscaledTime < _nextPoll) return;
            // The next poll is scheduled before the work runs, so a poll that throws still waits a
            // full interval instead of retrying every frame.
            _nextPoll = Time.unscaledTime + PollSeconds;

            // Each poll has its own try block so a failure in one still lets the other two run on
            // the same tick.
            try { RoomSync.Poll(); }
            catch (Exception ex) { Log.Failure("Reading the room's ship customizer info", ex); }

            try { ProgressionGuard.Poll(); }
            catch (Exception ex) { Log.Failure("Updating the progression pause", ex); }

            try { CustomLoadouts.ApplyFabricatorLevels(); }
            catch (Exception ex) { Log.Failure("Setting the fabricator's CUSTOM level", ex); }
        }

        // Edits not yet written are written before the game closes.
        private void OnApplicationQuit()
        {
            LoadoutStore.Flush(true);
        }
    }

    /// <summary>
    /// Reads Void Crew Fleet, if it is installed and enabled. There is no hard reference: Fleet's
    /// public FleetApi is found by reflection, so the same build runs alone and next to it.
    /// </summary>
    internal static class FleetLink
    {
        public const string PluginGuid = "com.dalvevel.voidcrew.fleet";
        private const string ApiTypeName = "VoidCrewFleet.FleetApi";
        private const int ApiVersion = 1;

        /// <summary>
        /// Look runs its discovery once; after that the cached fields answer every query, even if
        /// Fleet later changes.
        /// </summary>
        private static bool _looked;
        private static bool _running;
        private static bool _readsShip2Alloys;

        // Fleet's public API used through reflection.
        private static MethodInfo _isTeamMatch;
        private static MethodInfo _teamOfShip;
        private static MethodInfo _canEditShip;
        private static MethodInfo _shipColor;
        private static MethodInfo _rulesActive;
        private static MethodInfo _tierAllowed;
        private static MethodInfo _categoryAllowed;
        private static MethodInfo _itemAllowed;
        private static MethodInfo _fabricatorMaxLevel;
        private static MethodInfo _maxStartAlloys;
        private static MethodInfo _shipCount;
        private static MethodInfo _hullOfShip;
        private static MethodInfo _shipName;

        /// <summary>
        /// True when the linked Fleet says it reads Ship 2's saved CUSTOM loadout and cargo alloys.
        /// </summary>
        public static bool ReadsShip2Alloys
        {
            get { Look(); return _readsShip2Alloys; }
        }

        /// <summary>
        /// True while Fleet is installed and turned on here and the room's host runs it too.
        /// </summary>
        public static bool Running
        {
            get
            {
                Look();
                // Fleet must run on both ends; a client with Fleet in a host room without it acts
                // as if Fleet were absent.
                return _running && RoomSync.HostRunsFleet();
            }
        }

        /// <summary>True when Fleet is installed and turned on on this client, whatever the host
        /// runs.</summary>
        public static bool RunningHere
        {
            get { Look(); return _running; }
        }

        /// <summary>True when the linked Fleet's API can say how many ships there are, so
        /// loadouts can be chosen for every ship.</summary>
        public static bool KnowsManyShips
        {
            get { Look(); return _shipCount != null; }
        }

        /// <summary>How many player ships this room has: 1 without Fleet, 2 with a Fleet that
        /// cannot say, otherwise Fleet's count, at most 6.</summary>
        public static int ShipCount
        {
            get
            {
                // Without Fleet there is only one ship; a Fleet that cannot count is assumed to
                // add exactly one more.
                if (!Running) return 1;
                if (_shipCount == null) return 2;
                // Fleet's count is clamped to 1..6, so a reply of 0 gives 1 and a reply of 9 gives
                // 6; a failed call falls back to 1.
                return Math.Max(1, Math.Min(Call(_shipCount, 1), CustomLoadouts.MaxShips));
            }
        }

        /// <summary>The hull that a ship is built on, as Fleet records it, or an empty GUID when
        /// Fleet can't say.</summary>
        public static GUIDUnion HullOfShip(int ship)
        {
            if (!Running || _hullOfShip == null) return GUIDUnion.Empty();
            return Call(_hullOfShip, GUIDUnion.Empty(), ship);
        }

        /// <summary>A ship's name as Fleet writes it, else its team's name and number, else SHIP
        /// and its number.</summary>
        public static string ShipName(int ship)
        {
            if (Running && _shipName != null)
            {
                string fromFleet = Call(_shipName, (string)null, ship);
                if (!string.IsNullOrEmpty(fromFleet)) return fromFleet;
            }
            string team = TeamNameOfShip(ship);
            // Team ships are numbered within their team: ships 1 and 2 become "RED 1"/"BLUE 1",
            // ships 3 and 4 "RED 2"/"BLUE 2", depending on what TeamOfShip returns.
            return team == null ? "SHIP " + ship : team + " " + ((ship + 1) / 2);
        }

        private static void Look()
        {
            // Before the game is ready, _looked stays false so discovery is retried later rather
            // than settling on a half-loaded plugin list.
            if (_looked || !CustomizerRuntime.GameReady) return;
            // Set before the work so a failure below is never retried every frame.
            _looked = true;

            try
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out info) || info == null)
                {
                    Log.Verbose("Void Crew Fleet is not installed, so everything for a second ship stays off.");
                    return;
                }

                if (!FleetTurnedOn(info))
                {
                    Log.Info("Void Crew Fleet is turned off in its config, so everything for a second ship stays off.");
                    return;
                }

                _running = true;
                LinkApi(info);
            }
            catch (Exception ex)
            {
                // Clearing the team-match handle makes IsTeamMatch read false after a failed link,
                // even if _running was already set.
                _isTeamMatch = null;
                Log.Failure("Looking for Void Crew Fleet", ex);
            }
        }

        private static bool FleetTurnedOn(PluginInfo info)
        {
            // A plugin with no instance yet cannot be asked for its config, so it is counted as
            // on.
            if (info.Instance == null) return true;
            BepInEx.Configuration.ConfigEntry<bool> enabled;
            // A missing "Enabled" entry counts as on; only an entry that exists and is false turns
            // Fleet off here.
            return !info.Instance.Config.TryGetEntry("General", "Enabled", out enabled) || enabled.Value;
        }

        private static void LinkApi(PluginInfo info)
        {
            Type api = FindApi(info);
            FieldInfo version = api == null ? null : api.GetField("ApiVersion", BindingFlags.Public | BindingFlags.Static);
            // An older Fleet still leaves _running true, so Running and ShipCount keep working
            // while every rule handle stays null.
            if (version == null || (int)version.GetValue(null) < ApiVersion)
            {
                Log.Info("Void Crew Fleet is running without its team rules (an older Fleet): every player may change " +
                         "both ships' CUSTOM loadouts.");
                return;
            }

            _readsShip2Alloys = Flag(api, "ReadsShip2Alloys");

            // Rules and extra ships are bound before the team members are checked, so a Fleet
            // missing a team member still keeps its rules and ship count.
            LinkRules(api);
            LinkShips(api);

            PropertyInfo teamMatch = api.GetProperty("IsTeamMatch", BindingFlags.Public | BindingFlags.Static);
            MethodInfo teamOfShip = api.GetMethod("TeamOfShip", new[] { typeof(int) });
            MethodInfo canEditShip = api.GetMethod("CanEditShip", new[] { typeof(int), typeof(int) });
            MethodInfo shipColor = api.GetMethod("ShipColor", new[] { typeof(int) });
            // The return types are checked too, because Call silently returns its fallback when a
            // reply has the wrong type.
            if (teamMatch == null || teamMatch.GetGetMethod() == null || teamOfShip == null ||
                canEditShip == null || shipColor == null || canEditShip.ReturnType != typeof(bool) ||
                shipColor.ReturnType != typeof(Color))
            {
                Log.Warn("Void Crew Fleet's team rules are missing members, so they don't apply to CUSTOM.");
                return;
            }

            _teamOfShip = teamOfShip;
            _canEditShip = canEditShip;
            _shipColor = shipColor;
            // _isTeamMatch is assigned last, so IsTeamMatch cannot turn true while the other team
            // handles are still unset.
            _isTeamMatch = teamMatch.GetGetMethod();
            EventInfo teamsChanged = api.GetEvent("TeamsChanged", BindingFlags.Public | BindingFlags.Static);
            if (teamsChanged != null)
                teamsChanged.AddEventHandler(null, (Action)OnTeamsChanged);
            Log.Info("Void Crew Fleet found: in a Fleet Battle, only a ship's own team can change its CUSTOM loadout.");
        }

        /// <summary>
        /// Fleet's match rules — the tier, category and item bans and the fabricator and alloy
        /// caps — bound on their own so a Fleet whose API predates them keeps its team rules.
        /// </summary>
        private static void LinkRules(Type api)
        {
            MethodInfo rulesActive = Getter(api, "ShipRulesActive", typeof(bool));
            MethodInfo tierAllowed = api.GetMethod("IsTierAllowed", new[] { typeof(int) });
            MethodInfo categoryAllowed = api.GetMethod("IsCategoryAllowed", new[] { typeof(string) });
            MethodInfo itemAllowed = api.GetMethod("IsItemAllowed", new[] { typeof(string) });
            MethodInfo fabricatorMaxLevel = Getter(api, "FabricatorMaxLevel", typeof(int));
            MethodInfo maxStartAlloys = Getter(api, "MaxStartAlloys", typeof(int));
            // This group is all or nothing: one missing member leaves every rule unbound and every
            // Is...Allowed answering true.
            if (rulesActive == null || tierAllowed == null || categoryAllowed == null || itemAllowed == null ||
                fabricatorMaxLevel == null || maxStartAlloys == null)
                return;
            if (tierAllowed.ReturnType != typeof(bool) || categoryAllowed.ReturnType != typeof(bool) ||
                itemAllowed.ReturnType != typeof(bool))
                return;
            _tierAllowed = tierAllowed;
            _categoryAllowed = categoryAllowed;
            _itemAllowed = itemAllowed;
            _fabricatorMaxLevel = fabricatorMaxLevel;
            _maxStartAlloys = maxStartAlloys;
            // ShipRulesActive gates on _rulesActive, so setting it after the other handles means
            // the rules never read as active while one is still unset.
            _rulesActive = rulesActive; // last: ShipRulesActive keys on it
            EventInfo rulesChanged = api.GetEvent("ShipRulesChanged", BindingFlags.Public | BindingFlags.Static);
            if (rulesChanged != null)
                rulesChanged.AddEventHandler(null, (Action)OnRulesChanged);
            Log.Info("Void Crew Fleet's match rules are linked: in a Fleet Battle, CUSTOM ships keep to them.");
        }

        /// <summary>
        /// Fleet's ship 3 to 6 through a third reflection table, bound on its own so a Fleet whose
        /// API predates them keeps Fleet Battles for two ships.
        /// </summary>
        private static void LinkShips(Type api)
        {
            MethodInfo shipCount = Getter(api, "ShipCount", typeof(int));
            if (shipCount == null) return;
            MethodInfo hullOfShip = api.GetMethod("HullOfShip", new[] { typeof(int) });
            MethodInfo shipName = api.GetMethod("ShipName", new[] { typeof(int) });
            // HullOfShip and ShipName are optional inside this group; a wrong return type just
            // drops that one member.
            _hullOfShip = hullOfShip != null && hullOfShip.ReturnType == typeof(GUIDUnion) ? hullOfShip : null;
            _shipName = shipName != null && shipName.ReturnType == typeof(string) ? shipName : null;
            _shipCount = shipCount; // last: KnowsManyShips keys on it
            EventInfo shipsChanged = api.GetEvent("ShipsChanged", BindingFlags.Public | BindingFlags.Static);
            // The event type is checked so that attaching an Action handler cannot fail at
            // AddEventHandler.
            if (shipsChanged != null && shipsChanged.EventHandlerType == typeof(Action))
                shipsChanged.AddEventHandler(null, (Action)OnShipsChanged);
            Log.Info("Void Crew Fleet knows ships 3 to 6: every player ship it adds can use CUSTOM.");
        }

        /// <summary>A public static property's getter of the given type, or null.</summary>
        private static MethodInfo Getter(Type api, string name, Type type)
        {
            PropertyInfo property = api.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            MethodInfo getter = property == null ? null : property.GetGetMethod();
            // The getter's return type must match exactly; a property of another type counts as
            // absent.
            return getter != null && getter.ReturnType == type ? getter : null;
        }

        /// <summary>
        /// A property is tried first, then a field of the same name; anything else, or a non-bool,
        /// reads as false.
        /// </summary>
        private static bool Flag(Type api, string name)
        {
            PropertyInfo property = api.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            if (property != null && property.PropertyType == typeof(bool))
                return (bool)property.GetValue(null, null);
            FieldInfo field = api.GetField(name, BindingFlags.Public | BindingFlags.Static);
            return field != null && field.FieldType == typeof(bool) && (bool)field.GetValue(null);
        }

        private static Type FindApi(PluginInfo info)
        {
            // Fleet's own assembly is searched first; every loaded assembly is the fallback for an
            // API kept in another assembly.
            if (info.Instance != null)
            {
                Type api = info.Instance.GetType().Assembly.GetType(ApiTypeName, false);
                if (api != null) return api;
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type api;
                // An assembly that throws while being searched is skipped rather than aborting the
                // search.
                try { api = assembly.GetType(ApiTypeName, false); } catch { continue; }
                if (api != null) return api;
            }
            return null;
        }

        /// <summary>The teams changed: CUSTOM is refreshed, the choices are shared again and the
        /// terminal is redrawn as for a remote loadout change.</summary>
        private static void OnTeamsChanged()
        {
            try
            {
                CustomLoadouts.RefreshAll();
                // Editing rights depend on team, so choices already made are shared again under
                // the new teams.
                CustomLoadouts.ShareChoicesAgain();
                TerminalUi.OnLoadoutChangedRemotely();
            }
            catch (Exception ex) { Log.Failure("Redrawing the terminal after the teams changed", ex); }
        }

        /// <summary>The host changed a match rule: CUSTOM gains or loses choices at once.</summary>
        private static void OnRulesChanged()
        {
            try
            {
                CustomLoadouts.RefreshAll();
                TerminalUi.OnLoadoutChangedRemotely();
            }
            catch (Exception ex) { Log.Failure("Redrawing the terminal after the match rules changed", ex); }
        }

        /// <summary>Fleet added or removed a player ship: CUSTOM follows.</summary>
        private static void OnShipsChanged()
        {
            try { CustomLoadouts.OnShipsChanged(); }
            catch (Exception ex) { Log.Failure("Updating CUSTOM after the room's ships changed", ex); }
        }

        /// <summary>
        /// True only in a Fleet Battle, with Fleet present: only then do teams exist that a second
        /// ship's loadout must respect.
        /// </summary>
        public static bool IsTeamMatch
        {
            get { return Running && _isTeamMatch != null && Call(_isTeamMatch, false); }
        }

        /// <summary>
        /// May this player change this ship's loadout? Fleet decides while it runs with its team
        /// rules; otherwise everyone may.
        /// </summary>
        public static bool CanEditShip(int actorNumber, int ship)
        {
            // Anything short of a linked, running Fleet lets every player edit; a failed call also
            // answers true.
            return !Running || _canEditShip == null || Call(_canEditShip, true, actorNumber, ship);
        }

        /// <summary>"RED" or "BLUE" for that ship's team, or null outside a Fleet Battle / for an
        /// old Fleet.</summary>
        public static string TeamNameOfShip(int ship)
        {
            if (!Running || _teamOfShip == null) return null;
            // Only 1 and 0 name a team; -1, the fallback on failure, and any other value mean no
            // team.
            switch (Call(_teamOfShip, -1, ship))
            {
                case 1: return "RED";
                case 0: return "BLUE";
                default: return null;
            }
        }

        /// <summary>Fleet's team colour for that ship, or null when it gives none.</summary>
        public static Color? ShipColor(int ship)
        {
            if (!Running || _shipColor == null) return null;
            Color colour = Call(_shipColor, Color.clear, ship);
            // Fully transparent means Fleet gave no colour, and the fallback Color.clear also
            // lands here.
            return colour.a > 0f ? colour : (Color?)null;
        }

        /// <summary>True while Fleet's match rules are in force in this room.</summary>
        public static bool ShipRulesActive
        {
            get { return Running && _rulesActive != null && Call(_rulesActive, false); }
        }

        public static bool IsTierAllowed(int tier)
        {
            // These three do not check Running; they are only consulted while ShipRulesActive, and
            // with no handle everything is allowed.
            return _tierAllowed == null || Call(_tierAllowed, true, tier);
        }

        public static bool IsCategoryAllowed(string category)
        {
            return _categoryAllowed == null || Call(_categoryAllowed, true, category);
        }

        public static bool IsItemAllowed(string code)
        {
            return _itemAllowed == null || Call(_itemAllowed, true, code);
        }

        /// <summary>The highest CUSTOM fabricator level the rules allow; 2 when the API predates
        /// it.</summary>
        public static int FabricatorMaxLevel
        {
            // A failed call returns 2 too, the same cap as an older API.
            get { return _fabricatorMaxLevel == null ? HullConfig.MaxFabricatorLevel : Call(_fabricatorMaxLevel, HullConfig.MaxFabricatorLevel); }
        }

        /// <summary>The most resource alloys a ship may take off the loadout screen; unlimited when
        /// the API predates it.</summary>
        public static int MaxStartAlloys
        {
            get { return _maxStartAlloys == null ? int.MaxValue : Call(_maxStartAlloys, int.MaxValue); }
        }

        /// <summary>
        /// Never throws: a thrown call or a reply of another type both give the fallback, which
        /// every caller picks as its permissive or default answer.
        /// </summary>
        private static T Call<T>(MethodInfo method, T fallback, params object[] args)
        {
            try
            {
                object value = method.Invoke(null, args);
                // A null return, e.g. from ShipName, also counts as not a T and gives the
                // fallback.
                return value is T ? (T)value : fallback;
            }
            catch (Exception ex)
            {
                Log.Verbose("Void Crew Fleet's " + method.Name + " failed: " + ex.Message);
                return fallback;
            }
        }
    }
}
