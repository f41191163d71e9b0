/*
 * Geometry and speed rules for leaving and approaching a connector dock. It converts to and from
 * three-element arrays, finds the outward departure direction and a point clear of the station,
 * and checks alignment and corridor readiness. Swept block boxes and Penetrates test overlap while
 * moving. DockSpeed limits approach speed so the ship can stop in the remaining distance, and
 * DepartureSpeed adds a ramp on top of that limit.
 */
using System;
using VRageMath;

namespace LorriTor;

static class DockingGeometry
{
    /// <summary>
    /// Reads only the first three elements, so a shorter array throws.
    /// </summary>
    internal static Vector3D Vector(double[] value) => new(value[0], value[1], value[2]);
    internal static double[] Array(Vector3D value) => [value.X, value.Y, value.Z];

    internal static Vector3D DepartureDirection(Vector3D connectorForward)
    {
        if (!connectorForward.IsValid() || connectorForward.LengthSquared() < 1e-12)
            throw new ArgumentException("Не удалось определить направление коннектора");
        return -Vector3D.Normalize(connectorForward);
    }

    internal static Vector3D DepartureApproach(Vector3D cabin, Vector3D outward,
        BoundingBoxD station, double navigationRadius)
    {
        outward.Normalize();
        // The station box grows by the navigation radius plus 80, so the approach point lies
        // outside that enlarged box.
        station.Inflate(navigationRadius + 80);
        return cabin + outward * ExitDistance(cabin, outward, station);
    }

    internal static double AlignmentError(Vector3D current, Vector3D target)
    {
        // An invalid or zero-length input gives infinity, so any threshold on the angle fails. A
        // valid input gives the angle in [0, π].
        if (!current.IsValid() || !target.IsValid()
            || current.LengthSquared() < 1e-12 || target.LengthSquared() < 1e-12)
            return double.PositiveInfinity;
        current.Normalize();
        target.Normalize();
        return Math.Atan2(Vector3D.Cross(current, target).Length(),
            Math.Clamp(Vector3D.Dot(current, target), -1, 1));
    }

    internal static bool ReadyForCorridor(Vector3D positionError, Vector3D outward, Vector3D velocity)
    {
        if (!positionError.IsValid() || !outward.IsValid() || !velocity.IsValid()
            || outward.LengthSquared() < 1e-12) return false;
        outward.Normalize();
        // Splits the error into a part along the departure axis and a sideways part. The axial
        // tolerance is 2, much looser than 0.10 sideways, and the speed must also stay under 0.15.
        var longitudinal = Vector3D.Dot(positionError, outward);
        var transverse = positionError - outward * longitudinal;
        return Math.Abs(longitudinal) < 2 && transverse.Length() < 0.10
            && velocity.Length() < 0.15;
    }

    /// <summary>
    /// Spring-damper command. For example, an error of 1 with a velocity of 0.2 along it gives 0.9
    /// − 0.4 = 0.5.
    /// </summary>
    internal static Vector3D AlignmentAcceleration(Vector3D positionError, Vector3D velocity) =>
        positionError * 0.9 - velocity * 2.0;

    internal static MyOrientedBoundingBoxD SweptBlock(BoundingBoxD localBox,
        MatrixD world, Vector3D shift)
    {
        // Brings the world-space shift into the block's local frame: the transposed matrix undoes
        // the rotation, and TransformNormal leaves translation out.
        var shipShift = Vector3D.TransformNormal(shift, MatrixD.Transpose(world));
        // Each half extent shrinks by 0.01, but never below 0.001, so blocks that only touch do
        // not register as overlapping.
        var shrink = Vector3D.Max(localBox.HalfExtents - new Vector3D(0.01), new Vector3D(0.001));
        var origin = localBox.Center - shrink;
        var peak = localBox.Center + shrink;
        // The local box is stretched to cover both its current and shifted positions, then placed
        // in the world by world.
        return new MyOrientedBoundingBoxD(
            new BoundingBoxD(Vector3D.Min(origin, origin + shipShift),
                Vector3D.Max(peak, peak + shipShift)), world);
    }

    internal static double ExitDistance(Vector3D point, Vector3D normal, BoundingBoxD box)
    {
        // Finds the distance along normal from point to the first face plane the ray reaches,
        // keeping the smallest non-negative hit. The result gets a margin of 30 and a floor of
        // 100: an exit of 50 returns 100, and an exit of 120 returns 150.
        double exit = 0;
        for (var axis = 0; axis < 3; axis++)
        {
            var direction = axis == 0 ? normal.X : axis == 1 ? normal.Y : normal.Z;
            if (Math.Abs(direction) < 1e-8) continue;
            var origin = axis == 0 ? point.X : axis == 1 ? point.Y : point.Z;
            var boundary = direction > 0
                ? (axis == 0 ? box.Max.X : axis == 1 ? box.Max.Y : box.Max.Z)
                : (axis == 0 ? box.Min.X : axis == 1 ? box.Min.Y : box.Min.Z);
            var distance = (boundary - origin) / direction;
            if (distance >= 0 && (exit == 0 || distance < exit)) exit = distance;
        }

        return Math.Max(100, exit + 30);
    }

    internal static bool Penetrates(BoundingBoxD a, BoundingBoxD b)
    {
        const double tolerance = 0.02;
        // Overlap must exceed 0.02 on every axis, so touching or grazing contact is not counted.
        return Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X) > tolerance
            && Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y) > tolerance
            && Math.Min(a.Max.Z, b.Max.Z) - Math.Max(a.Min.Z, b.Min.Z) > tolerance;
    }

    internal static double DockSpeed(double remaining, double braking)
    {
        if (!double.IsFinite(remaining) || !double.IsFinite(braking)
            || remaining <= 0 || braking <= 0)
            return 0;
        const double safety = 0.65;
        const double reaction = 1.5;
        var usable = braking * safety;
        // This is the largest speed v for which 1.5 s of reaction plus braking at 65% of braking
        // covers no more than remaining, solving v·t + v²/(2a) = d in a form that avoids
        // cancellation. Example with remaining 10 and braking 2: stopping ≈ 3.51, creep is 3.5,
        // and 0.3·10 = 3, so the result is 3.
        var stopping = 2 * usable * remaining
            / (Math.Sqrt(usable * usable * reaction * reaction
                + 2 * usable * remaining) + usable * reaction);
        var creep = 0.3 + Math.Max(0, remaining - 2) * 0.4;
        return Math.Min(5, Math.Min(creep, Math.Min(remaining * 0.3, stopping)));
    }

    internal static double DepartureSpeed(double progress, double remaining, double braking)
    {
        if (!double.IsFinite(progress) || progress < -0.3) return 0;
        // Speed starts at 0.5 and grows by 0.5 per unit of progress beyond 2, so progress 4 gives
        // 1.5, and the dock stopping limit still applies. Progress below −0.3 stops the ship.
        return Math.Min(DockSpeed(remaining, braking), 0.5 + Math.Max(0, progress - 2) * 0.5);
    }
}
