/*
 * Defines the data passed between the desktop view and the in-game side. AutopilotStatus is what
 * the view reads from each Snapshot's Autopilot field. AutopilotCommand is what the view builds
 * from its controls and writes out through Files. Most status booleans ending in Supported act as
 * feature gates: when one is false, the view disables the matching control or refuses to launch
 * and asks for a plugin update. A command's Id comes back as the status CommandId, and the view
 * compares the two to decide that its last command was acknowledged.
 */
using System.Text.Json;

namespace LorriTor;

/// <summary>
/// Stop through SelectShip take the implicit values 0 to 10. Formation is pinned to 12, so
/// GroupJump is 13 and ShipControl 14, and no member has the value 11. The view never casts its
/// mode tile index to this enum. StartFlight maps each index to a member explicitly, so tile 8
/// becomes Formation (12) and tile 9 GroupJump (13).
/// </summary>
enum AutopilotMode
{
    Stop,
    Asteroid,
    Tour,
    Landing,
    Mining,
    Sun,
    Coordinates,
    Welding,
    RecordDock,
    ReturnBase,
    SelectShip,
    Formation = 12,
    GroupJump,
    ShipControl
}
/// <summary>
/// The view's backend combo lists the programmable block at index 0 and the plugin at index 1. Send
/// converts that index to this enum on every command. Plugin is the default both in the command and
/// in the combo.
/// </summary>
enum FlightBackend
{
    Plugin,
    ProgrammableBlock
}
/// <summary>
/// Veins is the command default and matches the radio button the view checks at start. In vein mode
/// the view also sends its current ore filter as MiningOreFilter.
/// </summary>
enum MiningTargetMode
{
    WholeAsteroid,
    Veins
}

/// <summary>
/// Refreshed on every Render from Snapshot.Autopilot. A game side that never sets a Supported flag
/// leaves it false, so the view keeps that feature disabled.
/// </summary>
sealed class AutopilotStatus
{
    public bool Supported { get; set; }
    public bool Active { get; set; }
    public bool DockingSupported { get; set; }
    public bool AutomaticDockSaveSupported { get; set; }
    public bool DockSaved { get; set; }
    /// <summary>
    /// Compared with the Id of the RecordDock command the view is waiting on. The after-mining dock
    /// checkbox is switched on only when this matches and DockSaved is true.
    /// </summary>
    public string DockRecordId { get; set; } = "";
    public string DockName { get; set; } = "";
    public bool DepartureResourcesSupported { get; set; }
    public bool ReturnBaseSupported { get; set; }
    public bool MiningSupported { get; set; }
    public bool MultiPassMiningSupported { get; set; }
    public bool UncoveredMiningSupported { get; set; }
    public bool MiningAirTravelSupported { get; set; }
    public bool WeldingSupported { get; set; }
    public bool ConnectorSelectionSupported { get; set; }
    public long ShipGridId { get; set; }
    public long SavedShipConnectorId { get; set; }
    public List<DockConnectorInfo> ShipConnectors { get; set; } = [];
    public List<WeldingProjectorInfo> WeldingProjectors { get; set; } = [];
    public bool SunSupported { get; set; }
    public bool CoordinatesSupported { get; set; }
    public bool CoordinatesEtaSupported { get; set; }
    /// <summary>
    /// NaN until the game reports a value. EtaText shows any non-finite or negative value as
    /// unavailable rather than as a zero arrival time.
    /// </summary>
    public double EstimatedArrivalSeconds { get; set; } = double.NaN;
    /// <summary>
    /// Remote controller ids currently in attack mode. The view uses this list to decide whether a
    /// tile click or the bulk toggle arms or cancels.
    /// </summary>
    public List<long> AttackingRemotes { get; set; } = [];
    public bool UnattendedSupported { get; set; }
    public bool FlightBackendSupported { get; set; }
    public string FlightBackendState { get; set; } = "";
    /// <summary>
    /// While autopilot is active, the view shows this id in the ship picker instead of the
    /// remembered choice. StartFlight also waits until it equals the picked remote.
    /// </summary>
    public long SelectedRemoteId { get; set; }
    public List<RemoteControllerInfo> RemoteControllers { get; set; } = [];
    public bool FleetSupported { get; set; }
    public bool RemoteFleetJumpSupported { get; set; }
    public bool FleetAttackSupported { get; set; }
    public bool AttackBatchSupported { get; set; }
    public bool FleetAttackWaitingSupported { get; set; }
    public long FleetAttackAssignmentRemoteId { get; set; }
    public long FleetAttackAssignmentTargetId { get; set; }
    public long FleetAttackHandledAssignmentRemoteId { get; set; }
    public long FleetAttackHandledAssignmentTargetId { get; set; }
    public List<FleetShipInfo> FleetShips { get; set; } = [];
    public string FleetState { get; set; } = "";
    public int FleetActionId { get; set; }
    public string FleetActionKind { get; set; } = "";
    public bool FleetCharacterLeaderSupported { get; set; }
    public bool FleetCharacterLeader { get; set; }
    public long CurrentControlledGridId { get; set; }
    public long ShipWeaponTargetId { get; set; }
    public long TargetDroneGridId { get; set; }

    public string Session { get; set; } = "";
    public string Target { get; set; } = "";
    public string Ship { get; set; } = "";
    public string State { get; set; } = "Готов к полёту";
    /// <summary>
    /// Render clears the view's pending-command notice once this equals the Id of the last command
    /// sent.
    /// </summary>
    public string CommandId { get; set; } = "";
    public double Distance { get; set; }
    public double Speed { get; set; }
    public double Acceleration { get; set; }
    public double ForwardAcceleration { get; set; }
    public double BrakeAcceleration { get; set; }
    public double BrakingDistance { get; set; }
    public double PlannedSpeed { get; set; }
    public double WorldSpeedLimit { get; set; } = 1000;
    public double Height { get; set; } = double.NaN;
    public double Gravity { get; set; }
    public double VerticalSpeed { get; set; }
    public int Drills { get; set; }
    public double TunnelWidth { get; set; }
    public double TunnelHeight { get; set; }
    public double MiningProgress { get; set; }
    public double MiningAdvance { get; set; }
    public double CargoPercent { get; set; }
    public int AtmosphericAvailable { get; set; }
    public int AtmosphericFiring { get; set; }
    public int AtmosphericInstalled { get; set; }
    public double Batteries { get; set; }
    public double BatteryCurrent { get; set; }
    public double BatteryMaximum { get; set; }
    public double BatteryPercent { get; set; }
    public double Hydrogen { get; set; }
    public double HydrogenMaximum { get; set; }
    public double HydrogenPercent { get; set; }
    public int HydrogenTanks { get; set; }
    public double AtmosphericThrust { get; set; }
    public double AtmosphericLift { get; set; }
    public double Weight { get; set; }
    public int Visited { get; set; }
    public int Total { get; set; }
    public bool AttackTargetSupported { get; set; }
    public bool ShipWeaponsSupported { get; set; }
    public bool ShipWeaponsActive { get; set; }
    public string ShipWeaponsState { get; set; } = "";
    public string ShipWeaponsShip { get; set; } = "";
    public string[] ShipWeaponsMounts { get; set; } = [];
    public bool TargetDroneSupported { get; set; }
    public bool TargetDroneActive { get; set; }
    public string TargetDroneState { get; set; } = "";
    public string MiningMissionState { get; set; } = "";
    public int MiningPasses { get; set; }
    public double MiningRemainingVolume { get; set; }
    public DateTime Utc { get; set; }
}

/// <summary>
/// Written out as a whole and read back by the tests through Files. The property defaults match the
/// view's control defaults: 100 m/s, 200 m standoff, 500 m pass, 0.3 m/s feed and return, 15 %
/// battery, 85 % hydrogen and 50 m gap. StartFlight overwrites most of them from the controls.
/// </summary>
sealed class AutopilotCommand
{
    /// <summary>
    /// Each instance gets a fresh GUID written as 32 hex digits without hyphens. This Id is the key
    /// for acknowledgement through CommandId, for dock-save confirmation through DockRecordId, and
    /// for the bulk-attack debounce.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public AutopilotMode Mode { get; set; }
    public string Session { get; set; } = "";
    public double Speed { get; set; } = 100;
    public double StandOff { get; set; } = 200;
    public bool FastTravel { get; set; } = true;
    public bool UseAtmospheric { get; set; } = true;
    public double MiningDistance { get; set; } = 500;
    public double MiningSpeed { get; set; } = .3;
    public double MiningReturnSpeed { get; set; } = .3;
    public bool DockAfterMining { get; set; }
    public bool AllowUncoveredMining { get; set; }
    public double MinimumBatteryPercent { get; set; } = 15;
    public double MinimumHydrogenPercent { get; set; } = 85;
    public long WeldProjectorId { get; set; }
    public long RemoteControllerId { get; set; }
    public List<long> FleetMembers { get; set; } = [];
    public FleetPattern FleetPattern { get; set; } = FleetPattern.Wedge;
    public double FleetGap { get; set; } = 50;
    public long AttackRemoteId { get; set; }
    public long AttackTargetId { get; set; }
    public bool CancelAttack { get; set; }
    public bool AttackBatch { get; set; }
    public FlightBackend Backend { get; set; } = FlightBackend.Plugin;
    public int AimMode { get; set; }
    public long ShipConnectorId { get; set; }
    public MiningTargetMode MiningTarget { get; set; } = MiningTargetMode.Veins;
    public string MiningOreFilter { get; set; } = "";
    public long ShipWeaponTargetId { get; set; }
    public long TargetDroneGridId { get; set; }
    public bool ShipWeaponsStop { get; set; }
    /// <summary>
    /// X, Y and Z are plain fields rather than properties because the view passes them as out
    /// arguments to NavigationRules.TryCoordinates and TryGps. C# allows out arguments only for
    /// fields and locals.
    /// </summary>
    public double X;
    public double Y;
    public double Z;
    public long AsteroidId { get; set; }
    /// <summary>
    /// Asteroid ids from the checked tour tiles. A Tour launch is refused when this list is empty.
    /// </summary>
    public List<long> Route { get; set; } = [];
}

/// <summary>
/// MiningStatus is 0, and the combat roles run from Escort 1 through Welder 7. RenderFleet leaves
/// MiningStatus entries out of the follower list.
/// </summary>
enum FleetRole { Escort = 1, Railgun, Cannon, Rocket, Micro, Jump, Welder, MiningStatus = 0 }
/// <summary>
/// The order must stay wedge, line, column, ring. The view casts the pattern combo index straight
/// to this enum and back.
/// </summary>
enum FleetPattern { Wedge, Line, Column, Ring }
/// <summary>
/// One entry per remote controller reported by the game. RenderFleet rebuilds its tiles only when
/// the remote id, name, or any of the drive, railgun, welder or weapon counts change.
/// </summary>
sealed class FleetShipInfo
{
    public long RemoteId { get; set; }
    public long GridId { get; set; }
    public string Name { get; set; } = "";
    public FleetRole Role { get; set; }
    public int Railguns { get; set; }
    public int OtherCannons { get; set; }
    public int Rockets { get; set; }
    public int MicroMissiles { get; set; }
    public int Weapons { get; set; }
    public int JumpDrives { get; set; }
    public int ChargedDrives { get; set; }
    public double JumpRange { get; set; }
    public int Welders { get; set; }
}
