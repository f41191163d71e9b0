/*
 * Flies one selected ship, or hands the work to printer, fleet, dock and service routines,
 * according to commands read from a file. Update is the per-tick entry point. It refreshes the
 * summaries, polls the command file at most every 100 ms, and then gives the rest of the tick to
 * the first matching handler in a fixed order: printer, fleet, dock release, mining service, weld
 * supply, then active flight. Flight is dispatched by phase and mode. The timeout applies to every
 * flight mode, while the progress and arrival checks apply only to plain direct flights. Most
 * fields are per-flight state shared with the other parts of this partial class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.ModAPI;
using VRageMath;

namespace OreScope;

internal sealed partial class Autopilot : IDisposable
{
    /// <summary>
    /// Deadline set when atmospheric thrusters are switched on. Until it passes, and before the
    /// first velocity sample of a flight, Update holds dampeners on and waits instead of flying.
    /// </summary>
    private DateTime engineWarmupUntil;
    /// <summary>
    /// Next time the command file may be polled. Each poll moves it 100 ms ahead, so the file is
    /// read at most ten times a second however often Update runs.
    /// </summary>
    private DateTime nextRead;
    private MyCubeGrid grid;
    private IMyShipController pilot;
    private Vector3D destination;
    private Vector3D landingPoint;
    private AutopilotCommand command;
    private bool descending;
    private bool modifiedThrust;
    private bool approachingGravity;
    private Vector3D landingApproach;
    private MyGravityProviderComponent landingGravity;
    private DateTime started;
    /// <summary>
    /// Together with bestDistance, records when the closest approach last improved by more than 2
    /// m. Update stops a direct flight after 90 s without such an improvement.
    /// </summary>
    private DateTime lastProgress;
    private double bestDistance;
    /// <summary>
    /// Stopwatch timestamp of the previous velocity sample. Zero means no sample yet, which is also
    /// the condition for the engine warm-up wait.
    /// </summary>
    private long velocityAt;
    private Vector3D previousVelocity;
    private MyPlanet planet;
    private DateTime nextGearLock;
    private DateTime touchdownSince;
    private DateTime nextResources;
    private long resourceGrid;
    private bool controllingGyros;
    private bool terrainThreat;
    /// <summary>The point straight above the start that a route over a planet climbs to first.</summary>
    private Vector3D? climbPoint;
    private DateTime nextObstacles;
    private DockProfile rememberedDock;
    private DockProfile dockPlan;
    private long dockSummaryGrid;
    private DateTime nextDockSummary;
    private DateTime dockPhaseAt;
    private DateTime nextDockCheck;
    private DateTime nextConnectAttempt;
    private bool dockingActive;
    private DateTime dockReadyWaitAt;
    private DockStage dockStage;
    private IMyShipConnector dockShipConnector;
    private IMyShipConnector dockBaseConnector;
    private MyCubeGrid dockBaseGrid;
    private FleetController fleetController;
    private DateTime fleetSummaryAt;
    private MiningStage miningStage;
    private MyVoxelMap miningMap;
    private Vector3D miningEntry;
    private Vector3D miningDirection;
    private Vector3D miningUp;
    private Vector3D miningRight;
    private double miningMinX;
    private double miningMaxX;
    private double miningMinY;
    private double miningMaxY;
    private double miningFront;
    private double miningRear;
    private double miningLimit;
    private double miningAngleTolerance;
    private int miningBlockCount;
    private DateTime miningProbeAt;
    private DateTime miningCargoAt;
    private DateTime miningBlockedAt;
    private DateTime miningLastMove;
    private DateTime miningToolsReadyAt;
    private DateTime miningAlignmentReadyAt;
    private bool miningClear;
    private double miningAirDistance;
    private double miningToolFront;
    private int miningSamplesX;
    private int miningSamplesY;
    private double miningLastProgress;
    private bool departingBase;
    private bool departureReleased;
    private bool departureConnectorEnabled;
    private DateTime departureAt;
    private DateTime departureClearSince;
    private AutopilotCommand pendingDockLaunch;
    private IMyShipConnector pendingDockConnector;
    private DateTime pendingDockAt;
    private Vector3I missionMin;
    private Vector3I missionMax;
    private Vector3I missionCursor;
    private Vector3I missionTargetVoxel;
    private Vector3D missionForward;
    private Vector3D missionUp;
    private Vector3D missionRight;
    private Vector3D missionScanOrigin;
    private Vector3D missionTarget;
    private DrillCircle missionAim;
    private long missionChunks;
    private long missionDone;
    private long missionUnits;
    private double missionBest;
    private bool missionFound;
    private bool miningNextPass;
    private bool missionSubscribed;
    private int missionVersion;
    private int missionScanVersion;
    private long missionDirtyTicks;
    private bool miningServiceActive;
    private bool miningServiceResume;
    private bool miningResumeAfterDock;
    private int miningCyclePasses;
    private IMyShipConnector serviceConnector;
    private long serviceBaseConnector;
    private DateTime nextService;
    private DateTime serviceReadySince;
    private int serviceUnloadCursor;
    private DateTime serviceUnloadProgress;
    private MatrixD printerApproachHome;
    private DateTime printerRecedingAt;
    private DateTime printerTraceAt;
    private int printerTraceRows;
    private bool printerNativeBraking;
    private DateTime printerBrakeResponseAt;
    private double printerBrakeBestSpeed;
    private Sandbox.Game.Entities.Blocks.MyProjectorBase printerProjector;
    private SpaceEngineers.Game.Entities.Blocks.MyShipWelder printerReference;
    private PrinterProfile printerProfile;
    private PrinterCommand printerPending;
    private bool printerRunning;
    private bool printerWallOwned;
    private bool printerWallEnabled;
    private DateTime printerReadAt;
    private DateTime printerDiscoveryAt;
    private DateTime printerPendingAt;
    private DateTime printerSettled;
    private DateTime printerMotionAt;
    private DateTime printerProgressAt;
    private DateTime printerControlAt;
    private DateTime printerWallAt;
    private Vector3D printerOrigin;
    private Vector3D printerAxis;
    private Vector3D printerTarget;
    private MatrixD printerHome;
    private MatrixD printerWallFrame;
    private double printerBest;
    private Sandbox.Game.Entities.Blocks.MyProgrammableBlock printerProgram;
    private bool printerProgramOwnsHardware;
    private long printerProgramLease;
    private long printerProgramGoal;
    private DateTime printerProgramSendAt;
    private DateTime printerProgramStartedAt;
    private DateTime printerProgramReceivedAt;
    private long selectedRemoteId;
    private DateTime nextRemoteSummary;
    private WeldStage weldStage;
    private Sandbox.Game.Entities.Blocks.MyProjectorBase weldProjector;
    private MyCubeGrid weldProjection;
    private MySlimBlock weldGhost;
    private Vector3D weldForward;
    private Vector3D weldUp;
    private Vector3D weldTool;
    private Vector3D weldPose;
    private Vector3D weldOuter;
    private Vector3D weldAnchor;
    private Vector3D weldProjectionAnchor;
    private Vector3D weldBaseForward;
    private Vector3D weldProjectionForward;
    private Vector3D weldEscapeForward;
    private Vector3D weldEscapeUp;
    private double weldRadius;
    private double weldLastIntegrity;
    private int weldScanOffset;
    private bool weldKeepProjection;
    private bool weldProjectionOwned;
    private bool weldAtSite;
    private DateTime nextWeldSummary;
    private DateTime weldProgressAt;
    private DateTime weldStageAt;
    private bool weldSupplyReturning;
    private bool weldSupplyRetreat;
    private bool weldSupplyActive;
    private bool weldSupplyInitial;
    private IMyShipConnector weldSupplyConnector;
    private long weldSupplyBaseConnector;
    private int weldSupplyCursor;
    private int weldSupplyPairs;
    private int weldSupplySearchRemaining;
    private bool weldSupplySearchComplete;
    private DateTime weldSupplySearchAgain;
    private DateTime nextWeldSupply;
    private DateTime weldSupplyQuietAt;
    private DateTime weldSupplyRequestAt;
    private DateTime nextWeldSupplyPlan;
    private double weldPendingCount;

    /// <summary>
    /// A thruster counts as atmospheric only if it is a MyThrust whose definition needs atmosphere
    /// and gives more thrust at maximum influence than at minimum. Any other IMyThrust is treated
    /// as vacuum thrust.
    /// </summary>
    private static bool IsAtmospheric(IMyThrust t)
    { var thruster = t as Sandbox.Game.Entities.MyThrust; return thruster != null && thruster.BlockDefinition.NeedsAtmosphereForInfluence && thruster.BlockDefinition.EffectivenessAtMaxInfluence > thruster.BlockDefinition.EffectivenessAtMinInfluence; }
    /// <summary>
    /// Rebuilds the atmospheric figures in Status and, when the command allows it, re-enables
    /// thrusters that can push. A thruster is counted only if its effective thrust exceeds 1 N or
    /// 1% of its maximum, whichever is larger; for example, a 400 kN thruster needs more than 4 kN
    /// available.
    /// </summary>
    private void RefreshAtmosphericThrusters()
    {
        // When automatic use is on, manual toggling still switches the thruster off;
        // the next refresh turns it back on without further player action.
        IMyThrust[] group = thrusters.Where(t => t.MaxEffectiveThrust > Math.Max(1, t.MaxThrust * 0.01) && IsAtmospheric(t)).ToArray();
        // Re-enabling requires the thruster to be functional and accessible to the local player.
        // Each switch pushes the warm-up deadline 500 ms ahead, so the flight pauses until the
        // newly enabled engines can respond.
        if (command.UseAtmospheric)
        {
            foreach (var thruster in group)
            {
                // Keep it off while the air is still too thin to give thrust.
                if (!thruster.Enabled && thruster.IsFunctional && thruster.MaxEffectiveThrust > Math.Max(1, thruster.MaxThrust * 0.01) && thruster.HasPlayerAccess(Sandbox.Game.World.MySession.Static.LocalPlayerId))
                { engineWarmupUntil = DateTime.UtcNow.AddMilliseconds(500); thruster.Enabled = true; }
            }
        }
        // The installed count covers the whole filtered group. The available, firing and thrust
        // figures count only thrusters that are both working and enabled.
        Status.AtmosphericInstalled = group.Length; Status.AtmosphericAvailable = group.Count(t => t.IsWorking && t.Enabled);
        Status.AtmosphericFiring = group.Count(t => t.IsWorking && t.Enabled && t.CurrentThrust > 0);
        Status.AtmosphericThrust = group.Where(t => t.IsWorking && t.Enabled).Sum(t => t.MaxEffectiveThrust);
        // Vertical is taken against natural gravity when its squared length exceeds 0.01, that is,
        // gravity above 0.1 m/s². In space the ship's own up axis is used instead, so lift still
        // has a direction.
        Vector3D gravity = pilot.GetNaturalGravity(); Vector3D up = gravity.LengthSquared() > 0.01 ? -Vector3D.Normalize(gravity) : pilot.WorldMatrix.Up;
        // Lift sums each thruster's effective thrust projected onto that vertical by
        // VerticalForce, so thrusters pointing sideways add little or nothing.
        Status.AtmosphericLift = group.Where(t => t.IsWorking && t.Enabled).Sum(t => PhysicsMath.VerticalForce(VectorMath.ToVector3(up), VectorMath.ToVector3(t.WorldMatrix.Forward), t.MaxEffectiveThrust));
        // Weight is physical mass times gravity magnitude, giving newtons; it is zero where there
        // is no natural gravity.
        Status.Weight = pilot.CalculateShipMass().PhysicalMass * gravity.Length();
    }
    /// <summary>
    /// Splits the required thrust between atmospheric and vacuum thrusters according to their
    /// working capacity. Every thruster of one kind then gets the same override share.
    /// </summary>
    private void AllocateThrust(IMyThrust[] group, double required)
    {
        double atm = group.Where(t => IsAtmospheric(t) && t.IsWorking && t.Enabled).Sum(t => t.MaxEffectiveThrust), vac = group.Where(t => !IsAtmospheric(t) && t.IsWorking && t.Enabled).Sum(t => t.MaxEffectiveThrust);
        var allocation = OreScope.NavigationRules.SplitThrust(required, atm, vac);
        // The clamp raises a zero share to 0.000001 instead of leaving it at zero, and caps any
        // share at 100%. Thrusters that are not working or are disabled are multiplied down to
        // exactly zero.
        foreach (IMyThrust t in group) t.ThrustOverridePercentage = (float)Math.Clamp(IsAtmospheric(t) ? allocation.atmospheric : allocation.vacuum, .000001, 1) * (t.IsWorking && t.Enabled ? 1 : 0);
    }
    public AutopilotStatus Status { get; private set; } = new();
    /// <summary>
    /// Random 32-hex-digit identifier for this instance. Only commands carrying the same session
    /// may start flights, select ships or record docks; stop commands are obeyed from any session.
    /// </summary>
    private readonly string session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Id of the last command handled. A command left in the file is therefore acted on once, even
    /// though the file is read every 100 ms.
    /// </summary>
    private string seen = "";
    private readonly List<IMyThrust> thrusters = new();
    private readonly Queue<long> route = new();
    private readonly List<IMyGyro> gyros = new();
    private readonly Queue<Vector3D> directPath = new();
    private readonly List<BoundingBoxD> obstacles = [];
    private readonly List<string> obstacleNames = [];
    private readonly List<(long grid, BoundingBoxD aabb, MyOrientedBoundingBoxD local, string name)>
        dockBaseBoxes = new();
    private readonly Dictionary<Vector3I, List<int>>
        dockBaseCells = new();
    private string dockObstacle = "";
    private readonly List<(IMyShipDrill drill, bool, bool)> miningDrills = new();
    private bool[] miningHullMask = Array.Empty<bool>();
    private string miningReturnReason = "";
    private readonly VRage.Voxels.MyStorageData miningData = new();
    private readonly VRage.Voxels.MyStorageData missionData = new();
    private readonly bool[] missionMaterials = new bool[256];
    private long missionPreviousUnits = -1;
    private double servicePreviousOre = double.NaN;
    private readonly Queue<Vector3D> printerApproachPath = new();
    public PrinterStatus Printer { get; } = new() { Supported = true, State = "Выберите буксир, проектор и стенку" };
    private readonly PrinterInspection printerInspection = new();
    private readonly PrinterSupplyScanner printerSupply = new();
    private readonly List<IMyShipWelder> printerWall = new();
    private string printerSeen = "";
    private string printerStage = "";
    private readonly Dictionary<long, (float, DateTime)> printerThrottle = new();
    private readonly Dictionary<long, (Vector3D, DateTime)> printerGyroCommands = new();
    private readonly Dictionary<IMyGyro, float> printerGyroPower = new();
    private string printerProgramToken = "";
    private string printerProgramKey = "";
    private string printerProgramSeen = "";
    private readonly List<(SpaceEngineers.Game.Entities.Blocks.MyShipWelder, bool)> weldTools = new();
    private readonly Queue<Vector3D> weldLocalPath = new();
    private string weldFailureReason = "";
    private string weldClearanceReason = "";
    private readonly Queue<(MySlimBlock, Vector3D)> weldCandidates = new();
    private List<WeldingProjectorInfo> weldingProjectors = new();
    private Dictionary<string, double> weldSupplyNeeds = new();
    private Dictionary<string, double> weldSupplyCritical = new();
    private Dictionary<string, double> weldSupplyBefore = new();
    private string weldPendingType = "";

    public Autopilot() => Status.State = "Автопилот готов";
    /// <summary>
    /// Summaries and supported-feature flags are refreshed on every call, before any command or
    /// flight work, so they stay current even when a later branch returns early.
    /// </summary>
    public void Update()
    {
        RemoteFleetJump.UpdateCleanup();
        UpdateRemoteSummary();
        UpdateWeldingSummary();
        UpdatePrinterDiscovery();
        printerSupply.Update(session); Printer.Supply = printerSupply.Status;
        UpdateFleetSummary();
        Status.MultiPassMiningSupported = true;
        Status.AutomaticDockSaveSupported = true;
        Status.MiningAirTravelSupported = true;
        Status.DepartureResourcesSupported = true;
        Status.Supported = true;
        Status.UncoveredMiningSupported = true;
        Status.ReturnBaseSupported = true;
        Status.CoordinatesSupported = true;
        Status.MiningSupported = Status.SunSupported = true; Status.Session = session;
        if (DateTime.UtcNow >= nextRead)
        {
            nextRead = DateTime.UtcNow.AddMilliseconds(100);
            if (File.Exists(Files.AutopilotPath))
            {
                // A missing, half-written or unreadable file leaves cmd null. Because seen is not
                // updated, the same command is picked up on a later poll once it reads cleanly.
                AutopilotCommand? cmd = null; try { cmd = Files.Read<AutopilotCommand>(Files.AutopilotPath); }
                catch (IOException) { } catch (InvalidOperationException) { }
                if (cmd != null && cmd.Id != seen)
                {
                    // The Id is marked as seen before the session and age checks, so a command
                    // rejected as stale or foreign is never reconsidered.
                    seen = cmd.Id;
                    if (cmd.Mode == AutopilotMode.Stop)
                    {
                        // Captured before Stop runs, so it reflects whether a fleet was being
                        // flown when the stop arrived. Fleet stops skip the emergency dampener
                        // step below.
                        bool wasFleetStop = fleetController != null;
                        Stop("Остановлен пользователем");
                        Status.CommandId = cmd.Id;
                        // The command's own controller is used only if it comes from this session
                        // and is positive; otherwise the currently selected ship is used. A value
                        // of zero or less means no ship is known, and the dampener step is
                        // skipped.
                        long stoppedController = cmd.Session == session && cmd.RemoteControllerId > 0
                            ? cmd.RemoteControllerId : selectedRemoteId;
                        if (stoppedController > 0 && !wasFleetStop) try
                        { EnableEmergencyDampeners(stoppedController); }
                        catch (Exception ex) { Status.State = "Автопилот отключён; гасители не подтверждены: " + ex.Message; }
                    }
                    else if (cmd.Session == session && Math.Abs((DateTime.UtcNow - cmd.Utc).TotalSeconds) < 10)
                    {
                        // Non-stop commands must carry this session and a timestamp within 10 s of
                        // now in either direction. For example, a command written 12 s ago is
                        // ignored for good, because its Id is already marked as seen.
                        if (cmd.Mode == AutopilotMode.SelectShip)
                        {
                            // Changing ship is refused while a flight, a dock release or a mining
                            // service is in progress. Returning here ends the whole tick, so
                            // printer, fleet and flight work wait for the next Update.
                            if (Status.Active || pendingDockLaunch != null || miningServiceActive)
                            { Status.State = "Сначала остановите автопилот перед сменой корабля"; return; }
                            try { ResolveController(cmd.RemoteControllerId); selectedRemoteId = cmd.RemoteControllerId; nextDockSummary = DateTime.MinValue; Status.CommandId = cmd.Id; }
                            catch (Exception ex) { Status.State = ex.Message; }
                            return;
                        }
                        if (cmd.Mode == AutopilotMode.RecordDock)
                        {
                            // The command is acknowledged before the attempt, so CommandId reports
                            // it as handled even when saving fails; the reason is then shown in
                            // State.
                            Status.CommandId = cmd.Id;
                            try
                            {
                                if (Status.Active || pendingDockLaunch != null || miningServiceActive)
                                    throw new Exception("Сначала остановите автопилот");
                                ResolveController(cmd.RemoteControllerId);
                                selectedRemoteId = cmd.RemoteControllerId; RecordDock(cmd.ShipConnectorId);
                            }
                            catch (Exception ex) { Status.State = "База не сохранена: " + ex.Message; }
                            return;
                        }
                        // Any other mode first stops whatever is running and then starts the new
                        // command. If Start throws, the autopilot is stopped again with the error
                        // as its state.
                        Stop("Подготовка"); Status.CommandId = cmd.Id; try { Start(cmd, false); } catch (Exception ex) { Stop("Не запущен: " + ex.Message); }
                    }
                }
            }
        }
        ReadPrinterCommands();
        // Printer work and then fleet control take the whole tick when present, ahead of every
        // single-ship step below.
        if (printerPending != null || printerRunning) { PrinterUpdate(); return; }
        if (fleetController != null) { UpdateFleet(); return; }
        MyShipController? controller = null;
        // During a flight, dock release or service the bound pilot is used. Otherwise the selected
        // remote is resolved again each tick, and any failure just leaves controller null, so
        // summaries get no ship instead of the tick aborting.
        try { controller = (Status.Active || pendingDockLaunch != null || miningServiceActive
            ? pilot : ResolveController(selectedRemoteId)) as MyShipController; } catch {}
        if (controller != null) Status.WorldSpeedLimit = MyGridPhysics.GetShipMaxLinearVelocity(controller.CubeGrid.GridSizeEnum);
        UpdateDockSummary(controller); UpdateResourceSummary(controller?.CubeGrid);
        // Pending dock release, mining service and weld supply are exclusive phases, checked in
        // this order. Each one returns before the flight logic.
        if (pendingDockLaunch != null) { MagneticDockReleaseUpdate(); return; }
        if (miningServiceActive) { MiningServiceUpdate(); return; }
        if (weldSupplyActive) { WeldSupplyUpdate(); return; }
        // While idle, only the speed of the resolved ship is kept current.
        if (!Status.Active)
        { if (controller != null) Status.Speed = ((Sandbox.ModAPI.Ingame.IMyShipController)controller).GetShipVelocities().LinearVelocity.Length(); return; }
        try
        {
            if (!ControlIsValid())
            { Stop("Автопилот остановлен: ручное управление, потеря доступа или недоступен корабль"); return; }
            if (command.Mode != AutopilotMode.Sun) RefreshAtmosphericThrusters();
            // A physical connection to another grid ends the flight, except while departing a base
            // or docking, where such a connection is expected.
            if (!departingBase && !dockingActive && HasDockAttachment())
            { Stop("Полёт остановлен: корабль физически соединён с базой или другим гридом"); return; }
            // The warm-up wait applies only before the first velocity sample. Once flying, newly
            // enabled thrusters do not pause the ship.
            if (velocityAt == 0 && DateTime.UtcNow < engineWarmupUntil)
            {
                pilot.DampenersOverride = true;
                Status.State = "Ожидание включения атмосферных двигателей";
                return;
            }
            Vector3D velocity = pilot.GetShipVelocities().LinearVelocity;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Acceleration is the change in velocity divided by the time between samples, used
            // only when that gap is between 0 and 1 s. For example, 3 m/s gained in 0.5 s gives 6
            // m/s², while a first sample or a long pause leaves the previous value unchanged.
            if (velocityAt != 0) { double dt = System.Diagnostics.Stopwatch.GetElapsedTime(velocityAt, now).TotalSeconds; if (dt is > 0 and < 1) Status.Acceleration = (velocity - previousVelocity).Length() / dt; }
            previousVelocity = velocity; velocityAt = now;
            Status.Speed = velocity.Length();
            Vector3D shipPosition = pilot.GetPosition();
            // While descending, distance is measured to the landing point instead of the cruise
            // destination.
            Status.Distance = Vector3D.Distance(shipPosition, descending ? landingPoint : destination);
            // The time limit counts from started: 24 hours for mining and welding, 30 minutes for
            // every other mode.
            if (DateTime.UtcNow - started > (command.Mode is AutopilotMode.Mining or AutopilotMode.Welding ? TimeSpan.FromHours(24) : TimeSpan.FromMinutes(30))) { Stop("Превышено время полёта"); return; }
            // Each phase or mode below takes the whole tick. Departure and docking come before the
            // mode checks, and descent comes before direct flight, so only plain direct flight
            // reaches the progress and arrival checks.
            if (departingBase) { MiningDepartureUpdate(shipPosition, velocity); return; }
            if (dockingActive) { DockingUpdate(shipPosition, velocity); return; }
            if (command.Mode == AutopilotMode.Sun) { SunUpdate(); return; }
            if (command.Mode == AutopilotMode.Mining) { MiningUpdate(shipPosition, velocity); return; }
            if (command.Mode == AutopilotMode.Welding) { WeldingUpdate(shipPosition, velocity); return; }
            if (descending) { Descend(shipPosition); return; }
            DirectUpdate(shipPosition, velocity);
            // DirectUpdate may itself have stopped the autopilot, and the checks below assume a
            // live flight.
            if (!Status.Active) return;
            // The distance must beat the best by more than 2 m. Starting from a best of 500 m, 499
            // m does not reset the 90 s timer, but 497 m does.
            if (Status.Distance < bestDistance - 2) { bestDistance = Status.Distance; lastProgress = DateTime.UtcNow; }
            if (DateTime.UtcNow - lastProgress > TimeSpan.FromSeconds(90)) { Stop("Нет продвижения: проверьте препятствия и тягу"); return; }
            // While more than one waypoint remains, the ship is still on an intermediate leg, so
            // arrival is not tested.
            if (directPath.Count > 1) return;
            // The arrival radius is 1.5 m for coordinate flights. Otherwise it is 15 m or a
            // quarter of the grid's bounding-sphere radius, whichever is larger; a 100 m radius
            // gives 25 m.
            double threshold = command.Mode == AutopilotMode.Coordinates ? 1.5 :
                Math.Max(15, grid.PositionComp.WorldVolume.Radius * .25);
            // Arrival also requires the ship to be nearly stopped: under 0.2 m/s for coordinates,
            // under 2 m/s otherwise.
            if (Status.Distance < threshold && Status.Speed < (command.Mode == AutopilotMode.Coordinates ? .2 : 2))
            {
                // A landing that first aimed for the planet's gravity continues only if the chosen
                // gravity source gives at least 0.1 m/s² at the ship. It then retargets to the
                // approach point above the GPS and keeps flying instead of descending.
                if (command.Mode == AutopilotMode.Landing && approachingGravity)
                {
                    if (landingGravity == null || landingGravity.GetWorldGravity(shipPosition).Length() < .1)
                    { Stop("Не удалось войти в гравитацию выбранной планеты"); return; }
                    approachingGravity = false;
                    destination = landingApproach;
                    Fly(destination, "Посадка: подход над GPS после входа в гравитацию");
                    return;
                }
                // Gyro control is given up before the ship switches to descent or moves to the
                // next route stop.
                ReleaseGyros();
                // A landing switches to descent with dampeners off. Other modes count the visit
                // and then either finish, if the route is empty, or take the next asteroid.
                if (command.Mode == AutopilotMode.Landing) { descending = true; modifiedThrust = true; pilot.DampenersOverride = false; Status.State = "Посадка: снижение к GPS"; }
                else { Status.Visited++; if (route.Count == 0) Stop("Маршрут завершён"); else NextAsteroid(); }
            }
        }
        catch (Exception ex) { Stop("Ошибка автопилота: " + ex.Message); }
    }
}
