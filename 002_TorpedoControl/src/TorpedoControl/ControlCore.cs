/*
 * Enumerations for target power actions, aim points, departure directions, flight paths and radar
 * HUD kinds.
 */
namespace TorpedoControl;

public enum TargetPowerAction
{ None, Off, On }

public enum TargetAimMode
{ Hull, Weapons, Character, Power }

public enum DepartureDirection
{ Forward, Backward, Left, Right, Up, Down }

public enum FlightMode
{ Direct, Spiral }

public enum RadarHudKind
{ None, Enemy, Ally, Neutral }
