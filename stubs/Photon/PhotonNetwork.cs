// Stand-in for PUN's PhotonNetwork (Photon.Pun): the one room this process is in, its players
// and the master client. The start joins a room with JoinRoom (a stand-in method): without a
// relay address the process is alone in its own room as its master client; with one ("host:
// port") it joins the room kept by a small relay on that address (see Relay.cs), which the
// first process to join starts inside itself. Local changes apply at once and go to the relay;
// the other players' changes arrive on a background thread and are applied on the main thread
// once per frame, from UnityEngine.PlayerLoop.AfterUpdate.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;
using Photon.Realtime;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly Player Local = new Player(-1, "", true);
        private static Room _room;
        private static RelayLink _link;
        private static bool _hooked;

        /// <summary>What arrived from the relay, waiting for the main thread; a null message means the link was lost.</summary>
        private static readonly ConcurrentQueue<KeyValuePair<RelayLink, JObject>> Inbox = new ConcurrentQueue<KeyValuePair<RelayLink, JObject>>();

        /// <summary>
        /// Our own changes the relay has not sent back yet, per (target, key): until it has, older
        /// values for that key are not applied over ours. Target 0 is the room's properties,
        /// RoomOpenTarget its IsOpen, any other an actor's properties.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<int, string>, int> Pending = new Dictionary<KeyValuePair<int, string>, int>();
        private const int RoomOpenTarget = -1;
        private const string RoomOpenKey = "IsOpen";

        public static bool InRoom => _room != null;
        public static Room CurrentRoom => _room;

        /// <summary>This process's player; it exists outside a room too (actor -1), keeping its properties.</summary>
        public static Player LocalPlayer => Local;
        public static string NickName => Local.NickName;

        public static bool IsMasterClient => _room != null && _room.MasterActor == Local.ActorNumber;

        public static Player MasterClient =>
            _room != null && _room.Players.TryGetValue(_room.MasterActor, out var master) ? master : null;

        /// <summary>Everyone in the room, by actor number; empty outside a room.</summary>
        public static Player[] PlayerList => _room == null ? new Player[0] : _room.PlayerArray;
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        /// <summary>Milliseconds on a clock that every process on this machine shares.</summary>
        public static int ServerTimestamp => Environment.TickCount;

        /// <summary>
        /// Stand-in API for the start: joins the named room as nickName, leaving any room first.
        /// With no relay address the process is alone in its own room, as its master client
        /// (actor 1). With a relay address ("host:port") it joins through the relay there,
        /// starting it inside this process when nobody listens on that address yet. Throws when
        /// the relay can't be reached or refuses the join (a closed room).
        /// </summary>
        public static void JoinRoom(string roomName, string relayAddress, string nickName)
        {
            if (string.IsNullOrEmpty(roomName)) throw new ArgumentException("a room needs a name", nameof(roomName));
            if (_room != null) LeaveRoom();
            Hook();
            Local.NickName = nickName ?? "";

            if (string.IsNullOrEmpty(relayAddress))
            {
                var room = new Room(roomName);
                Enter(room, 1, 1);
                return;
            }

            var link = RelayLink.Connect(relayAddress);
            try
            {
                link.Send(new JObject
                {
                    ["t"] = "join", ["room"] = roomName, ["nick"] = Local.NickName,
                    ["props"] = Wire.ToJson(Local.CustomProperties),
                });
                var reply = link.ReadReply(10000);
                if ((string)reply["t"] == "refused")
                    throw new InvalidOperationException("Could not join the room '" + roomName + "': " + (string)reply["reason"]);
                if ((string)reply["t"] != "joined") throw new InvalidOperationException("The relay answered the join with " + reply);

                var joined = new Room((string)reply["room"]) { Open = (bool)reply["open"] };
                Wire.Apply(joined.CustomProperties, (JObject)reply["props"]);
                int actor = (int)reply["actor"];
                foreach (JObject entry in (JArray)reply["players"])
                {
                    int number = (int)entry["actor"];
                    if (number == actor) continue;
                    AddPlayer(joined, entry);
                }
                _link = link;
                Enter(joined, actor, (int)reply["master"]);
                link.StartReading(message => Inbox.Enqueue(new KeyValuePair<RelayLink, JObject>(link, message)));
            }
            catch
            {
                link.Close();
                throw;
            }
        }

        /// <summary>Leaves the current room: the others see this player gone.</summary>
        public static bool LeaveRoom()
        {
            if (_room == null) return false;
            if (_link != null)
            {
                _link.Send(new JObject { ["t"] = "leave" });
                _link.Close();
                _link = null;
            }
            Forget();
            return true;
        }

        private static void Enter(Room room, int actor, int master)
        {
            Local.ActorNumber = actor;
            Local.Room = room;
            room.Players[actor] = Local;
            room.MasterActor = master;
            Pending.Clear();
            _room = room;
        }

        private static void Forget()
        {
            if (_room != null)
                foreach (var player in _room.Players.Values) player.Room = null;
            _room = null;
            Local.ActorNumber = -1;
            Pending.Clear();
        }

        private static void AddPlayer(Room room, JObject entry)
        {
            var player = new Player((int)entry["actor"], (string)entry["nick"], false) { Room = room };
            Wire.Apply(player.CustomProperties, (JObject)entry["props"]);
            room.Players[player.ActorNumber] = player;
        }

        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            UnityEngine.PlayerLoop.AfterUpdate += Dispatch;
            // A process that ends leaves its room: the relay sees the link close.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => _link?.Close();
        }

        internal static bool SetPlayerProperties(Player player, Hashtable properties)
        {
            Wire.Check(properties);
            if (player.IsLocal && _room == null)
            {
                // Outside a room the local player keeps them, and takes them into the next room.
                Wire.Apply(player.CustomProperties, properties);
                return true;
            }
            if (player.Room == null || player.Room != _room) return false;
            Wire.Apply(player.CustomProperties, properties);
            Share(player.ActorNumber, properties);
            return true;
        }

        internal static bool SetRoomProperties(Room room, Hashtable properties)
        {
            Wire.Check(properties);
            if (room != _room) return false;
            Wire.Apply(room.CustomProperties, properties);
            Share(0, properties);
            return true;
        }

        internal static void SetRoomOpen(Room room, bool open)
        {
            if (room != _room || room.Open == open) return;
            room.Open = open;
            if (_link == null) return;
            Expect(RoomOpenTarget, RoomOpenKey);
            _link.Send(new JObject { ["t"] = "open", ["value"] = open });
        }

        private static void Share(int target, Hashtable properties)
        {
            if (_link == null || properties.Count == 0) return;
            foreach (var key in properties.Keys) Expect(target, (string)key);
            _link.Send(new JObject { ["t"] = "props", ["target"] = target, ["props"] = Wire.ToJson(properties) });
        }

        private static void Expect(int target, string key)
        {
            var id = new KeyValuePair<int, string>(target, key);
            Pending.TryGetValue(id, out var count);
            Pending[id] = count + 1;
        }

        /// <summary>
        /// True when a value for that key from the relay should be applied: never while an own
        /// change of it is still on its way (the relay ordered that one later), and an own change
        /// coming back counts as arrived.
        /// </summary>
        private static bool Settle(int target, string key, bool own)
        {
            var id = new KeyValuePair<int, string>(target, key);
            Pending.TryGetValue(id, out var count);
            if (own && count > 0)
            {
                count--;
                if (count == 0) Pending.Remove(id); else Pending[id] = count;
            }
            return count == 0;
        }

        /// <summary>Applies what arrived from the relay; run on the main thread once per frame.</summary>
        private static void Dispatch()
        {
            while (Inbox.TryDequeue(out var item))
            {
                if (item.Key != _link || _room == null) continue;
                var message = item.Value;
                if (message == null)
                {
                    UnityEngine.Debug.LogWarning("Photon: the connection to the relay was lost, so this player left the room '" + _room.Name + "'.");
                    _link.Close();
                    _link = null;
                    Forget();
                    continue;
                }
                Apply(message);
            }
        }

        private static void Apply(JObject message)
        {
            bool own = (bool?)message["own"] ?? false;
            switch ((string)message["t"])
            {
                case "props":
                {
                    int target = (int)message["target"];
                    Hashtable properties = null;
                    if (target == 0) properties = _room.CustomProperties;
                    else if (_room.Players.TryGetValue(target, out var player)) properties = player.CustomProperties;
                    foreach (var property in (JObject)message["props"])
                        if (Settle(target, property.Key, own) && properties != null)
                            Wire.Set(properties, property.Key, Wire.FromJson(property.Value));
                    break;
                }
                case "open":
                    if (Settle(RoomOpenTarget, RoomOpenKey, own)) _room.Open = (bool)message["value"];
                    break;
                case "enter":
                    AddPlayer(_room, (JObject)message["player"]);
                    break;
                case "left":
                {
                    if (_room.Players.TryGetValue((int)message["actor"], out var gone))
                    {
                        _room.Players.Remove(gone.ActorNumber);
                        gone.Room = null;
                    }
                    _room.MasterActor = (int)message["master"];
                    break;
                }
            }
        }
    }

    /// <summary>A networked object's id; each view gets a new one when it is created.</summary>
    public class PhotonView : UnityEngine.MonoBehaviour
    {
        private static int _lastId;
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();

        public PhotonView()
        {
            ViewID = ++_lastId;
            Views[ViewID] = this;
        }

        public int ViewID { get; }

        /// <summary>The live view with that id, or null.</summary>
        public static PhotonView Find(int viewID)
        {
            if (!Views.TryGetValue(viewID, out var view)) return null;
            if (view != null) return view;
            // Destroyed since: forgotten.
            Views.Remove(viewID);
            return null;
        }
    }
}
