// Stand-in for the game's asset system (namespace ResourceAssets): asset references, asset
// definitions, the containers the plug-in reads and the register of runtime assets and mods.
// The containers are filled from the content file (see Content.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using CG.Game.Configuration;
using CG.Objects;
using CG.Ship.Modules;
using CG.Ship.Object;
using Client.Player.Interactions;
using Gameplay.CompositeWeapons;
using Newtonsoft.Json;
using UnityEngine;

namespace ResourceAssets
{
    /// <summary>A reference to an asset by its id.</summary>
    public class ResourceAssetRef
    {
        public GUIDUnion AssetGuid;

        /// <summary>Set on references to assets made at runtime (see RuntimeAssetsRegister).</summary>
        [JsonIgnore] public bool IsRuntime;

        public ResourceAssetRef() { }
        public ResourceAssetRef(GUIDUnion guid) { AssetGuid = guid; }

        [JsonIgnore] public bool IsNull => AssetGuid.IsNull;
    }

    /// <summary>A reference to a prefab; Asset is the prefab's GameObject.</summary>
    public class GameObjectRef
    {
        public ResourceAssetRef AssetRef;

        public GameObjectRef() { }
        public GameObjectRef(ResourceAssetRef assetRef) { AssetRef = assetRef; }

        [JsonIgnore] public GUIDUnion AssetGuid => AssetRef != null ? AssetRef.AssetGuid : GUIDUnion.Empty();
        [JsonIgnore] public bool IsNull => AssetRef == null || AssetRef.IsNull;
        [JsonIgnore] public GameObject Asset => IsNull ? null : CloneStarObjectContainer.Instance.Prefab(AssetGuid);
    }

    /// <summary>A reference to a prefab's component of type T.</summary>
    public class ComponentRef<T> : GameObjectRef where T : Component
    {
        public ComponentRef() { }
        public ComponentRef(GUIDUnion guid) : base(new ResourceAssetRef(guid)) { }
        [JsonIgnore] public new T Asset => base.Asset != null ? base.Asset.GetComponent<T>() : null;
    }

    /// <summary>A reference to a ship prefab, by the ship's own script.</summary>
    public class MonoBehaviourRef : ComponentRef<MonoBehaviour>
    {
        public MonoBehaviourRef(GUIDUnion guid) : base(guid) { }
    }

    /// <summary>A carryable item, by its prefab id.</summary>
    public class CarryableRef : ComponentRef<CarryableObject>
    {
        public CarryableRef() { }
        public CarryableRef(GUIDUnion guid) : base(guid) { }
    }

    /// <summary>A reference to a definition asset such as a weapon's stats.</summary>
    public class ScriptableObjectRef
    {
        public ScriptableObject Value;
        public ScriptableObjectRef(ScriptableObject value) { Value = value; }
        public bool IsNull => Value == null;
        public ScriptableObject Asset => Value;
    }

    /// <summary>A composite weapon, as a socket's extra data names it.</summary>
    public class CompositeWeaponDataRef
    {
        public GUIDUnion AssetGuid;
        public CompositeWeaponDataRef() { }
        public CompositeWeaponDataRef(ResourceAssetRef weapon) { AssetGuid = weapon.AssetGuid; }
    }

    /// <summary>One asset as a container lists it.</summary>
    public abstract class ResourceAssetDef<TAsset> where TAsset : class
    {
        public GUIDUnion AssetGuid;
        public string Path = "";
        public ResourceAssetRef Ref;
        protected TAsset LoadedAsset;

        protected ResourceAssetDef(GUIDUnion guid, string path, TAsset asset)
        {
            AssetGuid = guid;
            Path = path ?? "";
            Ref = new ResourceAssetRef(guid);
            LoadedAsset = asset;
        }

        public virtual TAsset Asset => LoadedAsset;
        public bool IsNull => AssetGuid.IsNull || Asset == null;
    }

    /// <summary>A container of one kind of asset; the content file fills it.</summary>
    public abstract class ResourceAssetContainer<TContainer, TAsset, TDef>
        where TContainer : ResourceAssetContainer<TContainer, TAsset, TDef>, new()
        where TAsset : class
        where TDef : ResourceAssetDef<TAsset>
    {
        public static TContainer Instance { get; internal set; }

        public readonly List<TDef> AssetDescriptions = new List<TDef>();

        public TDef GetAssetDefById(GUIDUnion guid, bool logError = false)
        {
            var def = AssetDescriptions.FirstOrDefault(d => d.AssetGuid == guid);
            if (def == null && logError) Debug.LogError("No asset " + guid + " in " + typeof(TContainer).Name);
            return def;
        }

        public bool HasItem(GUIDUnion guid) => AssetDescriptions.Any(d => d.AssetGuid == guid);
    }

    public sealed class ShipLoadoutData : ScriptableObject
    {
        public GUIDUnion ContainerGuid;
        public ShipLoadout ShipLoadout;
    }

    /// <summary>The info panel of a ship loadout at the terminal.</summary>
    public sealed class ShipLoadoutContextInfo : ContextInfo { }

    public sealed class ShipLoadoutDataDef : ResourceAssetDef<ShipLoadoutData>
    {
        public ShipLoadoutContextInfo LoadoutContextInfo;

        public ShipLoadoutDataDef(GUIDUnion guid, string path) : base(guid, path, null) { }

        internal ShipLoadoutDataDef(GUIDUnion guid, string path, ShipLoadoutData asset) : base(guid, path, asset) { }

        /// <summary>A runtime loadout's asset is the one registered under its id.</summary>
        public override ShipLoadoutData Asset =>
            Ref.IsRuntime ? RuntimeAssetsRegister.Instance.GetAsset(AssetGuid) as ShipLoadoutData : LoadedAsset;

        /// <summary>The ship the loadout is for.</summary>
        public GUIDUnion ShipGuid
        {
            get
            {
                var loadout = Asset != null ? Asset.ShipLoadout : null;
                return loadout != null && loadout.ReferenceShip != null ? loadout.ReferenceShip.AssetGuid : GUIDUnion.Empty();
            }
        }

        public override string ToString() => LoadoutContextInfo != null ? LoadoutContextInfo.HeaderText : AssetGuid.AsHex();
    }

    public sealed class ShipLoadoutDataContainer : ResourceAssetContainer<ShipLoadoutDataContainer, ShipLoadoutData, ShipLoadoutDataDef>
    {
        /// <summary>Every ship the game has, by its prefab.</summary>
        public readonly List<MonoBehaviourRef> Ships = new List<MonoBehaviourRef>();
        internal readonly HashSet<GUIDUnion> Listed = new HashSet<GUIDUnion>();
        internal GUIDUnion DefaultLoadout;

        public ShipLoadoutDataDef GetDefault() => GetAssetDefById(DefaultLoadout);

        /// <summary>The terminal's loadouts that the best-ranked player in the room has unlocked.</summary>
        public List<ShipLoadoutDataDef> GetUnlockedShipDefinitionsFromHighestRankPlayer() =>
            AssetDescriptions.Where(d => Listed.Contains(d.AssetGuid) && Rank(d) <= CG.Profile.PlayerProfile.Instance.Rank).ToList();

        public List<ShipLoadoutDataDef> GetLockedShipDefinitionsFromHighestRankPlayer() =>
            AssetDescriptions.Where(d => Listed.Contains(d.AssetGuid) && Rank(d) > CG.Profile.PlayerProfile.Instance.Rank).ToList();

        private static int Rank(ShipLoadoutDataDef def)
        {
            var unlock = UnlockContainer.Instance.GetAssetDefById(def.AssetGuid);
            return unlock != null ? unlock.UnlockOptions.RankRequirement : 0;
        }
    }

    public sealed class CompositeWeaponData : ScriptableObject
    {
        public CompositeWeapon Data;
    }

    public sealed class CompositeWeaponDataDef : ResourceAssetDef<CompositeWeaponData>
    {
        public ScriptableObject ContextInfo;
        public Sprite BuildBoxIcon;
        public CompositeWeaponDataDef(GUIDUnion guid, string path, CompositeWeaponData asset) : base(guid, path, asset) { }
    }

    public sealed class CompositeWeaponDataContainer : ResourceAssetContainer<CompositeWeaponDataContainer, CompositeWeaponData, CompositeWeaponDataDef> { }

    public sealed class ModuleDef : ResourceAssetDef<CellModule>
    {
        public ECategory Category;
        public ModuleDef(GUIDUnion guid, string path, CellModule asset, ECategory category) : base(guid, path, asset) { Category = category; }
    }

    public sealed class ModuleContainer : ResourceAssetContainer<ModuleContainer, CellModule, ModuleDef> { }

    public sealed class CarryableDef : ResourceAssetDef<CarryableObject>
    {
        public PurchasableItemSubCategory Category;
        public CarryableDef(GUIDUnion guid, string path, CarryableObject asset, PurchasableItemSubCategory category) : base(guid, path, asset) { Category = category; }
    }

    public sealed class CarryableContainer : ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>
    {
        /// <summary>The sealed crate weapons are stowed in.</summary>
        public CarryableRef WeaponBuildBox = new CarryableRef();
    }

    public sealed class UnlockOptions
    {
        public int RankRequirement;
    }

    public sealed class UnlockDef : ResourceAssetDef<UnlockOptions>
    {
        public RarityType Rarity;
        public UnlockDef(GUIDUnion guid, UnlockOptions options, RarityType rarity) : base(guid, "", options) { Rarity = rarity; }
        public UnlockOptions UnlockOptions => Asset;
    }

    /// <summary>What a player unlocks, and how rare each thing is.</summary>
    public sealed class UnlockContainer : ResourceAssetContainer<UnlockContainer, UnlockOptions, UnlockDef>
    {
        public RarityType GetRarity(GUIDUnion guid)
        {
            var def = GetAssetDefById(guid);
            return def != null ? def.Rarity : RarityType.NONE;
        }
    }

    /// <summary>Every object the game can spawn, with its prefab and its info panel.</summary>
    public sealed class CloneStarObjectContainer
    {
        public static CloneStarObjectContainer Instance { get; internal set; }

        internal readonly Dictionary<GUIDUnion, GameObject> Prefabs = new Dictionary<GUIDUnion, GameObject>();
        internal readonly Dictionary<GUIDUnion, ContextInfo> Contexts = new Dictionary<GUIDUnion, ContextInfo>();

        public bool HasItem(GUIDUnion guid) => Prefabs.ContainsKey(guid);

        public object GetContext(GUIDUnion guid) =>
            Contexts.TryGetValue(guid, out var context) ? context : DataTable<DefaultAssetTable>.Instance.MissingContextInfo;

        internal GameObject Prefab(GUIDUnion guid) => Prefabs.TryGetValue(guid, out var prefab) ? prefab : null;
    }

    /// <summary>A table of shared game data.</summary>
    public static class DataTable<T> where T : class, new()
    {
        public static T Instance { get; } = new T();
    }

    public sealed class DefaultAssetTable
    {
        /// <summary>The info panel shown for an object that has none of its own.</summary>
        public readonly ContextInfo MissingContextInfo = ContextInfo.Make("Missing", "");
    }

    /// <summary>How a mod affects a session it runs in.</summary>
    public enum SessionModificationEffect
    {
        NoEffect,
        ModifiesSession
    }

    public sealed class RuntimeAssetInfo
    {
        public string Name;
        public string DisplayName;
    }

    /// <summary>Assets made at runtime, and the mods the game lists.</summary>
    public sealed class RuntimeAssetsRegister
    {
        public static RuntimeAssetsRegister Instance { get; } = new RuntimeAssetsRegister();

        private readonly Dictionary<GUIDUnion, UnityEngine.Object> _assets = new Dictionary<GUIDUnion, UnityEngine.Object>();
        private readonly List<KeyValuePair<GUIDUnion, RuntimeAssetInfo>> _mods = new List<KeyValuePair<GUIDUnion, RuntimeAssetInfo>>();

        public List<GUIDUnion> GetRegisteredModIds() => _mods.Select(m => m.Key).ToList();

        /// <summary>The game's mod list, as its menu shows it.</summary>
        public List<RuntimeAssetInfo> RegisteredMods => _mods.Select(m => m.Value).ToList();

        public void RegisterExternalMod(GUIDUnion modId, SessionModificationEffect effect, RuntimeAssetInfo info) =>
            _mods.Add(new KeyValuePair<GUIDUnion, RuntimeAssetInfo>(modId, info));

        public bool HasAsset(GUIDUnion guid) => _assets.ContainsKey(guid);

        public void RegisterAsset(GUIDUnion guid, UnityEngine.Object asset, SessionModificationEffect effect, RuntimeAssetInfo info) =>
            _assets[guid] = asset;

        public UnityEngine.Object GetAsset(GUIDUnion guid) => _assets.TryGetValue(guid, out var asset) ? asset : null;
    }
}
