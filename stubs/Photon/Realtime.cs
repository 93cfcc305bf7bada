// Stand-in for Photon Realtime's Player and Room (Photon.Realtime): a player of the current
// room and the room itself, each with custom properties. Setting properties applies them here
// at once and, in a room joined through a relay, sends them to every other player (see
// PhotonNetwork). A property set to null is removed.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        /// <summary>The room this player is in; null for the local player outside a room.</summary>
        internal Room Room;

        internal Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName ?? "";
            IsLocal = isLocal;
        }

        /// <summary>The player's number in the room: 1 for the first to join, and up; -1 outside a room.</summary>
        public int ActorNumber { get; internal set; }
        public string NickName { get; internal set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => Room != null && Room == PhotonNetwork.CurrentRoom && Room.MasterActor == ActorNumber;
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Sets (or with null removes) this player's properties for everyone in the room.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) => PhotonNetwork.SetPlayerProperties(this, propertiesToSet);
    }

    public class Room
    {
        internal readonly SortedDictionary<int, Player> Players = new SortedDictionary<int, Player>();
        internal int MasterActor;
        internal bool Open = true;

        internal Room(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>Whether new players may join; setting it changes it for everyone in the room.</summary>
        public bool IsOpen
        {
            get => Open;
            set => PhotonNetwork.SetRoomOpen(this, value);
        }

        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Sets (or with null removes) the room's properties for everyone in it.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) => PhotonNetwork.SetRoomProperties(this, propertiesToSet);

        internal Player[] PlayerArray => Players.Values.ToArray();
    }
}
