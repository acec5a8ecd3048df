using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// A grid index of items by plan position (X, Y) for finding an item within a tolerance of a
    /// point without scanning every item. The cell size is never smaller than the tolerance, so
    /// every match lies in the point's cell or one of its eight neighbours.
    /// </summary>
    public class PlanNodeIndex<T> where T : class
    {
        private readonly Dictionary<(long, long), List<(double X, double Y, T Item)>> _cells =
            new Dictionary<(long, long), List<(double X, double Y, T Item)>>();

        private readonly double _cellSize;
        private readonly double _tolerance;

        private PlanNodeIndex(double tolerance, double cellSize)
        {
            _tolerance = tolerance;
            _cellSize = cellSize;
        }

        /// <summary>
        /// An index that matches within the given tolerance, with cells as large as the tolerance.
        /// A zero or negative tolerance gets the smallest usable cell and matches equal positions
        /// only.
        /// </summary>
        public static PlanNodeIndex<T> CreateWithMinimumCellSize(double tolerance)
        {
            double safeTolerance = double.IsNaN(tolerance) || tolerance < 0.0 ? 0.0 : tolerance;
            double cellSize = Math.Max(safeTolerance, 1e-9);
            return new PlanNodeIndex<T>(safeTolerance, cellSize);
        }

        /// <summary>
        /// Adds an item at a plan position. Items at the same position are all kept.
        /// </summary>
        public void Add(double x, double y, T item)
        {
            var key = CellOf(x, y);
            if (!_cells.TryGetValue(key, out var members))
            {
                members = new List<(double X, double Y, T Item)>();
                _cells[key] = members;
            }
            members.Add((x, y, item));
        }

        /// <summary>
        /// The item nearest to the point among those within the tolerance, or null when there is
        /// none.
        /// </summary>
        public T TryFindWithinTolerance(double x, double y)
        {
            var (cellX, cellY) = CellOf(x, y);
            T best = null;
            double bestDistance = double.MaxValue;
            for (long gx = cellX - 1; gx <= cellX + 1; gx++)
            {
                for (long gy = cellY - 1; gy <= cellY + 1; gy++)
                {
                    if (!_cells.TryGetValue((gx, gy), out var members))
                    {
                        continue;
                    }

                    foreach (var member in members)
                    {
                        double dx = member.X - x;
                        double dy = member.Y - y;
                        double distance = Math.Sqrt(dx * dx + dy * dy);
                        if (distance <= _tolerance && distance < bestDistance)
                        {
                            bestDistance = distance;
                            best = member.Item;
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Removes every item.
        /// </summary>
        public void Clear()
        {
            _cells.Clear();
        }

        private (long, long) CellOf(double x, double y) =>
            ((long)Math.Floor(x / _cellSize), (long)Math.Floor(y / _cellSize));
    }
}
