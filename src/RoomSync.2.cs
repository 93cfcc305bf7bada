using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using CG.Game;
using CG.Profile;
using Gameplay.Hub;
using ResourceAssets;

namespace VoidCrewShipCustomizer
{
    // How players in a multiplayer room share CUSTOM loadouts. The host keeps
    // those loadouts in its room properties; joiners show them but never change
    // their own saved loadouts.
    internal static class RoomSync
    {
        /// <summary>
        /// The host writes every SC_ key below as a room property, except SC_Player, which each
        /// player writes into its own player properties.
        /// </summary>
        public const string CustomKey = "SC_Custom";             // a CUSTOM loadout is chosen for ship 1; ship 2 uses SC_Custom2 and so on
        public const string FleetKey = "SC_Fleet";               // the host's fleet link runs: CUSTOM works on ships 2 to 6
        public const string RunKey = "SC_Run";                   // the host started a quest run that chose CUSTOM
        public const string RunIdKey = "SC_RunId";               // ... which run: the game session id
        public const string ClosedKey = "SC_Closed";             // we hid the room and must show it again
        public const string PlayerKey = "SC_Player";             // my protocol in my player properties
        public const string NoticeKey = "SC_Notice";             // a message from the host shown once to everyone in the room
        private const int NoticeMaxAgeMs = 5 * 60 * 1000;        // an older message is not shown (server clock)
        public const int Protocol = 4;                           // what I announce about myself
        private const int OldestProtocol = 1;                    // any Ship Customizer that announces itself
        private const int SharedProtocol = 2;                    // players at or above this value share their saved CUSTOM loadouts through the room
        private const int ManyShipsProtocol = 4;                 // a player counts as having 0.9.0 only with this value
        private const string LayoutKeyStart = "SC_Layout";       // a saved CUSTOM loadout per ship and hull: SC_Layout<ship>_<hull>
        private const string EditKeyStart = "SC_Edit";           // a player asks the host to change a saved CUSTOM loadout: SC_Edit<ship>_<hull>
        private const int MaxEditLength = 32768;                 // no real loadout change is near this big
        private const float JoinGraceSeconds = 90f;              // a player who joined less than this ago may not have published their mark yet

        // ------------------------------------------------------------------ host role

        // The key a ship's CUSTOM loadout is shared under: SC_Custom2 for ship 2.
        public static string CustomKeyOf(int ship)
        {
            // Ship numbers of 1 or less all map to the plain key, so ship 1 is readable by joiners
            // that only know SC_Custom.
            return ship <= 1 ? CustomKey : CustomKey + ship;
        }

        // My room property decides what a CUSTOM station click means for the others.
        public static void PublishCustom(int ship, HullInfo hull, HullConfig config)
        {
            if (!CustomLoadouts.ValidShip(ship) || !PhotonNetwork.IsMasterClient) return;
            string json = JsonConvert.SerializeObject(new RoomCustom
            {
                Ship = hull.ShipGuid.AsHex(),
                Config = config
            }, Formatting.None);
            // Publishing the same JSON again is skipped, so calling this every frame does not
            // resend the room property each time.
            if (PublishedCustom[ship] == json) return;
            PublishedCustom[ship] = json;
            Set(CustomKeyOf(ship), json);
        }

        /// <summary>
        /// Writing null removes the room property, which joiners read as no CUSTOM choice for that
        /// ship.
        /// </summary>
        public static void ClearCustom(int ship)
        {
            if (!CustomLoadouts.ValidShip(ship)) return;
            PublishedCustom[ship] = null;
            Set(CustomKeyOf(ship), null);
        }

        // Marks whether the quest run the host started uses CUSTOM, and which run.
        public static void SetRun(bool customRun, string sessionId)
        {
            var values = new Hashtable();
            values.Add(RunKey, customRun);
            // The run id is removed (null) whenever the run is not CUSTOM or has no session id, so
            // a stale id never outlives its run.
            values.Add(RunIdKey, customRun && !string.IsNullOrEmpty(sessionId) ? sessionId : null);
            Set(values);
        }

        // A message from the host to everyone in the room. Every message carries
        // a number, so the same text can be sent twice and still shows again.
        public static void PublishNotice(string text, bool now = false)
        {
            // The growing number makes each message's JSON differ, so ReadNotice's comparison with
            // the last JSON sees a repeated text as new.
            var notice = new RoomNotice { N = ++_noticeNumber, T = PhotonNetwork.ServerTimestamp, Text = text, Now = now };
            Set(NoticeKey, JsonConvert.SerializeObject(notice, Formatting.None));
        }

        public static void ClearNotice()
        {
            // Only the host removes the message, and only when one is actually stored.
            if (!PhotonNetwork.IsMasterClient || !TryGet(NoticeKey, out var value) || value == null) return;
            Set(NoticeKey, null);
        }

        // A message marked "now" appears at once; any other waits until the
        // player is on a ship outside the hub.
        static void ReadNotice()
        {
            TryGet(NoticeKey, out var value);
            var json = value as string;
            // A message is handled once per distinct JSON; a new or removed message also drops any
            // message still waiting.
            if (json != _lastNoticeJson)
            {
                _lastNoticeJson = json; _pendingNotice = null;
                if (!string.IsNullOrEmpty(json))
                {
                    try
                    {
                        var notice = JsonConvert.DeserializeObject<RoomNotice>(json);
                        // Both timestamps are int milliseconds and C# subtracts them unchecked, so
                        // the age stays right when the server clock wraps around. With T = 1,000
                        // and now = 301,000 the age is 300,000 ms, which is not under the limit,
                        // so the message is dropped.
                        if (notice != null && !string.IsNullOrEmpty(notice.Text) && PhotonNetwork.ServerTimestamp - notice.T < NoticeMaxAgeMs)
                        {
                            if (notice.Now)
                            {
                                foreach (var line in notice.Text.Split('\n')) if (line.Length > 0) Notice.Show(line);
                            }
                            else _pendingNotice = notice.Text;
                        }
                    }
                    catch (Exception ex) { Log.Failure("Reading the host's message", ex); }
                }
            }
            // A waiting message stays pending across frames until the player is on a ship outside
            // the hub.
            if (_pendingNotice == null || GameSessionManager.InHub || ClientGame.Current == null || ClientGame.Current.PlayerShip == null) return;
            var text = _pendingNotice; _pendingNotice = null;
            foreach (var line in text.Split('\n')) if (line.Length > 0) Notice.Show(line);
        }

        static void Set(string key, object value)
        {
            var properties = new Hashtable();
            properties.Add(key, value);
            Set(properties);
        }

        static void Set(Hashtable properties)
        {
            try
            {
                // Non-hosts and players outside a room return here without writing, so every
                // caller can call Set unconditionally.
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
                PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
            }
            catch (Exception ex) { Log.Failure("Updating the room's ship customizer info", ex); }
        }

        // ------------------------------------------------------------------ shared layouts

        // The room key one ship's saved CUSTOM loadout for one hull is shared under.
        public static string LayoutKey(int ship, GUIDUnion hullGuid)
        {
            return LayoutKeyStart + ship + "_" + hullGuid.AsHex();
        }

        public static bool SharingLayouts => _sharedRoom != null && _sharedRoom == _room && PhotonNetwork.IsMasterClient;

        // The host publishes the saved CUSTOM loadouts of one hull (or of one
        // ship of it), with who changed them and which changes were refused.
        public static void PublishLayouts(HullInfo hull, int by, int n, int ship = 0, List<string> refused = null)
        {
            // The same check covers both the host role and the sharing state, so joiners and old
            // hosts publish nothing.
            if (!SharingLayouts) return;
            var properties = new Hashtable();
            for (var s = 1; s <= 6; s++)
            {
                if (ship > 0 && s != ship) continue;
                // Ships are visited in rising order, so without the fleet link everything from
                // ship 2 on is skipped.
                if (s >= 2 && !FleetLink.Running) break;
                // Ship 1 always publishes its loadout; ships 2 to 6 publish one only when they
                // have their own saved loadout.
                var config = s == 1 || LoadoutStore.HasOwn(hull, s) ? LoadoutStore.Get(hull, s) : null;
                // Refusals are attached only to the one ship that was asked about.
                var note = s == ship && refused != null && refused.Count > 0 ? refused : null;
                // A ship with neither a loadout nor refusals gets null, which removes its node
                // from the room.
                properties[LayoutKey(s, hull.ShipGuid)] = config != null || note != null ? LayoutJson(config, by, n, note) : null;
            }
            // When ship is 2 or more and the fleet link is not running, nothing is collected and
            // nothing is written.
            if (properties.Count > 0) Set(properties);
        }

        // A layout node holds the ship's CUSTOM loadout and who wrote it, and
        // notes which changes were not followed.
        internal sealed class RoomLayout
        {
            public HullConfig Config;   // null = no CUSTOM loadout for it
            public int By;              // master is 0
            public int N;               // only meaningful together with By
            public List<string> Refused;
        }

        static string LayoutJson(HullConfig config, int by, int n, List<string> refused)
        {
            return JsonConvert.SerializeObject(new RoomLayout
            {
                Config = config, By = by, N = n,
                Refused = refused != null && refused.Count > 0 ? refused : null
            }, Formatting.None);
        }

        // Once another player in the room shares layouts, the host publishes
        // its saved CUSTOM loadouts for every hull.
        static void ShareLayoutsWhenNeeded(string room)
        {
            // This runs once per room; the first player found with protocol 2 or newer triggers
            // it.
            if (_sharedRoom == room || !CustomLoadouts.Available) return;
            if (!PhotonNetwork.PlayerListOthers.Any(p => ProtocolOf(p) >= SharedProtocol)) return;   // nobody else shares layouts
            // This must be set before PublishLayouts below, because PublishLayouts returns early
            // while SharingLayouts is false.
            _sharedRoom = room;   // now: the hub mirror checks SharingLayouts
            foreach (var guid in Catalog.ShipGuids())
            {
                // By and N are 0 here: the host is the writer, and no request is being answered.
                if (Catalog.TryGetHull(guid, out var hull)) PublishLayouts(hull, 0, 0);
            }
            Log.Info("Other players with Ship Customizer can now choose and change your CUSTOM loadouts; their changes are saved on your PC.");
        }

        // As host, read the changes other players asked for to my saved CUSTOM
        // loadouts. Each node is handled once for what it holds.
        static void ApplyEdits(string room)
        {
            var me = PhotonNetwork.LocalPlayer;
            if (me == null || !CustomLoadouts.Available) return;
            foreach (var player in PhotonNetwork.PlayerListOthers)
            {
                var properties = player.CustomProperties;
                if (properties == null) continue;
                var edits = new List<KeyValuePair<string, RoomEdit>>();
                foreach (var key in properties.Keys.ToList())
                {
                    // Only non-empty string values under SC_Edit keys count as requests; every
                    // other property of the player is ignored.
                    if (!(key is string node) || !(properties[key] is string json) || string.IsNullOrEmpty(json) || !node.StartsWith(EditKeyStart, StringComparison.Ordinal)) continue;
                    // The id joins the actor and the node, so two players editing the same ship
                    // and hull are tracked apart.
                    var id = player.ActorNumber + "/" + node;
                    // The JSON is marked as seen before it is parsed, so an oversized or
                    // unreadable value is reported once rather than every frame.
                    if (SeenEdits.TryGetValue(id, out var seen) && seen == json) continue;
                    SeenEdits[id] = json;
                    if (json.Length > MaxEditLength)
                    {
                        // No real loadout change is this big; what arrived could not be a CUSTOM loadout.
                        Log.WarnOnce("edit size " + id, "Ignored a change from " + NameOf(player) + ": it is too big to be a CUSTOM loadout."); continue;
                    }
                    try
                    {
                        var edit = JsonConvert.DeserializeObject<RoomEdit>(json);
                        // Requests addressed to another room or to an earlier host are skipped,
                        // because room and host changes are not cleared from the sender's
                        // properties at once.
                        if (edit == null || edit.Room != room || edit.To != me.ActorNumber) continue;
                        // N only grows per sender, so a lower or equal N for this id is a replay
                        // and is dropped.
                        if (AppliedEdits.TryGetValue(id, out var applied) && edit.N <= applied) continue;   // this change, or a newer one from this node, was already applied
                        if (!FleetLink.CanEditShip(player.ActorNumber, edit.Ship))
                        {
                            Log.Info("Ignored " + NameOf(player) + "'s change to ship " + edit.Ship + "'s CUSTOM loadout: it belongs to the other team.");
                            // A refused request is recorded as answered, so the same N is never
                            // refused twice.
                            AppliedEdits[id] = edit.N;
                            CustomLoadouts.RefuseEditAsHost(player.ActorNumber, edit, "that ship belongs to the other team");
                            continue;
                        }
                        edits.Add(new KeyValuePair<string, RoomEdit>(id, edit));
                    }
                    catch (Exception ex) { Log.Failure("Reading a CUSTOM loadout change from " + NameOf(player), ex); }
                }
                // One player's changes are applied in the order they were made,
                // so the newest one is what ends up saved.
                foreach (var change in edits.OrderBy(e => e.Value.N))
                {
                    // The number is recorded before applying, so a change that throws is logged
                    // once and not retried.
                    AppliedEdits[change.Key] = change.Value.N;
                    try { CustomLoadouts.ApplyEditAsHost(NameOf(player), player.ActorNumber, change.Value); }
                    catch (Exception ex) { Log.Failure("Saving a CUSTOM loadout change from " + NameOf(player), ex); }
                }
            }
        }

        // A player sends their layout change to the host through a node of
        // their own player properties; the host decides and publishes the answer.
        public static bool SendEdit(HullInfo hull, int ship, HullConfig config, bool followShip1, HullConfig seen)
        {
            var master = PhotonNetwork.MasterClient;
            var me = PhotonNetwork.LocalPlayer;
            // The host never sends requests to itself; it changes its loadouts directly. False
            // tells the caller that nothing was sent.
            if (master == null || me == null || master.IsLocal || PhotonNetwork.CurrentRoom == null) return false;
            var edit = new RoomEdit
            {
                Room = PhotonNetwork.CurrentRoom.Name, To = master.ActorNumber, N = ++_editNumber,
                Hull = hull.ShipGuid.AsHex(), Ship = ship,
                Config = followShip1 ? null : config, FollowShip1 = followShip1,
                Base = followShip1 ? null : seen
            };
            try
            {
                var node = LayoutKey(ship, hull.ShipGuid);
                // The request key is the layout key with its prefix swapped: SC_Layout2_<hull>
                // becomes SC_Edit2_<hull>. Each ship and hull therefore has one slot, and a newer
                // request overwrites an older one.
                me.SetCustomProperties(new Hashtable { { EditKeyStart + node.Substring(LayoutKeyStart.Length), JsonConvert.SerializeObject(edit, Formatting.None) } });
                // Remembered under the layout key so that ReadHostLayouts can match the host's
                // answer to my latest request.
                SentEdits[node] = edit.N;
                return true;
            }
            catch (Exception ex) { Log.Failure("Sending your change to the host", ex); return false; }
        }

        // A player asks the host to change one of the host's saved CUSTOM loadouts.
        internal sealed class RoomEdit
        {
            public string Room;
            public int To;      // actor number the edit targets
            public int N;       // increments with each change; keeps one player's changes apart
            public string Hull;
            /// <summary>
            /// The default of 1 applies when a request arrives without a Ship field.
            /// </summary>
            public int Ship = 1;   // the ship whose CUSTOM loadout the edit is about; missing counts as 1
            public HullConfig Config;      // the edited loadout (one ship)
            public bool FollowShip1;    // ... ship 1's CUSTOM loadout was taken
            public HullConfig Base;     // the loadout the edit was made on
        }

        // Forget everything shared in this room or with this host.
        static void ForgetShared()
        {
            _sharedRoom = null;
            SeenEdits.Clear();
            AppliedEdits.Clear();
            SeenLayouts.Clear();
            SentEdits.Clear();
        }

        // Nobody else may act on my old requests.
        static void ClearOwnEdits()
        {
            // Writing null removes each of my SC_Edit properties, so a host in the next room
            // cannot act on them.
            var me = PhotonNetwork.LocalPlayer;
            if (me == null || me.CustomProperties == null) return;
            var cleared = new Hashtable();
            foreach (var key in me.CustomProperties.Keys)
            {
                if (key is string s && s.StartsWith(EditKeyStart, StringComparison.Ordinal)) cleared[s] = null;
            }
            if (cleared.Count == 0) return;
            try { me.SetCustomProperties(cleared); }
            catch (Exception ex) { Log.Verbose("Could not clear your old CUSTOM loadout changes: " + ex.Message); }
        }

        // Mirrors the host's published CUSTOM loadouts. Each node's key names
        // the ship and hull it belongs to, and nodes that disappeared stop
        // applying.
        static void ReadHostLayouts()
        {
            // Without a readable room property table there is nothing to mirror.
            if (!(PhotonNetwork.CurrentRoom.CustomProperties is Hashtable host)) return;
            // -1 matches no actor, so without a local player no node counts as my own.
            var mine = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            var followsFleet = FleetLink.Running;   // ships 2 to 6 mirror too
            var changed = false;
            var present = new HashSet<string>();
            foreach (var key in host.Keys.ToList())
            {
                if (!(key is string name) || !TryParseLayoutKey(name, out var ship, out var hullGuid)) continue;
                // These nodes are left out of present, so the cleanup below withdraws any ship 2
                // to 6 layout mirrored before the fleet stopped.
                if (ship >= 2 && !followsFleet) continue;
                present.Add(name);
                var json = host[key] as string;
                // A node is acted on only when its JSON changes, which includes a change to null.
                if (SeenLayouts.TryGetValue(name, out var seen) && seen == json) continue;
                SeenLayouts[name] = json;
                try
                {
                    var node = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<RoomLayout>(json);
                    var config = node != null ? node.Config : null;
                    // The confirmed layout follows the host at once, even while the displayed one
                    // waits for the answer to my latest request.
                    CustomLoadouts.SetConfirmedLayout(ship, hullGuid, config);
                    var own = node != null && node.By == mine;
                    if (own && SentEdits.TryGetValue(name, out var sent) && node.N < sent) continue;   // an answer to an older request of mine: wait for the answer to the latest
                    CustomLoadouts.SetHostLayout(ship, hullGuid, config);
                    changed = true;
                    if (node == null) continue;
                    // Refusals are shown only to the requester; other players are told who changed
                    // the loadout, and only when it holds a loadout.
                    if (own && node.Refused != null && node.Refused.Count > 0) TerminalUi.Toast(RefusedMessage(node.Refused));
                    else if (!own && config != null) CustomLoadouts.OnChangedByOther(NameOfActor(node.By), ship, hullGuid);
                }
                catch (Exception ex) { Log.Failure("Reading the host's CUSTOM loadouts", ex); }
            }
            // Nodes that vanished from the room clear their mirrored layout.
            foreach (var key in SeenLayouts.Keys.Where(k => !present.Contains(k)).ToList())
            {
                SeenLayouts.Remove(key);
                if (!TryParseLayoutKey(key, out var ship, out var hullGuid)) continue;
                CustomLoadouts.SetHostLayout(ship, hullGuid, null);
                changed = true;
            }
            // The UI is refreshed once per frame, however many nodes changed.
            if (changed) TerminalUi.OnLoadoutChangedRemotely();
        }

        static bool TryParseLayoutKey(string key, out int ship, out GUIDUnion hullGuid)
        {
            ship = 0; hullGuid = GUIDUnion.Empty();
            // The key needs at least a ship digit, an underscore and one hull character after the
            // prefix.
            if (key == null || key.Length < LayoutKeyStart.Length + 3 || !key.StartsWith(LayoutKeyStart, StringComparison.Ordinal)) return false;
            // The ship is exactly one digit, so keys for ships 1 to 6 parse; SC_Layout12_x gives
            // '1' followed by '2', not '_', and is rejected.
            ship = key[LayoutKeyStart.Length] - '0';
            if (ship < 1 || ship > 6 || key[LayoutKeyStart.Length + 1] != '_') return false;
            try { hullGuid = new GUIDUnion(key.Substring(LayoutKeyStart.Length + 2)); } catch { return false; }   // a shortened or mangled node counts as no node, not a hull GUID of its own
            return !hullGuid.IsNull;
        }

        public static bool TryGet(string key, out object value)
        {
            value = null;
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties is Hashtable table && table.TryGetValue(key, out value);
        }

        // Everyone else in the room whose properties do not mark Ship Customizer.
        // Someone who just arrived may not have published the mark yet: give
        // joiners a short grace before naming them.
        public static List<string> PlayersWithoutMod(bool giveJoinersTime)
        {
            // Protocol 1 is the lowest value any version announces, so anyone below it has no mark
            // at all.
            return PlayersOlderThan(OldestProtocol, giveJoinersTime);
        }

        // Everyone else in the room with a Ship Customizer older than 0.9.0.
        public static List<string> PlayersWithoutManyShips(bool giveJoinersTime)
        {
            return PlayersOlderThan(ManyShipsProtocol, giveJoinersTime);
        }

        static List<string> PlayersOlderThan(int protocol, bool giveJoinersTime)
        {
            var names = new List<string>();
            if (!PhotonNetwork.InRoom) return names;
            foreach (var player in PhotonNetwork.PlayerList)   // not PlayerListOthers: that list filters on LocalPlayer, which may not be assigned yet while joining
            {
                if (player == null || player.IsLocal) continue;
                if (ProtocolOf(player) >= protocol) continue;
                // The grace counts from when TrackPlayers first saw the player; Poll calls
                // TrackPlayers before the host checks run.
                if (giveJoinersTime && FirstSeen.TryGetValue(player.ActorNumber, out var joined)
                    && Time.unscaledTime - joined < JoinGraceSeconds) continue;
                names.Add(NameOf(player));
            }
            return names;
        }

        public static bool HostKnowsManyShips()
        {
            if (!PhotonNetwork.InRoom) return false;
            if (PhotonNetwork.IsMasterClient) return true;
            // A host without a protocol mark gives 0 here and counts as lacking support for ships
            // 3 to 6.
            return ProtocolOf(PhotonNetwork.MasterClient) >= ManyShipsProtocol;
        }

        // True unless a host on 0.9.0 or newer says through SC_Fleet that its
        // fleet is off; older hosts publish no flag and count as running it.
        public static bool HostRunsFleet()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return true;
            if (ProtocolOf(PhotonNetwork.MasterClient) < ManyShipsProtocol) return true;
            return TryGet(FleetKey, out var value) && value is bool fleet && fleet;
        }

        public static bool PlayerHasMod(int actorNumber)
        {
            if (!PhotonNetwork.InRoom) return false;
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player != null && player.ActorNumber == actorNumber) return player.IsLocal || ProtocolOf(player) >= 1;   // a properties write may not be registered while I am joining
            }
            return false;
        }

        // True when the host shares its saved CUSTOM loadouts through the room.
        public static bool HostSharesLayouts()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return false;
            return ProtocolOf(PhotonNetwork.MasterClient) >= SharedProtocol;
        }

        static int ProtocolOf(Player player)
        {
            // A missing mark, or one that is not an int, reads as 0, which is below every
            // protocol.
            return player != null && player.CustomProperties != null && player.CustomProperties.TryGetValue(PlayerKey, out var v) && v is int i ? i : 0;
        }

        static string RefusedMessage(List<string> refused)
        {
            return "Not changed, because someone else changed it just before you: " + string.Join(", ", refused.ToArray()) + ". You see their choice now.";
        }

        public static string NameOfActor(int actor)
        {
            if (!PhotonNetwork.InRoom) return "someone";
            // Actor 0 is how a layout node marks the host as its writer (By = 0).
            var player = actor == 0 ? PhotonNetwork.MasterClient : PhotonNetwork.PlayerList.FirstOrDefault(p => p != null && p.ActorNumber == actor);
            return player != null ? NameOf(player) : "someone";
        }

        static string NameOf(Player player)
        {
            return !string.IsNullOrEmpty(player.NickName) ? player.NickName : "player " + player.ActorNumber;
        }

        // Remember who is in the room and since when, to give joiners time to
        // publish their mod marker (see PlayersWithoutMod).
        static void TrackPlayers()
        {
            var present = new HashSet<int>();
            foreach (var player in PhotonNetwork.PlayerList)   // not PlayerListOthers: that list filters on LocalPlayer, which may not be assigned yet while joining
            {
                if (player == null) continue;
                present.Add(player.ActorNumber);
                if (!FirstSeen.ContainsKey(player.ActorNumber)) FirstSeen[player.ActorNumber] = Time.unscaledTime;
            }
            var gone = new List<int>();
            foreach (var actor in FirstSeen.Keys) if (!present.Contains(actor)) gone.Add(actor);
            foreach (var actor in gone) FirstSeen.Remove(actor);
        }

        // My player property is what others read to decide whether I run Ship
        // Customizer. Publish it again whenever it is missing, but not more than
        // once every 5 seconds in the same room.
        static string _taggedRoom;
        static float _taggedAt;

        static void TagLocalPlayer(string room)
        {
            var me = PhotonNetwork.LocalPlayer;
            if (me == null) return;
            // Rewrites happen only while my mark is missing or different, and at most every 5
            // seconds per room, so a write still on its way is not repeated every frame.
            if (ProtocolOf(me) == Protocol || _taggedRoom == room && Time.unscaledTime - _taggedAt < 5f) return;
            _taggedRoom = room;
            _taggedAt = Time.unscaledTime;
            me.SetCustomProperties(new Hashtable { { PlayerKey, Protocol } });
        }

        // While a CUSTOM mission runs, the host closes the room to new players
        // and notes in the room that it did.
        public static void CloseForCustomMission()
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            // The notice is logged only when this call actually closed the room.
            var wasOpen = PhotonNetwork.CurrentRoom.IsOpen;
            PhotonNetwork.CurrentRoom.IsOpen = false;
            Set(ClosedKey, true);
            if (wasOpen) Log.Info("The room is closed to new players until the CUSTOM mission is over.");
        }

        public static void ReopenAfterCustomMission()
        {
            // The room reopens only when SC_Closed is true, so a room the host closed for another
            // reason stays closed.
            if (!PhotonNetwork.IsMasterClient || !TryGet(ClosedKey, out var value) || !(value is bool closed) || !closed) return;
            PhotonNetwork.CurrentRoom.IsOpen = true;
            Set(ClosedKey, null);
            Log.Info("The CUSTOM mission is over; the room is open to new players again.");
        }

        // ------------------------------------------------------------------ every frame

        public static void Poll()
        {
            var room = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : null;
            // A new room, or leaving one, clears everything tied to the old room; the old edit
            // requests are cleared before the room name changes.
            if (room != _room)
            {
                ClearOwnEdits();
                _room = room;
                Array.Clear(LastCustomJson, 0, LastCustomJson.Length);
                Array.Clear(PublishedCustom, 0, PublishedCustom.Length);
                _lastNoticeJson = null;
                _pendingNotice = null;
                FirstSeen.Clear();
                ForgetShared();
                _hostActor = -1;
                ProgressionGuard.OnRoomChanged();
                CustomLoadouts.OnRoomChanged();
            }
            if (room == null) return;
            TrackPlayers();
            ReadNotice();
            // Everything below needs the hub's ship manager, so the mark and shared state wait
            // until it exists.
            if (HubShipManager.Instance == null) return;
            if (CustomLoadouts.Available) TagLocalPlayer(room);
            var isHost = PhotonNetwork.IsMasterClient;
            var hostActor = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : -1;
            // When the host changes, loadouts mirrored from the old host and requests to it no
            // longer hold.
            if (isHost != _wasHost || hostActor != _hostActor)
            {
                _wasHost = isHost;
                _hostActor = hostActor;
                ForgetShared();
                Array.Clear(LastCustomJson, 0, LastCustomJson.Length);
                Array.Clear(PublishedCustom, 0, PublishedCustom.Length);
                // Resetting the throttle lets a new host publish its fleet flag immediately.
                _fleetFlagSentAt = -100f;
                CustomLoadouts.ForgetHostLayouts();
                TerminalUi.OnLoadoutChangedRemotely();
            }
            if (isHost) PublishFleetFlag();
            var fleetRunning = FleetLink.Running;
            if (fleetRunning != _fleetWasRunning)
            {
                _fleetWasRunning = fleetRunning;
                CustomLoadouts.OnFleetRunningChanged(fleetRunning);
            }
            if (isHost)
            {
                ShareLayoutsWhenNeeded(room);
                ApplyEdits(room);
                EnforceEveryoneHasMod();
                return;
            }
            // With a host that carries no mark, every CUSTOM choice below reads as null and is
            // cleared.
            var hostHasMod = ProtocolOf(PhotonNetwork.MasterClient) >= OldestProtocol;
            if (HostSharesLayouts()) ReadHostLayouts();
            for (var ship = 1; ship <= 6; ship++)
            {
                TryGet(CustomKeyOf(ship), out var value);
                // Ships 2 to 6 follow the host only while the fleet link runs; otherwise they read
                // as null and are cleared.
                var json = hostHasMod && (ship == 1 || fleetRunning) ? value as string : null;
                // Only a changed JSON per ship is applied, so unchanged room data costs nothing
                // each frame.
                if (json == LastCustomJson[ship]) continue;
                LastCustomJson[ship] = json;
                ApplyHostCustom(json, ship);
            }
        }

        static void PublishFleetFlag()
        {
            var running = FleetLink.RunningHere;
            // The flag is written only while the published value differs, and at most every 5
            // seconds, so a write not yet echoed back is not sent again.
            if (TryGet(FleetKey, out var value) && value is bool published && published == running) return;
            if (Time.unscaledTime - _fleetFlagSentAt < 5f) return;
            _fleetFlagSentAt = Time.unscaledTime;
            Set(FleetKey, running);
        }

        // The host switches CUSTOM off where a player in the room cannot follow it.
        static void EnforceEveryoneHasMod()
        {
            // Range(2, 5) gives ships 2 to 6 that have an active CUSTOM hull.
            var ships = Enumerable.Range(2, 5).Where(s => !CustomLoadouts.ActiveShipOf(s).IsNull).ToList();
            if (!CustomLoadouts.IsActive && ships.Count == 0 && !SavedCustomRunSelected()) return;
            var missing = PlayersWithoutMod(true);
            if (missing.Count == 0)
            {
                // Ship 2 works with older versions; only ships 3 to 6 need protocol 4.
                var laterShips = ships.Where(s => s >= 3).ToList();
                if (laterShips.Count == 0) return;
                var older = PlayersWithoutManyShips(true);
                if (older.Count == 0) return;
                CancelShips(laterShips);
                PublishNotice("CUSTOM was switched off on " + ShipNames(laterShips) + ": " + string.Join(", ", older.ToArray()) + " joined with a Ship Customizer older than 0.9.0, and ships 3 to 6 need it.", true);
                return;
            }
            var names = string.Join(", ", missing.ToArray());
            if (CustomLoadouts.IsActive)
            {
                // Selecting the hull's base preset replaces CUSTOM on ship 1; without the hull or
                // the manager, CUSTOM is switched off directly.
                if (Catalog.TryGetHull(CustomLoadouts.ActiveShip, out var hull) && HubShipManager.Instance != null)
                    HubShipManager.Instance.SelectShip(hull.BasePreset.AssetGuid.AsIntArray());
                else
                    CustomLoadouts.DeactivateAsHost();
                PublishNotice("CUSTOM was switched off: " + names + " joined without Ship Customizer. Everyone needs it for CUSTOM.", true);
            }
            if (ships.Count > 0)
            {
                CancelShips(ships);
                PublishNotice("CUSTOM was switched off on " + ShipNames(ships) + ": " + names + " joined without Ship Customizer.", true);
            }
            if (SavedCustomRunSelected() && HubQuestManager.Instance != null)
            {
                // An empty GUID clears the quest selection, so the saved CUSTOM run is no longer
                // chosen.
                HubQuestManager.Instance.SelectQuest(GUIDUnion.Empty());
                PublishNotice("The saved CUSTOM run was unselected: " + names + " joined without Ship Customizer.", true);
            }
        }

        static void CancelShips(IEnumerable<int> ships)
        {
            foreach (var ship in ships)
            {
                CustomLoadouts.DeactivateShipAsHost(ship);
                ShipCustomizerApi.RaiseShipCustomCancelled(ship);
            }
        }

        static string ShipNames(IEnumerable<int> ships)
        {
            return string.Join(", ", ships.Select(FleetLink.ShipName).ToArray());
        }

        // True when the hub is set to continue a saved run that was played with CUSTOM.
        public static bool SavedCustomRunSelected()
        {
            try
            {
                // Only a hub set to load a saved session can be continuing a CUSTOM run; any
                // failure while reading counts as no.
                if (HubQuestManager.Instance == null || HubQuestManager.Instance.QuestStartType != HubQuestManager.SessionStartType.LoadSession) return false;
                var session = PlayerProfile.Instance.PreservedSession.PreservedSession;
                return session != null && LoadoutStore.WasCustomRun(session.GameSessionID);
            }
            catch { return false; }
        }

        static void ApplyHostCustom(string json, int ship)
        {
            // The old choice is cleared first, so unreadable or unknown host data leaves the ship
            // with no CUSTOM choice rather than a stale one.
            CustomLoadouts.SetRemoteChoice(ship, GUIDUnion.Empty(), null);
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    var custom = JsonConvert.DeserializeObject<RoomCustom>(json);
                    var guid = new GUIDUnion(custom.Ship);
                    // The hull must be in the catalog and have a loadout definition; otherwise the
                    // cleared choice stands.
                    if (Catalog.ShipGuids().Contains(guid) && Catalog.TryGetHull(guid, out var hull) && CustomLoadouts.TryGetDef(guid, out ShipLoadoutDataDef def))
                    {
                        // A choice without a config falls back to an empty HullConfig.
                        var config = custom.Config ?? new HullConfig();
                        CustomLoadouts.SetRemoteChoice(ship, guid, config);
                        Log.Info("The host chose a CUSTOM " + hull.Name + (ship >= 2 ? " for " + FleetLink.ShipName(ship) : "") + ": " + CustomLoadouts.Describe(config) + ".");
                    }
                }
                catch (Exception ex) { Log.Failure("Reading the host's CUSTOM loadout", ex); }
            }
            CustomLoadouts.RefreshAll();
            TerminalUi.OnSelectionChangedRemotely();
        }

        static int _noticeNumber;
        static string _lastNoticeJson;
        static string _pendingNotice;
        static string _room;
        static bool _wasHost;
        static bool _fleetWasRunning;
        static string _sharedRoom;
        static int _editNumber;
        static readonly Dictionary<int, float> FirstSeen = new Dictionary<int, float>();
        /// <summary>
        /// Indexed by ship number 1 to 6; slot 0 is unused.
        /// </summary>
        static readonly string[] LastCustomJson = new string[7];
        static readonly string[] PublishedCustom = new string[7];
        static int _hostActor = -1;
        static float _fleetFlagSentAt = -100f;   // unscaledTime of my last fleet flag write: 0 would throttle the first publish
        static readonly Dictionary<string, string> SeenEdits = new Dictionary<string, string>();
        /// <summary>
        /// Records the N last answered per sender and node, whether the request was applied or
        /// refused.
        /// </summary>
        static readonly Dictionary<string, int> AppliedEdits = new Dictionary<string, int>();   // edit ids I have already answered, with their number
        // Joiners follow the host's loadout per key name.
        static readonly Dictionary<string, string> SeenLayouts = new Dictionary<string, string>();   // host's layout nodes I have acted on
        static readonly Dictionary<string, int> SentEdits = new Dictionary<string, int>();   // numbers of my own change requests, keyed by the node each request writes

        private sealed class RoomCustom
        {
            public string Ship;
            public HullConfig Config;
        }

        internal sealed class RoomNotice
        {
            public int N;
            /// <summary>
            /// The server timestamp in milliseconds when the host sent the message.
            /// </summary>
            public int T;
            public string Text;
            public bool Now;
        }
    }
}
