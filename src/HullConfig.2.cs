using System.Collections.Generic;
using System.Linq;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// One hull's saved layout. Codes are the game's: item codes for the
    /// socketed weapons and the stored bins, GUIDs (hex) for homunculus
    /// variants ("" = the hull's default).
    /// </summary>
    internal sealed class HullConfig
    {
        /// <summary>The most alloys a layout may hold.</summary>
        public const int MaxAlloys = 100000;

        /// <summary>The highest fabricator level.</summary>
        public const int MaxFabricatorLevel = 2;

        /// <summary>
        /// The fabricator's level, 0 to <see cref="MaxFabricatorLevel"/>.
        /// </summary>
        public int FabricatorLevel;

        /// <summary>
        /// Slots maps socket index to item code. Storage maps a shelf's core index to its slot
        /// codes, with "" for an empty slot. Sorted keys give a stable order in the saved file.
        /// </summary>
        public SortedDictionary<int, string> Slots = new SortedDictionary<int, string>();
        public SortedDictionary<int, List<string>> Storage = new SortedDictionary<int, List<string>>();

        /// <summary>Per-slot upgrade modules of the fitted weapons (item
        /// codes). Keys are socket indices present in
        /// <see cref="Slots"/>.</summary>
        public SortedDictionary<int, List<string>> Contents = new SortedDictionary<int, List<string>>();

        /// <summary>"" (the hull's default) or "i:" + the design's GUID
        /// hex.</summary>
        public string Homunculus = "";

        /// <summary>The label of the ship or preset this was first copied from.</summary>
        public string CopiedFrom = "";

        /// <summary>
        /// The alloys value; -1 means not set.
        /// </summary>
        public int Alloys = -1;

        /// <summary>
        /// A deep copy through a JSON round trip. Only serialized fields carry over.
        /// </summary>
        public HullConfig Clone()
            => Newtonsoft.Json.JsonConvert.DeserializeObject<HullConfig>(Newtonsoft.Json.JsonConvert.SerializeObject(this));

        /// <summary>
        /// Repairs a config that came from a file or over the wire: missing
        /// collections, empty codes out of <see cref="Slots"/>, null entries in
        /// <see cref="Storage"/> and <see cref="Contents"/>, contents of
        /// sockets with no weapon, and values outside their ranges.
        /// </summary>
        public HullConfig Normalized()
        {
            // Slots must be repaired before Contents, because contents whose socket has no code,
            // including codes just removed for being empty, are dropped below.
            Slots ??= new SortedDictionary<int, string>();
            Storage ??= new SortedDictionary<int, List<string>>();
            // Keys are snapshotted with ToList, so removing entries inside the loop is allowed.
            foreach (var k in Slots.Keys.ToList())
                if (string.IsNullOrEmpty(Slots[k])) Slots.Remove(k);
            foreach (var k in Storage.Keys.ToList())
                if (Storage[k] == null) Storage[k] = new List<string>();
                else for (var i = 0; i < Storage[k].Count; i++) Storage[k][i] ??= "";
            Contents ??= new SortedDictionary<int, List<string>>();
            foreach (var k in Contents.Keys.ToList())
                if (Contents[k] == null || !Slots.ContainsKey(k)) Contents.Remove(k);
                else for (var i = 0; i < Contents[k].Count; i++) Contents[k][i] ??= "";
            Homunculus ??= "";
            CopiedFrom ??= "";
            // Clamped into range. For example, -5 becomes -1 and 200000 becomes 100000.
            // FabricatorLevel is held to 0..2.
            Alloys = System.Math.Max(-1, System.Math.Min(Alloys, MaxAlloys));
            FabricatorLevel = System.Math.Max(0, System.Math.Min(FabricatorLevel, MaxFabricatorLevel));
            return this;
        }

        /// <summary>
        /// Derived counts are not written to the save.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int FittedCount => Slots?.Count ?? 0;

        /// <summary>
        /// Only non-empty codes count, so padding "" slots adds nothing.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int StoredCount => Storage?.Values.Where(rack => rack != null)
            .Sum(rack => rack.Count(code => !string.IsNullOrEmpty(code))) ?? 0;
    }
}
