/*
 * Declares enums for torpedo flight mode, departure direction, target power action, target aim
 * mode and radar HUD kind.
 */
namespace TorpedoControl
{
    public enum FlightMode
    {
        Direct,
        Spiral
    }

    public enum DepartureDirection
    {
        Forward,
        Backward,
        Left,
        Right,
        Up,
        Down
    }

    public enum TargetPowerAction
    {
        /// <summary>
        /// None is the zero value, so an unset field of this type defaults to None.
        /// </summary>
        None,
        Off,
        On
    }

    public enum TargetAimMode
    {
        Hull,
        Weapons,
        Character,
        Power
    }

    public enum RadarHudKind
    {
        None,
        Enemy,
        Ally,
        Neutral
    }
}
