using System;
using VRageMath;
namespace OreScope;
/// <summary>
/// Computes formation slot offsets and follow velocities for groups of ships.
/// </summary>
internal static class FleetGeometry
{
    public static Vector3D Slot(int index, int count, double spacing, FleetPattern pattern)
    {
        if (index < 0 || index >= count || count < 1 || !double.IsFinite(spacing) || spacing <= 0) throw new ArgumentException("Некорректное построение");
        // Slots alternate sides, even indices to -1 and odd to +1, and the rank grows every two
        // slots: indices 0 and 1 are rank 1, indices 2 and 3 are rank 2.
        int rank = index / 2 + 1;
        double side = index % 2 == 0 ? -1 : 1;
        return pattern switch
        {
            FleetPattern.Line => new Vector3D(side * rank * spacing, 0, 0),
            FleetPattern.Column => new Vector3D(0, 0, (index + 1) * spacing),
            FleetPattern.Ring => new Vector3D(Math.Cos(2 * Math.PI * index / count), 0, Math.Sin(2 * Math.PI * index / count)) * Math.Max(spacing, count * spacing / (2 * Math.PI) + spacing * 0.5),
            _ => new Vector3D(side * rank * spacing, 0, rank * spacing)
        };
    }
    /// <summary>
    /// The negated comparison also returns v unchanged when its length is NaN.
    /// </summary>
    public static Vector3D Limit(Vector3D v, double max) => !(v.Length() > max) ? v : Vector3D.Normalize(v) * max;
    public static Vector3D FollowVelocity(Vector3D error, Vector3D targetVelocity, double maximum, double braking)
    {
        double limit = PrinterRules.ApproachSpeed(error.Length(), maximum, braking);
        // A near-zero error adds no correction, which avoids normalizing a zero vector.
        return Limit(targetVelocity + (error.LengthSquared() > 1e-10 ? Vector3D.Normalize(error) * limit : Vector3D.Zero), maximum);
    }
}
