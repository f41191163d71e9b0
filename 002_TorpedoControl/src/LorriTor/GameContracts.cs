/*
 * Defines the plain data objects exchanged for autopilot and printer work, together with the
 * static math and checks in NavigationRules that estimate travel time, cap approach, descent and
 * drill-feed speeds, and reject malformed commands. Commands carry a fresh hex GUID and UTC time
 * from construction. Validation is layered: NavigationRules.Valid applies range checks and calls
 * FleetRules.Valid for fleet and attack fields. Status objects start with defaults that mean
 * "nothing reported yet", such as an empty list, -1 for the arrival estimate, or a State text
 * saying an updated game plugin is needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace LorriTor;

public sealed class AutopilotCommand {
  public AutopilotMode Mode;
  /// <summary>
  /// Each command gets its own 32-digit hex Id at construction, and NavigationRules.Valid rejects a
  /// blank Id.
  /// </summary>
  public string Id = Guid.NewGuid().ToString("N"), Session = "";
  public DateTime Utc = DateTime.UtcNow;
  public FlightBackend Backend = FlightBackend.Preferred;
  public bool ShipWeaponsStop;
  public long ShipWeaponTargetId;
  public long AttackRemoteId, AttackTargetId;
  public int AimMode;
  public bool CancelAttack, AttackBatch;
  public bool ToggleTargetDrone;
  public long TargetDroneGridId;
  public long AsteroidId, ShipConnectorId, WeldProjectorId, RemoteControllerId;
  /// <summary>
  /// For Formation and GroupJump, FleetRules.Valid requires FleetMembers to be non-empty, free of
  /// zeros and free of duplicates; Route has no checks here.
  /// </summary>
  public List<long> FleetMembers = [], Route = [];
  public FleetPattern FleetPattern;
  // 10-2,000 m.
  public double FleetGap = 50;
  public double X, Y, Z;
  public bool FastTravel = true;
  public bool UseAtmospheric = true;
  public bool DockAfterMining, AllowUncoveredMining;
  public MiningTargetMode MiningTarget = MiningTargetMode.Veins;
  public string MiningOreFilter = "";
  /// <summary>
  /// NavigationRules.Valid enforces MiningDistance 10-5000, MiningSpeed 0.1-100000,
  /// MiningReturnSpeed 0.1-30, Speed 1-100000, StandOff 50-5000 and both minimum percentages 0-100;
  /// every default falls inside these ranges.
  /// </summary>
  public double MiningDistance = 500, MiningSpeed = 0.3, MiningReturnSpeed = 0.3, Speed = 100, StandOff = 200, MinimumBatteryPercent = 15, MinimumHydrogenPercent = 85;
}
public sealed class AutopilotStatus {
  public bool FlightBackendSupported;
  public FlightBackend Backend = FlightBackend.Preferred;
  public string FlightBackendState = "";
  public bool ShipWeaponsSupported;
  public bool ShipWeaponsActive;
  public string ShipWeaponsState = "";
  public string ShipWeaponsShip = "";
  public string[] ShipWeaponsMounts = [];
  public bool FleetSupported;
  public bool RemoteFleetJumpSupported;
  public bool FleetAttackSupported;
  public bool FleetAttackWaitingSupported;
  public long FleetAttackTargetId;
  public bool TargetDroneSupported;
  public bool TargetDroneActive;
  public long TargetDroneGridId;
  public string TargetDroneState = "";
  public bool AttackBatchSupported;
  public List<long> AttackingRemotes = [], AttackingBuilders = [];
  public bool FleetCharacterLeaderSupported;
  public bool FleetCharacterLeader;
  public bool CoordinatesEtaSupported;
  public double Acceleration;
  public double ForwardAcceleration;
  public double BrakeAcceleration;
  public double BrakingDistance;
  public double PlannedSpeed;
  public string FleetActionId = "";
  public string FleetActionKind = "";
  public List<FleetShipInfo> FleetShips = [];
  public long CurrentControlledGridId, SelectedRemoteId;
  public bool UnattendedSupported;
  public string FleetState = "";
  public List<RemoteControllerInfo> RemoteControllers = [];
  public bool WeldingSupplySupported, WeldingSupported;
  public int WeldingComplete, WeldingTotal, WeldingTools;
  public string Session = "", MiningMissionState = "", CommandId = "";
  public List<WeldingProjectorInfo> WeldingProjectors = [];
  public bool ConnectorSelectionSupported;
  public long ShipGridId, SavedShipConnectorId;
  public List<DockConnectorInfo> ShipConnectors = [];
  public string Ship = "", State = "Нужен обновлённый игровой плагин", Target = "";
  /// <summary>
  /// -1 means no estimate, the same value TravelSeconds returns for unusable input.
  /// </summary>
  public double EstimatedArrivalSeconds = -1;
  public bool Supported, DepartureResourcesSupported, AutomaticDockSaveSupported, MultiPassMiningSupported, Active, MiningSupported, SunSupported, DockingSupported, DockSaved, CoordinatesSupported, ReturnBaseSupported, UncoveredMiningSupported;
  public bool MiningAirTravelSupported;
  public double SunAngleDegrees, SunRollDegrees;
  public string DockName = "", DockRecordId = "";
  public int Batteries, HydrogenTanks, Drills, MiningPasses;
  public double TunnelWidth, TunnelHeight, BatteryPercent, HydrogenPercent, CargoPercent, MiningProgress, MiningRemainingVolume;
  public double Distance, Speed;
  public double Height, Gravity, VerticalSpeed;
  public double WorldSpeedLimit;
  public int AtmosphericInstalled, AtmosphericAvailable, AtmosphericFiring;
  public double AtmosphericThrust, AtmosphericLift;
  public double Weight;
  public int Visited, Total;
}
public sealed class RemoteControllerInfo {
  public long Id, GridId;
  public string Name = "";
  public bool Available = true;
  /// <summary>
  /// An Id of 0 shows only the name; otherwise an unavailable controller gets a marker before the
  /// id, e.g. Name "Miner", Id 5, Available false gives "Miner — недоступен [5]".
  /// </summary>
  public override string ToString() => Name + (Id == 0 ? "" : (Available ? "" : " — недоступен") + $" [{Id}]");
}
public sealed class WeldingProjectorInfo {
  public long Id;
  public string Name = "";
  public int Remaining, Total;
  public override string ToString() => $"{Name} • осталось {Remaining} / {Total} [{Id}]";
}
public sealed class DockConnectorInfo {
  public long Id;
  public string Name = "", State = "";
  /// <summary>
  /// An Id of 0 shows just the name, so an entry with no real connector lists without state or id.
  /// </summary>
  public override string ToString() => Id == 0 ? Name : $"{Name} [{State}] — {Id}";
}
public sealed class DockConnectorChoice { public long ShipGridId, ConnectorId; }
public static class NavigationRules {
  /// <summary>
  /// An independent ship may be controlled only when it is not occupied; otherwise it must be the
  /// controlled ship and not be moving.
  /// </summary>
  public static bool ControlAllowed(bool independent, bool controlledShip, bool occupied, bool movement) =>
    independent ? !occupied : controlledShip && !movement;
  /// <summary>
  /// Returns seconds to cover the distance and stop, or -1 for non-finite, negative distance or
  /// non-positive limits. Example: distance 100, start 0, maximum 10, acceleration 2, braking 2:
  /// the peak of about 14.1 exceeds 10, the ramps use 25 + 25 = 50 m, so 5 s up, 50/10 = 5 s cruise
  /// and 5 s down give 15 s.
  /// </summary>
  public static double TravelSeconds(double distance, double initialSpeed, double maximum, double acceleration, double braking) {
    if (!double.IsFinite(distance) || !double.IsFinite(initialSpeed) || !double.IsFinite(maximum) || !double.IsFinite(acceleration) || !double.IsFinite(braking) ||
      distance < 0 || maximum <= 0 || acceleration <= 0 || braking <= 0) return -1;
    // A backward speed is first cancelled with forward acceleration.
    double reverse = 0;
    // Cancelling a backward speed v takes v/acceleration seconds and drifts v²/(2·acceleration)
    // metres the wrong way, so that length is added; e.g. -4 m/s at 2 m/s² adds 2 s and 4 m.
    if (initialSpeed < 0) { reverse = -initialSpeed / acceleration; distance += initialSpeed * initialSpeed / (2 * acceleration); initialSpeed = 0; }
    double stopping = initialSpeed * initialSpeed / (2 * braking);
    // Too fast to stop in time: brake to a halt, then travel back the overshoot.
    if (stopping > distance) return reverse + initialSpeed / braking + TravelSeconds(stopping - distance, 0, maximum, acceleration, braking);
    // Above the cap, brake down to the maximum first and take that braking length off the
    // distance; since the full stop already fits, the distance left stays at least
    // maximum²/(2·braking).
    if (initialSpeed > maximum) { reverse += (initialSpeed - maximum) / braking; distance -= (initialSpeed * initialSpeed - maximum * maximum) / (2 * braking); initialSpeed = maximum; }
    // Peak speed of an accelerate-then-brake profile without cruising.
    var peak = Math.Sqrt((2 * distance * acceleration * braking + braking * initialSpeed * initialSpeed) / (acceleration + braking));
    // The profile never reaches the peak's upper limit here, and the earlier stopping check keeps
    // the peak at or above the start speed; Max(0, …) only guards rounding.
    if (peak <= maximum) return reverse + Math.Max(0, peak - initialSpeed) / acceleration + peak / braking;
    // Accelerate, cruise the distance left after both ramps, then brake.
    var ramps = (maximum * maximum - initialSpeed * initialSpeed) / (2 * acceleration) + maximum * maximum / (2 * braking);
    return reverse + (maximum - initialSpeed) / acceleration + Math.Max(0, distance - ramps) / maximum + maximum / braking;
  }
  // Total fill across all containers, weighted by their capacity.
  public static double ResourcePercent(IEnumerable<(double Current, double Maximum)> containers) {
    // Empty input returns 0; one non-finite or negative-capacity container makes the whole result
    // 0. Example: (50, 100) and (0, 300) give 50/400 = 12.5%.
    double current = 0, maximum = 0;
    foreach (var (value, max) in containers) {
      if (!double.IsFinite(value) || !double.IsFinite(max) || max < 0) return 0;
      // Readings outside their container's range are clamped, so a sensor reading above capacity
      // cannot push the total above 100%.
      current += Math.Clamp(value, 0, max);
      maximum += max;
    }
    return maximum > 0 ? Math.Clamp(current / maximum * 100, 0, 100) : 0;
  }
  // Keep enough braking distance to stop exactly at the margin, capped by the maximum speed.
  public static double SafeSpeed(double distance, double brakeAcceleration, double maximum, double margin) {
    // Invalid input yields the 1 m/s floor rather than 0, unlike DirectSpeed.
    if (!double.IsFinite(distance) || !double.IsFinite(brakeAcceleration) || brakeAcceleration <= 0 || !double.IsFinite(maximum) || maximum <= 0) return 1;
    double estimatedBrake = brakeAcceleration * .8;
    double available = Math.Max(0, distance - Math.Max(0, margin));
    // Assumes only 80% of the braking and solves v²/(2a) + v·1 s = available, i.e. one second of
    // travel before braking. Example: brake 10 gives a = 8; with 100 m available, √(64 + 1600) − 8
    // ≈ 32.8 m/s.
    return Math.Clamp(Math.Sqrt(estimatedBrake * estimatedBrake + 2 * estimatedBrake * available) - estimatedBrake, 1, maximum);
  }
  // Drill feed no faster than the requested speed, and slow enough to stop within 0.25 m after 0.4 s.
  public static double MiningFeedSpeed(double requested, double braking) {
    if (!double.IsFinite(requested) || !double.IsFinite(braking) || requested <= 0 || braking <= 0) return 0;
    double deceleration = braking * .65, seconds = .4;
    // Solves v·0.4 + v²/(2·d) = 0.25 with d = 65% of braking. Example: braking 1 gives about 0.37
    // m/s, so a requested 0.3 stays 0.3.
    return Math.Min(requested, Math.Sqrt(deceleration * deceleration * seconds * seconds + 2 * deceleration * .25) - deceleration * seconds);
  }
  // Ready only with no ore left aboard and enough charge and hydrogen where such containers exist.
  public static bool MiningServiceReady(double ore, int batteries, double charge, double minimumCharge, int tanks, double hydrogen, double minimumHydrogen)
    => double.IsFinite(ore) && ore <= 0 && (batteries == 0 || double.IsFinite(charge) && charge + 1E-6 >= minimumCharge) && (tanks == 0 || double.IsFinite(hydrogen) && hydrogen + 1E-6 >= minimumHydrogen);
  // Share of atmospheric and other thrust needed for the force, atmospheric first.
  public static (double Atmospheric, double Other) SplitThrust(double force, double atmospheric, double other) {
    // Negative or non-finite inputs count as 0, so a zero-capacity group gets a 0 share instead of
    // dividing by zero.
    force = double.IsFinite(force) ? Math.Max(0, force) : 0;
    atmospheric = double.IsFinite(atmospheric) ? Math.Max(0, atmospheric) : 0;
    other = double.IsFinite(other) ? Math.Max(0, other) : 0;
    double fromAtmospheric = Math.Min(force, atmospheric);
    // Example: force 150, atmospheric 100, other 200 gives (1, 0.25). A force beyond both groups
    // caps the second share at 1, and the first can never exceed 1 because it is taken up to the
    // atmospheric capacity.
    return (atmospheric > 0 ? fromAtmospheric / atmospheric : 0, other > 0 ? Math.Clamp((force - fromAtmospheric) / other, 0, 1) : 0);
  }
  // Enter 500 m inside the gravity limit, or 2% of it on larger worlds, never below the minimum radius.
  public static double GravityEntryRadius(double gravityLimit, double minimumRadius) {
    if (!double.IsFinite(gravityLimit) || !double.IsFinite(minimumRadius) || gravityLimit <= minimumRadius || minimumRadius <= 0) throw new ArgumentException("Нет безопасной области входа в гравитацию планеты");
    // Example: a limit of 10,000 enters at 9,500 (500 beats 2% = 200); a limit of 60,000 enters at
    // 58,800. Either result is raised to the minimum radius if it falls below.
    return Math.Max(minimumRadius, gravityLimit - Math.Max(500, gravityLimit * .02));
  }
  // Stop the margin short using 65% of the braking capacity after a 2.5 s reaction.
  public static double DirectSpeed(double distance, double braking, double maximum, double margin = 4) {
    if (!double.IsFinite(distance) || !double.IsFinite(braking) || braking <= 0 || !double.IsFinite(maximum) || maximum <= 0 || !double.IsFinite(margin) || margin < 0) return 0;
    double deceleration = braking * .65, seconds = 2.5;
    // Solves v·2.5 + v²/(2d) = distance − margin with d = 65% of braking. Example: braking 10,
    // distance 104: √(264.06 + 1300) − 16.25 ≈ 23.3 m/s. Invalid input gives 0.
    return Math.Clamp(Math.Sqrt(deceleration * deceleration * seconds * seconds + 2 * deceleration * Math.Max(0, distance - margin)) - deceleration * seconds, 0, maximum);
  }
  // Within 8 m, descend at 15% of the clearance (0.3-1 m/s).
  // Higher up, 70% of the braking capacity must stop the ship 8 m above ground after a 2.5 s reaction.
  public static double FastDescentSpeed(double clearance, double brakingAcceleration, double gravity, double maximum) {
    if (!double.IsFinite(clearance) || !double.IsFinite(brakingAcceleration) || brakingAcceleration <= 0 ||
      !double.IsFinite(gravity) || gravity < 0 || !double.IsFinite(maximum) || maximum < 1) return 0;
    // Example: 5 m clearance gives 0.75 m/s and 2 m gives the 0.3 floor.
    if (clearance <= 8) return Math.Clamp(clearance * .15, .3, 1);
    double deceleration = brakingAcceleration * .7, seconds = 2.5;
    // The usable drop also subtracts half the gravity value in metres; the 1 m/s floor below means
    // speed steps up from at most 1 just above 8 m.
    double available = Math.Max(0, clearance - 8 - .5 * gravity);
    return Math.Clamp(Math.Sqrt((deceleration * seconds) * (deceleration * seconds) + 1 + 2 * deceleration * available) - deceleration * seconds, 1, maximum);
  }
  public static bool TryCoordinates(string text, out double x, out double y, out double z) {
    // Null is treated as empty text, so it fails to parse rather than throwing.
    x = y = z = 0; text = (text ?? "").Trim();
    // The prefix is matched in any case but rebuilt as upper-case "GPS:", because TryGps compares
    // the first field exactly.
    if (text.StartsWith("GPS:", StringComparison.OrdinalIgnoreCase)) return TryGps("GPS:" + text[4..], out x, out y, out z);
    // Without the prefix, exactly three fields separated by spaces, semicolons, colons, tabs or
    // line breaks are needed; a comma is not a separator, so "1,5 2 3" reads x as 1.5.
    var parts = text.Split([';', ' ', '\t', '\r', '\n', ':'], StringSplitOptions.RemoveEmptyEntries);
    return parts.Length == 3 && ParseComponent(parts[0], out x) && ParseComponent(parts[1], out y) && ParseComponent(parts[2], out z);
  }
  // GPS:name:x:y:z:... needs at least six fields.
  public static bool TryGps(string text, out double x, out double y, out double z) {
    x = y = z = 0; var parts = (text ?? "").Trim().Split(':');
    // Field 1 is the name and is ignored; unlike ParseComponent, these fields use invariant
    // culture only, so a comma decimal fails.
    return parts.Length >= 6 && parts[0] == "GPS" && double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x) &&
      double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y) &&
      double.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z) &&
      double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z);
  }
  /// <summary>
  /// Rejects null, Printer mode, a blank Id, an undefined mode or mining target, an ore filter over
  /// 1024 characters (null counts as empty), out-of-range speeds and limits, and non-finite
  /// coordinates. The null test comes first so FleetRules.Valid never receives null.
  /// </summary>
  public static bool Valid(AutopilotCommand c) => c != null && c.Mode != AutopilotMode.Printer && FleetRules.Valid(c) && !string.IsNullOrWhiteSpace(c.Id) && Enum.IsDefined(c.MiningTarget) && ((c.MiningOreFilter?.Length ?? 0) <= 1024) &&
    double.IsFinite(c.MinimumBatteryPercent) && c.MinimumBatteryPercent >= 0 && c.MinimumBatteryPercent <= 100 && double.IsFinite(c.MinimumHydrogenPercent) && c.MinimumHydrogenPercent >= 0 && c.MinimumHydrogenPercent <= 100 && double.IsFinite(c.MiningReturnSpeed) && c.MiningReturnSpeed >= .1 && c.MiningReturnSpeed <= 30 && Enum.IsDefined(c.Mode) && double.IsFinite(c.MiningDistance) && c.MiningDistance >= 10 && c.MiningDistance <= 5000 && double.IsFinite(c.MiningSpeed) && c.MiningSpeed >= .1 &&
    c.MiningSpeed <= 100000 && double.IsFinite(c.Speed) && c.Speed >= 1 && c.Speed <= 100000 && double.IsFinite(c.StandOff) && c.StandOff >= 50 &&
    c.StandOff <= 5000 && double.IsFinite(c.X) && double.IsFinite(c.Y) && double.IsFinite(c.Z);
  /// <summary>
  /// Example: 10 m clearance gives 1.5 m/s, 1 m gives 0.3 and 50 m is capped at 5.
  /// </summary>
  public static double DescentSpeed(double clearance) => Math.Clamp(clearance * .15, .3, 5);
  // Culture-independent coordinate component; a comma counts as the decimal point.
  internal static bool ParseComponent(string part, out double value) => double.TryParse(part.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
}
public sealed class PrinterCommand { public string Id = Guid.NewGuid().ToString("N"), Session = ""; public DateTime Utc = DateTime.UtcNow; public PrinterAction Action; public double Feed = .2; public long RemoteId, ProjectorId, WallId; public PrinterBackend Backend; public long ProgramId; }
public sealed class PrinterStatus {
  public bool Supported, Active, Calibrated, Inspecting, LocalAlignmentSupported, ProgrammableBlockSupported;
  public PrinterBackend Backend;
  public long ProgramId, RemoteId, ProjectorId, WallId;
  public PrinterSupplyStatus Supply;
  public string State = "Для принтера нужен обновлённый плагин", Stage = "", CommandId = "", Session = "", World = "";
  /// <summary>
  /// Layers matches the layer bound of 46 in PrinterProfile.Valid; Total starts at
  /// PrinterRules.BlueprintBlockCount.
  /// </summary>
  public int Layers = 46, Total = PrinterRules.BlueprintBlockCount, Layer, Complete, Remaining, WallWelders;
  public double Position, Lateral, Angle, Speed, Mass, ToPoint, AngularSpeed;
  public double Feed = .2;
  public string TargetGps = "";
  public List<PrinterProjectorInfo> Projectors = [];
  public List<PrinterWallInfo> Walls = [];
  public List<PrinterProgramInfo> Programs = [];
}
public sealed class PrinterProgramInfo {
  public long Id, GridId;
  public string Name = "";
  public override string ToString() => Name;
}
public sealed class PrinterProjectorInfo {
  public long Id, GridId;
  public int Total;
  public string Name = "";
  public override string ToString() => $"{Name} • {Total} блоков";
}
public sealed class PrinterWallInfo {
  public long Id, GridId;
  public int Welders;
  public string Name = "";
  public override string ToString() => $"{Name} • сварщиков {Welders}";
}
public sealed class PrinterProfile {
  public long RemoteId, ProjectorId, WallId, ShipId;
  public string World = "", Plan = "";
  public int Layer, Skipped = -1;
  public double Feed = .2;
  public double[] Origin = new double[3], Axis = new double[3], Forward = new double[3], Up = new double[3], WallPosition = new double[3], WallForward = new double[3], WallUp = new double[3];
  public List<long> Engines = [], Gyros = [];
  /// <summary>
  /// One profile file per projector id, inside Files.Folder.
  /// </summary>
  public static string PathFor(long projector) => Path.Combine(Files.Folder, $"printer-{projector}.xml");
  public bool Valid() {
    bool Point(double[] v) => v is { Length: 3 } && v.All(double.IsFinite);
    // Unit accepts a squared length within 0.001 of 1; Frame also needs the two unit vectors
    // perpendicular, with a dot product under 0.001.
    bool Unit(double[] v) => Point(v) && Math.Abs(v.Sum(x => x * x) - 1) < .001;
    bool Frame(double[] f, double[] u) => Unit(f) && Unit(u) && Math.Abs(f.Zip(u, (a, b) => a * b).Sum()) < .001;
    // Needs a world and plan, nonzero ids, Layer 0-45, Skipped from -1 up to Layer − 1, Feed
    // 0.01-5, valid origin and frames, and non-empty duplicate-free engine and gyro lists.
    return !string.IsNullOrEmpty(World) && !string.IsNullOrEmpty(Plan) && RemoteId != 0 && ProjectorId != 0 && WallId != 0 && ShipId != 0 && Layer is >= 0 and < 46 && Skipped >= -1 && Skipped < Layer && double.IsFinite(Feed) && Feed is >= .01 and <= 5 &&
      Point(Origin) && Unit(Axis) && Frame(Forward, Up) && Point(WallPosition) && Frame(WallForward, WallUp) && Engines is { Count: >0 } && Engines.Distinct().Count() == Engines.Count && Gyros is { Count: >0 } && Gyros.Distinct().Count() == Gyros.Count;
  }
  /// <summary>
  /// A null array fails, because the null-conditional length compares unequal to 3.
  /// </summary>
  internal static bool FiniteVector(double[] v) => v?.Length == 3 && v.All(double.IsFinite);
}
