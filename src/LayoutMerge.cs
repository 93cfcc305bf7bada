/*
 * Splits a hull config into named parts, each rendered as one string, so that two configs can be
 * compared by string equality. Parts lists the part names, StateOf renders one part, and Changed
 * compares two configs with these. Merge is a three-way merge: comparing seen with wanted finds
 * the parts the other side changed, and comparing current with seen finds local changes that would
 * be overwritten. Copy writes one part from a config into another. The names built by
 * HardpointPart and RackPart are parsed back with int.Parse, so these formats must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VoidCrewShipCustomizer
{
    // Splits a ship's layout into parts — each hardpoint group's modules, each storage rack
    // slot, the homunculus, the alloys and the fabricator — so that two layouts can be
    // compared and merged part by part.
    internal static class LayoutMerge
    {
        public const string Homunculus = "homunculus";
        public const string Alloys = "alloys";
        public const string Fabricator = "fabricator";

        /// <summary>
        /// Group 2 gives "hp:2". Rack 1, slot 0 gives "rack:1:0".
        /// </summary>
        public static string HardpointPart(int group) { return "hp:" + group; }
        public static string RackPart(int rack, int slot) { return "rack:" + rack + ":" + slot; }

        public static List<string> Parts(IList<SocketInfo> sockets, IDictionary<int, int> rackSlots)
        {
            // Distinct gives one part per hardpoint group rather than per socket, in the order
            // each group first appears.
            List<string> parts = sockets.Select(s => HardpointPart(s.Group)).Distinct().ToList();
            // rackSlots maps a rack number to its slot count. Racks are taken in key order, and
            // each slot becomes its own part.
            foreach (KeyValuePair<int, int> rack in rackSlots.OrderBy(r => r.Key))
                for (int slot = 0; slot < rack.Value; slot++)
                    parts.Add(RackPart(rack.Key, slot));
            parts.Add(Homunculus);
            parts.Add(Alloys);
            parts.Add(Fabricator);
            return parts;
        }

        // What one part is set to, as a string.
        public static string StateOf(HullConfig config, IList<SocketInfo> sockets, string part)
        {
            // A null config yields "" for every part, so it compares equal to a config whose parts
            // are all empty.
            if (config == null) return "";
            if (part == Homunculus) return config.Homunculus ?? "";
            if (part == Alloys) return config.Alloys.ToString();
            if (part == Fabricator) return config.FabricatorLevel.ToString();
            if (part.StartsWith("hp:"))
            {
                int group = int.Parse(part.Substring(3));
                List<string> groupParts = new List<string>();
                // Sockets are joined in index order, and empty ones are left out, giving for
                // example "3=A[B,C];5=D". A module with an empty contents list renders as "3=A[]",
                // which differs from one that has no contents entry.
                foreach (SocketInfo socket in sockets.Where(s => s.Group == group).OrderBy(s => s.Index))
                {
                    string code;
                    if (config.Slots == null || !config.Slots.TryGetValue(socket.Index, out code) || string.IsNullOrEmpty(code)) continue;
                    List<string> contents;
                    string stocked = config.Contents != null && config.Contents.TryGetValue(socket.Index, out contents) && contents != null
                        ? "[" + string.Join(",", contents.ToArray()) + "]" : "";
                    groupParts.Add(socket.Index + "=" + code + stocked);
                }
                return string.Join(";", groupParts.ToArray());
            }
            if (part.StartsWith("rack:"))
            {
                string[] field = part.Split(new char[] { ':' });
                int rack = int.Parse(field[1]);
                int slot = int.Parse(field[2]);
                List<string> rackSlots;
                // A missing rack, a null list or a slot past the list's end all give "", the same
                // as an empty slot.
                if (config.Storage == null || !config.Storage.TryGetValue(rack, out rackSlots) || rackSlots == null || slot >= rackSlots.Count) return "";
                return rackSlots[slot] ?? "";
            }
            return "";
        }

        // Parts whose state differs between the two configs.
        public static List<string> Changed(HullConfig from, HullConfig to, IList<SocketInfo> sockets, IDictionary<int, int> rackSlots)
        {
            return Parts(sockets, rackSlots).Where(p => StateOf(from, sockets, p) != StateOf(to, sockets, p)).ToList();
        }

        // Applies, part by part, the parts that differ between seen and wanted, taking their
        // state from apply; a part the current config has changed since seen is refused
        // unless ownChange allows it.
        public static HullConfig Merge(
            HullConfig current, HullConfig seen, HullConfig wanted, HullConfig apply,
            IList<SocketInfo> sockets, IDictionary<int, int> rackSlots,
            Func<string, bool> ownChange, List<string> applied, List<string> refused)
        {
            // The merge result starts from current and is the only config written to below.
            HullConfig merged = current.Clone().Normalized();
            foreach (string part in Parts(sockets, rackSlots))
            {
                string theirs = StateOf(seen, sockets, part);
                // Only parts the other side changed, meaning seen differs from wanted, are
                // considered.
                if (theirs == StateOf(wanted, sockets, part)) continue;
                string wants = StateOf(apply, sockets, part);
                string holds = StateOf(current, sockets, part);
                // Parts that already hold the wanted state are skipped and go into neither list.
                if (holds == wants) continue;
                // For example, with seen "1=A", wanted and apply "1=B": if current is "1=A", the
                // part is copied and goes into applied. If current is "1=C", it is refused unless
                // ownChange accepts the part.
                if (holds != theirs && (ownChange == null || !ownChange(part)))
                {
                    refused.Add(part);
                    continue;
                }
                Copy(apply, merged, sockets, part);
                applied.Add(part);
            }
            // CopiedFrom follows apply only when it differs between seen and wanted, with null
            // treated as "".
            if ((seen.CopiedFrom ?? "") != (wanted.CopiedFrom ?? ""))
                merged.CopiedFrom = apply.CopiedFrom ?? "";
            return merged;
        }

        /// <summary>
        /// Writes one part's state from 'from' into 'to'. Part names that match nothing are
        /// ignored.
        /// </summary>
        public static void Copy(HullConfig from, HullConfig to, IList<SocketInfo> sockets, string part)
        {
            if (part == Homunculus) { to.Homunculus = from.Homunculus ?? ""; return; }
            if (part == Alloys) { to.Alloys = from.Alloys; return; }
            if (part == Fabricator) { to.FabricatorLevel = from.FabricatorLevel; return; }
            if (part.StartsWith("hp:"))
            {
                int group = int.Parse(part.Substring(3));
                foreach (SocketInfo socket in sockets.Where(s => s.Group == group))
                {
                    // Each socket in the group is cleared first, so sockets that are empty in
                    // 'from' also end up empty in 'to'.
                    to.Slots.Remove(socket.Index);
                    to.Contents.Remove(socket.Index);
                    string code;
                    if (from.Slots != null && from.Slots.TryGetValue(socket.Index, out code) && !string.IsNullOrEmpty(code))
                        to.Slots[socket.Index] = code;
                    List<string> contents;
                    if (from.Contents != null && from.Contents.TryGetValue(socket.Index, out contents) && contents != null)
                        to.Contents[socket.Index] = contents.ToList();
                }
                return;
            }
            if (part.StartsWith("rack:"))
            {
                string[] field = part.Split(new char[] { ':' });
                int rack = int.Parse(field[1]);
                int slot = int.Parse(field[2]);
                List<string> rackSlots;
                if (!to.Storage.TryGetValue(rack, out rackSlots) || rackSlots == null)
                {
                    rackSlots = new List<string>();
                    to.Storage[rack] = rackSlots;
                }
                while (rackSlots.Count <= slot) rackSlots.Add("");
                // Copying through StateOf means a slot missing from 'from' is written as "".
                rackSlots[slot] = StateOf(from, sockets, part);
            }
        }
    }
}
