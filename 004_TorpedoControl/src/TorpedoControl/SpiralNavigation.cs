/*
 * Adds a rotating sideways component to a direct intercept velocity so the craft corkscrews toward
 * its target. The effect fades out near the target and fades in over the first two seconds. The
 * right vector persists between Apply calls, so the spiral's frame stays steady as the line of
 * sight turns. Reset clears it, and the next Apply then builds a new frame.
 */
using System;

namespace TorpedoControl;

public sealed class SpiralNavigation
{
    private NavVector right;

    public void Reset() =>
        right = default;

    public InterceptPlan Apply(
        InterceptPlan direct,
        NavVector displacement,
        NavVector velocity,
        double speedLimit,
        double maneuverAcceleration,
        double seconds)
    {
        // Bad telemetry throws instead of quietly falling back to the direct plan.
        if (!displacement.Finite || !velocity.Finite ||
            !double.IsFinite(seconds) ||
            !double.IsFinite(speedLimit) || speedLimit <= 0 ||
            !double.IsFinite(maneuverAcceleration) ||
            maneuverAcceleration <= 0)
            throw new ArgumentException("Invalid spiral telemetry");
        var stop = Math.Max(250, speedLimit * 3);
        // Weight is 0 inside the stop distance and rises smoothly to 1 over a further max(350,
        // 4·speedLimit). With speedLimit 100, it starts at 300 and is full from 700. The time
        // factor ramps in over the first 2 seconds.
        var weight = Smooth((displacement.Length - stop) /
            Math.Max(350, speedLimit * 4)) * Smooth(seconds / 2);
        if (weight <= 0)
            return direct;

        var axis = displacement.Unit;
        // The part of the stored right vector along the new axis is removed. If what remains is
        // shorter than 0.5, for instance after Reset, a new one is built from a world reference
        // that is not near the axis.
        right -= axis * NavVector.Dot(right, axis);
        right = right.Unit;
        if (right.Length < .5)
        {
            var reference = Math.Abs(axis.Y) < .8
                ? new NavVector(0, 1, 0)
                : new NavVector(1, 0, 0);
            right = NavVector.Cross(axis, reference).Unit;
        }
        var up = NavVector.Cross(axis, right).Unit;
        // Lateral amplitude is capped at 18% of the speed limit. It is also capped so that turning
        // it at 0.1 Hz, which needs amplitude·2π·0.1 acceleration, uses at most 65% of the
        // maneuver acceleration.
        var amplitude = Math.Min(speedLimit * .18,
            maneuverAcceleration * .65 / (2 * Math.PI * .10)) * weight;
        var lateral = (right * Math.Cos(seconds * 2 * Math.PI * .10) +
                       up * Math.Sin(seconds * 2 * Math.PI * .10)) * amplitude;
        var desired = (direct.Velocity + lateral).Unit * speedLimit;
        var delta = desired - velocity;
        // Desired velocity is held at the speed limit. Thrust points along the velocity error
        // unless that error is 0.5 or less, in which case it follows the desired direction.
        return new InterceptPlan(desired, delta.Length > .5 ? delta.Unit : desired.Unit,
            direct.ClosingSpeed + NavVector.Dot(desired - direct.Velocity, axis));
    }

    /// <summary>
    /// Smoothstep: a value clamped to 0..1 and eased so that its slope is zero at both ends.
    /// </summary>
    private static double Smooth(double x)
    {
        x = Math.Clamp(x, 0, 1);
        return x * x * (3 - 2 * x);
    }
}
