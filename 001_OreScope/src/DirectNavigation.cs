/*
 * Plans detours around box-shaped obstacles and computes capped turn rates for aiming a ship.
 * ClearanceBounds grows an obstacle box, and Blocked tests a segment against one box. Route uses
 * Blocked twice: once to rank obstacles, then to check every edge of a graph built from points
 * placed around the top-ranked boxes, which it searches for the cheapest path. SunFrame turns a
 * sun direction and a rotation axis into an aim and a roll reference. FrameTurnRate adds a roll
 * term to TurnRate's pointing rate and caps the total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VRageMath;

namespace LorriTor;

static class DirectNavigation
{
    internal static BoundingBoxD ClearanceBounds(BoundingBoxD occupied, double shipRadius,
        double motionMargin, Vector3D start, Vector3D end)
    {
        // A margin of 40 beyond the ship radius and motion margin is used only while both
        // endpoints stay outside it; otherwise the margin drops to 2, so a path that starts or
        // ends near the obstacle is not ruled out at once.
        var outer = occupied;
        outer.Inflate(shipRadius + motionMargin + 40);
        if (outer.Contains(start) == ContainmentType.Disjoint
            && outer.Contains(end) == ContainmentType.Disjoint) return outer;
        var inner = occupied;
        inner.Inflate(shipRadius + motionMargin + 2);
        return inner;
    }

    /// <summary>
    /// Slab test on the segment, with from at 0 and to at 1: each axis narrows the interval [enter,
    /// leave] to where the segment lies inside that axis's slab. The segment is blocked when all
    /// three axes leave a non-empty interval, and merely touching the box counts as blocked.
    /// </summary>
    internal static bool Blocked(Vector3D from, Vector3D to, BoundingBoxD box)
    {
        double enter = 0, leave = 1;
        var delta = to - from;
        for (var axis = 0; axis < 3; axis++)
        {
            var start = axis == 0 ? from.X : axis == 1 ? from.Y : from.Z;
            var change = axis == 0 ? delta.X : axis == 1 ? delta.Y : delta.Z;
            var min = axis == 0 ? box.Min.X : axis == 1 ? box.Min.Y : box.Min.Z;
            var max = axis == 0 ? box.Max.X : axis == 1 ? box.Max.Y : box.Max.Z;
            if (Math.Abs(change) < 1e-9)
            {
                // A segment running parallel to this axis can only hit the box if it already lies
                // between the two faces.
                if (start < min || start > max) return false;
                continue;
            }
            var first = (min - start) / change;
            var second = (max - start) / change;
            if (first > second) (first, second) = (second, first);
            enter = Math.Max(enter, first);
            leave = Math.Min(leave, second);
            if (enter > leave) return false;
        }
        return true;
    }

    internal static List<Vector3D> Route(Vector3D start, Vector3D end, IReadOnlyList<BoundingBoxD> obstacles, int maximumIterations = 32, System.Threading.CancellationToken cancellation = default)
    {
        bool Direct(Vector3D a, Vector3D b) =>
            !obstacles.Any(box => Blocked(a, b, box));
        // The returned path never includes start, so a clear line is just the single point end.
        if (Direct(start, end)) return [end];

        var points = new List<Vector3D> { start, end };
        // Obstacles crossing the direct line come first, then by gap from the segment to the box's
        // bounding sphere. At most maximumIterations (32: 2 + 32×14 = 450 nodes) are used.
        foreach (var source in obstacles.OrderBy(box =>
            !Blocked(start, end, box) ? 1 : 0)
            .ThenBy(box =>
            {
                // Gap example: start (0,0,0), end (100,0,0), box centre (50,30,0) with half
                // extents (5,5,5): along is 0.5, the closest point is (50,0,0), and the gap is 30
                // − 8.66 ≈ 21.3.
                var axis = end - start;
                double square = axis.LengthSquared();
                var along = square > 1e-9
                    ? Math.Clamp(Vector3D.Dot(box.Center - start, axis) / square, 0, 1) : 0;
                return Math.Max(0, Vector3D.Distance(box.Center,
                    start + axis * along) - box.HalfExtents.Length());
            }).Take(maximumIterations))
        {
            var box = source;
            // Waypoints sit 10 outside each box, while edges are tested against the uninflated
            // boxes, so corner points are not themselves inside an obstacle.
            box.Inflate(10);
            for (var index = 0; index < 8; index++)
                points.Add(new Vector3D((index & 1) == 0 ? box.Min.X : box.Max.X,
                    (index & 2) == 0 ? box.Min.Y : box.Max.Y,
                    (index & 4) == 0 ? box.Min.Z : box.Max.Z));
            var center = box.Center;
            points.Add(new Vector3D(box.Min.X, center.Y, center.Z));
            points.Add(new Vector3D(box.Max.X, center.Y, center.Z));
            points.Add(new Vector3D(center.X, box.Min.Y, center.Z));
            points.Add(new Vector3D(center.X, box.Max.Y, center.Z));
            points.Add(new Vector3D(center.X, center.Y, box.Min.Z));
            points.Add(new Vector3D(center.X, center.Y, box.Max.Z));
        }

        // Dijkstra's search over a complete graph: index 0 is start and index 1 is end. An edge
        // counts only if Direct clears it, and its weight is the straight distance.
        var cost = Enumerable.Repeat(double.PositiveInfinity, points.Count).ToArray();
        var previous = Enumerable.Repeat(-1, points.Count).ToArray();
        var visited = new bool[points.Count];
        cost[0] = 0;
        for (var round = 0; round < points.Count; round++)
        {
            cancellation.ThrowIfCancellationRequested();
            var index = -1;
            for (var candidate = 0; candidate < points.Count; candidate++)
                if (!visited[candidate] && (index < 0 || cost[candidate] < cost[index]))
                    index = candidate;
            // The cheapest unvisited point is unreachable, so end cannot be reached either.
            if (index < 0 || double.IsPositiveInfinity(cost[index])) break;
            if (index == 1)
            {
                var route = new List<Vector3D>();
                // Walks the predecessors back from end, stopping before start.
                for (var current = 1; current != 0; current = previous[current])
                    route.Add(points[current]);
                route.Reverse();
                return route;
            }
            visited[index] = true;
            // Starts at 1 because start is settled in the first round.
            for (var next = 1; next < points.Count; next++)
            {
                if (visited[next]) continue;
                var score = cost[index] + Vector3D.Distance(points[index], points[next]);
                if (score >= cost[next] || !Direct(points[index], points[next])) continue;
                cost[next] = score;
                previous[next] = index;
            }
        }
        throw new InvalidOperationException("Не найден свободный маршрут: отведите корабль от препятствия");
    }

    internal static (Vector3D Aim, Vector3D RollReference) SunFrame(Vector3D sun, Vector3D rotationAxis)
    {
        if (!double.IsFinite(sun.X + sun.Y + sun.Z)
            || !double.IsFinite(rotationAxis.X + rotationAxis.Y + rotationAxis.Z)
            || sun.LengthSquared() < 1e-12)
            throw new ArgumentException("Недоступно направление на Солнце");
        sun.Normalize();
        // Removes the part of the rotation axis along the sun. What remains lies perpendicular to
        // the aim and is used to fix roll.
        var horizontal = rotationAxis - sun * Vector3D.Dot(rotationAxis, sun);
        if (horizontal.LengthSquared() < 1e-10)
            throw new ArgumentException(
                "Невозможно определить горизонтальное движение Солнца: ось совпадает с направлением на него");
        return (sun, Vector3D.Normalize(horizontal));
    }

    internal static Vector3D FrameTurnRate(Vector3D forward, Vector3D up,
        Vector3D targetForward, Vector3D targetUp)
    {
        var rate = TurnRate(forward, targetForward);
        // Signed roll error about targetForward: atan2 of the sine-like triple product and the
        // cosine between the up vectors gives an angle in (−π, π].
        var roll = Math.Atan2(
            Vector3D.Dot(Vector3D.Cross(up, targetUp), targetForward),
            Math.Clamp(Vector3D.Dot(up, targetUp), -1, 1));
        rate += targetForward * roll * 1.2;
        // Example: a roll error of 0.5 adds 0.6 along targetForward. Any combined rate longer than
        // 0.4 is scaled down to 0.4.
        return rate.Length() > 0.4 ? Vector3D.Normalize(rate) * 0.4 : rate;
    }

    internal static Vector3D TurnRate(Vector3D forward, Vector3D target)
    {
        // The rate runs along forward × target, sized at 1.2 times the angle between them, with a
        // cap of 0.5. A 10° error (0.175) gives 0.21, while 90° gives 1.88 and is capped to 0.5.
        var axis = Vector3D.Cross(forward, target);
        var cosine = Math.Clamp(Vector3D.Dot(forward, target), -1, 1);
        // When the vectors are parallel the cross product has no direction. If they already agree,
        // no turn is needed; if they point opposite ways, the turn uses an arbitrary axis
        // perpendicular to forward.
        if (axis.LengthSquared() < 1e-10)
            return cosine > 0 ? Vector3D.Zero
                : Vector3D.CalculatePerpendicularVector(forward) * 0.5;
        return Vector3D.Normalize(axis) * Math.Min(0.5, Math.Atan2(axis.Length(), cosine) * 1.2);
    }
}
