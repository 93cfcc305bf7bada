using System.Collections.Generic;
using System.Linq;
using CG.Ship.Hull;
using UnityEngine;

namespace VoidCrewShipCustomizer
{
    // Where a hardpoint's module goes: a hardpoint is the cells a module covers, on the
    // ship's grid of 4 units;
    // two hardpoints that share a cell cannot both take a module.
    internal static class Hardpoints
    {
        /// <summary>
        /// Cell centers on the grid are a multiple of this apart. CellsFor spaces them by it, and
        /// CellsOverlap's threshold depends on it.
        /// </summary>
        public const float CellSize = 4f;

        // The cells a module of this size covers, centered on a hardpoint, oriented the
        // way that hardpoint is turned.
        public static Vector3[] CellsFor(BuildSize size, Vector3 position, Vector3 right, Vector3 forward)
        {
            int width;
            int height;
            int length;
            size.GetDimensions(out width, out height, out length);
            // This centers the cells on the hardpoint. Width 3 gives left 1 and offsets -4, 0, 4.
            // Width 2 gives 1 - 0.5 = 0.5 and offsets -2, 2. width / 2 is integer division.
            float left = width / 2 - 0.5f * (1 - width % 2);
            float back = length / 2 - 0.5f * (1 - length % 2);
            // Height is not used, so a module covers a flat width by length patch of cells.
            Vector3[] cells = new Vector3[width * length];
            int index = 0;
            for (int along = 0; along < length; along++)
            {
                for (int across = 0; across < width; across++)
                    cells[index++] = position + right * ((across - left) * CellSize) + forward * ((along - back) * CellSize);
            }
            return cells;
        }

        // Marks which hardpoints' cells overlap, and puts hardpoints linked by overlaps into
        // one group; returns how many groups there are.
        public static int LinkOverlaps(List<SocketInfo> sockets)
        {
            // The reset lets this run again on the same list without piling up duplicate overlaps
            // or keeping stale groups.
            foreach (SocketInfo socket in sockets)
            {
                socket.Overlaps.Clear();
                socket.Group = -1;
            }

            for (int i = 0; i < sockets.Count; i++)
            {
                // Each pair is tested once and recorded on both sides.
                for (int j = i + 1; j < sockets.Count; j++)
                {
                    if (!CellsOverlap(sockets[i], sockets[j])) continue;
                    sockets[i].Overlaps.Add(j);
                    sockets[j].Overlaps.Add(i);
                }
            }

            int groups = 0;
            // Flood fill: every hardpoint reachable through overlaps gets the same group. A
            // hardpoint with no overlaps gets a group of its own, and an empty list gives 0
            // groups.
            foreach (SocketInfo start in sockets)
            {
                if (start.Group >= 0) continue;
                Stack<SocketInfo> stack = new Stack<SocketInfo>();
                start.Group = groups;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    // Overlaps holds list positions, while other methods compare them with Index.
                    // Index must therefore equal a socket's position in the list.
                    foreach (int other in stack.Pop().Overlaps)
                    {
                        if (sockets[other].Group >= 0) continue;
                        sockets[other].Group = groups;
                        stack.Push(sockets[other]);
                    }
                }
                groups++;
            }
            return groups;
        }

        private static bool CellsOverlap(SocketInfo a, SocketInfo b)
        {
            foreach (Vector3 cellA in a.Cells)
            {
                foreach (Vector3 cellB in b.Cells)
                {
                    // Cells whose centers are less than a cell apart share ground: half a cell
                    // apart (an even and an odd sized hardpoint on one center) counts, while
                    // neighbouring cells, a whole cell apart, do not.
                    if ((cellA - cellB).sqrMagnitude < CellSize * CellSize)
                        return true;
                }
            }
            return false;
        }

        // Empty hardpoints the selected module could go on: those below drawnCount that no
        // fitted module covers and that overlap none offered before — biggest hardpoint first.
        public static HashSet<int> OfferedEmpty(List<SocketInfo> sockets, ICollection<int> fitted, int drawnCount)
        {
            HashSet<int> offered = new HashSet<int>();
            // Biggest first, so a large hardpoint is offered ahead of the smaller ones it covers.
            // Ties go to the lower index.
            foreach (SocketInfo socket in sockets.OrderByDescending(s => s.Size).ThenBy(s => s.Index))
            {
                if (socket.Index >= drawnCount || fitted.Contains(socket.Index)) continue;
                if (socket.Overlaps.Any(fitted.Contains)) continue;
                // Nothing that overlaps an already offered hardpoint is offered, so no two offered
                // hardpoints share a cell.
                if (socket.Overlaps.Any(offered.Contains)) continue;
                offered.Add(socket.Index);
            }
            return offered;
        }

        // The hardpoint a module of this size would take when placed on the clicked hardpoint:
        // the clicked one if the size fits, otherwise the overlapping hardpoint of the right
        // size that the fewest fitted modules occupy — else null.
        public static SocketInfo TargetFor(BuildSize size, SocketInfo clicked, List<SocketInfo> sockets, ICollection<int> fitted, int drawnCount)
        {
            if (clicked.Size == size) return clicked;
            return clicked.Overlaps.Select(i => sockets[i])
                .Where(s => s.Size == size && s.Index < drawnCount)
                .OrderBy(s => fitted.Count(k => k == s.Index || s.Overlaps.Contains(k)))
                .ThenBy(s => s.Index)
                .FirstOrDefault();
        }

        // The modules that sit where 'target' would go: its own hardpoint's module and those
        // of the hardpoints whose cells overlap it — replacing it means moving these.
        public static List<int> Displaced(SocketInfo target, ICollection<int> fitted)
        {
            // The target's own index is included, so an occupied target displaces its current
            // module as well.
            return fitted.Where(k => k == target.Index || target.Overlaps.Contains(k)).ToList();
        }
    }
}
