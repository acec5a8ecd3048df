using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Finds pairs of graph nodes that lie close to each other in plan without being merged: two
    /// free ends a little apart usually mean line work that should meet but does not.
    /// </summary>
    public static class CloseHangMath
    {
        /// <summary>
        /// A node by its id and plan position.
        /// </summary>
        public readonly struct Node
        {
            public Node(string id, double x, double y)
            {
                Id = id;
                X = x;
                Y = y;
            }

            public string Id { get; }
            public double X { get; }
            public double Y { get; }
        }

        /// <summary>
        /// Two nodes found close to each other. WithinTolerance is true when they are no farther
        /// apart than the point tolerance itself, so they should have merged.
        /// </summary>
        public readonly struct Pair
        {
            public Pair(string a, string b, double distance, bool withinTolerance)
            {
                A = a;
                B = b;
                Distance = distance;
                WithinTolerance = withinTolerance;
            }

            public string A { get; }
            public string B { get; }
            public double Distance { get; }
            public bool WithinTolerance { get; }
        }

        /// <summary>
        /// Every pair of distinct nodes whose plan distance is at most tolerance × factor, each
        /// pair once, in the order of the node list (A comes before B). Nodes are bucketed into a
        /// grid whose cell is the search distance, so only neighbouring cells are compared.
        /// </summary>
        public static IEnumerable<Pair> FindCloseHangs(IReadOnlyList<Node> nodes, double tolerance, double factor)
        {
            var pairs = new List<Pair>();
            if (nodes == null || nodes.Count < 2)
            {
                return pairs;
            }

            var found = new List<(int I, int J, double Distance)>();

            double pointTolerance = Math.Abs(tolerance);
            double searchDistance = pointTolerance * Math.Abs(factor);
            if (searchDistance <= 0.0 || double.IsNaN(searchDistance) || double.IsInfinity(searchDistance))
            {
                return pairs;
            }

            var cells = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < nodes.Count; i++)
            {
                var key = CellOf(nodes[i], searchDistance);
                if (!cells.TryGetValue(key, out var members))
                {
                    members = new List<int>();
                    cells[key] = members;
                }
                members.Add(i);
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                var (cellX, cellY) = CellOf(nodes[i], searchDistance);
                for (long gx = cellX - 1; gx <= cellX + 1; gx++)
                {
                    for (long gy = cellY - 1; gy <= cellY + 1; gy++)
                    {
                        if (!cells.TryGetValue((gx, gy), out var members))
                        {
                            continue;
                        }

                        foreach (int j in members)
                        {
                            if (j <= i)
                            {
                                continue;
                            }

                            double dx = nodes[j].X - nodes[i].X;
                            double dy = nodes[j].Y - nodes[i].Y;
                            double distance = Math.Sqrt(dx * dx + dy * dy);
                            if (distance <= searchDistance)
                            {
                                found.Add((i, j, distance));
                            }
                        }
                    }
                }
            }

            found.Sort((p, q) => p.I != q.I ? p.I.CompareTo(q.I) : p.J.CompareTo(q.J));
            foreach (var (i, j, distance) in found)
            {
                pairs.Add(new Pair(nodes[i].Id, nodes[j].Id, distance, distance <= pointTolerance));
            }
            return pairs;
        }

        private static (long, long) CellOf(Node node, double cellSize) =>
            ((long)Math.Floor(node.X / cellSize), (long)Math.Floor(node.Y / cellSize));
    }
}
