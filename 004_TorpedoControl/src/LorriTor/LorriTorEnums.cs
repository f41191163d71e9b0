/*
 * Plain enumerations for autopilot modes, fleet jump stages, formation patterns, fleet roles,
 * flight backends, inventory categories and mining target modes. None assigns explicit values, so
 * each member's value is its zero-based declaration order.
 */
namespace LorriTor;

public enum AutopilotMode
{
    /// <summary>
    /// As the zero value, Stop is what a default AutopilotMode holds.
    /// </summary>
    Stop,
    Asteroid,
    Tour,
    Landing,
    Mining,
    Sun,
    RecordDock,
    Coordinates,
    ReturnBase,
    Welding,
    SelectShip,
    Printer,
    Formation,
    GroupJump,
    ShipControl
}

public enum FleetJumpStage
{
    Acquire,
    Countdown,
    Release,
    Done
}

public enum FleetPattern
{
    Wedge,
    Line,
    Column,
    Ring
}

public enum FleetRole
{
    Unknown,
    Railgun,
    TorpedoBuilder,
    Frigate
}

public enum FlightBackend
{
    Plugin,
    ProgrammableBlock
}

public enum InventoryCategory
{
    Other,
    Refinery,
    Cargo,
    Generator,
    Assembler,
    Tank,
    Reactor
}

public enum MiningTargetMode
{
    WholeAsteroid,
    Veins
}
