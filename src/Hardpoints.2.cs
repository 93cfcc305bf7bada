using System;
using System.Collections.Generic;
using System.Linq;
using CG.Ship.Hull;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewShipCustomizer
{
    /// <summary>The ship's weapon hardpoint sockets: the grid cells each one
    /// covers, which of them overlap, and where a hardpoint of a given size
    /// can go.</summary>
    internal static class Hardpoints
    {
        /// <summary>The spacing of a socket's grid cells, in metres.</summary>
        public const float CellSize = 4f;

        /// <summary>The world-space grid cells a hardpoint of this size covers,
        /// centred on a socket, one row of cells along <paramref name="right"/>
        /// after the other along <paramref name="forward"/>.</summary>
        public static Vector3[] CellsFor(BuildSize size, Vector3 position, Vector3 right, Vector3 forward)
        {
            // Rows are centred on the socket. With l = 3, halfL is 1, so rungs sit at -1, 0 and +1
            // cells. With l = 2, halfL is 0.5, so rungs sit at -0.5 and +0.5 cells, i.e. ±2 m.
            size.GetDimensions(out var l, out _, out var c);
            var halfL = l / 2 - 0.5f * (1 - l % 2);
            var halfC = c / 2 - 0.5f * (1 - c % 2);
            // One cell per length-by-count pair. A zero dimension gives no cells, so that socket
            // can overlap nothing.
            var cells = new Vector3[l * c];
            var i = 0;
            // Lines along forward form the outer loop and rungs along right the inner one, so each
            // full row along right is written before the next row starts.
            for (var line = 0; line < c; line++)
                for (var rung = 0; rung < l; rung++)
                    cells[i++] = position
                        + right * ((rung - halfL) * CellSize)
                        + forward * ((line - halfC) * CellSize);
            return cells;
        }

        /// <summary>Link every pair of sockets whose module cells overlap, and
        /// give each socket the group of sockets linked to it. Returns the
        /// number of groups.</summary>
        public static int LinkOverlaps(List<SocketInfo> sockets)
        {
            // Clears the previous links and groups first, so calling this again does not pile up
            // stale entries.
            foreach (var s in sockets) { s.Overlaps.Clear(); s.Group = -1; }
            for (var i = 0; i < sockets.Count; i++)
                for (var j = i + 1; j < sockets.Count; j++)
                    if (CellsOverlap(sockets[i], sockets[j]))
                    {
                        // Overlaps holds positions in sockets, and the lookups below index sockets
                        // by them.
                        sockets[i].Overlaps.Add(j);
                        sockets[j].Overlaps.Add(i);
                    }

            // Flood fill over the overlap links. Overlap is chained, so if A overlaps B and B
            // overlaps C, all three share a group even when A and C do not touch.
            var groups = 0;
            foreach (var seed in sockets)
            {
                // This socket was already reached from an earlier seed.
                if (seed.Group >= 0) continue;
                var stack = new Stack<SocketInfo>();
                // A socket's group is set before it is pushed, so no socket is pushed twice.
                seed.Group = groups;
                stack.Push(seed);
                while (stack.Count > 0)
                    foreach (var overlap in stack.Pop().Overlaps)
                        if (sockets[overlap].Group < 0)
                        {
                            sockets[overlap].Group = groups;
                            stack.Push(sockets[overlap]);
                        }
                groups++;
            }
            // A socket with no overlaps gets a group of its own. An empty list gives 0.
            return groups;
        }

        private static bool CellsOverlap(SocketInfo a, SocketInfo b)
        {
            foreach (var x in a.Cells)
                foreach (var y in b.Cells)
                    if ((x - y).sqrMagnitude < CellSize * CellSize) return true;
            return false;
        }

        /// <summary>Where fitting a hardpoint of <paramref name="size"/> from
        /// <paramref name="clicked"/> puts it: the clicked socket if it is that
        /// size, otherwise the drawn overlapping socket of that size that
        /// displaces the fewest fitted modules, lowest index first. Null if
        /// there is none.</summary>
        public static SocketInfo TargetFor(BuildSize size, SocketInfo clicked, List<SocketInfo> sockets,
            ICollection<int> fitted, int drawnCount)
        {
            // The clicked socket is taken as it is, without the drawn check applied to the
            // alternatives.
            if (clicked.Size == size) return clicked;
            // Only sockets linked to the clicked one are candidates, and only those that are
            // drawn. FirstOrDefault gives null when none is left.
            return clicked.Overlaps.Select(i => sockets[i])
                .Where(s => s.Size == size && s.Index < drawnCount)
                .OrderBy(s => fitted.Count(k => k == s.Index || s.Overlaps.Contains(k)))
                .ThenBy(s => s.Index).FirstOrDefault();
        }

        /// <summary>The fitted sockets that fitting <paramref name="target"/>
        /// empties: its own and those it overlaps.</summary>
        public static List<int> Displaced(SocketInfo target, ICollection<int> fitted)
            => fitted.Where(k => k == target.Index || target.Overlaps.Contains(k)).ToList();

        /// <summary>
        /// The drawn sockets a new hardpoint can go into: empty, overlapping
        /// no fitted socket and no socket already offered, the largest sizes
        /// first and then by index.
        /// </summary>
        public static HashSet<int> OfferedEmpty(List<SocketInfo> sockets, ICollection<int> fitted, int drawnCount)
        {
            var offered = new HashSet<int>();
            // Greedy pass from the largest size down. A large socket claims its area before any
            // smaller socket overlapping it can be offered.
            foreach (var socket in sockets.OrderByDescending(s => (int)s.Size).ThenBy(s => s.Index))
            {
                if (socket.Index >= drawnCount || fitted.Contains(socket.Index)) continue;
                // Skipping sockets that overlap one already offered means no two offered sockets
                // overlap.
                if (socket.Overlaps.Any(fitted.Contains) || socket.Overlaps.Any(offered.Contains)) continue;
                offered.Add(socket.Index);
            }
            return offered;
        }
    }
}
