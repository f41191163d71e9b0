namespace LorriTor;

/// <summary>
/// Members take values from zero in declaration order, so reordering or inserting changes stored
/// integers.
/// </summary>
public enum AutopilotMode
{ Stop, Asteroid, Tour, Landing, Mining, Sun, RecordDock, Coordinates, ReturnBase, Welding, SelectShip, Printer, Formation, GroupJump, ShipControl }
public enum FlightBackend
{ Plugin, ProgrammableBlock, Preferred }
public enum PrinterBackend
{ Plugin, ProgrammableBlock }
public enum FleetPattern
{ Wedge, Line, Column, Ring }
public enum FleetJumpStage
{ Acquire, Countdown, Release, Done }
/// <summary>
/// Unknown is zero, the default value; MiningStatus is the same value, and the fleet list hides ships with that role.
/// </summary>
public enum FleetRole
{ Unknown, Railgun, TorpedoBuilder, Frigate, MiningStatus = 0 }
public enum PrinterAction
{ Pause, Check, Align, RecordZero, Start, Resume, Skip, Home, Speed, AlignNear, Stop }
public enum InventoryCategory
{ Other, Refinery, Cargo, Generator, Assembler, Tank, Reactor }
