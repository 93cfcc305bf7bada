using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using CG.Client.Utils;
using CG.Game;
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
using HarmonyLib;
using Newtonsoft.Json.Linq;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// Offers weapons and modules for a ship's hardpoints, taken from the game's own documents:
    /// - each weapon's hardpoint footprint and prefab (CompositeWeaponDataContainer)
    /// - each module's footprint (ModuleContainer)
    /// - each ship's hardpoint list, read from the prefab it spawns (ShipLoadoutDataContainer)
    ///   and the storage racks every ship spawns
    /// - the carryables that can go onto storage racks and into item slots
    /// Names, icons and rarity all come from the game's own info window.
    /// Nothing here changes the game's data.
    /// </summary>
    internal static class Catalog
    {
        static readonly Dictionary<GUIDUnion, HullInfo> Hulls = new Dictionary<GUIDUnion, HullInfo>();
        /// <summary>Ships whose sockets could not be read: never retried, so the log is not flooded.</summary>
        static readonly HashSet<GUIDUnion> FailedHulls = new HashSet<GUIDUnion>();
        static List<Option> _slotOptions;
        static List<Option> _itemOptions;
        static List<Option> _homunculusOptions;
        static readonly Dictionary<string, Option> ByCode = new Dictionary<string, Option>();
        /// <summary>The socket entry a listed loadout gives each module, with its Upgrades.
        /// Key = the module's asset, or the weapon's guid for a weapon.</summary>
        static readonly Dictionary<GUIDUnion, JObject> PresetContents = new Dictionary<GUIDUnion, JObject>();
        static bool _presetContentsRead;
        /// <summary>The item slots each option comes with, by code.</summary>
        static readonly Dictionary<string, List<ContentSlot>> ContentSlotsByCode = new Dictionary<string, List<ContentSlot>>();
        static GUIDUnion _weaponCrate;
        static bool _weaponCrateRead;
        /// <summary>Private fields of the game's rule, read by reflection.</summary>
        static readonly FieldInfo CompareMethodField = AccessTools.Field(typeof(CsObjectReference), "compareMethod");
        static readonly FieldInfo PrefabRuleField = AccessTools.Field(typeof(CsObjectReference), "orbitObjectRef");

        /// <summary>All ships the game offers, including the locked ones.</summary>
        public static List<GUIDUnion> ShipGuids()
        {
            var guids = new List<GUIDUnion>();
            foreach (MonoBehaviourRef shipRef in ShipLoadoutDataContainer.Instance.Ships)
            {
                if (shipRef != null && !shipRef.IsNull)
                {
                    guids.Add(shipRef.AssetGuid);
                }
            }
            return guids;
        }

        /// <summary>
        /// The game's own loadout for this ship: its name, its real hardpoints, the loadouts it comes with,
        /// and the storage racks it spawns (which are extra sockets, not hardpoints).
        /// </summary>
        public static bool TryGetHull(GUIDUnion shipGuid, out HullInfo hull)
        {
            if (Hulls.TryGetValue(shipGuid, out hull))
            {
                return true;
            }
            // A ship that failed once is never rebuilt. Its error is logged a single time and
            // later calls return false straight away.
            if (shipGuid.IsNull || FailedHulls.Contains(shipGuid))
            {
                return false;
            }
            try
            {
                var sw = Stopwatch.StartNew();
                hull = BuildHull(shipGuid);
                Hulls[shipGuid] = hull;
                Log.Info(string.Format("Read the {0}: {1} hardpoint positions in {2} hardpoints, {3} storage racks, {4} loadouts ({5} ms).",
                    hull.Name, hull.Sockets.Count, hull.GroupCount, hull.Shelves.Count, hull.Presets.Count,
                    sw.ElapsedMilliseconds));
                return true;
            }
            catch (Exception ex)
            {
                // A failure is remembered before returning, so repeated lookups of a broken ship
                // do not throw or log again.
                FailedHulls.Add(shipGuid);
                Log.Error("Could not read ship " + shipGuid + ", so it gets no CUSTOM loadout: " + ex);
                hull = null;
                return false;
            }
        }

        static HullInfo BuildHull(GUIDUnion shipGuid)
        {
            var hull = new HullInfo
            {
                ShipGuid = shipGuid,
                Name = HeaderOf(ContextOf(shipGuid), "SHIP")
            };
            // loadouts made for this ship
            var loadouts = new List<ShipLoadoutDataDef>();
            foreach (ShipLoadoutDataDef def in ShipLoadoutDataContainer.Instance.AssetDescriptions)
            {
                try
                {
                    if (def == null || def.IsNull || def.Asset == null || def.Asset.ShipLoadout == null)
                    {
                        continue; // no loadout behind it
                    }
                    if (def.ShipGuid == shipGuid)
                    {
                        loadouts.Add(def);
                    }
                }
                catch (Exception ex)
                {
                    // one broken loadout must not hide the rest
                    Log.Verbose("Skipped a loadout while reading " + hull.Name + ": " + ex.Message);
                }
            }
            if (loadouts.Count == 0)
            {
                throw new InvalidOperationException("the game has no loadouts for this ship");
            }
            // Which of those the terminal offers.
            var container = ShipLoadoutDataContainer.Instance;
            var listed = new List<ShipLoadoutDataDef>();
            try
            {
                listed.AddRange(container.GetUnlockedShipDefinitionsFromHighestRankPlayer());
                listed.AddRange(container.GetLockedShipDefinitionsFromHighestRankPlayer());
            }
            catch (Exception ex)
            {
                Log.Warn("Could not read which loadouts the terminal lists: " + ex.Message);
            }
            // Ordered by rank requirement; a loadout with no unlock entry, or one that throws,
            // sorts last as int.MaxValue.
            hull.RegularPresets.AddRange(
                loadouts.Where(listed.Contains).OrderBy(RankRequirement));
            // The unlisted loadouts come last.
            hull.Presets.AddRange(hull.RegularPresets);
            // Unlisted loadouts still count as presets, but never become the base preset unless
            // nothing else is available.
            hull.Presets.AddRange(loadouts.Where(p => !listed.Contains(p)));
            // the base loadout is the game's default one if it belongs to this ship, otherwise the first listed one
            ShipLoadoutDataDef gameDefault = null;
            try { gameDefault = container.GetDefault(); } catch { }
            // The game's default loadout is only used if it belongs to this ship. Otherwise the
            // lowest-rank listed loadout is used, and if none is listed, the first loadout found
            // for the ship.
            hull.BasePreset = gameDefault != null && loadouts.Contains(gameDefault)
                ? gameDefault
                : hull.RegularPresets.FirstOrDefault() ?? loadouts[0];
            // the hardpoints are sockets on the ship prefab
            var referenceShip = hull.BasePreset.Asset.ShipLoadout.ReferenceShip.Asset;
            if (referenceShip == null)
            {
                throw new InvalidOperationException("the ship prefab could not be loaded");
            }
            var controller = referenceShip.GetComponent<BuildSocketController>();
            // The controller's ordered socket list is preferred; the child search, which includes
            // inactive sockets, is only a fallback when the controller has none. Socket indices
            // follow whichever order is used, so the other source would give different indices.
            var prefabSockets = controller != null && controller.Sockets != null && controller.Sockets.Count > 0
                ? controller.Sockets
                : new List<BuildSocket>(referenceShip.GetComponentsInChildren<BuildSocket>(true));
            for (int i = 0; i < prefabSockets.Count; i++)
            {
                var socket = new SocketInfo { Index = i };
                // A null prefab socket still gets an entry so that later indices keep matching the
                // prefab's positions; it just has no size or cells.
                if (prefabSockets[i] != null)
                {
                    socket.Size = prefabSockets[i].Size;
                    socket.Cells = CellsOf(prefabSockets[i]);
                }
                hull.Sockets.Add(socket);
            }
            // The return value is kept as the number of hardpoints the sockets form after
            // overlapping positions are linked, and is logged beside the raw socket count.
            hull.GroupCount = Hardpoints.LinkOverlaps(hull.Sockets);
            // What the hull itself provides, on top of any generator fitted.
            try
            {
                // Sums every power provider built into the hull, inactive children included,
                // without any fitted generator.
                hull.BasePower = referenceShip.GetComponentsInChildren<PowerProvider>(true)
                    .Where(p => p != null && p.PowerProvided != null)
                    .Sum(p => p.PowerProvided.BaseValue);
            }
            catch (Exception ex)
            {
                Log.Verbose("Could not read the " + hull.Name + "'s own power: " + ex.Message);
            }
            // the storage racks: the ship prefab's own core modules that carry their own item slots
            var playerShip = referenceShip.GetComponent<PlayerControlledShip>();
            CellModule[] coreModules = playerShip != null ? playerShip.CoreSystems : null;
            if (coreModules != null)
            {
                for (int i = 0; i < coreModules.Length; i++)
                {
                    // Only core modules carrying a CarryablesShelf count as racks; CoreIndex stays
                    // the index in CoreSystems, so racks can skip numbers while their names run 1,
                    // 2, 3.
                    var shelf = coreModules[i] != null ? coreModules[i].GetComponent<CarryablesShelf>() : null;
                    if (shelf == null)
                    {
                        continue;
                    }
                    var info = new ShelfInfo { CoreIndex = i, ModuleGuid = shelf.assetGuid };
                    info.Slots.AddRange(((CellModule)shelf).CarryablesSockets.Where(s => s != null));
                    info.Name = "STORAGE RACK " + (hull.Shelves.Count + 1);
                    hull.Shelves.Add(info);
                }
            }
            return hull;
        }

        /// <summary>The cells a prefab socket actually covers, given the socket's own (possibly rotated) frame.</summary>
        static Vector3[] CellsOf(BuildSocket socket)
        {
            Transform t = socket.transform;
            return Hardpoints.CellsFor(socket.Size, t.position, t.right, t.forward);
        }

        static int RankRequirement(ShipLoadoutDataDef def)
        {
            try
            {
                var unlock = UnlockContainer.Instance.GetAssetDefById(def.AssetGuid, false);
                return unlock != null ? unlock.UnlockOptions.RankRequirement : int.MaxValue;
            }
            catch
            {
                return int.MaxValue;
            }
        }

        /// <summary>All weapons and modules that can be mounted in a hardpoint, with the catalogued name, icon and rarity.</summary>
        public static List<Option> SlotOptions
        {
            get
            {
                if (_slotOptions != null)
                {
                    return _slotOptions;
                }
                var sw = Stopwatch.StartNew();
                var list = new List<Option>();
                AddWeaponOptions(list);
                AddModuleOptions(list);
                // Sorted by category, then rarity with NONE placed first, then by name ignoring
                // case.
                _slotOptions = list
                    .OrderBy(o => o.CategoryOrder)
                    .ThenBy(o => o.Rarity == RarityType.NONE ? 0 : (int)o.Rarity)
                    .ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (Option o in _slotOptions)
                {
                    // Registers each code for lookup; a later list with the same code would
                    // overwrite it.
                    ByCode[o.Code] = o;
                }
                Log.Info(string.Format("Found {0} weapons and {1} modules that fit in hardpoints ({2} ms).",
                    _slotOptions.Count(o => o.Kind == OptionKind.Weapon),
                    _slotOptions.Count(o => o.Kind == OptionKind.Module),
                    sw.ElapsedMilliseconds));
                return _slotOptions;
            }
        }

        /// <summary>All items that can be put on a storage rack or into an item slot, weapon crates included.</summary>
        public static List<Option> ItemOptions
        {
            get
            {
                if (_itemOptions != null)
                {
                    return _itemOptions;
                }
                var sw = Stopwatch.StartNew();
                var list = new List<Option>();
                AddItemOptions(list);
                _itemOptions = list
                    .OrderBy(o => o.CategoryOrder)
                    .ThenBy(o => o.Rarity == RarityType.NONE ? 0 : (int)o.Rarity)
                    .ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (Option o in _itemOptions)
                {
                    ByCode[o.Code] = o;
                }
                Log.Info(string.Format("Found {0} items for the storage racks ({1} ms).",
                    _itemOptions.Count, sw.ElapsedMilliseconds));
                return _itemOptions;
            }
        }

        /// <summary>
        /// The homuncula the game attaches as a ship's crew: the loadouts' HomunculusOverride set.
        /// </summary>
        public static List<Option> HomunculusOptions
        {
            get
            {
                if (_homunculusOptions != null)
                {
                    return _homunculusOptions;
                }
                var seen = new HashSet<GUIDUnion>();
                var list = new List<Option>();
                foreach (ShipLoadoutDataDef def in ShipLoadoutDataContainer.Instance.AssetDescriptions)
                {
                    try
                    {
                        CarryableRef homunculus = def.Asset.ShipLoadout.HomunculusOverride;
                        if (homunculus == null || homunculus.IsNull || !seen.Add(homunculus.AssetGuid))
                        {
                            continue;
                        }
                        Option option = ItemOption(homunculus.AssetGuid, "HOMUNCULUS", 0);
                        if (option != null)
                        {
                            list.Add(option);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Verbose("Skipped a loadout's homunculus: " + ex.Message);
                    }
                }
                _homunculusOptions = list
                    .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (Option o in _homunculusOptions)
                {
                    ByCode[o.Code] = o;
                }
                return _homunculusOptions;
            }
        }

        public static bool IsHomunculus(string code)
        {
            return !string.IsNullOrEmpty(code) && HomunculusOptions.Any(o => o.Code == code);
        }

        /// <summary>
        /// The blessing an item confers when attached as a ship's homunculus: the LAST section of its info window
        /// body. Null if the item carries no blessing line.
        /// </summary>
        public static string BlessingOf(Option option)
        {
            if (option == null || option.Context == null)
            {
                return null;
            }
            if (option.Blessing == null)
            {
                try
                {
                    option.Blessing = RichText.LastSection(option.Context.BodyText) ?? "";
                }
                catch (Exception ex)
                {
                    option.Blessing = "";
                    Log.Verbose("Could not read the blessing of " + option.Name + ": " + ex.Message);
                }
            }
            return option.Blessing.Length > 0 ? option.Blessing : null;
        }

        /// <summary>
        /// A short note that tells apart options shown with the same name and detail: the name of the
        /// game's own asset behind it. Null when the asset has no name of its own.
        /// </summary>
        public static string VariantNote(Option option)
        {
            string path;
            try
            {
                switch (option.Kind)
                {
                    case OptionKind.Module: path = ModuleContainer.Instance.GetAssetDefById(option.Guid, false)?.Path; break;
                    case OptionKind.Item: path = CarryableContainer.Instance.GetAssetDefById(option.Guid, false)?.Path; break;
                    // A weapon and its crate are both named by the weapon's own asset.
                    default: path = CompositeWeaponDataContainer.Instance.GetAssetDefById(option.Guid, false)?.Path; break;
                }
            }
            catch (Exception ex)
            {
                Log.Verbose("Could not read the asset of " + option.Name + ": " + ex.Message);
                return null;
            }
            string name = string.IsNullOrEmpty(path) ? null : System.IO.Path.GetFileNameWithoutExtension(path);
            return string.IsNullOrEmpty(name) ? null : name;
        }

        public static bool TryGetOption(string code, out Option option)
        {
            option = null;
            if (string.IsNullOrEmpty(code))
            {
                return false;
            }
            if (ByCode.TryGetValue(code, out option))
            {
                return true;
            }
            // the lists are built lazily: make sure the ones this code belongs to are there
            if (code.StartsWith("m:") || code.StartsWith("w:"))
            {
                _ = SlotOptions;
            }
            else
            {
                _ = ItemOptions;
            }
            if (ByCode.TryGetValue(code, out option))
            {
                return true;
            }
            // a code may name a module the lists leave out: resolve it from the game's own documents,
            // so a saved preset doesn't lose the hardpoint
            if (code.Length > 2 && GUIDUnion.IsValidString(code.Substring(2)))
            {
                var guid = new GUIDUnion(code.Substring(2));
                if (code.StartsWith("m:"))
                {
                    option = RawModuleOption(guid);
                }
                else if (code.StartsWith("i:") && IsCarryable(guid))
                {
                    // An i: code outside the lists is only accepted if it is a known carryable,
                    // and it goes to OTHER with order 99 so it sorts last.
                    option = ItemOption(guid, "OTHER", 99);
                }
                if (option != null)
                {
                    // Caches the result so the game's containers are not asked again; codes that
                    // fail to resolve are not cached and will be retried.
                    ByCode[code] = option;
                }
            }
            return option != null;
        }

        /// <summary>A weapon or module that fits in a hardpoint.</summary>
        public static bool TryGetHardpointOption(string code, out Option option)
        {
            return TryGetOption(code, out option)
                && (option.Kind == OptionKind.Module || option.Kind == OptionKind.Weapon)
                && option.HasSize;
        }

        public static bool TryGetRackOption(string code, out Option option)
        {
            return TryGetOption(code, out option)
                && (option.Kind == OptionKind.WeaponCrate || (option.Kind == OptionKind.Item && IsCarryable(option.Guid)));
        }

        /// <summary>Whether an item is a known carryable: only then is it safe to spawn it into a shelf.</summary>
        public static bool IsCarryable(GUIDUnion guid)
        {
            try
            {
                return !guid.IsNull && CarryableContainer.Instance.HasItem(guid);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Whether the game has this asset at all: a saved code may name one that was removed or renamed.</summary>
        public static bool CanSpawn(GUIDUnion guid)
        {
            return !guid.IsNull && CloneStarObjectContainer.Instance.HasItem(guid);
        }

        /// <summary>A module that is not in the lists, resolved from the game's own container.</summary>
        static Option RawModuleOption(GUIDUnion guid)
        {
            // The module must both be spawnable and be a known module; a size is only added when
            // its building constraints can be read, so HasSize may stay false.
            if (!CanSpawn(guid) || !ModuleContainer.Instance.HasItem(guid))
            {
                return null;
            }
            ContextInfo context = ContextOf(guid);
            var option = new Option
            {
                Code = "m:" + guid.AsHex(),
                Kind = OptionKind.Module,
                Guid = guid,
                PrefabGuid = guid,
                Name = HeaderOf(context, "Module"),
                Context = context,
                Icon = context != null ? context.Icon : null,
                Rarity = RarityOf(guid),
                Category = "OTHER",
                CategoryOrder = 9
            };
            try
            {
                var def = ModuleContainer.Instance.GetAssetDefById(guid, false);
                CellModule module = def != null ? def.Asset : null;
                if (module != null && TryGetSize(module.BuildingConstraints, out BuildSize size))
                {
                    option.HasSize = true;
                    option.Size = size;
                    option.SingleInstance = module.BuildingConstraints.AllowOnlySingleInstance;
                    option.ModuleType = module.GetType();
                    ReadPower(option, module);
                }
            }
            catch (Exception ex)
            {
                Log.Verbose("Could not read the size of module " + option.Name + ": " + ex.Message);
            }
            return option;
        }

        /// <summary>A weapon mounts in a hardpoint as its core element.</summary>
        static void AddWeaponOptions(List<Option> list)
        {
            foreach (CompositeWeaponDataDef def in CompositeWeaponDataContainer.Instance.AssetDescriptions)
            {
                try
                {
                    if (def == null || def.IsNull)
                    {
                        continue;
                    }
                    CompositeWeaponData data = def.Asset;
                    if (data == null || data.Data == null || data.Data.CoreElement == null || data.Data.CoreElement.IsNull)
                    {
                        continue;
                    }
                    // Checks the core element's prefab, not the weapon entry, because the core is
                    // what is spawned into the hardpoint.
                    if (!CanSpawn(data.Data.CoreElement.AssetGuid))
                    {
                        continue; // the game no longer has the prefab this entry refers to
                    }
                    CompositeWeaponModule core = data.Data.CoreElement.Asset;
                    if (core == null || !TryGetSize(core.BuildingConstraints, out BuildSize size))
                    {
                        continue;
                    }
                    ContextInfo context = def.ContextInfo as ContextInfo;
                    if (IsMissing(context))
                    {
                        continue; // nothing to show for it in the game's own terminal either
                    }
                    CoreStatDescriptor stats = (data.Data.CoreStats != null && !data.Data.CoreStats.IsNull)
                        ? data.Data.CoreStats.Asset as CoreStatDescriptor : null;
                    list.Add(new Option
                    {
                        PowerUse = stats != null ? stats.PowerRequirement : 0,
                        Code = "w:" + def.AssetGuid.AsHex(),
                        Kind = OptionKind.Weapon,
                        Guid = def.AssetGuid,
                        PrefabGuid = data.Data.CoreElement.AssetGuid,
                        Name = HeaderOf(context, data.name),
                        Context = context,
                        Icon = context.Icon,
                        Rarity = RarityOf(def.AssetGuid),
                        Category = CategoryName(ECategory.WEAPONS),
                        CategoryOrder = 1,
                        RuleCategory = "WEAPONS",
                        HasSize = true,
                        Size = size,
                        SingleInstance = core.BuildingConstraints.AllowOnlySingleInstance,
                        ModuleType = core.GetType()
                    });
                }
                catch (Exception ex)
                {
                    Log.Verbose("Skipped weapon " + (def != null ? def.Path : "?") + ": " + ex.Message);
                }
            }
        }

        static void AddModuleOptions(List<Option> list)
        {
            foreach (ModuleDef def in ModuleContainer.Instance.AssetDescriptions)
            {
                try
                {
                    if (def == null || def.IsNull || def.Category == ECategory.INVALID)
                    {
                        continue;
                    }
                    if (!CanSpawn(def.AssetGuid))
                    {
                        continue; // the game no longer has that module
                    }
                    CellModule module = def.Asset;
                    if (module == null || module is CompositeWeaponModule)
                    {
                        // Weapon cores are skipped here; they are added as weapons instead, so
                        // each one appears only once.
                        continue; // weapon cores are added as weapons, with their size
                    }
                    if (module.GetComponent<CarryablesShelf>() != null)
                    {
                        continue; // storage racks are sockets on their own, not hardpoints
                    }
                    if (!TryGetSize(module.BuildingConstraints, out BuildSize size))
                    {
                        continue;
                    }
                    ContextInfo context = ContextOf(def.AssetGuid);
                    if (IsMissing(context))
                    {
                        continue; // nothing to show for it in the game's own terminal
                    }
                    var option = new Option
                    {
                        Code = "m:" + def.AssetGuid.AsHex(),
                        Kind = OptionKind.Module,
                        Guid = def.AssetGuid,
                        PrefabGuid = def.AssetGuid,
                        Name = HeaderOf(context, module.name),
                        Context = context,
                        Icon = context.Icon,
                        Rarity = RarityOf(def.AssetGuid),
                        Category = CategoryName(def.Category),
                        CategoryOrder = (int)def.Category,
                        RuleCategory = ModuleRuleCategory(def.Category),
                        HasSize = true,
                        Size = size,
                        SingleInstance = module.BuildingConstraints.AllowOnlySingleInstance,
                        ModuleType = module.GetType()
                    };
                    ReadPower(option, module);
                    list.Add(option);
                }
                catch (Exception ex)
                {
                    Log.Verbose("Skipped module " + (def != null ? def.Path : "?") + ": " + ex.Message);
                }
            }
        }

        /// <summary>The power a mounted module draws and produces, from its own components.</summary>
        static void ReadPower(Option option, CellModule prefab)
        {
            try
            {
                var drain = prefab.GetComponentInChildren<PowerDrain>(true);
                option.PowerUse = drain != null && drain.PowerWanted != null ? drain.PowerWanted.BaseValue : 0;
                PowerProvider provider = prefab.GetComponentInChildren<PowerProvider>(true);
                option.PowerMade = provider != null && provider.PowerProvided != null ? provider.PowerProvided.BaseValue : 0;
            }
            catch (Exception ex)
            {
                Log.Verbose("Could not read the power of " + option.Name + ": " + ex.Message);
            }
        }

        /// <summary>The prefab guid of the crate a weapon would normally come in.</summary>
        public static GUIDUnion WeaponCrateGuid
        {
            get
            {
                if (_weaponCrateRead)
                {
                    return _weaponCrate;
                }
                // Set before the lookup, so a failure is logged only once and an empty guid is
                // returned from then on.
                _weaponCrateRead = true;
                try
                {
                    _weaponCrate = CarryableContainer.Instance.WeaponBuildBox.AssetGuid;
                }
                catch (Exception ex)
                {
                    Log.Warn("Could not find the game's weapon crate, so weapons can't be put on storage racks: " + ex.Message);
                }
                return _weaponCrate;
            }
        }

        static void AddItemOptions(List<Option> list)
        {
            CarryableContainer carryables = CarryableContainer.Instance;
            GUIDUnion weaponCrate = WeaponCrateGuid;
            foreach (CarryableDef def in carryables.AssetDescriptions)
            {
                try
                {
                    // The crate itself is left out of the plain items; it is offered once per
                    // weapon as a c: option below.
                    if (def == null || def.IsNull || def.AssetGuid == weaponCrate)
                    {
                        continue;
                    }
                    if (def.Category == PurchasableItemSubCategory.QUESTITEM && !Settings.ShowQuestItems.Value)
                    {
                        continue;
                    }
                    Option option = ItemOption(def.AssetGuid,
                        ItemCategoryName(def.Category), ItemCategoryOrder(def.Category));
                    if (option != null)
                    {
                        list.Add(option);
                    }
                }
                catch (Exception ex)
                {
                    Log.Verbose("Skipped item " + (def != null ? def.Path : "?") + ": " + ex.Message);
                }
            }
            // weapons also exist as sealed crates, which is how they are normally stowed
            if (!weaponCrate.IsNull && CanSpawn(weaponCrate))
            {
                // This reads SlotOptions, so building the item list also builds the slot list
                // first.
                foreach (Option weapon in SlotOptions.Where(o => o.Kind == OptionKind.Weapon))
                {
                    Sprite icon = weapon.Icon;
                    try
                    {
                        // The weapon's own crate icon is used if it is set and can be read;
                        // otherwise the weapon icon is kept.
                        Sprite box = CompositeWeaponDataContainer.Instance.GetAssetDefById(weapon.Guid, true).BuildBoxIcon;
                        if (box != null) icon = box;
                    }
                    catch { }
                    list.Add(new Option
                    {
                        Code = "c:" + weapon.Guid.AsHex(),
                        Kind = OptionKind.WeaponCrate,
                        Guid = weapon.Guid,
                        PrefabGuid = weaponCrate,
                        Name = weapon.Name,
                        Context = weapon.Context,
                        Icon = icon,
                        Rarity = weapon.Rarity,
                        Category = "WEAPON CRATES",
                        CategoryOrder = 5,
                        RuleCategory = "WEAPON CRATES"
                    });
                }
            }
        }

        static Option ItemOption(GUIDUnion guid, string category, int order)
        {
            if (!CanSpawn(guid))
            {
                return null;
            }
            ContextInfo context = ContextOf(guid);
            if (IsMissing(context))
            {
                return null;
            }
            return new Option
            {
                Code = "i:" + guid.AsHex(),
                Kind = OptionKind.Item,
                Guid = guid,
                PrefabGuid = guid,
                Name = HeaderOf(context, "Item"),
                Context = context,
                Icon = context.Icon,
                Rarity = RarityOf(guid),
                Category = category,
                CategoryOrder = order,
                RuleCategory = category == "SUPPORT" ? "SUPPORT ITEMS" : category
            };
        }

        static string ModuleRuleCategory(ECategory category)
        {
            switch (category)
            {
                case ECategory.WEAPONS: return "WEAPONS";
                case ECategory.DEFENSE: return "DEFENSE";
                case ECategory.SUPPORT: return "SUPPORT MODULES";
                default: return "OTHER";
            }
        }

        static string ItemCategoryName(PurchasableItemSubCategory category)
        {
            switch (category)
            {
                case PurchasableItemSubCategory.AMMO: return "AMMO & POWER";
                case PurchasableItemSubCategory.SUPPORT: return "SUPPORT";
                case PurchasableItemSubCategory.MINERAL: return "MATERIALS";
                case PurchasableItemSubCategory.ANIMUS1:
                case PurchasableItemSubCategory.ANIMUS2:
                case PurchasableItemSubCategory.ANIMUS3:
                case PurchasableItemSubCategory.DAEMON: return "ANIMUS CRATES";
                case PurchasableItemSubCategory.WEAPONMOD: return "WEAPON MODS";
                case PurchasableItemSubCategory.RELIC: return "RELICS";
                case PurchasableItemSubCategory.QUESTITEM:
                case PurchasableItemSubCategory.OTHER: return "SPECIAL";
                default: return "OTHER";
            }
        }

        static int ItemCategoryOrder(PurchasableItemSubCategory category)
        {
            // Order 5 is not returned here, leaving that place for the weapon crates between
            // animus crates and weapon mods.
            switch (ItemCategoryName(category))
            {
                case "AMMO & POWER": return 1;
                case "SUPPORT": return 2;
                case "MATERIALS": return 3;
                case "ANIMUS CRATES": return 4;
                case "WEAPON MODS": return 6;
                case "RELICS": return 7;
                case "SPECIAL": return 8;
                default: return 9;
            }
        }

        static string CategoryName(ECategory category)
        {
            try
            {
                string localized = category.ToStringLocalized();
                if (!string.IsNullOrEmpty(localized))
                {
                    return localized.ToUpperInvariant();
                }
            }
            catch { }
            return category.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Whether a storage rack would take this item, judged by its first item slot's own
        /// rejected and accepted lists.
        /// </summary>
        public static bool ShelfAccepts(ShelfInfo shelf, Option item)
        {
            // A rack with no item slots takes anything. Otherwise only the first slot's rules are
            // checked, as if every slot on the rack shared them.
            if (shelf.Slots.Count == 0)
            {
                return true;
            }
            return SocketAccepts(shelf.Slots[0], item, shelf.AcceptCache, true, shelf.Name);
        }

        public static bool SocketAccepts(CarryablesSocket slot, Option item, Dictionary<string, bool> cache, bool whenUnsure, string what)
        {
            if (slot == null || item == null)
            {
                return whenUnsure;
            }
            // Every weapon crate spawns from the same crate prefab, so one cached answer covers
            // all of them; other items are cached per code.
            string cacheKey = item.Kind == OptionKind.WeaponCrate ? "crate" : item.Code;
            bool accepts;
            if (cache != null && cache.TryGetValue(cacheKey, out accepts))
            {
                return accepts;
            }
            accepts = true;
            try
            {
                bool unknown = false;
                if (slot.rejectedList != null)
                {
                    foreach (CsObjectReference rule in slot.rejectedList)
                    {
                        // Each rule is checked first by its comparison method alone; a rule that
                        // needs more than that marks the result as undecided, so it is settled
                        // below against the carryable prefab itself.
                        bool? rejects = QuickMatch(rule, item.PrefabGuid);
                        if (rejects == true)
                        {
                            accepts = false;
                        }
                        if (rejects == null)
                        {
                            unknown = true;
                        }
                    }
                }
                // The accepted rule is only consulted if no rejected rule already matched.
                if (accepts)
                {
                    bool? allows = QuickMatch(slot.accepted, item.PrefabGuid);
                    if (allows == false)
                    {
                        accepts = false;
                    }
                    if (allows == null)
                    {
                        unknown = true;
                    }
                }
                // anything the quick checks couldn't decide goes through the rules against the item's prefab
                if (accepts && unknown)
                {
                    var carryableDef = CarryableContainer.Instance.GetAssetDefById(item.PrefabGuid, false);
                    var asset = carryableDef != null ? carryableDef.Asset : null;
                    if (asset != null)
                    {
                        // Any rejected rule that matches the prefab wins over the accepted rule.
                        // If the carryable cannot be found, the answer stays "accepts".
                        if (slot.rejectedList != null && slot.rejectedList.Any(r => r != null && r.IsInstanceOf(asset)))
                        {
                            accepts = false;
                        }
                        else if (slot.accepted != null)
                        {
                            accepts = slot.accepted.IsInstanceOf(asset);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Verbose("Could not check whether " + what + " takes " + item.Name + ": " + ex.Message);
                // When the check throws, the caller's fallback is used and cached: racks accept
                // and item slots refuse.
                accepts = whenUnsure;
            }
            if (cache != null)
            {
                cache[cacheKey] = accepts;
            }
            return accepts;
        }

        /// <summary>
        /// The item slots a module or weapon comes with, in the order its prefab holds them.
        /// </summary>
        public static List<ContentSlot> ContentSlotsOf(Option option)
        {
            if (option == null || (option.Kind != OptionKind.Module && option.Kind != OptionKind.Weapon))
            {
                return new List<ContentSlot>();
            }
            List<ContentSlot> slots;
            if (ContentSlotsByCode.TryGetValue(option.Code, out slots))
            {
                return slots;
            }
            slots = new List<ContentSlot>();
            try
            {
                foreach (CarryablesSocket socket in PrefabSockets(option))
                {
                    // Index is the slot's place in this list, which matches the order of the
                    // Upgrades in a preset entry.
                    slots.Add(new ContentSlot { Index = slots.Count, Socket = socket });
                }
            }
            catch (Exception ex)
            {
                Log.Verbose("Could not read the item slots of " + option.Name + ": " + ex.Message);
                slots = new List<ContentSlot>();
            }
            ContentSlotsByCode[option.Code] = slots;
            return slots;
        }

        /// <summary>
        /// The sockets a module or weapon is built to hold, on its prefab: the core, magazine and mod rack
        /// sockets of a weapon, the socket provider a module has, and the provider on every shield battery loader.
        /// </summary>
        static List<CarryablesSocket> PrefabSockets(Option option)
        {
            var list = new List<CarryablesSocket>();
            if (option.Kind == OptionKind.Weapon)
            {
                CompositeWeaponDataDef weaponDef = CompositeWeaponDataContainer.Instance.GetAssetDefById(option.Guid, false);
                CompositeWeapon weapon = weaponDef != null && weaponDef.Asset != null ? weaponDef.Asset.Data : null;
                if (weapon == null)
                {
                    return list;
                }
                if (weapon.CoreElement != null && !weapon.CoreElement.IsNull)
                {
                    AddProviderSockets(list, weapon.CoreElement.Asset);
                }
                if (weapon.MagazineElement != null && !weapon.MagazineElement.IsNull)
                {
                    AddProviderSockets(list, weapon.MagazineElement.Asset);
                }
                if (weapon.ModRackElement != null && !weapon.ModRackElement.IsNull)
                {
                    var rack = weapon.ModRackElement.Asset;
                    if (rack != null && rack.ModSockets != null)
                    {
                        foreach (ModSocket socket in rack.ModSockets)
                        {
                            AddSocket(list, socket);
                        }
                    }
                }
                return list;
            }
            ModuleDef moduleDef = ModuleContainer.Instance.GetAssetDefById(option.Guid, false);
            CellModule module = moduleDef != null ? moduleDef.Asset : null;
            if (module == null)
            {
                return list;
            }
            AddProviderSockets(list, module);
            // A shield module's battery loaders carry their own socket providers, so those sockets
            // are added after the module's own.
            foreach (ShieldBatteryLoader loader in module.GetComponentsInChildren<ShieldBatteryLoader>(true))
            {
                AddProviderSockets(list, loader);
            }
            return list;
        }

        static void AddProviderSockets(List<CarryablesSocket> list, Component owner)
        {
            var provider = owner != null ? owner.GetComponent<CarryablesSocketProvider>() : null;
            if (provider == null || provider.Sockets == null)
            {
                return;
            }
            foreach (CarryablesSocket socket in provider.Sockets)
            {
                AddSocket(list, socket);
            }
        }

        static void AddSocket(List<CarryablesSocket> list, CarryablesSocket socket)
        {
            // Duplicate sockets are dropped, so a socket reached through two owners takes up only
            // one index.
            if (socket != null && !list.Contains(socket))
            {
                list.Add(socket);
            }
        }

        public static bool ContentSlotAccepts(ContentSlot slot, Option item)
        {
            return item != null && item.Kind == OptionKind.Item
                && SocketAccepts(slot.Socket, item, slot.AcceptCache, false, "an item slot");
        }

        /// <summary>The kind of stuff an item slot mostly takes, for its name and for which items it is offered.</summary>
        public static string KindOf(ContentSlot slot)
        {
            if (slot.Kind != null)
            {
                return slot.Kind;
            }
            // Picks the rule category that occurs most often among accepted items. Ties go to
            // whichever category comes first in ItemOptions, and a slot that accepts nothing is
            // named ITEM.
            string favourite = ItemOptions
                .Where(o => o.Kind == OptionKind.Item && ContentSlotAccepts(slot, o))
                .Select(o => o.RuleCategory)
                .ToList()
                .GroupBy(c => c)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault();
            switch (favourite)
            {
                case "WEAPON MODS": slot.Kind = "MOD"; break;
                case "AMMO & POWER": slot.Kind = "AMMO"; break;
                case "SUPPORT ITEMS": slot.Kind = "POWER"; break;
                default: slot.Kind = "ITEM"; break;
            }
            return slot.Kind;
        }

        /// <summary>
        /// What the option comes with by default, as codes in socket order ("" for a slot left empty),
        /// taken from the contents a listed loadout gives it.
        /// </summary>
        public static List<string> UsualContents(Option option)
        {
            var codes = new List<string>();
            JObject entry;
            if (option == null || !Settings.CopyPresetModuleContents.Value || !TryGetPresetContents(option.Guid, out entry))
            {
                return codes;
            }
            try
            {
                ShipSocketEntry socket = entry.ToObject<ShipSocketEntry>();
                if (socket.Upgrades == null)
                {
                    return codes;
                }
                foreach (ShipAssetRef upgrade in socket.Upgrades)
                {
                    // Every upgrade keeps its position; an upgrade that cannot be copied becomes
                    // "" so later codes stay aligned with their sockets.
                    codes.Add(upgrade != null && !upgrade.IsNull && CanSpawn(upgrade.AssetGuid) && IsDefaultContent(upgrade)
                        ? CodeFor(upgrade) : "");
                }
            }
            catch (Exception ex)
            {
                Log.Verbose("Could not read the usual contents of " + option.Name + ": " + ex.Message);
            }
            return codes;
        }

        /// <summary>
        /// Whether the rule matches the item prefab, decided by the comparison method alone.
        /// Null when that is not enough to tell.
        /// </summary>
        static bool? QuickMatch(CsObjectReference rule, GUIDUnion item)
        {
            if (rule == null)
            {
                // A missing rule matches nothing, so a null accepted rule refuses everything.
                return false;
            }
            if (CompareMethodField == null)
            {
                // If the private field cannot be read by reflection, every rule is undecided and
                // falls back to the full prefab check.
                return null;
            }
            switch ((CsObjectReference.Comparison)CompareMethodField.GetValue(rule))
            {
                case CsObjectReference.Comparison.NONE: return false;
                case CsObjectReference.Comparison.ANY: return true;
                case CsObjectReference.Comparison.BY_PREFAB:
                    var prefab = PrefabRuleField != null ? PrefabRuleField.GetValue(rule) as ResourceAssetRef : null;
                    // A prefab rule is decided by comparing guids only, with no other lookup.
                    return prefab != null && !prefab.IsNull && prefab.AssetGuid == item;
                default: return null;
            }
        }

        /// <summary>The catalogued option a socket holds, from a preset entry (w: when the socket holds a weapon, otherwise m:).</summary>
        public static Option OptionFor(ShipSocketEntry entry)
        {
            if (entry == null || entry.Module == null || entry.Module.IsNull)
            {
                return null;
            }
            GUIDUnion weapon = WeaponGuidOf(entry.ExtraData);
            if (!weapon.IsNull && TryGetOption("w:" + weapon.AsHex(), out Option option))
            {
                return option;
            }
            if (TryGetOption("m:" + entry.Module.AssetGuid.AsHex(), out option))
            {
                return option;
            }
            return null;
        }

        /// <summary>How a preset writes an item back: its weapon's guid when there is one, otherwise the item's own.</summary>
        public static string CodeFor(ShipAssetRef item)
        {
            if (item == null || item.AssetRef == null || item.IsNull)
            {
                return "";
            }
            GUIDUnion weapon = WeaponGuidOf(item.ExtraData);
            // An item carrying a weapon guid is written as that weapon's crate; anything else is
            // written as a plain item.
            return weapon.IsNull ? "i:" + item.AssetGuid.AsHex() : "c:" + weapon.AsHex();
        }

        /// <summary>The weapon guid a preset entry stores as AssetGuid in ExtraData, if present.</summary>
        public static GUIDUnion WeaponGuidOf(JObject extraData)
        {
            if (extraData == null || !extraData.TryGetValue("AssetGuid", out JToken token))
            {
                return GUIDUnion.Empty();
            }
            var guid = new GUIDUnion(token.ToString());
            // A guid that is not a known weapon counts as no weapon, so the entry is treated as a
            // plain module or item.
            if (!CompositeWeaponDataContainer.Instance.HasItem(guid))
            {
                return GUIDUnion.Empty();
            }
            return guid;
        }

        /// <summary>
        /// What a loadout's preset gave a module or weapon: the socket entry, with its contents, that the
        /// module comes with. A loadout that puts anything into the module wins over one that leaves it empty.
        /// False when no listed loadout holds it.
        /// </summary>
        public static bool TryGetPresetContents(GUIDUnion moduleOrWeapon, out JObject entry)
        {
            if (!_presetContentsRead)
            {
                _presetContentsRead = true;
                // Restricted to the loadouts the terminal lists, the same way the Presets list is.
                var listed = ListedLoadouts();
                foreach (ShipLoadoutDataDef def in ShipLoadoutDataContainer.Instance.AssetDescriptions)
                {
                    try
                    {
                        if (!listed.Contains(def))
                        {
                            continue;
                        }
                        foreach (ShipSocketEntry socket in def.Asset.ShipLoadout.Sockets)
                        {
                            if (socket == null || socket.Module == null || socket.Module.IsNull)
                            {
                                continue;
                            }
                            // Weapons are keyed by their weapon guid from ExtraData, not by the
                            // socket's module, because different weapons can sit on the same core
                            // module.
                            GUIDUnion key = WeaponGuidOf(socket.ExtraData);
                            if (key.IsNull)
                            {
                                key = socket.Module.AssetGuid;
                            }
                            bool hasContents = socket.Upgrades != null && socket.Upgrades.Any(u => u != null && !u.IsNull);
                            JObject prev;
                            // The first listed loadout to hold this key wins, unless a later one
                            // fills the module while the stored entry leaves it empty. The entry
                            // is saved as JSON so later reads do not depend on the live loadout
                            // object.
                            if (!PresetContents.TryGetValue(key, out prev) || (hasContents && !HasContents(prev)))
                            {
                                PresetContents[key] = JObject.FromObject(socket);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Verbose("Skipped a loadout while reading module contents: " + ex.Message);
                    }
                }
            }
            return PresetContents.TryGetValue(moduleOrWeapon, out entry);
        }

        /// <summary>The loadouts the terminal's own lists offer: the unlocked ones and the locked ones.</summary>
        static HashSet<ShipLoadoutDataDef> ListedLoadouts()
        {
            var set = new HashSet<ShipLoadoutDataDef>();
            try
            {
                ShipLoadoutDataContainer container = ShipLoadoutDataContainer.Instance;
                foreach (ShipLoadoutDataDef d in container.GetUnlockedShipDefinitionsFromHighestRankPlayer())
                {
                    set.Add(d);
                }
                foreach (ShipLoadoutDataDef d in container.GetLockedShipDefinitionsFromHighestRankPlayer())
                {
                    set.Add(d);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Could not read which loadouts the terminal lists: " + ex.Message);
            }
            return set;
        }

        /// <summary>
        /// Whether an item a loadout puts into a module is worth copying as the usual contents: it must be a
        /// known option and not a weapon mod, a relic or a special item.
        /// </summary>
        public static bool IsDefaultContent(ShipAssetRef item)
        {
            if (!TryGetOption(CodeFor(item), out Option option))
            {
                return false;
            }
            return option.RuleCategory != "WEAPON MODS" && option.RuleCategory != "RELICS" && option.RuleCategory != "SPECIAL";
        }

        static bool HasContents(JObject entry)
        {
            var upgrades = entry["Upgrades"] as JArray;
            return upgrades != null && upgrades.Any(u =>
                u is JObject o && o["AssetRef"] is JObject r && !new GUIDUnion(r["AssetGuid"]?.ToString()).IsNull);
        }

        public static ContextInfo ContextOf(GUIDUnion guid)
        {
            if (guid.IsNull)
            {
                return null;
            }
            return CloneStarObjectContainer.Instance.GetContext(guid) as ContextInfo;
        }

        /// <summary>The game's own name for it, with a fixed fallback for the rare object without one.</summary>
        public static string HeaderOf(ContextInfo context, string fallback)
        {
            try
            {
                string header = context != null ? context.HeaderText : null;
                return string.IsNullOrEmpty(header) ? fallback : header;
            }
            catch
            {
                return fallback;
            }
        }

        static bool IsMissing(ContextInfo context)
        {
            if (context == null)
            {
                return true;
            }
            try
            {
                // The game's shared placeholder info means the asset has no info window of its
                // own. If the comparison itself throws, the context is treated as present.
                return context == DataTable<DefaultAssetTable>.Instance.MissingContextInfo;
            }
            catch
            {
                return false;
            }
        }

        public static RarityType RarityOf(GUIDUnion guid)
        {
            try
            {
                return UnlockContainer.Instance.GetRarity(guid);
            }
            catch
            {
                return RarityType.NONE;
            }
        }

        static bool TryGetSize(BuildingConstraints constraints, out BuildSize size)
        {
            // Regular is only a placeholder and means nothing when the method returns false.
            size = BuildSize.Regular;
            if (constraints == null)
            {
                return false;
            }
            try
            {
                size = BuildSizeExtensions.GetSize(constraints.Width, constraints.Height, constraints.Depth);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string SizeName(BuildSize size)
        {
            switch (size)
            {
                case BuildSize.Regular: return "1x1";
                case BuildSize.Long: return "2x1";
                // Every size other than Regular and Long is shown as 2x2.
                default: return "2x2";
            }
        }
    }
}
