/*
 * Holds one flight's identity and distances and turns them into progress toward the target from 0
 * to 1.
 */
namespace TorpedoControl;

public sealed class FlightInfo
{
    public string FlightId{get;set;}="";
    public long RemoteId{get;set;}
    public string Name{get;set;}="";
    public long GridId{get;set;}
    public long LaunchOrder{get;set;}
    public double InitialDistance{get;set;}
    public double Distance{get;set;}
    /// <summary>
    /// With initial 1000 and remaining 250 this gives 0.75. Remaining above initial, or bad input,
    /// gives 0.
    /// </summary>
    public double Progress=>FlightProgress.Fraction(InitialDistance,Distance);
}
public static class FlightProgress
{
    /// <summary>Maps remaining game distance to a bounded launch-to-selected-target fraction.</summary>
    public static double Fraction(double initial,double remaining)=>
        double.IsFinite(initial)&&double.IsFinite(remaining)&&initial>0&&remaining>=0?
        Math.Clamp(1-remaining/initial,0,1):0;
}
