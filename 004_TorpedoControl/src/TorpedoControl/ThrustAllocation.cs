/*
 * Converts required thrust into a fraction of capacity.
 */
using System;

namespace TorpedoControl;

public static class ThrustAllocation
{
    public static float Fraction(double required, double capacity)
    {
        if (!double.IsFinite(required) || !double.IsFinite(capacity) || capacity <= 0)
            return 0;
        // A zero or negative requirement still yields 1e-6, never 0. Invalid input or non-positive
        // capacity returns 0.
        return (float)Math.Clamp(required / capacity, 1e-6, 1);
    }
}
