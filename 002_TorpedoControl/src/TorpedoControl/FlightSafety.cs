/*
 * Supplies departure settings and helpers for a rocket launch. A direction maps to a label and to
 * a vector taken from the rocket's or the carrier's axes. There is a 1.5-second clearance window
 * and a throttle that is 1 only above alignment 0.99, else 0.
 */
namespace TorpedoControl;

/// <summary>Optional manual departure preferences; missing legacy fields keep the tested defaults.</summary>
public sealed class DeparturePreferences
{
    public DepartureDirection Direction { get; set; }
    public bool CenterOnCarrier { get; set; }
}

public readonly record struct DepartureAxes(NavVector Right,NavVector Up,NavVector Forward);

/// <summary>Local origin-clearance window; protection itself is supplied by the game.</summary>
public static class LaunchClearance
{
    public const double Seconds=1.5;

    /// <summary>
    /// Any value outside the five named cases, Forward included, falls back to forward.
    /// </summary>
    public static string Label(DepartureDirection direction)=>direction switch
    {
        DepartureDirection.Backward=>"назад",
        DepartureDirection.Left=>"влево",
        DepartureDirection.Right=>"вправо",
        DepartureDirection.Up=>"вверх",
        DepartureDirection.Down=>"вниз",
        _=>"вперёд",
    };
    /// <summary>
    /// Only finite times from 0 up to, but not including, 1.5 seconds count; NaN or negative time
    /// is outside.
    /// </summary>
    public static bool Active(double elapsed)=>double.IsFinite(elapsed)&&elapsed>=0&&elapsed<Seconds;
    public static NavVector Direction(DepartureDirection direction,NavVector right,NavVector up,NavVector forward)=>
        direction switch
        {
            DepartureDirection.Backward=>forward*-1,
            DepartureDirection.Left=>right*-1,
            DepartureDirection.Right=>right,
            DepartureDirection.Up=>up,
            DepartureDirection.Down=>up*-1,
            _=>forward,
        };
    public static NavVector ReferenceDirection(DepartureDirection direction,bool centerOnCarrier,
        DepartureAxes rocket,DepartureAxes? carrier)
    {
        // Centering on the carrier needs carrier axes and throws when they are null.
        var axes=centerOnCarrier?carrier??throw new InvalidOperationException("Carrier reference missing"):rocket;
        return Direction(direction,axes.Right,axes.Up,axes.Forward);
    }
    /// <summary>Only commit to full thruster output after Torpedo-style closed-loop alignment.</summary>
    public static float Throttle(double alignment)=>
        double.IsFinite(alignment)&&alignment>.99?1:0;
}
