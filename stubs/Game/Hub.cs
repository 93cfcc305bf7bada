// Stand-in for the game's flow: the hub with its ship selection and quest start, game sessions,
// the mission state that spawns the ship, scene loading, the player profile that keeps rewards,
// achievements, quest progress and stats, the modded-session mark and the chat.
// In a room the host's selection and mission are shared on room properties: guests follow them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Profile;
using CG.Ship.Modules;
using CG.Space;
using ExitGames.Client.Photon;
using Gameplay.Hub;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using ResourceAssets;
using UI.ShipLoadoutTerminal;
using UnityEngine;
using UnityEngine.UIElements;
using VoidCrew.Level.Data.Entities;

/// <summary>A mission being played: its id, the ship it loads and the alloys it starts with.</summary>
public sealed class GameSession
{
    public string GameSessionID;
    public GUIDUnion ToLoadShipGuid;
    public ShipLoadout ToLoadShipData;
    public int InitialAlloys;
}

/// <summary>A run kept to be continued later.</summary>
public sealed class PreservedGameSession
{
    public string GameSessionID;
    public GUIDUnion ShipGuid;
    public JObject Ship;
    public int Alloys;
}

/// <summary>Whether the game is in the hub, and the mission being played.</summary>
public sealed class GameSessionManager : MonoBehaviour
{
    /// <summary>Room property: the host's mission, for guests to follow.</summary>
    internal const string MissionKey = "CG_Mission";

    public static GameSessionManager Instance { get; private set; }
    /// <summary>The host's mission this guest last followed.</summary>
    private string _followed;
    public static bool InHub { get; internal set; } = true;
    public static GameSession ActiveSession { get; internal set; }

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // A guest goes where the host's mission is.
    private void Update()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return;
        var json = PhotonNetwork.CurrentRoom.CustomProperties[MissionKey] as string;
        if (json == null)
        {
            if (!InHub) Scene.SceneLoader.LoadHub();
            return;
        }
        if (json == _followed && !InHub) return;
        _followed = json;
        var mission = JObject.Parse(json);
        if (ActiveSession != null && ActiveSession.GameSessionID == (string)mission["Id"]) return;
        Scene.SceneLoader.LoadMission(new GameSession
        {
            GameSessionID = (string)mission["Id"],
            ToLoadShipData = ShipLoadout.FromJObject((JObject)mission["Ship"]),
            InitialAlloys = (int)mission["Alloys"]
        });
    }
}

/// <summary>Marks rooms as modded, as the game's modding guidelines ask of mods that change a session.</summary>
public static class ModdingUtils
{
    internal const string RoomKey = "R_ModSession";
    private static bool _registered;

    public static void RegisterSessionMod()
    {
        _registered = true;
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && !IsCurrentSessionModded())
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomKey, true } });
    }

    public static bool IsCurrentSessionModded() =>
        PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.CustomProperties[RoomKey] is bool marked && marked : _registered;
}

/// <summary>The hub's ship selection: what the room will fly.</summary>
public sealed class HubShipManager : MonoBehaviour
{
    /// <summary>Room property: the host's selection. Player property: a guest's request to select.</summary>
    internal const string ShipKey = "CG_Ship";
    internal const string RequestKey = "CG_Select";

    public static HubShipManager Instance { get; private set; }

    /// <summary>Kept from one hub to the next.</summary>
    private static GUIDUnion _kept;
    private static int _requests;
    private readonly Dictionary<int, string> _seenRequests = new Dictionary<int, string>();

    private ShipLoadoutDataDef _currentShipSelected;
    public GUIDUnion SelectedShipGuid;
    public event Action<ShipLoadoutDataDef> ShipSelectionChanged;

    public ShipLoadoutDataDef CurrentShipSelected
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _currentShipSelected;
    }

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        var guid = !_kept.IsNull ? _kept : ShipLoadoutDataContainer.Instance.GetDefault().AssetGuid;
        NotifyShipSelected(guid.AsIntArray());
    }

    private void OnDestroy()
    {
        _kept = SelectedShipGuid;
        if (Instance == this) Instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectShip(int[] guid)
    {
        var pick = new GUIDUnion(guid);
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            // A guest asks the host, who selects for the room.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { RequestKey, pick.AsHex() + "#" + ++_requests } });
            return;
        }
        if (ShipLoadoutDataContainer.Instance.GetAssetDefById(pick) == null) return;
        NotifyShipSelected(guid);
        if (PhotonNetwork.InRoom) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { ShipKey, pick.AsHex() } });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyShipSelected(int[] guid)
    {
        SelectedShipGuid = new GUIDUnion(guid);
        _currentShipSelected = ShipLoadoutDataContainer.Instance.GetAssetDefById(SelectedShipGuid);
        ShipSelectionChanged?.Invoke(_currentShipSelected);
    }

    // The host takes the guests' requests; a guest follows the host's selection.
    private void Update()
    {
        if (!PhotonNetwork.InRoom) return;
        if (!PhotonNetwork.IsMasterClient)
        {
            var hex = PhotonNetwork.CurrentRoom.CustomProperties[ShipKey] as string;
            if (hex != null && new GUIDUnion(hex) != SelectedShipGuid) NotifyShipSelected(new GUIDUnion(hex).AsIntArray());
            return;
        }
        foreach (var player in PhotonNetwork.PlayerListOthers)
        {
            var request = player.CustomProperties[RequestKey] as string;
            if (request == null || (_seenRequests.TryGetValue(player.ActorNumber, out var seen) && seen == request)) continue;
            _seenRequests[player.ActorNumber] = request;
            SelectShip(new GUIDUnion(request.Split('#')[0]).AsIntArray());
        }
    }
}

namespace Gameplay.Hub
{
    /// <summary>The hub's quest terminal: which run starts, a new one or the saved one.</summary>
    public sealed class HubQuestManager : MonoBehaviour
    {
        public enum SessionStartType { NewSession, PreservedSession }

        public static HubQuestManager Instance { get; private set; }
        public SessionStartType QuestStartType { get; private set; }
        public GUIDUnion SelectedQuest { get; private set; }

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void SelectQuest(GUIDUnion quest)
        {
            SelectedQuest = quest;
            QuestStartType = SessionStartType.NewSession;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectPreservedSessionQuest()
        {
            if (PlayerProfile.Instance.PreservedSession.PreservedSession != null) QuestStartType = SessionStartType.PreservedSession;
        }

        /// <summary>The host starts the run: the mission state loads it with the selected ship.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartQuest(SessionStartType startType)
        {
            PreservedGameSession preserved = null;
            GameSession session;
            if (startType == SessionStartType.PreservedSession)
            {
                preserved = PlayerProfile.Instance.PreservedSession.PreservedSession;
                if (preserved == null) return;
                session = new GameSession
                {
                    GameSessionID = preserved.GameSessionID,
                    ToLoadShipGuid = preserved.ShipGuid,
                    ToLoadShipData = ShipLoadout.FromJObject(preserved.Ship),
                    InitialAlloys = preserved.Alloys
                };
            }
            else
            {
                var manager = HubShipManager.Instance;
                var def = ShipLoadoutDataContainer.Instance.GetAssetDefById(manager.SelectedShipGuid);
                session = new GameSession
                {
                    GameSessionID = Guid.NewGuid().ToString("N"),
                    ToLoadShipGuid = manager.SelectedShipGuid,
                    ToLoadShipData = ShipLoadout.FromJObject(def.Asset.ShipLoadout.AsJObject()),
                    InitialAlloys = GameContent.File.StartingAlloys
                };
            }
            ClientStateMachine.GameStateMachine.Instance.Ingame.TransitionTo(session, preserved);
        }
    }
}

namespace CG.GameLoopStateMachine.GameStates
{
    /// <summary>The in-mission state.</summary>
    public sealed class GSIngame
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TransitionTo(GameSession gameSession, PreservedGameSession preservedGameSession) =>
            Scene.SceneLoader.LoadMission(gameSession);
    }
}

namespace ClientStateMachine
{
    public sealed class GameStateMachine
    {
        public static GameStateMachine Instance { get; } = new GameStateMachine();
        public readonly CG.GameLoopStateMachine.GameStates.GSIngame Ingame = new CG.GameLoopStateMachine.GameStates.GSIngame();
    }
}

namespace CG.Game
{
    /// <summary>This client's game: the ship the player is on.</summary>
    public sealed class ClientGame
    {
        public static ClientGame Current { get; internal set; }
        public PlayerControlledShip PlayerShip;
    }
}

namespace Scene
{
    /// <summary>Loads the hub and the missions.</summary>
    public static class SceneLoader
    {
        private static GameObject _hub;
        private static GameObject _terminal;

        /// <summary>The screen the interface is drawn on.</summary>
        public static Panel Screen { get; private set; }

        public static ShipLoadoutTerminal Terminal => _terminal != null ? _terminal.GetComponent<ShipLoadoutTerminal>() : null;

        /// <summary>Starts the game: the session manager, the chat and the hub.</summary>
        public static void Boot(string contentPath)
        {
            GameContent.Load(contentPath);
            Screen = new Panel();
            ClientGame.Current = new ClientGame();
            new GameObject("Game Session Manager").AddComponent<GameSessionManager>();
            new GameObject("Chat").AddComponent<Gameplay.Chat.TextChat>();
            UI.Core.ViewEventBus.Instance = new UI.Core.ViewEventBus();
            LoadHub();
        }

        /// <summary>Back to the hub: the host keeps the run to continue later.</summary>
        public static void LoadHub()
        {
            var session = GameSessionManager.ActiveSession;
            var ship = ClientGame.Current.PlayerShip;
            if (session != null && ship != null && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient))
            {
                var fabricator = ship.GetModule<FabricatorModule>();
                PlayerProfile.Instance.PreservedSession.PreservedSession = new PreservedGameSession
                {
                    GameSessionID = session.GameSessionID,
                    ShipGuid = session.ToLoadShipGuid,
                    Ship = session.ToLoadShipData.AsJObject(),
                    Alloys = fabricator != null ? fabricator.Alloys : session.InitialAlloys
                };
            }
            if (ship != null) UnityEngine.Object.Destroy(ship.gameObject);
            ClientGame.Current.PlayerShip = null;
            GameSessionManager.ActiveSession = null;
            GameSessionManager.InHub = true;
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { GameSessionManager.MissionKey, null } });
            _hub = new GameObject("Hub");
            _hub.AddComponent<HubShipManager>();
            _hub.AddComponent<HubQuestManager>();
            _terminal = new GameObject("Ship Loadout Terminal");
            _terminal.AddComponent<ShipLoadoutTerminal>();
        }

        /// <summary>The mission: the hub goes, the ship spawns with the session's alloys.</summary>
        internal static void LoadMission(GameSession session)
        {
            if (_hub != null) UnityEngine.Object.Destroy(_hub);
            if (_terminal != null) UnityEngine.Object.Destroy(_terminal);
            _hub = _terminal = null;
            if (ClientGame.Current.PlayerShip != null) UnityEngine.Object.Destroy(ClientGame.Current.PlayerShip.gameObject);
            GameSessionManager.InHub = false;
            GameSessionManager.ActiveSession = session;
            var ship = session.ToLoadShipData.InitializeShip();
            var fabricator = ship.GetModule<FabricatorModule>();
            if (fabricator != null) fabricator.Alloys = session.InitialAlloys;
            ClientGame.Current.PlayerShip = ship;
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            {
                var mission = new JObject { ["Id"] = session.GameSessionID, ["Ship"] = session.ToLoadShipData.AsJObject(), ["Alloys"] = session.InitialAlloys };
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
                    { { GameSessionManager.MissionKey, mission.ToString(Formatting.None) } });
            }
        }
    }
}

namespace CG.Profile
{
    public sealed class PreservedSessionData
    {
        public PreservedGameSession PreservedSession;
    }

    public sealed class RewardItem
    {
        public string Name;
        public int Amount;
        public override string ToString() => Amount + " " + Name;
    }

    /// <summary>The local player's profile: rank, saved run and what the runs earned.</summary>
    public sealed class PlayerProfile
    {
        public static PlayerProfile Instance { get; } = new PlayerProfile();
        public int Rank = 1;
        public readonly PreservedSessionData PreservedSession = new PreservedSessionData();
        public readonly PlayerRewardsCollection Rewards = new PlayerRewardsCollection();
        public readonly PlayerAchievements Achievements = new PlayerAchievements();
        public readonly PlayerProfileData Data = new PlayerProfileData();
        public readonly PlayerTrackedMetrics Metrics = new PlayerTrackedMetrics();
        public readonly PhotonPlayerDataSync RoomData = new PhotonPlayerDataSync();
    }

    public sealed class PlayerRewardsCollection
    {
        public readonly List<RewardItem> Items = new List<RewardItem>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItem(RewardItem item) => Items.Add(item);
    }

    public sealed class PlayerAchievements
    {
        public readonly List<string> Completed = new List<string>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAchievementComplete(string achievement) => Completed.Add(achievement);
    }

    public sealed class PlayerProfileData
    {
        public readonly Dictionary<string, int> QuestProgress = new Dictionary<string, int>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddQuestProgress(string quest, int amount) => QuestProgress[quest] = QuestProgress.TryGetValue(quest, out var n) ? n + amount : amount;
    }

    /// <summary>The quest progress shared with the room.</summary>
    public sealed class PhotonPlayerDataSync
    {
        public readonly Dictionary<string, int> QuestProgress = new Dictionary<string, int>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddQuestProgress(string quest, int amount) => QuestProgress[quest] = QuestProgress.TryGetValue(quest, out var n) ? n + amount : amount;
    }

    public sealed class PlayerTrackedMetrics
    {
        public readonly Dictionary<string, int> Submitted = new Dictionary<string, int>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubmitProgress(TrackedMetric metric) => Submitted[metric.Name] = metric.Value;
    }
}

namespace CG.Cloud
{
    /// <summary>The profile's copy kept online.</summary>
    public sealed class CloudRewardsProfileSync
    {
        public static CloudRewardsProfileSync Instance { get; } = new CloudRewardsProfileSync();
        public readonly List<RewardItem> Items = new List<RewardItem>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItem(RewardItem item) => Items.Add(item);
    }

    public sealed class CloudPlayerAchievementsSync
    {
        public static CloudPlayerAchievementsSync Instance { get; } = new CloudPlayerAchievementsSync();
        public readonly List<string> Completed = new List<string>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAchievementComplete(string achievement) => Completed.Add(achievement);
    }

    public sealed class CloudPlayerProfileDataSync
    {
        public static CloudPlayerProfileDataSync Instance { get; } = new CloudPlayerProfileDataSync();
        public readonly Dictionary<string, int> QuestProgress = new Dictionary<string, int>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddQuestProgress(string quest, int amount) => QuestProgress[quest] = QuestProgress.TryGetValue(quest, out var n) ? n + amount : amount;
    }
}

public sealed class SteamPlayerAchievementsSync
{
    public static SteamPlayerAchievementsSync Instance { get; } = new SteamPlayerAchievementsSync();
    public readonly List<string> Completed = new List<string>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAchievementComplete(string achievement) => Completed.Add(achievement);
}

/// <summary>A stat the game counts, such as missions flown.</summary>
public sealed class TrackedMetric
{
    public string Name;
    public int Value;
    public TrackedMetric(string name) { Name = name; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMetricProgressChange(int amount) => Value += amount;
}

public sealed class CloudPlayerTrackedMetricSync
{
    public static CloudPlayerTrackedMetricSync Instance { get; } = new CloudPlayerTrackedMetricSync();
    public readonly Dictionary<string, int> Submitted = new Dictionary<string, int>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitProgress(TrackedMetric metric) => Submitted[metric.Name] = metric.Value;
}

public sealed class SteamPlayerTrackedMetrics
{
    public static SteamPlayerTrackedMetrics Instance { get; } = new SteamPlayerTrackedMetrics();
    public readonly Dictionary<string, int> Submitted = new Dictionary<string, int>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitProgress(TrackedMetric metric) => Submitted[metric.Name] = metric.Value;
}

/// <summary>A daily or weekly quest that counts a stat.</summary>
public sealed class Metaquest
{
    public string Name;
    public int Progress;
    public Metaquest(string name) { Name = name; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMetricProgress(TrackedMetric metric, int amount) => Progress += amount;
}

namespace CG.Game.Player
{
    /// <summary>What a finished run hands out: XP and rewards, an achievement, quest progress, stats and the daily quest.</summary>
    public static class MissionRewards
    {
        public static readonly TrackedMetric MissionsFlown = new TrackedMetric("Missions flown");
        public static readonly Metaquest DailyQuest = new Metaquest("Daily: fly a mission");

        public static void HandOut()
        {
            var profile = PlayerProfile.Instance;
            var xp = new RewardItem { Name = "XP", Amount = 500 };
            profile.Rewards.AddItem(xp);
            CG.Cloud.CloudRewardsProfileSync.Instance.AddItem(xp);
            profile.Achievements.SetAchievementComplete("First Flight");
            SteamPlayerAchievementsSync.Instance.SetAchievementComplete("First Flight");
            CG.Cloud.CloudPlayerAchievementsSync.Instance.SetAchievementComplete("First Flight");
            profile.Data.AddQuestProgress("Campaign", 1);
            CG.Cloud.CloudPlayerProfileDataSync.Instance.AddQuestProgress("Campaign", 1);
            profile.RoomData.AddQuestProgress("Campaign", 1);
            MissionsFlown.OnMetricProgressChange(1);
            profile.Metrics.SubmitProgress(MissionsFlown);
            CloudPlayerTrackedMetricSync.Instance.SubmitProgress(MissionsFlown);
            SteamPlayerTrackedMetrics.Instance.SubmitProgress(MissionsFlown);
            DailyQuest.OnMetricProgress(MissionsFlown, 1);
        }
    }
}

namespace Gameplay.Chat
{
    public sealed class LogEntry
    {
        public string Sender;
        public string Message;
        public LogEntry(string sender, string message) { Sender = sender; Message = message; }
    }

    /// <summary>The chat log; each line is also printed to the console.</summary>
    public sealed class TextChat : MonoBehaviour
    {
        public static TextChat Instance { get; private set; }
        public readonly List<LogEntry> Log = new List<LogEntry>();

        private void Awake() => Instance = this;

        public void AddLog(LogEntry entry)
        {
            Log.Add(entry);
            Console.WriteLine("[chat] " + entry.Sender + ": " + entry.Message);
        }
    }
}
