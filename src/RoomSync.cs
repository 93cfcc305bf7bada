using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// Keeps every player in a room on the same CUSTOM loadouts as the room host.
    ///
    /// The host publishes its CUSTOM choice per ship (<c>SC_Custom</c>) and, for players who run a
    /// protocol 2 client or later, its layouts per ship and hull on the Photon room properties.
    /// Guests apply what the host chose and send their own changes back to the host on their player
    /// properties; the host saves them and publishes them again for everyone.
    /// </summary>
    internal static class RoomSync
    {
        /// <summary>Room property holding the host's CUSTOM choice (hull and loadout), JSON.</summary>
        public const string CustomKey = "SC_Custom";
        /// <summary>Room property the host uses to tell guests it runs the fleet.</summary>
        public const string FleetKey = "SC_Fleet";
        /// <summary>Room property telling guests whether the current run is a CUSTOM run.</summary>
        public const string RunKey = "SC_Run";
        /// <summary>Room property naming that custom run.</summary>
        public const string RunIdKey = "SC_RunId";
        /// <summary>Room property telling guests the host closed the room for a CUSTOM mission.</summary>
        public const string ClosedKey = "SC_Closed";
        /// <summary>Player property holding <see cref="Protocol"/>, set only by this mod.</summary>
        public const string PlayerKey = "SC_Player";
        /// <summary>Room property carrying the host's message for everyone in the room.</summary>
        public const string NoticeKey = "SC_Notice";
        /// <summary>Messages older than this are ignored.</summary>
        private const int NoticeMaxAgeMs = 300000;
        /// <summary>Numbers notices so two identical ones still differ.</summary>
        private static int _noticeNumber;
        /// <summary>The JSON of the last notice we have reacted to.</summary>
        private static string _lastNoticeJson;
        /// <summary>A notice that waits until the player is on their ship.</summary>
        private static string _pendingNotice;
        /// <summary>
        /// The room name Poll last saw; null outside a room.
        /// </summary>
        private static string _room;
        private static bool _wasHost;
        private static bool _fleetWasRunning;
        /// <summary>
        /// The room where this host started sharing its layouts.
        /// </summary>
        private static string _sharedRoom;
        private static int _editNumber;
        private static bool _toldLayoutsArrived;
        /// <summary>A change bigger than this cannot be a CUSTOM loadout.</summary>
        private const int MaxEditLength = 32768;
        /// <summary>How long a player who just joined has to report their protocol.</summary>
        private const float JoinGraceSeconds = 90f;

        /// <summary>
        /// When each player in the room was first seen, so players who just joined get time to
        /// report their protocol before <see cref="EnforceEveryoneHasMod"/> judges them.
        /// </summary>
        private static readonly Dictionary<int, float> FirstSeen = new Dictionary<int, float>();

        /// <summary>
        /// The host's CUSTOM choice for one ship; Ship is the hull GUID in hex.
        /// </summary>
        private sealed class RoomCustom
        {
            public string Ship;
            public HullConfig Config;
        }
        public static string CustomKeyOf(int ship)
        {
            // Ship 1 uses the bare key; ship 3 uses "SC_Custom3".
            return ship > 1 ? CustomKey + ship : CustomKey;
        }
        /// <summary>
        /// Seven slots so ships 1 to 6 index directly; slot 0 is unused.
        /// </summary>
        private static readonly string[] LastCustomJson = new string[7];
        private static readonly string[] PublishedCustom = new string[7];
        private static int _hostActor = -1;
        private static float _fleetFlagSentAt = -100f;
        public static void PublishCustom(int ship, HullInfo hull, HullConfig config)
        {
            if (!CustomLoadouts.ValidShip(ship) || !PhotonNetwork.IsMasterClient) return;
            var json = JsonConvert.SerializeObject(new RoomCustom { Ship = hull.ShipGuid.AsHex(), Config = config }, Formatting.None);
            // Skips resending a room property whose JSON has not changed.
            if (PublishedCustom[ship] == json) return;
            PublishedCustom[ship] = json;
            Set(CustomKeyOf(ship), json);
        }
        public static void ClearCustom(int ship)
        {
            if (!CustomLoadouts.ValidShip(ship)) return;
            PublishedCustom[ship] = null;
            Set(CustomKeyOf(ship), null);
        }
        public static void SetRun(bool customRun, string sessionId)
        {
            var properties = new Hashtable();
            properties.Add(RunKey, customRun);
            // The run id is set only for a custom run with a non-empty id; otherwise null removes
            // the property.
            properties.Add(RunIdKey, customRun && !string.IsNullOrEmpty(sessionId) ? sessionId : null);
            Set(properties);
        }
        public static void PublishNotice(string text, bool now = false)
        {
            // The counter makes two identical texts produce different JSON, which ReadNotice
            // compares.
            var notice = new RoomNotice { N = ++_noticeNumber,
                                          T = PhotonNetwork.ServerTimestamp,
                                          Text = text, Now = now };
            Set(NoticeKey, JsonConvert.SerializeObject(notice, Formatting.None));
        }
        public static void ClearNotice()
        {
            object value;
            // Only the host clears, and only when a notice is present, so no empty update is sent.
            if (PhotonNetwork.IsMasterClient && TryGet(NoticeKey, out value) && value != null) Set(NoticeKey, null);
        }
        private static void ReadNotice()
        {
            object value;
            TryGet(NoticeKey, out value);
            var json = value as string;
            if (json != _lastNoticeJson)
            {
                _lastNoticeJson = json;
                // A new or removed notice drops any message still waiting from the previous one.
                _pendingNotice = null;
                if (!string.IsNullOrEmpty(json))
                {
                    try
                    {
                        var notice = JsonConvert.DeserializeObject<RoomNotice>(json);
                        if (notice != null && !string.IsNullOrEmpty(notice.Text) &&
                            PhotonNetwork.ServerTimestamp - notice.T < NoticeMaxAgeMs)
                        {
                            if (notice.Now)
                            {
                                foreach (var line in notice.Text.Split('\n'))
                                    if (line.Length > 0) Notice.Show(line);
                            }
                            else _pendingNotice = notice.Text;
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Failure("Reading the host's message", exception);
                    }
                }
            }
            // A waiting message is shown only once the player is out of the hub and on a ship.
            if (_pendingNotice == null || GameSessionManager.InHub ||
                CG.Game.ClientGame.Current == null || CG.Game.ClientGame.Current.PlayerShip == null) return;
            var text = _pendingNotice;
            _pendingNotice = null;
            foreach (var line in text.Split('\n')) if (line.Length > 0) Notice.Show(line);
        }
        private static void Set(string key, object value)
        {
            var properties = new Hashtable();
            properties.Add(key, value);
            Set(properties);
        }
        private static void Set(Hashtable properties)
        {
            try
            {
                // Every room property write is host-only. Calls on a guest, such as ClearCustom,
                // do nothing.
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
                PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
            }
            catch (Exception exception)
            {
                Log.Failure("Updating the room's ship customizer info", exception);
            }
        }
        /// <summary>Start of the room properties holding one ship's layout for one hull.</summary>
        private const string LayoutKeyStart = "SC_Layout";
        /// <summary>Start of the player properties one player fills with their changes.</summary>
        private const string EditKeyStart = "SC_Edit";
        /// <summary>The protocol this client reports to the others.</summary>
        public const int Protocol = 4;
        private const int OldestProtocol = 1;
        private const int SharedProtocol = 2;
        private const int ManyShipsProtocol = 4;
        public const int RunIdProtocol = 3;

        /// <summary>The layout a host picked, keyed per ship and hull so each ship keeps its own.</summary>
        public static string LayoutKey(int ship, GUIDUnion hullGuid)
        {
            return LayoutKeyStart + ship + "_" + hullGuid.AsHex();
        }

        /// <summary>True on the host once it shares its CUSTOM loadouts in the current room.</summary>
        public static bool SharingLayouts
        {
            // True only in the room where sharing started and only while this client is master.
            get { return _sharedRoom != null && _sharedRoom == _room && PhotonNetwork.IsMasterClient; }
        }

        /// <summary>
        /// Called by the host to publish a hull's layouts on the room properties, for one ship or
        /// for all of them. A layout that is gone is cleared. It goes out on the room properties,
        /// not as an event, so a guest who joins next still sees a layout chosen before they arrived.
        /// </summary>
        public static void PublishLayouts(HullInfo hull, int by, int n, int ship = 0,
                                          List<string> refused = null)
        {
            if (!SharingLayouts) return;
            var properties = new Hashtable();
            for (var s = 1; s <= CustomLoadouts.MaxShips; s++)
            {
                if (ship > 0 && s != ship) continue;
                // Ships 2 to 6 go out only while the fleet runs; s only grows, so the loop can
                // stop.
                if (s >= 2 && !FleetLink.Running) break;
                // Ship 1 always publishes the stored layout. Ships 2 to 6 publish null unless they
                // have a layout of their own.
                var config = s == 1 || LoadoutStore.HasOwn(hull, s) ? LoadoutStore.Get(hull, s) : null;
                var marked = s == ship && refused != null && refused.Count > 0 ? refused : null;
                // A null value removes the room property. When the call answers a change to this
                // ship (by is not 0), JSON is still published even with no config, so the guest
                // sees By and N answered.
                properties[LayoutKey(s, hull.ShipGuid)] = config != null || (s == ship && by != 0)
                    ? LayoutJson(config, by, n, marked) : null;
            }
            // Nothing is sent when ship names one that the fleet check skipped.
            if (properties.Count > 0) Set(properties);
        }

        /// <summary>
        /// Refused is left out when empty.
        /// </summary>
        private static string LayoutJson(HullConfig config, int by, int n, List<string> refused)
        {
            return JsonConvert.SerializeObject(new RoomLayout
            {
                Config = config, By = by, N = n,
                Refused = refused != null && refused.Count > 0 ? refused : null,
            }, Formatting.None);
        }

        /// <summary>Starts sharing the host's layouts once another player in the room can read them.</summary>
        private static void ShareLayoutsWhenNeeded(string room)
        {
            // Sharing starts once per room, and only after some guest reports protocol 2 or later.
            if (_sharedRoom == room || !CustomLoadouts.Available) return;
            var anyCanRead = false;
            foreach (var player in PhotonNetwork.PlayerListOthers)
                if (ProtocolOf(player) >= SharedProtocol) anyCanRead = true;
            if (!anyCanRead) return;
            _sharedRoom = room;
            SharesToSend.Clear();
            // Every hull is queued, and SendNextShare publishes one per poll rather than all in
            // one property update.
            foreach (var guid in Catalog.ShipGuids()) SharesToSend.Enqueue(guid);
            Log.Info("Other players with Ship Customizer can now choose and change your CUSTOM loadouts; their changes are saved on your PC.");
        }

        /// <summary>Publishes one hull's layouts per poll until all of them went out.</summary>
        private static void SendNextShare()
        {
            if (SharesToSend.Count == 0 || !SharingLayouts) return;
            HullInfo hull;
            // The GUID is dequeued first, so a hull missing from the catalog is dropped, not
            // retried.
            if (Catalog.TryGetHull(SharesToSend.Dequeue(), out hull)) PublishLayouts(hull, 0, 0);
        }

        /// <summary>
        /// Applies the other players' changes on the host: only those made in this room, addressed
        /// to this host, and newer than the last one applied from that player.
        /// </summary>
        private static void ApplyEdits(string room)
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
                    var name = key as string;
                    var json = properties[key] as string;
                    if (name == null || string.IsNullOrEmpty(json) || !name.StartsWith(EditKeyStart, StringComparison.Ordinal)) continue;
                    var id = player.ActorNumber + "/" + name;
                    string seen;
                    // The JSON is recorded before the size and parse checks. A bad or oversized
                    // value is then reported once, not on every poll, until the player sends
                    // something different.
                    if (SeenEdits.TryGetValue(id, out seen) && seen == json) continue;
                    SeenEdits[id] = json;
                    // The limit counts JSON characters.
                    if (json.Length > MaxEditLength)
                    {
                        Log.WarnOnce("edit size " + id, "Ignored a change from " + NameOf(player) + ": it is too big to be a CUSTOM loadout.");
                        continue;
                    }
                    try
                    {
                        var edit = JsonConvert.DeserializeObject<RoomEdit>(json);
                        // A change left over from another room, or addressed to a previous host,
                        // is dropped here.
                        if (edit == null || edit.Room != room || edit.To != me.ActorNumber) continue;
                        int applied;
                        // Numbers come from each guest's own counter, so an N at or below the last
                        // one applied from that property is a resend or an older change.
                        if (AppliedEdits.TryGetValue(id, out applied) && edit.N <= applied) continue;
                        if (!FleetLink.CanEditShip(player.ActorNumber, edit.Ship))
                        {
                            Log.Info("Ignored " + NameOf(player) + "'s change to ship " + edit.Ship + "'s CUSTOM loadout: it belongs to the other team.");
                            // The refused number is recorded too, so the same refusal is not sent
                            // again on the next poll.
                            AppliedEdits[id] = edit.N;
                            CustomLoadouts.RefuseEditAsHost(player.ActorNumber, edit, "that ship belongs to the other team");
                            continue;
                        }
                        edits.Add(new KeyValuePair<string, RoomEdit>(id, edit));
                    }
                    catch (Exception exception)
                    {
                        Log.Failure("Reading a CUSTOM loadout change from " + NameOf(player), exception);
                    }
                }
                // One player's changes to different ships or hulls can arrive in the same poll;
                // they are applied oldest first.
                foreach (var edit in edits.OrderBy(e => e.Value.N))
                {
                    // Recorded before applying, so a change that throws is not retried on every
                    // poll.
                    AppliedEdits[edit.Key] = edit.Value.N;
                    try
                    {
                        CustomLoadouts.ApplyEditAsHost(NameOf(player), player.ActorNumber, edit.Value);
                    }
                    catch (Exception exception)
                    {
                        Log.Failure("Saving a CUSTOM loadout change from " + NameOf(player), exception);
                    }
                }
            }
        }

        /// <summary>Applies the changes that have not been applied yet, on the host, in the current room.</summary>
        public static void ApplyPendingEdits()
        {
            try
            {
                if (_room == null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient ||
                    PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.Name != _room) return;
                ApplyEdits(_room);
            }
            catch (Exception exception)
            {
                Log.Failure("Saving the players' last CUSTOM changes before the mission", exception);
            }
        }

        /// <summary>Sends a guest's change to the host on the guest's own player properties.</summary>
        public static bool SendEdit(HullInfo hull, int ship, HullConfig config, bool followShip1, HullConfig seen)
        {
            var host = PhotonNetwork.MasterClient;
            var me = PhotonNetwork.LocalPlayer;
            if (host == null || me == null || host.IsLocal || PhotonNetwork.CurrentRoom == null) return false;
            var edit = new RoomEdit
            {
                Room = PhotonNetwork.CurrentRoom.Name, To = host.ActorNumber, N = ++_editNumber,
                Hull = hull.ShipGuid.AsHex(), Ship = ship,
                Config = followShip1 ? null : config, FollowShip1 = followShip1,
                Base = followShip1 ? null : seen,
            };
            try
            {
                var layoutKey = LayoutKey(ship, hull.ShipGuid);
                var properties = new Hashtable();
                // The edit key is the layout key with its prefix swapped, so "SC_Layout2_<hex>"
                // becomes "SC_Edit2_<hex>". That gives one player property per ship and hull, and
                // a newer change overwrites one the host has not read yet.
                properties.Add(EditKeyStart + layoutKey.Substring(LayoutKeyStart.Length), JsonConvert.SerializeObject(edit, Formatting.None));
                me.SetCustomProperties(properties);
                // Remembers the number of this change so ReadHostLayouts can tell when the host's
                // published layout answers it.
                SentEdits[layoutKey] = edit.N;
                return true;
            }
            catch (Exception exception)
            {
                Log.Failure("Sending your change to the host", exception);
                return false;
            }
        }

        /// <summary>
        /// Setting a player property to null removes it.
        /// </summary>
        private static void ClearOwnEdit(string layoutKey)
        {
            SentEdits.Remove(layoutKey);
            var me = PhotonNetwork.LocalPlayer;
            if (me == null) return;
            try
            {
                var properties = new Hashtable();
                properties.Add(EditKeyStart + layoutKey.Substring(LayoutKeyStart.Length), null);
                me.SetCustomProperties(properties);
            }
            catch (Exception exception)
            {
                Log.Verbose("Could not clear your answered CUSTOM change: " + exception.Message);
            }
        }

        /// <summary>
        /// Forgets everything tied to sharing with one host in one room.
        /// </summary>
        private static void ForgetShared()
        {
            _sharedRoom = null;
            SharesToSend.Clear();
            SeenEdits.Clear();
            AppliedEdits.Clear();
            SeenLayouts.Clear();
            SentEdits.Clear();
            _toldLayoutsArrived = false;
        }

        private static void ClearOwnEdits()
        {
            var me = PhotonNetwork.LocalPlayer;
            if (me == null || me.CustomProperties == null) return;
            var properties = new Hashtable();
            foreach (var key in me.CustomProperties.Keys)
            {
                var name = key as string;
                if (name != null && name.StartsWith(EditKeyStart, StringComparison.Ordinal)) properties[name] = null;
            }
            if (properties.Count == 0) return;
            try
            {
                me.SetCustomProperties(properties);
            }
            catch (Exception exception)
            {
                Log.Verbose("Could not clear your old CUSTOM loadout changes: " + exception.Message);
            }
        }

        /// <summary>Reads the layouts the host publishes on the room properties, on a guest.</summary>
        private static void ReadHostLayouts()
        {
            var properties = PhotonNetwork.CurrentRoom.CustomProperties;
            if (properties == null) return;
            // -1 without a local player, so no layout counts as this player's own.
            var me = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            var fleet = FleetLink.Running;
            var changed = false;
            // True only before any layout has been seen since the last reset.
            var firstRead = SeenLayouts.Count == 0;
            var present = new HashSet<string>();
            foreach (var key in properties.Keys.ToList())
            {
                var name = key as string;
                int ship;
                GUIDUnion hullGuid;
                if (!TryParseLayoutKey(name, out ship, out hullGuid)) continue;
                // Ships 2 to 6 are skipped while the fleet is off. They never reach present, so
                // the loop below forgets them.
                if (ship >= 2 && !fleet) continue;
                present.Add(name);
                var json = properties[key] as string;
                string seen;
                var known = SeenLayouts.TryGetValue(name, out seen);
                if (known && seen == json) continue;
                SeenLayouts[name] = json;
                try
                {
                    var layout = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<RoomLayout>(json);
                    CustomLoadouts.SetConfirmedLayout(ship, hullGuid, layout != null ? layout.Config : null);
                    var mine = layout != null && layout.By == me;
                    int sent;
                    if (mine && SentEdits.TryGetValue(name, out sent))
                    {
                        // The host published a layout from an earlier change of ours. The guest
                        // keeps showing its own pending change until the host answers the latest
                        // one. The confirmed layout above was still updated, and SeenLayouts
                        // already holds this JSON, so nothing is retried until the host publishes
                        // again.
                        if (layout.N < sent) continue;
                        // The host answered our latest change, so the player property is removed.
                        ClearOwnEdit(name);
                    }
                    CustomLoadouts.SetHostLayout(ship, hullGuid, layout != null ? layout.Config : null);
                    changed = true;
                    if (layout == null) continue;
                    if (ship == 1 && !_toldLayoutsArrived)
                    {
                        _toldLayoutsArrived = true;
                        Log.Info("The host shares its CUSTOM loadouts: what you change at the loadout terminal goes to the host, who saves it, and every player sees it.");
                    }
                    if (mine && layout.Refused != null && layout.Refused.Count > 0)
                        TerminalUi.Toast(RefusedMessage(layout.Refused));
                    else if (!mine && (known || layout.By != 0 && !firstRead) && layout.Config != null)
                        CustomLoadouts.OnChangedByOther(NameOfActor(layout.By), ship, hullGuid);
                }
                catch (Exception exception)
                {
                    Log.Failure("Reading the host's CUSTOM loadouts", exception);
                }
            }
            // Layouts no longer on the room, or skipped above, are cleared on this client too.
            foreach (var key in SeenLayouts.Keys.Where(k => !present.Contains(k)).ToList())
            {
                SeenLayouts.Remove(key);
                int ship;
                GUIDUnion hullGuid;
                if (TryParseLayoutKey(key, out ship, out hullGuid))
                {
                    CustomLoadouts.SetConfirmedLayout(ship, hullGuid, null);
                    CustomLoadouts.SetHostLayout(ship, hullGuid, null);
                    changed = true;
                }
            }
            if (changed) TerminalUi.OnLoadoutChangedRemotely();
        }

        private static bool TryParseLayoutKey(string key, out int ship, out GUIDUnion hullGuid)
        {
            ship = 0;
            hullGuid = GUIDUnion.Empty();
            // The key needs at least the digit, the underscore and one character of hull hex after
            // the prefix.
            if (key == null || key.Length < LayoutKeyStart.Length + 3 ||
                !key.StartsWith(LayoutKeyStart, StringComparison.Ordinal)) return false;
            // The ship is one digit right after the prefix, which is enough while ships run 1 to
            // 6. For example "SC_Layout3_" followed by the hull's hex gives ship 3.
            ship = key[LayoutKeyStart.Length] - '0';
            if (ship < 1 || ship > CustomLoadouts.MaxShips || key[LayoutKeyStart.Length + 1] != '_') return false;
            try
            {
                hullGuid = new GUIDUnion(key.Substring(LayoutKeyStart.Length + 2));
            }
            catch
            {
                return false;
            }
            // A key that parses to a null hull GUID is treated as not a layout key.
            return !hullGuid.IsNull;
        }

        public static bool TryGet(string key, out object value)
        {
            value = null;
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
                   PhotonNetwork.CurrentRoom.CustomProperties != null &&
                   PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out value);
        }

        /// <summary>True on a guest whose host shares its CUSTOM loadouts on the room properties (protocol 2 or later).</summary>
        public static bool HostSharesLayouts()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return false;
            return ProtocolOf(PhotonNetwork.MasterClient) >= SharedProtocol;
        }

        /// <summary>The host's protocol; 0 outside a room.</summary>
        public static int HostProtocol()
        {
            if (!PhotonNetwork.InRoom) return 0;
            return PhotonNetwork.IsMasterClient ? Protocol : ProtocolOf(PhotonNetwork.MasterClient);
        }

        /// <summary>People who would not know what the host picked, as display names.</summary>
        public static List<string> PlayersWithoutMod(bool giveJoinersTime)
        {
            return PlayersOlderThan(OldestProtocol, giveJoinersTime);
        }

        /// <summary>People whose mod cannot carry loadouts for ships 3 to 6, as display names.</summary>
        public static List<string> PlayersWithoutManyShips(bool giveJoinersTime)
        {
            return PlayersOlderThan(ManyShipsProtocol, giveJoinersTime);
        }

        private static List<string> PlayersOlderThan(int protocol, bool giveJoinersTime)
        {
            var names = new List<string>();
            if (!PhotonNetwork.InRoom) return names;
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player == null || player.IsLocal || ProtocolOf(player) >= protocol) continue;
                float seen;
                // A player first seen less than 90 seconds ago is left out while joiners get time.
                if (giveJoinersTime && FirstSeen.TryGetValue(player.ActorNumber, out seen) &&
                    Time.unscaledTime - seen < JoinGraceSeconds) continue;
                names.Add(NameOf(player));
            }
            return names;
        }

        /// <summary>True when this client can be told about more than one ship: the host itself, or a guest whose host is on protocol 4 or later.</summary>
        public static bool HostKnowsManyShips()
        {
            return PhotonNetwork.InRoom &&
                   (PhotonNetwork.IsMasterClient || ProtocolOf(PhotonNetwork.MasterClient) >= ManyShipsProtocol);
        }

        /// <summary>Whether the host runs the fleet; true on the host and off a host too old to say.</summary>
        public static bool HostRunsFleet()
        {
            // Defaults to true on the host, outside a room, and under a host below protocol 4.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return true;
            if (ProtocolOf(PhotonNetwork.MasterClient) < ManyShipsProtocol) return true;
            object value;
            return TryGet(FleetKey, out value) && value is bool && (bool)value;
        }

        /// <summary>
        /// Whether a player in the room runs the mod: they reported a protocol of at least 1, or
        /// they are the local player. False when they have left.
        /// </summary>
        public static bool PlayerHasMod(int actorNumber)
        {
            if (!PhotonNetwork.InRoom) return false;
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player != null && player.ActorNumber == actorNumber)
                    return player.IsLocal || ProtocolOf(player) >= OldestProtocol;
            }
            return false;
        }

        /// <summary>The protocol a player reports, 0 when they report none.</summary>
        private static int ProtocolOf(Player player)
        {
            object value;
            // A missing or non-int value counts as protocol 0.
            if (player == null || player.CustomProperties == null ||
                !player.CustomProperties.TryGetValue(PlayerKey, out value) || !(value is int))
                return 0;
            return (int)value;
        }
        private static string RefusedMessage(List<string> refused)
        {
            return "Not changed, because someone else changed it just before you: " +
                   string.Join(", ", refused.ToArray()) + ". You see their choice now.";
        }

        /// <summary>A player's name by actor number, or "someone" once they have left.</summary>
        public static string NameOfActor(int actor)
        {
            if (!PhotonNetwork.InRoom) return "someone";
            // Actor 0 means the host.
            var player = actor == 0 ? PhotonNetwork.MasterClient
                                    : PhotonNetwork.PlayerList.FirstOrDefault(p => p != null && p.ActorNumber == actor);
            return player == null ? "someone" : NameOf(player);
        }
        private static string NameOf(Player player)
        {
            return string.IsNullOrEmpty(player.NickName) ? "player " + player.ActorNumber : player.NickName;
        }
        private static void TrackPlayers()
        {
            var present = new HashSet<int>();
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player == null) continue;
                present.Add(player.ActorNumber);
                if (!FirstSeen.ContainsKey(player.ActorNumber))
                    FirstSeen[player.ActorNumber] = Time.unscaledTime;
            }
            var gone = new List<int>();
            // Players who left are dropped, so the dictionary only holds actors still in the room.
            foreach (var actor in FirstSeen.Keys) if (!present.Contains(actor)) gone.Add(actor);
            foreach (var actor in gone) FirstSeen.Remove(actor);
        }
        private static string _taggedRoom;
        private static float _taggedAt;
        private static void TagLocalPlayer(string room)
        {
            var me = PhotonNetwork.LocalPlayer;
            if (me == null) return;
            object current;
            // Nothing to send once the property already carries this protocol.
            if (me.CustomProperties != null && me.CustomProperties.TryGetValue(PlayerKey, out current) &&
                current is int && (int)current == Protocol) return;
            // Until the property comes back from the server, it is sent again at most every 5
            // seconds per room.
            if (_taggedRoom == room && Time.unscaledTime - _taggedAt < 5f) return;
            _taggedRoom = room;
            _taggedAt = Time.unscaledTime;
            var properties = new Hashtable();
            properties.Add(PlayerKey, Protocol);
            me.SetCustomProperties(properties);
        }

        /// <summary>Closes the room to new players for a CUSTOM mission.</summary>
        public static void CloseForCustomMission()
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            var wasOpen = PhotonNetwork.CurrentRoom.IsOpen;
            // Closed before the flag is published.
            PhotonNetwork.CurrentRoom.IsOpen = false;
            Set(ClosedKey, true);
            if (wasOpen) Log.Info("The room is closed to new players until the CUSTOM mission is over.");
        }

        /// <summary>Reopens a room the host closed for a CUSTOM mission.</summary>
        public static void ReopenAfterCustomMission()
        {
            object value;
            // Reopens only a room this mod closed, shown by the closed flag.
            if (!PhotonNetwork.IsMasterClient || !TryGet(ClosedKey, out value) || !(value is bool) || !(bool)value) return;
            PhotonNetwork.CurrentRoom.IsOpen = true;
            Set(ClosedKey, null);
            Log.Info("The CUSTOM mission is over; the room is open to new players again.");
        }

        /// <summary>Applies the host's choice on this client once it arrives, and the other players' choices on the host's.</summary>
        public static void Poll()
        {
            var room = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : null;
            // On a room change, edits on this player's properties are cleared first, so changes
            // meant for the last room's host do not linger.
            if (room != _room)
            {
                ClearOwnEdits();
                _room = room; Array.Clear(LastCustomJson, 0, LastCustomJson.Length); Array.Clear(PublishedCustom, 0, PublishedCustom.Length);
                _lastNoticeJson = null; _pendingNotice = null;
                FirstSeen.Clear();
                ForgetShared();
                _hostActor = -1;
                ProgressionGuard.OnRoomChanged();
                CustomLoadouts.OnRoomChanged();
            }
            if (room == null) return;
            TrackPlayers();
            ReadNotice();
            // Nothing below runs until the hub ship manager exists.
            if (HubShipManager.Instance == null) return;
            if (CustomLoadouts.Available) TagLocalPlayer(room);
            var host = PhotonNetwork.IsMasterClient;
            var actor = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : -1;
            // Shared state belongs to one host. When this client gains or loses the host role, or
            // the master changes, it is all forgotten and rebuilt.
            if (host != _wasHost || actor != _hostActor)
            {
                _wasHost = host;
                _hostActor = actor;
                ForgetShared();
                Array.Clear(LastCustomJson, 0, LastCustomJson.Length); Array.Clear(PublishedCustom, 0, PublishedCustom.Length);
                // Lets the new host send its fleet flag at once.
                _fleetFlagSentAt = -100f;
                CustomLoadouts.ForgetHostLayouts();
                TerminalUi.OnLoadoutChangedRemotely();
            }
            if (host) PublishFleetFlag();
            var fleet = FleetLink.Running;
            if (fleet != _fleetWasRunning)
            {
                _fleetWasRunning = fleet;
                CustomLoadouts.OnFleetRunningChanged(fleet);
            }
            if (host)
            {
                ShareLayoutsWhenNeeded(room);
                SendNextShare();
                ApplyEdits(room);
                EnforceEveryoneHasMod();
                return;
            }
            // A host without the mod publishes nothing this guest should follow, so every ship
            // reads as null and the guest stops following.
            var hostHasMod = ProtocolOf(PhotonNetwork.MasterClient) >= OldestProtocol;
            if (HostSharesLayouts()) ReadHostLayouts();
            for (var s = 1; s <= CustomLoadouts.MaxShips; s++)
            {
                object value;
                TryGet(CustomKeyOf(s), out value);
                // Ships 2 to 6 follow the host only while the fleet runs.
                var json = hostHasMod && (s == 1 || fleet) ? value as string : null;
                // The host's choice is reapplied only when its JSON changes.
                if (json == LastCustomJson[s]) continue;
                LastCustomJson[s] = json;
                ApplyHostCustom(json, s);
            }
        }

        private static void PublishFleetFlag()
        {
            var mine = FleetLink.RunningHere;
            object current;
            if (TryGet(FleetKey, out current) && current is bool && (bool)current == mine) return;
            // The same 5 second throttle. _fleetFlagSentAt starts at -100, so the first flag goes
            // out at once.
            if (Time.unscaledTime - _fleetFlagSentAt < 5f) return;
            _fleetFlagSentAt = Time.unscaledTime;
            Set(FleetKey, mine);
        }

        /// <summary>
        /// The rule: a room cannot have CUSTOM and CLASSIC runs at once. So the moment
        /// a player joins without the mod while the host has CUSTOM selected, on any ship or as a
        /// saved run, the host takes it back and tells everyone why. Ships 3 to 6 are also taken
        /// back when a player's mod is too old to carry them.
        /// </summary>
        private static void EnforceEveryoneHasMod()
        {
            // Range(2, 5) gives ships 2 to 6.
            var fleetShips = Enumerable.Range(2, 5)
                                       .Where(s => !CustomLoadouts.ActiveShipOf(s).IsNull).ToList();
            var hasOwnLoadout = CustomLoadouts.IsActive;
            var hasFleet = fleetShips.Count > 0;
            var hostRuns = hasOwnLoadout || hasFleet || SavedCustomRunSelected();
            if (!hostRuns) return;
            var without = PlayersWithoutMod(true);
            if (without.Count == 0)
            {
                // Protocol 1 joiners forbid CUSTOM outright, but the fleet's ships 3 to 6 need
                // protocol 4.
                var laterShips = fleetShips.Where(s => s >= 3).ToList();
                if (laterShips.Count == 0) return;
                var noManyShips = PlayersWithoutManyShips(true);
                if (noManyShips.Count == 0) return;
                CancelShips(laterShips);
                PublishNotice("CUSTOM was switched off on " + ShipNames(laterShips) + ": " +
                              string.Join(", ", noManyShips.ToArray()) +
                              " joined with a Ship Customizer older than 0.9.0, and ships 3 to 6 need it.",
                              now: true);
                return;
            }
            var names = string.Join(", ", without.ToArray());
            var messages = new List<string>();
            if (CustomLoadouts.IsActive)
            {
                // Back to CLASSIC through the game's own ship selection.
                HullInfo hull;
                // Switching through SelectShip puts the game on the base preset; without a hull or
                // manager the loadout is just deactivated.
                if (Catalog.TryGetHull(CustomLoadouts.ActiveShip, out hull) && HubShipManager.Instance != null)
                    HubShipManager.Instance.SelectShip(hull.BasePreset.AssetGuid.AsIntArray());
                else CustomLoadouts.DeactivateAsHost();
                messages.Add("CUSTOM was switched off: " + names + " joined without Ship Customizer. Everyone needs it for CUSTOM.");
            }
            if (hasFleet)
            {
                CancelShips(fleetShips);
                messages.Add("CUSTOM was switched off on " + ShipNames(fleetShips) + ": " + names + " joined without Ship Customizer.");
            }
            if (SavedCustomRunSelected() && Gameplay.Hub.HubQuestManager.Instance != null)
            {
                Gameplay.Hub.HubQuestManager.Instance.SelectQuest(GUIDUnion.Empty());
                messages.Add("The saved CUSTOM run was unselected: " + names + " joined without Ship Customizer.");
            }
            if (messages.Count > 0) PublishNotice(string.Join("\n", messages.ToArray()), now: true);
        }
        private static void CancelShips(IEnumerable<int> ships)
        {
            foreach (var s in ships)
            {
                CustomLoadouts.DeactivateShipAsHost(s);
                ShipCustomizerApi.RaiseShipCustomCancelled(s);
            }
        }
        private static string ShipNames(IEnumerable<int> ships)
        {
            return string.Join(", ", ships.Select(FleetLink.ShipName).ToArray());
        }
        /// <summary>Whether the host has a saved CUSTOM run selected to resume.</summary>
        public static bool SavedCustomRunSelected()
        {
            try
            {
                // Any failure reading the saved session counts as no saved CUSTOM run.
                if (Gameplay.Hub.HubQuestManager.Instance == null ||
                    Gameplay.Hub.HubQuestManager.Instance.QuestStartType !=
                        Gameplay.Hub.HubQuestManager.SessionStartType.PreservedSession) return false;
                var preserved = CG.Profile.PlayerProfile.Instance.PreservedSession.PreservedSession;
                return preserved != null && LoadoutStore.WasCustomRun(preserved.GameSessionID);
            }
            catch { return false; }
        }

        /// <summary>A guest follows the host's CUSTOM hull, or stops following it when the host switches off.</summary>
        private static void ApplyHostCustom(string json, int ship)
        {
            var current = CustomLoadouts.ActiveShipOf(ship);
            var chosenHull = GUIDUnion.Empty();
            HullConfig config = null;
            HullInfo hull = null;
            HullInfo previous;
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    var custom = JsonConvert.DeserializeObject<RoomCustom>(json);
                    var guid = new GUIDUnion(custom.Ship);
                    ShipLoadoutDataDef def;
                    // A hull not in the catalog or without a loadout definition is handled like
                    // the host switching off.
                    if (Catalog.ShipGuids().Contains(guid) && Catalog.TryGetHull(guid, out hull) && CustomLoadouts.TryGetDef(guid, out def))
                    {
                        chosenHull = guid;
                        // A missing config falls back to a default HullConfig.
                        config = custom.Config ?? new HullConfig();
                    }
                    else hull = null;
                }
                catch (Exception exception)
                {
                    hull = null;
                    Log.Failure("Reading the host's CUSTOM loadout", exception);
                }
            }
            CustomLoadouts.SetRemoteChoice(ship, chosenHull, config);
            if (hull != null) CustomLoadouts.Refresh(hull);
            // Same hull as before: only the terminal is refreshed.
            if (chosenHull == current) { TerminalUi.OnLoadoutChangedRemotely(); return; }
            // The hull this ship used before is refreshed so it drops the host's loadout.
            if (!current.IsNull && Catalog.TryGetHull(current, out previous)) CustomLoadouts.Refresh(previous);
            if (hull != null)
            {
                Log.Info("The host chose a CUSTOM " + hull.Name + (ship >= 2 ? " for " + FleetLink.ShipName(ship) : "") +
                         ": " + CustomLoadouts.Describe(config) + ".");
            }
            if (ship == 1) TerminalUi.OnSelectionChangedRemotely();
            else TerminalUi.OnLoadoutChangedRemotely();
            TerminalUi.OnRoomChoiceChanged(ship);
        }

        /// <summary>One ship's layout for one hull, as the host publishes it.</summary>
        internal sealed class RoomLayout
        {
            public HullConfig Config;
            public int By;
            public int N;
            public List<string> Refused;
        }

        private static readonly Dictionary<string, string> SeenLayouts = new Dictionary<string, string>();
        private static readonly Dictionary<string, int> SentEdits = new Dictionary<string, int>();

        private static readonly Dictionary<string, string> SeenEdits = new Dictionary<string, string>();

        /// <summary>A change a guest sends to the host on their player properties.</summary>
        internal sealed class RoomEdit
        {
            public string Room;
            public int To;
            public int N;
            public string Hull;
            public HullConfig Config;
            public bool FollowShip1;
            public HullConfig Base;
            /// <summary>
            /// Defaults to 1, so JSON without a Ship field counts as ship 1.
            /// </summary>
            public int Ship = 1;
        }

        /// <summary>A message from the host to everyone in the room.</summary>
        internal sealed class RoomNotice
        {
            public int N;
            /// <summary>
            /// ServerTimestamp when published, in milliseconds.
            /// </summary>
            public int T;
            public string Text;
            public bool Now;
        }
        private static readonly Queue<GUIDUnion> SharesToSend = new Queue<GUIDUnion>();
        private static readonly Dictionary<string, int> AppliedEdits = new Dictionary<string, int>();
    }
}
