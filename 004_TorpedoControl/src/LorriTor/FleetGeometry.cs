/*
 * Computes formation offsets and clearance paths for a fleet from plain vectors and boxes. Slot
 * gives each index a leader-local offset for a pattern, and AssignSlots hands those offsets to
 * vehicles so that distant vehicles claim the outermost ones first. OccupiedCells coarsens a
 * grid's block boxes. SeparationExit uses such boxes to find a short straight escape from the
 * boxes the start lies in, with NonDeepening rejecting directions that would first push further
 * inside. FollowVelocity turns a position error into a commanded velocity capped by Limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VRageMath;

namespace LorriTor
{
    /// <summary>
    /// Pure fleet-formation mathematics, independent of game objects.
    /// </summary>
    internal static class FleetGeometry
    {
        /// <summary>Outward speed used to open a grid cluster before cruise (m/s).</summary>
        public const double SeparationSpeed = 10.0;

        /// <summary>
        /// Gives every vehicle a distinct start slot. The vehicles farthest from
        /// the leader are served first, each taking the nearest of the largest
        /// remaining slots.
        /// </summary>
        public static Vector3D[] AssignSlots(IReadOnlyList<Vector3D> positions, MatrixD leader, double spacing, FleetPattern pattern)
        {
            // Results are leader-local offsets indexed like positions; an empty list gives an
            // empty array.
            int count = positions.Count;
            var result = new Vector3D[count];

            // Sorted outermost first, so slots[0] is always the largest remaining radius. For Line
            // with three vehicles and spacing 10 the order is (-20,0,0), then (-10,0,0) and
            // (10,0,0).
            var slots = Enumerable.Range(0, count)
                .Select(i => Slot(i, count, spacing, pattern))
                .OrderByDescending(v => v.LengthSquared())
                .ToList();

            foreach (int index in Enumerable.Range(0, count)
                .OrderByDescending(i => Vector3D.DistanceSquared(positions[i], leader.Translation))
                .ThenBy(i => i))
            {
                double best = slots[0].LengthSquared();
                int selected = 0;
                double distance = double.PositiveInfinity;
                for (int s = 0; s < slots.Count; s++)
                {
                    Vector3D slot = slots[s];
                    // Only slots as far out as the outermost remaining one compete. The relative
                    // tolerance lets near-equal radii, such as Ring slots from trigonometry, count
                    // as a tie, and because of the sort the first mismatch ends the scan.
                    if (Math.Abs(slot.LengthSquared() - best) > Math.Max(1.0, best) * 1e-9)
                        break;

                    // Candidates are compared in world space through the leader matrix, but the
                    // untransformed local slot is what gets stored.
                    var assigned = Vector3D.Transform(slot, leader);
                    double candidate = Vector3D.DistanceSquared(positions[index], assigned);
                    if (candidate < distance)
                    {
                        selected = s;
                        distance = candidate;
                    }
                }
                result[index] = slots[selected];
                // Removing the taken slot means each slot is assigned once; slot and vehicle
                // counts match, so the list never runs empty inside the loop.
                slots.RemoveAt(selected);
            }

            return result;
        }

        /// <summary>
        /// Snap each block box to a coarse cell by its centre and merge boxes
        /// that land in the same cell. The result approximates the grid's
        /// occupied space with far fewer boxes than one per block.
        /// </summary>
        public static List<BoundingBoxD> OccupiedCells(IEnumerable<BoundingBoxD> blocks, double cellSize)
        {
            if (!double.IsFinite(cellSize) || cellSize <= 0d)
                throw new ArgumentException("Некорректный размер ячейки");

            var cells = new Dictionary<(long, long, long), BoundingBoxD>();
            foreach (BoundingBoxD block in blocks)
            {
                Vector3D c = block.Center;
                // Floor rather than truncation keeps negative coordinates in their own cell: with
                // cellSize 10 a centre at (15, -3, 0) maps to (1, -1, 0).
                var key = ((long)Math.Floor(c.X / cellSize), (long)Math.Floor(c.Y / cellSize), (long)Math.Floor(c.Z / cellSize));
                if (cells.TryGetValue(key, out BoundingBoxD existing))
                {
                    // BoundingBoxD is a struct, so the grown copy must be written back. The merged
                    // box is the union of its blocks and may spill past the cell.
                    existing.Include(block);
                    cells[key] = existing;
                }
                else
                {
                    cells[key] = block;
                }
            }
            return new List<BoundingBoxD>(cells.Values);
        }

        /// <summary>
        /// Picks the cheapest of the 26 axis and diagonal directions that leads
        /// out of every box containing the start without crossing other boxes.
        /// </summary>
        public static Vector3D? SeparationExit(Vector3D start, Vector3D goal, IReadOnlyList<BoundingBoxD> boxes)
        {
            // Only boxes holding the start must be escaped; the rest are treated as obstacles
            // further down.
            var containing = boxes.Where(b => b.Contains(start) != ContainmentType.Disjoint).ToArray();
            if (containing.Length == 0) return null;
            // The probe reaches past the farthest corner of any containing box by 3 m, capped at
            // 500 m.
            double maximum = Math.Min(500.0, containing.Max(b => Vector3D.Distance(start, b.Center) + b.HalfExtents.Length()) + 3.0);
            Vector3D? best = null;
            double bestCost = double.PositiveInfinity;
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                    {
                        if (x == 0 && y == 0 && z == 0) continue;
                        var direction = Vector3D.Normalize(new Vector3D(x, y, z));
                        var far = start + direction * maximum;
                        // A direction is dropped if its far point is still inside, or if the path
                        // would take the start deeper into a containing box on the way.
                        if (containing.Any(b => b.Contains(far) != ContainmentType.Disjoint ||
                            !NonDeepening(start, far, b))) continue;
                        double low = 0, high = maximum;
                        // Bisection keeps low inside and high outside; after 30 halvings high lies
                        // within maximum/2^30 of the exit.
                        for (int i = 0; i < 30; i++)
                        {
                            double mid = (low + high) * 0.5;
                            var point = start + direction * mid;
                            if (containing.Any(b => b.Contains(point) != ContainmentType.Disjoint)) low = mid;
                            else high = mid;
                        }
                        // A 0.5 m margin places end clear of the boundary.
                        var end = start + direction * (high + 0.5);
                        // Boxes that do not contain the start act as obstacles on the straight
                        // segment to end.
                        if (boxes.Any(b => b.Contains(start) == ContainmentType.Disjoint && DirectNavigation.Blocked(start, end, b))) continue;
                        // Exit distance dominates and closeness to the goal breaks near-ties: an
                        // exit 4 m away whose end lies 100 m from the goal costs 4 + 3 = 7.
                        double cost = high + Vector3D.Distance(end, goal) * 0.03;
                        if (cost < bestCost)
                        {
                            bestCost = cost;
                            best = end;
                        }
                    }
            // Null when all 26 directions were rejected.
            return best;
        }

        /// <summary>
        /// Tests whether any point on the segment from start to end lies deeper inside box than
        /// start does, depth being the distance to the nearest face.
        /// </summary>
        private static bool NonDeepening(Vector3D start, Vector3D end, BoundingBoxD box)
        {
            // Distances from start to the six faces, positive on the inner side; their minimum is
            // the depth.
            var a = new[] { start.X - box.Min.X, box.Max.X - start.X, start.Y - box.Min.Y, box.Max.Y - start.Y, start.Z - box.Min.Z, box.Max.Z - start.Z };
            var delta = end - start;
            var slope = new[] { delta.X, -delta.X, delta.Y, -delta.Y, delta.Z, -delta.Z };
            double initial = a.Min();
            // Each face distance is linear in t, so depth along the segment is the minimum of six
            // lines. That function is concave and piecewise linear, so its maximum can only fall
            // at t=1 (t=0 is the start) or where two lines cross.
            bool NotDeeper(double t) => Enumerable.Range(0, 6).Min(i => a[i] + slope[i] * t) <= initial + 1e-7;
            if (!NotDeeper(1)) return false;
            for (int i = 0; i < 6; i++)
                for (int j = i + 1; j < 6; j++)
                {
                    double denominator = slope[i] - slope[j];
                    // Parallel lines never cross, so they add no kink.
                    if (Math.Abs(denominator) < 1e-12) continue;
                    double t = (a[j] - a[i]) / denominator;
                    if (t > 0 && t < 1 && !NotDeeper(t)) return false;
                }
            return true;
        }

        public static Vector3D Slot(int index, int count, double spacing, FleetPattern pattern)
        {
            // A count below 1, an out-of-range index, or non-finite or non-positive spacing
            // throws.
            if (index < 0 || index >= count || count < 1 || !double.IsFinite(spacing) || spacing <= 0)
                throw new ArgumentException("Некорректное построение");
            // Indices pair up and alternate sides: 0 and 1 share rank 1 on the negative and
            // positive X sides, and 2 and 3 share rank 2.
            int rank = (index / 2) + 1;
            double side = index % 2 == 0 ? -1.0 : 1.0;
            switch (pattern)
            {
                case FleetPattern.Line:
                    return new Vector3D(side * rank * spacing, 0, 0);
                case FleetPattern.Column:
                    return new Vector3D(0, 0, (index + 1) * spacing);
                case FleetPattern.Ring:
                    // The radius grows with count so that neighbours stay about spacing apart on
                    // the circle, and it is never below spacing: four slots at spacing 10 give
                    // 40/(2π)+5 ≈ 11.37.
                    return new Vector3D(Math.Cos(2 * Math.PI * index / count), 0, Math.Sin(2 * Math.PI * index / count)) *
                        Math.Max(spacing, count * spacing / (2 * Math.PI) + spacing * 0.5);
                default:
                    // Any other pattern forms a V that widens and moves along local +Z by one
                    // spacing per rank.
                    return new Vector3D(side * rank * spacing, 0, rank * spacing);
            }
        }

        public static Vector3D Limit(Vector3D v, double max)
        {
            // Vectors already within max are returned unchanged.
            return v.Length() > max ? Vector3D.Normalize(v) * max : v;
        }

        public static Vector3D FollowVelocity(Vector3D error, Vector3D targetVelocity, double maximum, double braking)
        {
            double speed = PrinterRules.ApproachSpeed(error.Length(), maximum, braking);
            // Below 1e-5 m of error the direction is undefined, so only the target velocity is
            // passed on.
            Vector3D velocity = targetVelocity + (error.LengthSquared() > 1e-10 ? Vector3D.Normalize(error) * speed : Vector3D.Zero);
            // The cap applies to the sum, so a fast target can leave little speed for closing the
            // error.
            return Limit(velocity, maximum);
        }
    }
}
