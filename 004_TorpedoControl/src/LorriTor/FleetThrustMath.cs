using System;
using System.Collections.Generic;
using System.Linq;

namespace LorriTor;

static class FleetThrustMath
{
    public static double AvailableAcceleration(IEnumerable<double> capacities,double mass)
    {
        if(!double.IsFinite(mass) || mass<=0) return 0;
        // The weakest ship sets the limit: capacities 800 and 1200 with mass 400 give 2.
        return capacities.Where(c=>double.IsFinite(c) && c>0).DefaultIfEmpty(0).Min()/mass;
    }
    public static float Override(double required,double capacity)
    {
        // The ratio is clamped, so 300 of 1200 gives 0.25.
        return double.IsFinite(required) && double.IsFinite(capacity) && capacity>0
            ? (float)Math.Clamp(required/capacity,0,1) : 0;
    }
}
/// <summary>
/// A thruster counts toward an axis while it can still take an override: open, working, enabled
/// and giving thrust where it is; its force is the thrust it gives there.
/// </summary>
static class GridThrustSystem
{
    public static bool WithinLimit(Sandbox.ModAPI.IMyThrust thruster) =>
        !thruster.Closed && thruster.IsWorking && thruster.Enabled && thruster.MaxEffectiveThrust > 0;
    public static double EffectiveForce(Sandbox.ModAPI.IMyThrust thruster) => thruster.MaxEffectiveThrust;
}
