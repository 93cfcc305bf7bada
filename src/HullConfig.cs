using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VoidCrewShipCustomizer
{
    // One hull's loadout: which module (by Catalog code) sits in each socket, what
    // is crammed into each carry rack, what each socketed module carries, plus the
    // alloys and the fabricator. -1 alloys / CopiedFrom "" mean "not recorded".
    internal sealed class HullConfig
    {
        public const int MaxAlloys = 100000;
        public const int MaxFabricatorLevel = 2;

        public SortedDictionary<int, string> Slots = new SortedDictionary<int, string>();
        public SortedDictionary<int, List<string>> Storage = new SortedDictionary<int, List<string>>();
        public SortedDictionary<int, List<string>> Contents = new SortedDictionary<int, List<string>>();
        public string Homunculus = "";
        public string CopiedFrom = "";
        public int Alloys = -1;
        public int FabricatorLevel;

        // Anything newer than this build knows, kept so an older build opening the file
        // neither drops it nor trips over it.
        [JsonExtensionData]
        public IDictionary<string, JToken> Newer;

        // Deep copy (via the same JSON the file uses).
        public HullConfig Clone()
        {
            // The JSON round-trip gives a copy that shares no lists with the original. Unknown
            // fields in Newer come along, and nothing marked JsonIgnore is copied.
            return JsonConvert.DeserializeObject<HullConfig>(JsonConvert.SerializeObject(this));
        }

        // Whatever the file said, this build's invariants hold: map shapes are as
        // expected, alloys stay within range and the fabricator level is one this
        // build knows.
        public HullConfig Normalized()
        {
            if (Slots == null) Slots = new SortedDictionary<int, string>();
            if (Storage == null) Storage = new SortedDictionary<int, List<string>>();

            // The keys are copied first because removing from a SortedDictionary while enumerating
            // its keys throws.
            foreach (var k in Slots.Keys.ToList())
            {
                if (string.IsNullOrEmpty(Slots[k])) Slots.Remove(k);
            }
            foreach (var k in Storage.Keys.ToList())
            {
                var rack = Storage[k];
                // A null rack becomes empty rather than being dropped, and null entries become ""
                // so later entries keep their positions.
                if (rack == null) Storage[k] = new List<string>();
                else for (int i = 0; i < rack.Count; i++) rack[i] = rack[i] ?? "";
            }
            // This must run after the Slots cleanup, because contents survive only for sockets
            // that still hold a module.
            if (Contents == null) Contents = new SortedDictionary<int, List<string>>();
            foreach (var k in Contents.Keys.ToList())
            {
                var list = Contents[k];
                if (list == null || !Slots.ContainsKey(k))
                {
                    // Nothing fitted in that socket any more: its contents are moot.
                    Contents.Remove(k);
                    continue;
                }
                for (int i = 0; i < list.Count; i++) list[i] = list[i] ?? "";
            }
            if (Homunculus == null) Homunculus = "";
            if (CopiedFrom == null) CopiedFrom = "";

            // Any negative value becomes -1 ("not recorded"); for example -5 gives -1 and 250000
            // gives 100000.
            Alloys = Math.Max(-1, Math.Min(Alloys, MaxAlloys));
            // For example 3 gives 2 and -1 gives 0.
            FabricatorLevel = Math.Max(0, Math.Min(FabricatorLevel, MaxFabricatorLevel));
            // The record is changed in place, so callers holding it see the cleaned values.
            return this;
        }

        [JsonIgnore]
        public int FittedCount
        {
            get { return Slots == null ? 0 : Slots.Count; }
        }

        [JsonIgnore]
        public int StoredCount
        {
            // Only non-empty codes count, so "" padding in a rack is not stored.
            get { return Storage == null ? 0 : Storage.Values.Where(rack => rack != null).Sum(rack => rack.Count(code => !string.IsNullOrEmpty(code))); }
        }

        // Put a module code into a rack position, growing (and padding) the rack to at
        // least slotCount entries.
        public void SetRackSlot(int rack, int slotCount, int index, string code)
        {
            if (Storage == null) Storage = new SortedDictionary<int, List<string>>();
            List<string> list;
            if (!Storage.TryGetValue(rack, out list) || list == null)
            {
                list = new List<string>();
                Storage[rack] = list;
            }
            while (list.Count < slotCount) list.Add("");
            if (index >= 0 && index < list.Count) list[index] = code ?? "";
        }
    }
}
