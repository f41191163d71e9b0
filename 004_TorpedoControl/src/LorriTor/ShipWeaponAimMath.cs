/*
 * Helpers for turning a rotor toward a target direction. Rate turns the signed angle between the
 * barrel and the desired direction, both projected onto the rotor's plane, into a rotation speed.
 * Limit then stops motion past the rotor's angle limits.
 */
using VRageMath;

namespace LorriTor;

public static class ShipWeaponAimMath
{
    public static double Rate(Vector3D axis, Vector3D barrel, Vector3D desired, double sign = 1.0)
    {
        if (axis.LengthSquared() < 1e-12 || barrel.LengthSquared() < 1e-12 || desired.LengthSquared() < 1e-12) return 0;
        axis.Normalize();
        var a = barrel - axis * Vector3D.Dot(barrel, axis);
        var d = desired - axis * Vector3D.Dot(desired, axis);
        if (a.LengthSquared() < 1e-12 || d.LengthSquared() < 1e-12) return 0;
        a.Normalize(); d.Normalize();
        // The error is signed by the axis, range −π to π. For example, 0.2 rad gives a rate of
        // 0.4, while anything from 0.3 rad upward hits the 0.6 clamp.
        double err = Math.Atan2(Vector3D.Dot(axis, Vector3D.Cross(a, d)), Math.Clamp(Vector3D.Dot(a, d), -1, 1));
        if (!double.IsFinite(err)) return 0;
        return Math.Clamp(err * 2.0 * sign, -0.6, 0.6);
    }

    public static float Limit(double rate, double angle, double lower, double upper)
    {
        if (!double.IsFinite(rate + angle)) return 0;
        // For finite limits spanning at most one turn, the angle is shifted by whole turns toward
        // the middle of the range.
        if (double.IsFinite(lower + upper) && lower > -1e6 && upper < 1e6 && upper - lower <= 2 * Math.PI + 1e-3)
            angle += Math.Round(((lower + upper) * .5 - angle) / (2 * Math.PI)) * Math.PI * 2;
        if ((rate > 0 && double.IsFinite(upper) && upper < 1e6 && angle >= upper - 1e-4) || (rate < 0 && double.IsFinite(lower) && lower > -1e6 && angle <= lower + 1e-4)) return 0;
        return (float)Math.Clamp(rate, -0.6, 0.6);
    }
}
