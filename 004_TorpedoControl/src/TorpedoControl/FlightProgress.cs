using System;
namespace TorpedoControl
{
    /// <summary>Converts distance-to-impact evidence into a bounded UI fraction.</summary>
    public static class FlightProgress
    {
        /// <summary>
        /// Non-finite values, a non-positive initial or a negative remaining give 0. Remaining
        /// above initial clamps to 0.
        /// </summary>
        public static double Fraction(double initial,double remaining)=>
            double.IsFinite(initial)&&double.IsFinite(remaining)&&initial>0&&remaining>=0?
            Math.Clamp(1-remaining/initial,0,1):0;
    }
}
