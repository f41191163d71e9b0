/*
 * Holds the autopilot's flight state and runs one control tick. Update first lets cockpit recovery
 * act on the grid of the cockpit that the local session controls. It then runs UpdateCore and
 * flushes queued actuation through FlightActuation. It releases all actuation once no flight,
 * weapons controller, printer run or pending printer command is left. An exception in the tick
 * stops the autopilot and releases actuation. The thruster helpers report atmospheric thruster
 * counts, lift and ship weight into Status. They also split a required force between atmospheric
 * and other thrusters of one group and write the resulting override ratios.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Common;
using Sandbox.Game.Entities;
using SpaceEngineers.Game.Entities.Blocks;
using Sandbox.Definitions;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game;
using VRage.Game.Entity;
using VRage.ModAPI;
using VRage.ObjectBuilders;
using VRage.Voxels;
using VRageMath;

namespace LorriTor;

internal sealed partial class Autopilot : IDisposable
{
    /// <summary>
    /// Set 500 ms past the current UTC time whenever RefreshAtmosphericThrusters switches on an
    /// atmospheric thruster, so the last thruster enabled sets the deadline.
    /// </summary>
    private DateTime engineWarmupUntil;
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
    private DateTime lastProgress;
    private double bestDistance;
    private long velocityAt;
    private Vector3D previousVelocity;
    private MyPlanet planet;
    private DateTime nextGearLock;
    private DateTime touchdownSince;
    private DateTime nextResources;
    private long resourceGrid;
    private bool controllingGyros;
    private bool terrainThreat;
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
    private DateTime fleetTargetAt;
    private DateTime fleetPrepareAt;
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
    private MyProjectorBase printerProjector;
    private MyShipWelder printerReference;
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
    private MyProgrammableBlock printerProgram;
    private bool printerProgramOwnsHardware;
    private long printerProgramLease;
    private long printerProgramGoal;
    private DateTime printerProgramSendAt;
    private DateTime printerProgramStartedAt;
    private DateTime printerProgramReceivedAt;
    private ShipWeaponsController shipWeapons;
    private DateTime shipWeaponsSummaryAt;
    private DateTime shipWeaponsTargetAt;
    private long selectedRemoteId;
    private DateTime nextRemoteSummary;
    private WeldStage weldStage;
    private MyProjectorBase weldProjector;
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
    /// Returns false for any IMyThrust that is not a MyThrust. Otherwise the definition must need
    /// atmosphere and must give more effectiveness at full influence than at none. The subtype name
    /// is not consulted, so this can disagree with the name filter in RefreshAtmosphericThrusters.
    /// </summary>
    static bool IsAtmospheric(IMyThrust t) { return t is MyThrust m && m.BlockDefinition.NeedsAtmosphereForInfluence && m.BlockDefinition.EffectivenessAtMaxInfluence > m.BlockDefinition.EffectivenessAtMinInfluence; }
    /// <summary>
    /// Needs pilot to be set, because it reads gravity, orientation and mass from it. It refreshes
    /// the atmospheric part of Status and may switch thrusters on.
    /// </summary>
    void RefreshAtmosphericThrusters() {
        // Selects by a subtype name containing "AtmosphericThrust". A null subtype is skipped
        // rather than throwing.
        var atmospheric = thrusters.Where(t => t.BlockDefinition.SubtypeName != null && t.BlockDefinition.SubtypeName.Contains("AtmosphericThrust")).ToArray();
        foreach (var t in atmospheric) {
            // A disabled thruster is switched on only if all of these hold: the command allows
            // atmospheric thrust, the block is functional, the local player has access, and
            // effective thrust beats the larger of 1 and 1% of MaxThrust. For MaxThrust 400000
            // that floor is 4000; for MaxThrust 50 it is 1.
            if (command.UseAtmospheric && !t.Enabled && t.IsFunctional && t.MaxEffectiveThrust > Math.Max(1, t.MaxThrust * .01) && t.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership)) { engineWarmupUntil = DateTime.UtcNow.AddMilliseconds(500); FlightActuation.Set(t,nameof(t.Enabled),true,v=>t.Enabled=v); }
        }
        Status.AtmosphericInstalled = atmospheric.Length;
        Status.AtmosphericAvailable = atmospheric.Count(t => t.IsWorking && t.Enabled);
        // Counts thrusters whose override is above 5% without checking Enabled or IsWorking,
        // unlike the counts around it.
        Status.AtmosphericFiring = atmospheric.Count(t => t.ThrustOverridePercentage > .05);
        Status.AtmosphericThrust = atmospheric.Where(t => t.IsWorking && t.Enabled).Sum(t => t.MaxEffectiveThrust);
        // Up is the opposite of natural gravity when its squared length exceeds 0.01, that is
        // above 0.1 m/s². In weaker or no gravity the controller's own Up is used.
        var g = pilot.GetNaturalGravity(); var up=g.LengthSquared()>.01 ? -Vector3D.Normalize(g) : pilot.WorldMatrix.Up;
        // Each working, enabled thruster adds its current effective thrust times the cosine
        // between its Backward axis and up. Sideways thrusters add nothing and downward ones
        // subtract; 10000 at 60° adds 5000. Values of 0.001 or less count as zero.
        Status.AtmosphericLift = atmospheric.Where(t => t.IsWorking && t.Enabled).Sum(t => { double e=t.CurrentEffectiveThrust; return e<=.001 ? 0 : e * Vector3D.Dot(t.WorldMatrix.Backward, up); });
        // Physical mass times gravity magnitude: 20000 kg under 9.81 m/s² gives 196200. Away from
        // gravity the weight is zero.
        Status.Weight = pilot.CalculateShipMass().PhysicalMass * g.Length();
    }
    /// <summary>
    /// Sums the available effective thrust separately for the atmospheric and the other working,
    /// enabled thrusters of the group. NavigationRules.SplitThrust then turns the required force
    /// into one ratio per class, and each thruster gets the ratio of its class.
    /// </summary>
    void AllocateThrust(IMyThrust[] group,double required) {
        double a=group.Where(t=>IsAtmospheric(t)&&t.IsWorking&&t.Enabled).Sum(t=>t.MaxEffectiveThrust), n=group.Where(t=>!IsAtmospheric(t)&&t.IsWorking&&t.Enabled).Sum(t=>t.MaxEffectiveThrust);
        var(atmospheric,normal)=NavigationRules.SplitThrust(required,a,n);
        // Ratios are clamped to 0.000001..1, so a live thruster keeps a tiny positive override
        // instead of zero, which in the game means no override. Stopped or disabled thrusters get
        // exactly 0.
        foreach (var t in group) { double c=IsAtmospheric(t)?atmospheric:normal; FlightActuation.Set(t,"ThrustOverridePercentage",t.IsWorking&&t.Enabled?(float)Math.Clamp(c,.000001,1):0f,v=>t.ThrustOverridePercentage=v); }
    }
    public AutopilotStatus Status { get; private set; } = new AutopilotStatus();
    /// <summary>
    /// A fresh GUID for each instance, formatted as 32 hex digits without hyphens.
    /// </summary>
    private readonly string session = Guid.NewGuid().ToString("N");
    private readonly CockpitControlRecovery cockpitRecovery = new CockpitControlRecovery();
    private string seen = "";
    private readonly List<IMyThrust> thrusters = new List<IMyThrust>();
    private readonly Queue<long> route = new Queue<long>();
    private readonly List<IMyGyro> gyros = new List<IMyGyro>();
    private readonly Queue<Vector3D> directPath = new Queue<Vector3D>();
    private readonly List<BoundingBoxD> obstacles = new List<BoundingBoxD>();
    private readonly List<string> obstacleNames = new List<string>();
    private readonly List<(long, BoundingBoxD, MyOrientedBoundingBoxD, string)> dockBaseBoxes = new List<(long, BoundingBoxD, MyOrientedBoundingBoxD, string)>();
    private string dockObstacle = "";
    private readonly Dictionary<Vector3I, List<int>> dockBaseCells = new Dictionary<Vector3I, List<int>>();
    private string fleetPreparedRequest = "";
    private readonly List<(IMyShipDrill, bool, bool)> miningDrills = new List<(IMyShipDrill, bool, bool)>();
    /// <summary>
    /// Starts as an empty array rather than null, so its Length reads 0 before the first fill.
    /// </summary>
    private bool[] miningHullMask = Array.Empty<bool>();
    private string miningReturnReason = "";
    private readonly MyStorageData miningData = new MyStorageData();
    private readonly MyStorageData missionData = new MyStorageData();
    /// <summary>
    /// One flag for each possible byte value of a voxel material index.
    /// </summary>
    private readonly bool[] missionMaterials = new bool[256];
    private long missionPreviousUnits = -1;
    /// <summary>
    /// Starts as NaN; every ordered comparison with NaN is false until a real amount is stored.
    /// </summary>
    private double servicePreviousOre = double.NaN;
    private readonly Queue<Vector3D> printerApproachPath = new Queue<Vector3D>();
    /// <summary>
    /// Created marked as supported, with a state asking the user to choose a tug, a projector and a
    /// wall.
    /// </summary>
    public PrinterStatus Printer { get; } = new PrinterStatus { Supported = true, State = "Выберите буксир, проектор и стенку" };
    private readonly PrinterInspection printerInspection = new PrinterInspection();
    private readonly PrinterSupplyScanner printerSupply = new PrinterSupplyScanner();
    private readonly List<IMyShipWelder> printerWall = new List<IMyShipWelder>();
    private string printerSeen = "";
    private string printerStage = "";
    private readonly Dictionary<long, (float, DateTime)> printerThrottle = new Dictionary<long, (float, DateTime)>();
    private readonly Dictionary<long, (Vector3D, DateTime)> printerGyroCommands = new Dictionary<long, (Vector3D, DateTime)>();
    private readonly Dictionary<IMyGyro, float> printerGyroPower = new Dictionary<IMyGyro, float>();
    private string printerProgramToken = "";
    private string printerProgramKey = "";
    private string printerProgramSeen = "";
    private readonly List<(MyShipWelder, bool)> weldTools = new List<(MyShipWelder, bool)>();
    private readonly Queue<Vector3D> weldLocalPath = new Queue<Vector3D>();
    private string weldFailureReason = "";
    private string weldClearanceReason = "";
    private readonly Queue<(MySlimBlock, Vector3D)> weldCandidates = new Queue<(MySlimBlock, Vector3D)>();
    private List<WeldingProjectorInfo> weldingProjectors = new List<WeldingProjectorInfo>();
    private Dictionary<string, double> weldSupplyNeeds = new Dictionary<string, double>();
    private Dictionary<string, double> weldSupplyCritical = new Dictionary<string, double>();
    private Dictionary<string, double> weldSupplyBefore = new Dictionary<string, double>();
    private string weldPendingType = "";
    /// <summary>
    /// The initial state text says the autopilot is ready.
    /// </summary>
    public Autopilot() { Status.State = "Автопилот готов"; }
    public void Update() {
        // Recovery runs first and its exceptions are swallowed, so it cannot end the tick. With no
        // session, or a controlled entity that is not a cockpit, it receives null.
        try { cockpitRecovery.Update((MySession.Static?.ControlledEntity as MyCockpit)?.CubeGrid); } catch { }
        try {
            UpdateCore();
            // Flush follows UpdateCore, so whatever FlightActuation.Set queued during this tick is
            // handled within the same tick.
            FlightActuation.Flush();
            // Actuation is released only when no flight is active, no weapons controller exists,
            // and the printer is neither running nor holding a pending command.
            if (!Status.Active && shipWeapons == null && !printerRunning && printerPending == null) FlightActuation.ReleaseAll();
        } catch (Exception e) {
            // Any exception in the core tick stops the autopilot with the message prefixed
            // "Executor: ". All actuation is then released, whatever the owners checked above.
            Stop("Исполнитель: " + e.Message, true);
            FlightActuation.ReleaseAll();
        }
        // These run after the try/catch, so the reported backend is refreshed even after a caught
        // failure.
        Status.FlightBackendSupported = true;
        // Enabled actuation is reported as the Actuation backend, otherwise as Legacy.
        Status.Backend = FlightActuation.Enabled ? FlightBackend.Actuation : FlightBackend.Legacy;
        Status.FlightBackendState = FlightActuation.Summary;
    }
}
