using System;
using System.Collections.Generic;
using System.Linq;
using ResourceAssets;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// Applying a crew member's edit of a hull's layout over your own copy.
    /// A part (a hardpoint group, a rack slot, one of the settings) is taken
    /// from theirs only while your own copy of that part still matches what
    /// they saw; parts you changed yourself are kept and reported as refused.
    /// </summary>
    internal static class LayoutMerge
    {
        /// <summary>
        /// Part keys are compared as plain strings. These three must never start with "hp:" or
        /// "rack:".
        /// </summary>
        public const string Homunculus = "homunculus";
        public const string Alloys = "alloys";
        public const string Fabricator = "fabricator";

        /// <summary>One whole hardpoint: its group's sockets' weapons and
        /// stowed modules, taken together or not at all.</summary>
        public static string HardpointPart(int group) => "hp:" + group;

        /// <summary>One rack's stored slot.</summary>
        public static string RackPart(int rack, int slot) => "rack:" + rack + ":" + slot;

        /// <summary>
        /// Every part a layout can be held to: the groups of
        /// <paramref name="sockets"/>, every rack slot of
        /// <paramref name="rackSlots"/>, and the three settings, in a fixed
        /// order.
        /// </summary>
        public static List<string> Parts(IList<SocketInfo> sockets, IDictionary<int, int> rackSlots)
        {
            // Several sockets share a group, so Distinct keeps one part per group, in the order
            // each group first appears.
            var parts = sockets.Select(s => HardpointPart(s.Group)).Distinct().ToList();
            // Racks go in key order, and the value is the rack's slot count, so the part list is
            // the same on every call.
            foreach (var rack in rackSlots.OrderBy(r => r.Key))
                for (var slot = 0; slot < rack.Value; slot++)
                    parts.Add(RackPart(rack.Key, slot));
            parts.Add(Homunculus);
            parts.Add(Alloys);
            parts.Add(Fabricator);
            return parts;
        }

        /// <summary>
        /// The part's content as a string, for comparing layouts: equal
        /// contents are equal parts. A missing config or part gives "".
        /// </summary>
        public static string StateOf(HullConfig config, IList<SocketInfo> sockets, string part)
        {
            // A null config reads as "" for every part, so it equals a config with that part
            // empty.
            if (config == null) return "";
            if (part == Homunculus) return config.Homunculus ?? "";
            // An unset value (-1) reads as "-1", which differs from 0.
            if (part == Alloys) return config.Alloys.ToString();
            if (part == Fabricator) return config.FabricatorLevel.ToString();
            if (part.StartsWith("hp:"))
            {
                var group = int.Parse(part.Substring(3));
                var fitted = new List<string>();
                // Going by Index keeps the string independent of dictionary order. Sockets with no
                // code are left out. Example: socket 3 with code X and upgrades A,B, plus socket 5
                // with Y, gives "3=X[A,B];5=Y".
                foreach (var s in sockets.Where(s => s.Group == group).OrderBy(s => s.Index))
                    if (config.Slots != null && config.Slots.TryGetValue(s.Index, out var code)
                        && !string.IsNullOrEmpty(code))
                    {
                        // An empty upgrade list gives "[]", which differs from having no list at
                        // all.
                        var upgrades = config.Contents != null
                            && config.Contents.TryGetValue(s.Index, out var items) && items != null
                            ? "[" + string.Join(",", items.ToArray()) + "]"
                            : "";
                        fitted.Add(s.Index + "=" + code + upgrades);
                    }
                return string.Join(";", fitted.ToArray());
            }
            if (part.StartsWith("rack:"))
            {
                // For example, "rack:2:1" means rack 2, slot 1. A slot past the end of the list
                // reads "", so a short list equals one padded with "".
                var part2 = part.Split(':');
                var rack = int.Parse(part2[1]);
                var slot = int.Parse(part2[2]);
                return config.Storage != null && config.Storage.TryGetValue(rack, out var slots)
                    && slots != null && slot < slots.Count
                    ? slots[slot] ?? "" : "";
            }
            return "";
        }

        /// <summary>The parts on which two layouts differ.</summary>
        public static List<string> Changed(HullConfig from, HullConfig to, IList<SocketInfo> sockets,
            IDictionary<int, int> rackSlots)
            => Parts(sockets, rackSlots).Where(p => StateOf(from, sockets, p) != StateOf(to, sockets, p)).ToList();

        /// <summary>
        /// <paramref name="current"/> with every
        /// part on which <paramref name="wanted"/> differs from
        /// <paramref name="seen"/> taken from <paramref name="wanted"/>, when
        /// your own copy of that part (<paramref name="current"/>) still
        /// matches <paramref name="seen"/>: your own edits survive, theirs
        /// arrive only where you had nothing of your own. A part your own
        /// edits changed since is left as it is and reported back in
        /// <paramref name="refused"/>; a part on which your copy already
        /// matches what they set is simply in place. <paramref name="applied"/>
        /// lists the parts taken from <paramref name="wanted"/>.
        /// </summary>
        public static HullConfig Merge(HullConfig current, HullConfig seen, HullConfig wanted,
            IList<SocketInfo> sockets, IDictionary<int, int> rackSlots, List<string> applied,
            List<string> refused)
        {
            // Works on a copy, so current is left unchanged. Normalized makes sure the collections
            // Copy writes into exist.
            var merged = current.Clone().Normalized();
            foreach (var part in Parts(sockets, rackSlots))
            {
                var theirSeen = StateOf(seen, sockets, part);
                var theirWanted = StateOf(wanted, sockets, part);
                // They did not change this part.
                if (theirSeen == theirWanted) continue;
                var mySeen = StateOf(current, sockets, part);
                // Already what they wanted, so the part is neither applied nor refused.
                if (mySeen == theirWanted)
                    continue;
                // Your copy moved away from what they saw, so your edit is kept.
                if (mySeen != theirSeen)
                    refused.Add(part);
                else
                {
                    Copy(wanted, merged, sockets, part);
                    applied.Add(part);
                }
            }
            // CopiedFrom is not a part. It follows theirs whenever they changed it, whatever your
            // own copy holds.
            if ((seen.CopiedFrom ?? "") != (wanted.CopiedFrom ?? ""))
                merged.CopiedFrom = wanted.CopiedFrom ?? "";
            return merged;
        }

        /// <summary>Copy one layout part from one config into another.</summary>
        public static void Copy(HullConfig from, HullConfig to, IList<SocketInfo> sockets, string part)
        {
            // The target's collections must exist; Merge guarantees this by normalizing.
            if (part == Homunculus) { to.Homunculus = from.Homunculus ?? ""; return; }
            if (part == Alloys) { to.Alloys = from.Alloys; return; }
            if (part == Fabricator) { to.FabricatorLevel = from.FabricatorLevel; return; }
            if (part.StartsWith("hp:"))
            {
                // The group as a whole: its sockets' weapons and the modules
                // stowed under them, all of it or none of it.
                var group = int.Parse(part.Substring(3));
                foreach (var s in sockets.Where(s => s.Group == group))
                {
                    // Clearing first makes a socket that is empty in the source end up empty here
                    // too.
                    to.Slots.Remove(s.Index);
                    to.Contents.Remove(s.Index);
                    if (from.Slots != null && from.Slots.TryGetValue(s.Index, out var code)
                        && !string.IsNullOrEmpty(code))
                        to.Slots[s.Index] = code;
                    if (from.Contents != null && from.Contents.TryGetValue(s.Index, out var items)
                        && items != null)
                        to.Contents[s.Index] = items.ToList();
                }
                return;
            }
            if (part.StartsWith("rack:"))
            {
                var part2 = part.Split(':');
                var rack = int.Parse(part2[1]);
                var slot = int.Parse(part2[2]);
                // A missing rack is created, and the list is padded with "" up to the slot.
                if (!to.Storage.TryGetValue(rack, out var slots) || slots == null)
                    to.Storage[rack] = slots = new List<string>();
                while (slots.Count <= slot)
                    slots.Add("");
                // Read through StateOf, so a slot the source lacks becomes "".
                slots[slot] = StateOf(from, sockets, part);
            }
        }
    }
}
