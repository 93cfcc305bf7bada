// Stand-in for the game's ship parts: hardpoints (build sockets), modules, weapons, item slots
// (carryable sockets) and their rules, items, power, the fabricator, the player's ship and the
// loadout it is built from. Prefabs are GameObjects built from the content file (Content.cs);
// a spawned ship is built the same way (ShipBuilder).
using System;
using System.Collections.Generic;
using System.Linq;
using CG.Game.SpaceObjects.Controllers;
using CG.Objects;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Space;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;
using VoidCrew.Level.Data.Entities;

namespace CG.Objects
{
    /// <summary>Anything spawned from a prefab, with the prefab's id.</summary>
    public class AbstractCloneStarObject : MonoBehaviour
    {
        public GUIDUnion assetGuid;
    }

    /// <summary>An item that can be carried, stored on a rack or loaded into a module.</summary>
    public class CarryableObject : AbstractCloneStarObject
    {
        /// <summary>What a weapon crate holds, as the spawn data gave it.</summary>
        public string ExtraData;
    }

    /// <summary>An item a mission's objectives ask for.</summary>
    public class QuestItem : CarryableObject { }

    public enum PurchasableItemSubCategory
    {
        NONE, AMMO, SUPPORT, MINERAL, ANIMUS1, ANIMUS2, ANIMUS3, DAEMON, WEAPONMOD, RELIC, QUESTITEM, OTHER
    }
}

namespace CG.Ship.Pickups
{
    public class AmmoBox : CarryableObject { }

    public class PowerCell : CarryableObject { }
}

namespace CG.Ship.Weapons
{
    public class WeaponMod : CarryableObject { }
}

namespace CG.Ship.Repair
{
    /// <summary>Alloy scrap and other materials.</summary>
    public class RepairMaterial : CarryableObject { }
}

namespace CG.Ship.Object
{
    public enum RarityType { NONE, Common, Blue, Purple, Orange, Crimson }
}

namespace CG.Game.Configuration
{
    public enum ECategory { INVALID, WEAPONS, DEFENSE, SUPPORT }

    public static class ECategoryExtensions
    {
        public static string ToStringLocalized(this ECategory category) =>
            category.ToString().Substring(0, 1) + category.ToString().Substring(1).ToLowerInvariant();
    }
}

namespace CG.Client.Utils
{
    /// <summary>A rule that an object is checked against: nothing, anything, one prefab or one type.</summary>
    public sealed class CsObjectReference
    {
        public enum Comparison { NONE, ANY, BY_PREFAB, BY_TYPE }

        public sealed class SerializedType
        {
            public Type Type { get; internal set; }
        }

        private Comparison compareMethod;
        private ResourceAssetRef orbitObjectRef;
        private SerializedType type;

        internal CsObjectReference(Comparison compare, GUIDUnion prefab, Type objectType)
        {
            compareMethod = compare;
            orbitObjectRef = new ResourceAssetRef(prefab);
            type = new SerializedType { Type = objectType };
        }

        public bool IsInstanceOf(UnityEngine.Object obj)
        {
            var go = obj is GameObject g ? g : obj is Component c ? c.gameObject : null;
            if (go == null) return false;
            switch (compareMethod)
            {
                case Comparison.ANY: return true;
                case Comparison.BY_PREFAB:
                    var spawned = go.GetComponent<AbstractCloneStarObject>();
                    return spawned != null && spawned.assetGuid == orbitObjectRef.AssetGuid;
                case Comparison.BY_TYPE: return type.Type != null && go.GetComponentsInChildren<Component>(true).Any(type.Type.IsInstanceOfType);
                default: return false;
            }
        }
    }
}

namespace CG.Ship.Hull
{
    public enum BuildSize { Regular, Long, Large }

    public static class BuildSizeExtensions
    {
        public static void GetDimensions(this BuildSize size, out int width, out int height, out int length)
        {
            height = 1;
            width = size == BuildSize.Large ? 2 : 1;
            length = size == BuildSize.Regular ? 1 : 2;
        }

        public static BuildSize GetSize(int width, int height, int depth)
        {
            foreach (BuildSize size in Enum.GetValues(typeof(BuildSize)))
            {
                size.GetDimensions(out int w, out int h, out int l);
                if (w == width && h == height && l == depth) return size;
            }
            throw new ArgumentException("no build size is " + width + "x" + height + "x" + depth);
        }
    }

    /// <summary>How much room a module takes, and whether a ship may have only one.</summary>
    public sealed class BuildingConstraints
    {
        public int Width = 1, Height = 1, Depth = 1;
        public bool AllowOnlySingleInstance;
    }

    /// <summary>A hardpoint: where a module of its size is built.</summary>
    public sealed class BuildSocket : MonoBehaviour
    {
        public BuildSize Size;
        public CellModule InstalledModule;
    }

    /// <summary>Holds an item in a slot; takes one while it holds none.</summary>
    public sealed class CarryablesSocketActor : MonoBehaviour
    {
        internal CarryablesSocket Socket;
        public bool DoesAccept(CarryableObject carryable) => carryable != null && Socket.Payload == null;
    }

    /// <summary>An item slot, with the rules for what it takes.</summary>
    public class CarryablesSocket : MonoBehaviour
    {
        public CG.Client.Utils.CsObjectReference accepted;
        public CG.Client.Utils.CsObjectReference[] rejectedList = new CG.Client.Utils.CsObjectReference[0];
        public CellModule Module { get; internal set; }
        public CarryableObject Payload { get; private set; }
        public CarryablesSocketActor CarryablesSocketActor => GetComponent<CarryablesSocketActor>();
        public PhotonView photonView => GetComponent<PhotonView>();
        public Vector3 WorldPosition => transform.position;
        public Quaternion WorldRotation => transform.rotation;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DoesAccept(CarryableObject carryable)
        {
            if (carryable == null || rejectedList.Any(r => r != null && r.IsInstanceOf(carryable))) return false;
            if (accepted == null || !accepted.IsInstanceOf(carryable)) return false;
            return CarryablesSocketActor != null && CarryablesSocketActor.DoesAccept(carryable);
        }

        public bool TryInsertCarryable(CarryableObject carryable)
        {
            if (!DoesAccept(carryable)) return false;
            Payload = carryable;
            carryable.transform.SetParent(transform);
            return true;
        }

        public void DestroyStoredCarryable()
        {
            if (Payload == null) return;
            UnityEngine.Object.DestroyImmediate(Payload.gameObject);
            Payload = null;
        }
    }

    /// <summary>The item slots a module carries.</summary>
    public sealed class CarryablesSocketProvider : MonoBehaviour
    {
        public List<CarryablesSocket> Sockets = new List<CarryablesSocket>();
    }

    /// <summary>A storage rack: a core system whose slots hold what the ship carries.</summary>
    public sealed class CarryablesShelf : CellModule { }
}

namespace CG.Ship.Modules
{
    /// <summary>A module that sits in a hardpoint, or one of the ship's own core systems.</summary>
    public class CellModule : AbstractCloneStarObject
    {
        public BuildingConstraints BuildingConstraints = new BuildingConstraints();

        /// <summary>Its item slots, in the order its prefab holds them.</summary>
        public IEnumerable<CarryablesSocket> CarryablesSockets => GetComponentsInChildren<CarryablesSocket>(true);
    }

    public sealed class ThrusterModule : CellModule { }

    public sealed class FabricatorModule : CellModule
    {
        /// <summary>The tiers this mission's fabricator can reach, resolved when the ship spawns.</summary>
        public List<string> ResolvedFabricatorTiers;
        public int CurrentTier { get; private set; }
        /// <summary>The alloys it holds to print with.</summary>
        public int Alloys;

        public void SetFabricatorTier(int tier)
        {
            if (ResolvedFabricatorTiers == null || tier < 0 || tier >= ResolvedFabricatorTiers.Count)
                throw new ArgumentOutOfRangeException(nameof(tier));
            CurrentTier = tier;
        }
    }
}

namespace CG.Ship.Modules.Shield
{
    public sealed class ShieldModule : CellModule { }

    /// <summary>A shield's battery loader, with item slots of its own.</summary>
    public sealed class ShieldBatteryLoader : MonoBehaviour { }
}

namespace Gameplay.Power
{
    public sealed class ModifiableInt
    {
        public int BaseValue;
    }

    public sealed class PowerProvider : MonoBehaviour
    {
        public ModifiableInt PowerProvided = new ModifiableInt();
    }

    public sealed class PowerDrain : MonoBehaviour
    {
        public ModifiableInt PowerWanted = new ModifiableInt();
    }
}

namespace Gameplay.CompositeWeapons
{
    /// <summary>A weapon's core: the part built into a hardpoint.</summary>
    public sealed class CompositeWeaponModule : CellModule { }

    public sealed class CoreStatDescriptor : ScriptableObject
    {
        public int PowerRequirement;
    }

    /// <summary>A slot for a weapon mod.</summary>
    public sealed class ModSocket : CarryablesSocket { }

    public sealed class ModRack : MonoBehaviour
    {
        public List<ModSocket> ModSockets = new List<ModSocket>();
    }

    /// <summary>The parts a weapon is made of.</summary>
    public sealed class CompositeWeapon
    {
        public ComponentRef<CompositeWeaponModule> CoreElement;
        public ComponentRef<Transform> MagazineElement;
        public ComponentRef<ModRack> ModRackElement;
        public ScriptableObjectRef CoreStats;
    }
}

namespace CG.Game.SpaceObjects.Controllers
{
    /// <summary>A ship's hardpoints, in their order.</summary>
    public sealed class BuildSocketController : MonoBehaviour
    {
        public List<BuildSocket> Sockets = new List<BuildSocket>();
    }
}

namespace CG.Space
{
    public sealed class PlayerControlledShip : AbstractCloneStarObject
    {
        /// <summary>The ship's own systems: fabricator, homunculus cradle, storage racks.</summary>
        public CellModule[] CoreSystems = new CellModule[0];

        public T GetModule<T>() where T : CellModule =>
            CoreSystems.OfType<T>().FirstOrDefault()
            ?? GetComponent<BuildSocketController>().Sockets.Select(s => s.InstalledModule).OfType<T>().FirstOrDefault();
    }
}

namespace CG.Network
{
    public static class ObjectFactory
    {
        /// <summary>
        /// Spawns an object by its prefab id. Data key 0 carries a weapon crate's extra data; key 1,
        /// the socket it is meant for, is left to the caller, which inserts it.
        /// </summary>
        public static GameObject InstantiateSpaceObjectByGUID(GUIDUnion guid, Vector3 position, Quaternion rotation, Dictionary<byte, object> data)
        {
            var spawned = ShipBuilder.Spawn(guid);
            if (spawned == null) return null;
            spawned.transform.position = position;
            spawned.transform.localRotation = rotation;
            var carryable = spawned.GetComponent<CarryableObject>();
            if (carryable != null && data != null && data.TryGetValue(0, out var extra)) carryable.ExtraData = extra as string;
            return spawned;
        }
    }
}

/// <summary>An item in a loadout: what sits in a slot, with a weapon crate's extra data.</summary>
public sealed class ShipAssetRef
{
    public ResourceAssetRef AssetRef;
    public JObject ExtraData;

    public ShipAssetRef() { }
    public ShipAssetRef(ResourceAssetRef assetRef) { AssetRef = assetRef; }

    [JsonIgnore] public GUIDUnion AssetGuid => AssetRef != null ? AssetRef.AssetGuid : GUIDUnion.Empty();
    [JsonIgnore] public bool IsNull => AssetRef == null || AssetRef.IsNull;
}

/// <summary>One hardpoint or core system of a loadout: the module there and what it holds.</summary>
public sealed class ShipSocketEntry
{
    public int SocketId;
    public GameObjectRef Module;
    public CarryableRef BuildBox;
    public ShipAssetRef[] Upgrades = new ShipAssetRef[0];
    public JObject ExtraData;

    public override string ToString() => "socket " + SocketId + ": " + (Module != null ? Module.AssetGuid.AsHex() : "nothing");
}

/// <summary>What a ship starts a mission with.</summary>
public sealed class ShipLoadout
{
    public GameObjectRef ReferenceShip;
    public List<ShipSocketEntry> Sockets = new List<ShipSocketEntry>();
    public List<ShipSocketEntry> CoreSystemSockets = new List<ShipSocketEntry>();
    public CarryableRef HomunculusOverride = new CarryableRef();
    public List<ShipAssetRef> AdditionalAssets = new List<ShipAssetRef>();

    public JObject AsJObject() => JObject.FromObject(this);

    public static ShipLoadout FromJObject(JObject json) => json.ToObject<ShipLoadout>();

    /// <summary>Every item the loadout stores on its core systems (and, with modules, loads into them).</summary>
    public List<ShipAssetRef> GetAllResourceInfos(bool includeModules)
    {
        var items = CoreSystemSockets.Where(s => s != null && s.Upgrades != null).SelectMany(s => s.Upgrades);
        if (includeModules) items = items.Concat(Sockets.Where(s => s != null && s.Upgrades != null).SelectMany(s => s.Upgrades));
        return items.Where(u => u != null && !u.IsNull).ToList();
    }

    /// <summary>Spawns the ship this loadout describes, fitted and stocked.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public PlayerControlledShip InitializeShip() => ShipBuilder.SpawnShip(this);
}
