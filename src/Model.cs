/*
 * Plain data holders with public fields and no methods. HullInfo groups per-hull data, including
 * lists of SocketInfo and ShelfInfo records. Option carries many descriptive fields for one
 * selectable entry. ContentSlot and ShelfInfo each keep a string-keyed cache of boolean results.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoidCrewShipCustomizer
{
    internal sealed class Option
    {
        public string Code;
        public OptionKind Kind;
        public GUIDUnion Guid;
        public GUIDUnion PrefabGuid;
        public string Name;
        public Client.Player.Interactions.ContextInfo Context;
        public Sprite Icon;
        public CG.Ship.Object.RarityType Rarity;
        public string Category;
        public int CategoryOrder;
        /// <summary>
        /// Defaults to the string OTHER, so an Option whose rule category is never set still holds
        /// a non-null value.
        /// </summary>
        public string RuleCategory = "OTHER";
        public bool HasSize;
        public CG.Ship.Hull.BuildSize Size;
        public bool SingleInstance;
        public Type ModuleType;
        public string Blessing;
        public int PowerUse;
        public int PowerMade;
    }

    internal sealed class ContentSlot
    {
        public int Index;
        public CG.Ship.Hull.CarryablesSocket Socket;
        public string Kind;
        /// <summary>
        /// Readonly fixes only the dictionary instance; entries can still be added or overwritten
        /// and stay with this slot object.
        /// </summary>
        public readonly Dictionary<string, bool> AcceptCache = new Dictionary<string, bool>();
    }

    internal sealed class SocketInfo
    {
        public int Index;
        public CG.Ship.Hull.BuildSize Size;
        public int Group;
        /// <summary>
        /// Starts as an empty array rather than null, so code can read Length or iterate before
        /// cells are assigned.
        /// </summary>
        public Vector3[] Cells = new Vector3[0];
        public readonly List<int> Overlaps = new List<int>();
    }

    internal sealed class ShelfInfo
    {
        public int CoreIndex;
        public GUIDUnion ModuleGuid;
        public string Name;
        public List<CG.Ship.Hull.CarryablesSocket> Slots = new List<CG.Ship.Hull.CarryablesSocket>();
        public readonly Dictionary<string, bool> AcceptCache = new Dictionary<string, bool>();
    }

    internal sealed class HullInfo
    {
        public GUIDUnion ShipGuid;
        public string Name;
        public ResourceAssets.ShipLoadoutDataDef BasePreset;
        /// <summary>
        /// These lists are readonly references created here, so they are never null and are filled
        /// in place.
        /// </summary>
        public readonly List<ResourceAssets.ShipLoadoutDataDef> Presets = new List<ResourceAssets.ShipLoadoutDataDef>();
        public readonly List<ResourceAssets.ShipLoadoutDataDef> RegularPresets = new List<ResourceAssets.ShipLoadoutDataDef>();
        public readonly List<SocketInfo> Sockets = new List<SocketInfo>();
        public readonly List<ShelfInfo> Shelves = new List<ShelfInfo>();
        public int GroupCount;
        public int BasePower;
    }
}
