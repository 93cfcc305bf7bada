using Photon.Pun;
using UnityEngine;

namespace VoidCrewShipCustomizer {
    // While a run uses a CUSTOM loadout, progression is paused: no XP, rewards, quest progress, stats or
    // achievements, until the run is over.
    internal static class ProgressionGuard {

        private static bool _hostRun;          // this game started the run with a CUSTOM loadout
        private static bool _hostRunAnnounced; // ...and that has been shared with the room
        private static bool _roomRun;          // the room says the run uses a CUSTOM loadout

        private static string _rememberedRun;  // the session already handed to the loadout store

        private static GameSession _runSession; // the run's session (null = not known yet)
        private static bool _leftRoom;
        private static bool _sessionGone;

        public static bool Active {
            get { return _hostRun || _roomRun; }
        }

        public static void SetHostRun(bool customRun) {
            // changed is true only when going from off to on, so repeated calls or clearing the
            // flag do not log the pause again.
            bool changed = customRun && !_hostRun;
            _hostRun = customRun;
            // Clearing these makes Poll share the new run's session id again and hand it to the
            // loadout store again.
            _hostRunAnnounced = false;
            _rememberedRun = null;
            // The room is told at once without a run id; Poll adds the id once the session is
            // known.
            RoomSync.SetRun(customRun, null);

            if (changed)
                Log.Info("Progression is paused for this run because it uses a CUSTOM loadout (no XP, rewards, quest progress, stats or achievements).");
        }

        public static void OnHubLoaded() {
            if (Active)
                Log.Info("Back in the hub: progression is on again.");

            Reset();
            // Only the master client clears the room's flag. Other clients just reset their own
            // state.
            if (PhotonNetwork.IsMasterClient)
                RoomSync.SetRun(false, null);
        }

        // A room change does not end a CUSTOM run by itself; Poll() checks later whether its mission is over.
        public static void OnRoomChanged() {
            if (!Active)
                Reset();
            else
                _leftRoom = true;
        }

        private static void Reset() {
            _hostRun = false;
            _roomRun = false;
            _hostRunAnnounced = false;
            _rememberedRun = null;
            _runSession = null;
            _leftRoom = false;
            _sessionGone = false;
        }

        // Ends the pause once the local game is back in the hub or, after a room change, the run's mission has
        // gone or been replaced. Also picks up a CUSTOM run from the room and, on the host, shares its own.
        public static void Poll() {
            bool inHub;
            GameSession session;
            try {
                if (GameSessionManager.Instance == null) {
                    // The session manager is gone: after a room change, take the mission as gone with it.
                    if (_leftRoom)
                        _sessionGone = true;
                    return;
                }
                inHub = GameSessionManager.InHub;
                session = GameSessionManager.ActiveSession;
            }
            catch {
                return;
            }

            if (_leftRoom) {
                if (session == null)
                    _sessionGone = true;
                // With a remembered session, any different session ends the run. Without one, a
                // session must come back after being gone. Example: leave the room, see a null
                // session, then a new session on a later poll: the run is over.
                bool missionOver = session != null && (_runSession != null ? session != _runSession : _sessionGone);
                if (inHub || missionOver) {
                    Log.Info("The CUSTOM run's mission is over: progression is on again.");
                    Reset();
                }
            }
            if (inHub || session == null)
                return;

            // Remember this run's own mission.
            if (Active && !_leftRoom && _runSession == null)
                _runSession = session;

            // Pause too when the room says this mission is a CUSTOM run (by run id, else by the plain flag).
            if (!_roomRun && RoomSaysCustomRun(session.GameSessionID)) {
                _roomRun = true;
                Log.Info("This mission was started with a CUSTOM loadout, so your progression is paused until you are back in the hub.");
            }

            // Only the host stores and announces the run; other clients only follow the room.
            if (!PhotonNetwork.IsMasterClient || !Active)
                return;

            // As soon as the run's session is known, let the loadout store remember this CUSTOM run.
            if (!string.IsNullOrEmpty(session.GameSessionID) && session.GameSessionID != _rememberedRun) {
                _rememberedRun = session.GameSessionID;
                LoadoutStore.RememberCustomRun(session.GameSessionID);
            }

            if (!_hostRunAnnounced && !string.IsNullOrEmpty(session.GameSessionID)) {
                _hostRunAnnounced = true;
                RoomSync.SetRun(true, session.GameSessionID);
            }
        }

        private static bool RoomSaysCustomRun(string sessionId) {
            object id;
            // Hosts on protocol 3 or later publish the run id. Matching it against this session
            // stops an old run's flag from pausing another mission, and an empty session id never
            // matches.
            if (RoomSync.HostProtocol() >= RoomSync.RunIdProtocol && RoomSync.TryGet("SC_RunId", out id) && id is string s)
                return !string.IsNullOrEmpty(sessionId) && s == sessionId;

            object run;
            return RoomSync.TryGet("SC_Run", out run) && run is bool && (bool)run;
        }

        // True when the caller must skip what the game is about to do because this run is a CUSTOM run.
        public static bool Block(string what) {
            if (!Active)
                return false;

            Log.InfoOnce("blocked " + what, "Skipped " + what + " because this run uses a CUSTOM loadout.");
            return true;
        }
    }
}
