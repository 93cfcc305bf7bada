using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace VoidCrewShipCustomizer
{
    // A run that uses a CUSTOM loadout pauses progression: no XP, rewards, quest progress, stats or
    // achievements. The host's marker is shared with the other players through the room
    // properties, so joiners pause too. The marks are forgotten back in the hub or in a new room.
    internal static class ProgressionGuard
    {
        public static bool Active => _hostRun || _roomRun;

        // the host's own customized run
        private static bool _hostRun;

        // the host's run has been announced to the room with its session id
        private static bool _hostRunAnnounced;

        // joined a CUSTOM run through the room properties
        private static bool _roomRun;

        // host only: the session id already handed to the loadout store as a custom run
        private static string _rememberedRun;

        public static void SetHostRun(bool customRun)
        {
            // Only a change from off to on logs, so setting it again does not repeat the message.
            bool turnedOn = customRun && !_hostRun;
            _hostRun = customRun;
            // The announcement and the remembered id are dropped so Poll sends the next session id
            // afresh.
            _hostRunAnnounced = false;
            _rememberedRun = null;
            // The room marker goes out with no session id; Poll names the run once the session
            // exists.
            RoomSync.SetRun(customRun, null);
            if (turnedOn)
                Log.Info("Progression is paused for this run because it uses a CUSTOM loadout (no XP, rewards, "
                         + "quest progress, stats or achievements).");
        }

        // back in the hub: everything the run wrote was already on disk
        public static void OnHubLoaded()
        {
            if (Active) Log.Info("Back in the hub: progression is on again.");
            Reset();
            // the host clears the room's marker
            if (PhotonNetwork.IsMasterClient)
                RoomSync.SetRun(false, null);
        }

        // a new room (quick-joining another lobby after a run): last run's pause ends with it
        public static void OnRoomChanged()
        {
            if (Active) Log.Info("Left the CUSTOM run's room: progression is on again.");
            Reset();
        }

        private static void Reset()
        {
            _hostRun = false;
            _roomRun = false;
            _hostRunAnnounced = false;
            _rememberedRun = null;
        }

        // Called while a run is loading or live: picks up a CUSTOM run from the room properties,
        // and on the host remembers the run and announces it to the room once its session exists.
        public static void Poll()
        {
            GameSession session;
            try
            {
                // Every lookup is guarded because the session manager may not exist yet or may
                // throw while a scene loads.
                if (GameSessionManager.Instance == null) return;
                if (GameSessionManager.InHub) return;
                session = GameSessionManager.ActiveSession;
            }
            catch
            {
                return;
            }
            if (session == null) return;

            // The room mark is sticky until Reset; a marker removed mid-run does not resume
            // progression.
            if (!_roomRun && RoomSaysCustomRun(session.GameSessionID))
            {
                _roomRun = true;
                Log.Info("This mission was started with a CUSTOM loadout, so your progression is paused until "
                         + "you are back in the hub.");
            }

            // Joiners stop here; only the host records and announces the run.
            if (!PhotonNetwork.IsMasterClient || !Active) return;
            // Compared against the last id so the store is written once per session, not every
            // poll.
            if (!string.IsNullOrEmpty(session.GameSessionID) && session.GameSessionID != _rememberedRun)
            {
                _rememberedRun = session.GameSessionID;
                LoadoutStore.RememberCustomRun(session.GameSessionID);
            }
            if (!_hostRunAnnounced && !string.IsNullOrEmpty(session.GameSessionID))
            {
                _hostRunAnnounced = true;
                RoomSync.SetRun(true, session.GameSessionID);
            }
        }

        private static bool RoomSaysCustomRun(string sessionId)
        {
            object id;
            if (RoomSync.TryGet("SC_RunId", out id) && id is string)
                return !string.IsNullOrEmpty(sessionId) && (string)id == sessionId;
            // an older client's marker, which named no run
            object legacy;
            // Used only when no run id is present; a bare true pauses any run in that room.
            return RoomSync.TryGet("SC_Run", out legacy) && legacy is bool && (bool)legacy;
        }

        public static bool Block(string what)
        {
            // Blocked calls log once per kind, not on every call.
            if (!Active) return false;
            Log.InfoOnce("blocked " + what, "Skipped " + what + " because this run uses a CUSTOM loadout.");
            return true;
        }
    }
}
