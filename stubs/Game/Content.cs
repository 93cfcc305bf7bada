// Stand-in for the game's content: the ships, hardpoints, storage racks, loadouts, modules,
// weapons, items and homunculi, read from a JSON content file (content.json beside this
// assembly, or another file the start names). Loading fills the asset containers and builds
// the prefabs; ShipBuilder spawns objects and whole ships from them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CG.Client.Utils;
using CG.Game.Configuration;
using CG.Game.SpaceObjects.Controllers;
using CG.Objects;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Ship.Modules.Shield;
using CG.Ship.Object;
using CG.Space;
using Client.Player.Interactions;
using Gameplay.CompositeWeapons;
using Gameplay.Power;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;

namespace VoidCrew.Level.Data.Entities
{
    public sealed class ContentFile
    {
        public int PlayerRank = 1;
        public int FabricatorTiers = 3;
        public int StartingAlloys = 100;
        public string DefaultLoadout;
        public string WeaponCrate;
        public string DefaultHomunculus;
        public List<ShipEntity> Ships = new List<ShipEntity>();
        public List<CoreSystemEntity> CoreSystems = new List<CoreSystemEntity>();
        public List<ModuleEntity> Modules = new List<ModuleEntity>();
        public List<WeaponEntity> Weapons = new List<WeaponEntity>();
        public List<ItemEntity> Items = new List<ItemEntity>();
        public List<LoadoutEntity> Loadouts = new List<LoadoutEntity>();
    }

    public abstract class Entity
    {
        public string Guid;
        public string Name;
        public string Body = "";
        public string Path;
        public string Rarity = "NONE";
    }

    public sealed class HardpointEntity
    {
        public string Size = "Regular";
        public float[] Position = { 0f, 0f, 0f };
        /// <summary>Degrees about the vertical axis.</summary>
        public float Turn;
        /// <summary>Which box of the terminal's layout it is drawn in.</summary>
        public int Group;
    }

    public sealed class ShipEntity : Entity
    {
        public int Power;
        public List<HardpointEntity> Hardpoints = new List<HardpointEntity>();
        public List<string> CoreSystems = new List<string>();
    }

    /// <summary>An item slot. Rules: ANY, NONE, PREFAB:&lt;guid&gt; or TYPE:&lt;item class&gt;.</summary>
    public sealed class SlotEntity
    {
        public string Accepts = "ANY";
        public List<string> Rejects = new List<string>();
    }

    public sealed class CoreSystemEntity : Entity
    {
        /// <summary>Fabricator, Cradle or Rack.</summary>
        public string Kind;
        public List<SlotEntity> Slots = new List<SlotEntity>();
    }

    public sealed class ModuleEntity : Entity
    {
        public string Category = "SUPPORT";
        public string Size = "Regular";
        public bool SingleInstance;
        public int Power;
        public int Makes;
        /// <summary>The module's class: CellModule, ShieldModule (its slots sit on a battery loader), ThrusterModule or FabricatorModule.</summary>
        public string Kind = "CellModule";
        public List<SlotEntity> Slots = new List<SlotEntity>();
    }

    public sealed class WeaponEntity : Entity
    {
        /// <summary>The id of the weapon's core, the part built into a hardpoint.</summary>
        public string Core;
        public string Size = "Regular";
        public int Power;
        public List<SlotEntity> Magazine = new List<SlotEntity>();
        public int ModSockets;
    }

    public sealed class ItemEntity : Entity
    {
        public string Category = "OTHER";
        /// <summary>The item's class: AmmoBox, PowerCell, WeaponMod, RepairMaterial, QuestItem or CarryableObject.</summary>
        public string Kind = "CarryableObject";
    }

    public sealed class FitEntity
    {
        public int Socket;
        public string Module;
        public string Weapon;
        public List<string> Contents = new List<string>();
    }

    public sealed class LoadoutEntity : Entity
    {
        public string Ship;
        /// <summary>Offered in the terminal's list (challenge loadouts are not).</summary>
        public bool Listed = true;
        public int Rank;
        public List<FitEntity> Hardpoints = new List<FitEntity>();
        /// <summary>Rack items by core system index; "crate:&lt;weapon guid&gt;" is that weapon's crate.</summary>
        public Dictionary<int, List<string>> Racks = new Dictionary<int, List<string>>();
        public string Homunculus;
    }

    /// <summary>The loaded content.</summary>
    public static class GameContent
    {
        public static ContentFile File { get; private set; }
        private static readonly Dictionary<GUIDUnion, Func<GameObject>> Builders = new Dictionary<GUIDUnion, Func<GameObject>>();
        internal static readonly Dictionary<GUIDUnion, ShipEntity> Ships = new Dictionary<GUIDUnion, ShipEntity>();
        internal static readonly Dictionary<GUIDUnion, WeaponEntity> WeaponsByCore = new Dictionary<GUIDUnion, WeaponEntity>();

        public static string DefaultPath => System.IO.Path.Combine(AppContext.BaseDirectory, "content.json");

        public static string NameOf(GUIDUnion guid) => Catalogued(guid)?.HeaderText ?? guid.AsHex();

        private static ContextInfo Catalogued(GUIDUnion guid) =>
            CloneStarObjectContainer.Instance != null && CloneStarObjectContainer.Instance.Contexts.TryGetValue(guid, out var c) ? c : null;

        public static void Load(string path)
        {
            var file = JsonConvert.DeserializeObject<ContentFile>(System.IO.File.ReadAllText(path));
            File = file;
            Builders.Clear();
            Ships.Clear();
            WeaponsByCore.Clear();
            CloneStarObjectContainer.Instance = new CloneStarObjectContainer();
            ShipLoadoutDataContainer.Instance = new ShipLoadoutDataContainer();
            CompositeWeaponDataContainer.Instance = new CompositeWeaponDataContainer();
            ModuleContainer.Instance = new ModuleContainer();
            CarryableContainer.Instance = new CarryableContainer();
            UnlockContainer.Instance = new UnlockContainer();
            CG.Profile.PlayerProfile.Instance.Rank = file.PlayerRank;

            foreach (var item in file.Items)
            {
                var guid = Guid(item.Guid);
                var prefab = Register(item, () => BuildItem(item));
                CarryableContainer.Instance.AssetDescriptions.Add(new CarryableDef(guid, item.Path ?? item.Name, prefab.GetComponent<CarryableObject>(),
                    Enum<PurchasableItemSubCategory>(item.Category)));
            }
            if (!string.IsNullOrEmpty(file.WeaponCrate)) CarryableContainer.Instance.WeaponBuildBox = new CarryableRef(Guid(file.WeaponCrate));

            foreach (var module in file.Modules)
            {
                var prefab = Register(module, () => BuildModule(module));
                ModuleContainer.Instance.AssetDescriptions.Add(new ModuleDef(Guid(module.Guid), module.Path ?? module.Name,
                    prefab.GetComponent<CellModule>(), Enum<ECategory>(module.Category)));
            }
            foreach (var core in file.CoreSystems)
            {
                var prefab = Register(core, () => BuildCoreSystem(core));
                ModuleContainer.Instance.AssetDescriptions.Add(new ModuleDef(Guid(core.Guid), core.Path ?? core.Name,
                    prefab.GetComponent<CellModule>(), ECategory.INVALID));
            }
            foreach (var weapon in file.Weapons) RegisterWeapon(weapon);

            foreach (var ship in file.Ships)
            {
                Ships[Guid(ship.Guid)] = ship;
                Register(ship, () => BuildShip(ship));
                ShipLoadoutDataContainer.Instance.Ships.Add(new MonoBehaviourRef(Guid(ship.Guid)));
            }
            foreach (var loadout in file.Loadouts) RegisterLoadout(loadout);
            ShipLoadoutDataContainer.Instance.DefaultLoadout = Guid(file.DefaultLoadout);
        }

        internal static GUIDUnion Guid(string hex) => new GUIDUnion(hex);

        /// <summary>Another id made from one, for the parts a prefab is built of.</summary>
        private static GUIDUnion Derive(GUIDUnion guid, int salt) => new GUIDUnion(guid.m_Value0 ^ salt, guid.m_Value1, guid.m_Value2, guid.m_Value3);

        private static T Enum<T>(string name) where T : struct => (T)System.Enum.Parse(typeof(T), name ?? "", true);

        private static GameObject Register(Entity entity, Func<GameObject> build) =>
            Register(Guid(entity.Guid), entity.Name, entity.Body, entity.Rarity, build);

        private static GameObject Register(GUIDUnion guid, string name, string body, string rarity, Func<GameObject> build)
        {
            Builders[guid] = build;
            var prefab = build();
            prefab.SetActive(false);
            CloneStarObjectContainer.Instance.Prefabs[guid] = prefab;
            if (name != null) CloneStarObjectContainer.Instance.Contexts[guid] = ContextInfo.Make(name, body);
            UnlockContainer.Instance.AssetDescriptions.Add(new UnlockDef(guid, new UnlockOptions(), Enum<RarityType>(rarity)));
            return prefab;
        }

        private static void RegisterWeapon(WeaponEntity weapon)
        {
            var guid = Guid(weapon.Guid);
            var core = Guid(weapon.Core);
            WeaponsByCore[core] = weapon;
            Register(core, weapon.Name, weapon.Body, weapon.Rarity, () => BuildWeaponCore(weapon));
            var magazine = Derive(guid, 0x4d41475a);
            Register(magazine, null, null, "NONE", () => BuildProvider("Magazine", weapon.Magazine));
            var modRack = Derive(guid, 0x4d4f4452);
            Register(modRack, null, null, "NONE", () => BuildModRack(weapon.ModSockets));
            CloneStarObjectContainer.Instance.Contexts[guid] = ContextInfo.Make(weapon.Name, weapon.Body);
            var stats = ScriptableObject.CreateInstance<CoreStatDescriptor>();
            stats.PowerRequirement = weapon.Power;
            var data = ScriptableObject.CreateInstance<CompositeWeaponData>();
            data.name = weapon.Path ?? weapon.Name;
            data.Data = new CompositeWeapon
            {
                CoreElement = new ComponentRef<CompositeWeaponModule>(core),
                MagazineElement = new ComponentRef<Transform>(magazine),
                ModRackElement = new ComponentRef<ModRack>(modRack),
                CoreStats = new ScriptableObjectRef(stats)
            };
            CompositeWeaponDataContainer.Instance.AssetDescriptions.Add(new CompositeWeaponDataDef(guid, weapon.Path ?? weapon.Name, data)
            {
                ContextInfo = CloneStarObjectContainer.Instance.Contexts[guid],
                BuildBoxIcon = new Sprite { name = weapon.Name + " crate" }
            });
            UnlockContainer.Instance.AssetDescriptions.Add(new UnlockDef(guid, new UnlockOptions(), Enum<RarityType>(weapon.Rarity)));
        }

        private static void RegisterLoadout(LoadoutEntity entity)
        {
            var guid = Guid(entity.Guid);
            var loadout = new ShipLoadout { ReferenceShip = new GameObjectRef(new ResourceAssetRef(Guid(entity.Ship))) };
            foreach (var fit in entity.Hardpoints)
            {
                var socket = new ShipSocketEntry { SocketId = fit.Socket, BuildBox = new CarryableRef(), Upgrades = fit.Contents.Select(ItemRef).ToArray() };
                if (!string.IsNullOrEmpty(fit.Weapon))
                {
                    var weapon = FindWeapon(fit.Weapon);
                    socket.Module = new GameObjectRef(new ResourceAssetRef(Guid(weapon.Core)));
                    socket.ExtraData = WeaponData(Guid(fit.Weapon));
                }
                else socket.Module = new GameObjectRef(new ResourceAssetRef(Guid(fit.Module)));
                loadout.Sockets.Add(socket);
            }
            var ship = Ships[Guid(entity.Ship)];
            foreach (var rack in entity.Racks)
            {
                loadout.CoreSystemSockets.Add(new ShipSocketEntry
                {
                    SocketId = rack.Key,
                    Module = new GameObjectRef(new ResourceAssetRef(Guid(ship.CoreSystems[rack.Key]))),
                    BuildBox = new CarryableRef(),
                    Upgrades = rack.Value.Select(ItemRef).ToArray()
                });
            }
            if (!string.IsNullOrEmpty(entity.Homunculus)) loadout.HomunculusOverride = new CarryableRef(Guid(entity.Homunculus));
            var data = ScriptableObject.CreateInstance<ShipLoadoutData>();
            data.name = entity.Path ?? entity.Name;
            data.ContainerGuid = guid;
            data.ShipLoadout = loadout;
            var context = ScriptableObject.CreateInstance<ShipLoadoutContextInfo>();
            context.Set(entity.Name, entity.Body);
            ShipLoadoutDataContainer.Instance.AssetDescriptions.Add(new ShipLoadoutDataDef(guid, entity.Path ?? entity.Name, data) { LoadoutContextInfo = context });
            if (entity.Listed) ShipLoadoutDataContainer.Instance.Listed.Add(guid);
            UnlockContainer.Instance.AssetDescriptions.Add(new UnlockDef(guid, new UnlockOptions { RankRequirement = entity.Rank }, RarityType.NONE));

            WeaponEntity FindWeapon(string weaponGuid) => File.Weapons.First(w => Guid(w.Guid) == Guid(weaponGuid));
        }

        private static JObject WeaponData(GUIDUnion weapon) => JObject.FromObject(new CompositeWeaponDataRef(new ResourceAssetRef(weapon)));

        private static ShipAssetRef ItemRef(string code)
        {
            if (string.IsNullOrEmpty(code)) return new ShipAssetRef();
            if (code.StartsWith("crate:"))
                return new ShipAssetRef(new ResourceAssetRef(Guid(File.WeaponCrate))) { ExtraData = WeaponData(Guid(code.Substring(6))) };
            return new ShipAssetRef(new ResourceAssetRef(Guid(code)));
        }

        // ---- prefabs ----

        internal static GameObject Build(GUIDUnion guid) => Builders.TryGetValue(guid, out var build) ? build() : null;

        private static T Spawned<T>(GameObject go, string guid) where T : AbstractCloneStarObject
        {
            var spawned = go.GetComponent<T>();
            spawned.assetGuid = Guid(guid);
            return spawned;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }

        private static GameObject BuildItem(ItemEntity item)
        {
            var go = new GameObject(item.Name);
            var type = typeof(CarryableObject).Assembly.GetTypes()
                .FirstOrDefault(t => typeof(CarryableObject).IsAssignableFrom(t) && t.Name == item.Kind) ?? typeof(CarryableObject);
            ((CarryableObject)go.AddComponent(type)).assetGuid = Guid(item.Guid);
            return go;
        }

        private static CsObjectReference Rule(string rule)
        {
            string[] parts = (rule ?? "ANY").Split(new[] { ':' }, 2);
            switch (parts[0].ToUpperInvariant())
            {
                case "ANY": return new CsObjectReference(CsObjectReference.Comparison.ANY, GUIDUnion.Empty(), null);
                case "PREFAB": return new CsObjectReference(CsObjectReference.Comparison.BY_PREFAB, Guid(parts[1]), null);
                case "TYPE":
                    var type = typeof(CarryableObject).Assembly.GetTypes().FirstOrDefault(t => t.Name == parts[1]);
                    return new CsObjectReference(CsObjectReference.Comparison.BY_TYPE, GUIDUnion.Empty(), type);
                default: return new CsObjectReference(CsObjectReference.Comparison.NONE, GUIDUnion.Empty(), null);
            }
        }

        private static List<CarryablesSocket> AddSlots(GameObject owner, IEnumerable<SlotEntity> slots, CellModule module, bool modSockets = false)
        {
            var made = new List<CarryablesSocket>();
            foreach (var slot in slots)
            {
                var go = Child(owner, "Slot " + (made.Count + 1));
                var socket = modSockets ? go.AddComponent<ModSocket>() : go.AddComponent<CarryablesSocket>();
                socket.accepted = Rule(slot.Accepts);
                socket.rejectedList = slot.Rejects.Select(Rule).ToArray();
                socket.Module = module;
                go.AddComponent<CarryablesSocketActor>().Socket = socket;
                go.AddComponent<PhotonView>();
                made.Add(socket);
            }
            return made;
        }

        private static GameObject BuildProvider(string name, IEnumerable<SlotEntity> slots)
        {
            var go = new GameObject(name);
            go.AddComponent<CarryablesSocketProvider>().Sockets = AddSlots(go, slots, null);
            return go;
        }

        private static GameObject BuildModRack(int count)
        {
            var go = new GameObject("Mod Rack");
            var rack = go.AddComponent<ModRack>();
            rack.ModSockets = AddSlots(go, Enumerable.Range(0, count).Select(_ => new SlotEntity { Accepts = "TYPE:WeaponMod" }), null, true)
                .Cast<ModSocket>().ToList();
            return go;
        }

        private static void Constrain(CellModule module, string size, bool single)
        {
            Enum<BuildSize>(size).GetDimensions(out int width, out int height, out int length);
            module.BuildingConstraints = new BuildingConstraints { Width = width, Height = height, Depth = length, AllowOnlySingleInstance = single };
        }

        private static GameObject BuildModule(ModuleEntity entity)
        {
            var go = new GameObject(entity.Name);
            var type = typeof(CellModule).Assembly.GetTypes().FirstOrDefault(t => typeof(CellModule).IsAssignableFrom(t) && t.Name == entity.Kind) ?? typeof(CellModule);
            var module = (CellModule)go.AddComponent(type);
            module.assetGuid = Guid(entity.Guid);
            Constrain(module, entity.Size, entity.SingleInstance);
            if (entity.Power > 0) go.AddComponent<PowerDrain>().PowerWanted.BaseValue = entity.Power;
            if (entity.Makes > 0) go.AddComponent<PowerProvider>().PowerProvided.BaseValue = entity.Makes;
            var provider = go.AddComponent<CarryablesSocketProvider>();
            if (module is ShieldModule)
            {
                var loader = Child(go, "Battery Loader");
                loader.AddComponent<ShieldBatteryLoader>();
                loader.AddComponent<CarryablesSocketProvider>().Sockets = AddSlots(loader, entity.Slots, module);
            }
            else provider.Sockets = AddSlots(go, entity.Slots, module);
            return go;
        }

        private static GameObject BuildCoreSystem(CoreSystemEntity entity)
        {
            var go = new GameObject(entity.Name);
            CellModule module;
            switch (entity.Kind)
            {
                case "Fabricator": module = go.AddComponent<FabricatorModule>(); break;
                case "Rack": module = go.AddComponent<CarryablesShelf>(); break;
                default: module = go.AddComponent<CellModule>(); break;
            }
            module.assetGuid = Guid(entity.Guid);
            go.AddComponent<CarryablesSocketProvider>().Sockets = AddSlots(go, entity.Slots, module);
            return go;
        }

        private static GameObject BuildWeaponCore(WeaponEntity weapon)
        {
            var go = new GameObject(weapon.Name);
            var core = go.AddComponent<CompositeWeaponModule>();
            core.assetGuid = Guid(weapon.Core);
            Constrain(core, weapon.Size, false);
            go.AddComponent<CarryablesSocketProvider>();
            return go;
        }

        private static GameObject BuildShip(ShipEntity entity)
        {
            var go = new GameObject(entity.Name);
            Spawned<PlayerControlledShip>(AddShip(go), entity.Guid);
            go.AddComponent<PowerProvider>().PowerProvided.BaseValue = entity.Power;
            var controller = go.AddComponent<BuildSocketController>();
            foreach (var hardpoint in entity.Hardpoints)
            {
                var socketGo = Child(go, "Hardpoint " + (controller.Sockets.Count + 1));
                socketGo.transform.localPosition = new Vector3(hardpoint.Position[0], hardpoint.Position[1], hardpoint.Position[2]);
                socketGo.transform.localRotation = Quaternion.Euler(0f, hardpoint.Turn, 0f);
                var socket = socketGo.AddComponent<BuildSocket>();
                socket.Size = Enum<BuildSize>(hardpoint.Size);
                controller.Sockets.Add(socket);
            }
            var ship = go.GetComponent<PlayerControlledShip>();
            ship.CoreSystems = entity.CoreSystems.Select(core =>
            {
                var module = Build(Guid(core));
                module.transform.SetParent(go.transform);
                return module.GetComponent<CellModule>();
            }).ToArray();
            return go;

            GameObject AddShip(GameObject root)
            {
                root.AddComponent<PlayerControlledShip>();
                return root;
            }
        }
    }

    /// <summary>Spawns objects and ships from the content's prefabs.</summary>
    internal static class ShipBuilder
    {
        public static GameObject Spawn(GUIDUnion guid) => GameContent.Build(guid);

        private static CarryableObject SpawnItem(ShipAssetRef item)
        {
            if (item == null || item.IsNull) return null;
            var go = Spawn(item.AssetGuid);
            var carryable = go != null ? go.GetComponent<CarryableObject>() : null;
            if (carryable != null && item.ExtraData != null) carryable.ExtraData = item.ExtraData.ToString(Formatting.None);
            return carryable;
        }

        private static void Stock(CarryablesSocket socket, ShipAssetRef item)
        {
            var carryable = SpawnItem(item);
            if (carryable != null && (socket == null || !socket.TryInsertCarryable(carryable)))
                UnityEngine.Object.DestroyImmediate(carryable.gameObject);
        }

        public static PlayerControlledShip SpawnShip(ShipLoadout loadout)
        {
            var go = Spawn(loadout.ReferenceShip.AssetGuid);
            var ship = go.GetComponent<PlayerControlledShip>();
            var controller = go.GetComponent<BuildSocketController>();
            foreach (var entry in loadout.Sockets.Where(e => e != null && e.Module != null && !e.Module.IsNull))
            {
                if (entry.SocketId < 0 || entry.SocketId >= controller.Sockets.Count) continue;
                var moduleGo = Spawn(entry.Module.AssetGuid);
                if (moduleGo == null) continue;
                var socket = controller.Sockets[entry.SocketId];
                moduleGo.transform.SetParent(socket.transform);
                if (GameContent.WeaponsByCore.TryGetValue(entry.Module.AssetGuid, out var weapon))
                {
                    var guid = GameContent.Guid(weapon.Guid);
                    var data = CompositeWeaponDataContainer.Instance.GetAssetDefById(guid).Asset.Data;
                    Spawn(data.MagazineElement.AssetGuid).transform.SetParent(moduleGo.transform);
                    Spawn(data.ModRackElement.AssetGuid).transform.SetParent(moduleGo.transform);
                }
                var module = moduleGo.GetComponent<CellModule>();
                socket.InstalledModule = module;
                var slots = module.CarryablesSockets.ToList();
                for (int i = 0; entry.Upgrades != null && i < entry.Upgrades.Length && i < slots.Count; i++)
                    Stock(slots[i], entry.Upgrades[i]);
            }
            foreach (var core in loadout.CoreSystemSockets.Where(c => c != null && c.Upgrades != null))
            {
                var module = core.SocketId >= 0 && core.SocketId < ship.CoreSystems.Length ? ship.CoreSystems[core.SocketId] : null;
                if (module == null) continue;
                var slots = module.CarryablesSockets.ToList();
                for (int i = 0; i < core.Upgrades.Length && i < slots.Count; i++) Stock(slots[i], core.Upgrades[i]);
            }
            var cradle = ship.CoreSystems.FirstOrDefault(c => c != null && !(c is CarryablesShelf) && !(c is FabricatorModule) && c.CarryablesSockets.Any());
            if (cradle != null)
            {
                var homunculus = loadout.HomunculusOverride != null && !loadout.HomunculusOverride.IsNull
                    ? loadout.HomunculusOverride.AssetGuid : GameContent.Guid(GameContent.File.DefaultHomunculus);
                Stock(cradle.CarryablesSockets.First(), new ShipAssetRef(new ResourceAssetRef(homunculus)));
            }
            var fabricator = ship.CoreSystems.OfType<FabricatorModule>().FirstOrDefault();
            if (fabricator != null)
                fabricator.ResolvedFabricatorTiers = Enumerable.Range(1, GameContent.File.FabricatorTiers).Select(t => "MK " + new string('I', t)).ToList();
            return ship;
        }
    }
}
