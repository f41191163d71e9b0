/*
 * Drives the torpedo plug-in the way its host does and checks what it publishes. PluginHost builds
 * the world, runs any setup, initialises the plug-in, and then advances each frame with an engine
 * step followed by Update. Tests talk to the plug-in only through files: command, lease,
 * camera-request and blueprint-export requests go out through Files, and the snapshot and status
 * files come back through DataFolder. The job tests cover the plug-in's lifecycle, discovery,
 * commands, lease expiry, flight, HUD, camera and blueprint export end to end. The rules tests
 * call the scanner, navigation, aim, clearance and fuse types directly with worked numbers.
 */
using System.Xml.Linq;
using GameHost;
using Sandbox;
using Sandbox.Game.Entities;
using Sandbox.Game.GUI;
using Sandbox.Game.Weapons;
using Sandbox.Game.World;
using Sandbox.ModAPI.Ingame;
using TorpedoControl;
using VRageMath;
using VRageRender;
using Xunit;

namespace Tests;

/// <summary>
/// The host's world in the stand-in and the plug-in driven as the host drives it (engine step, then Update), over a temp
/// data folder; Run renews the lease as the desktop does while one is set. The stand-in's static world is reset around it.
/// </summary>
sealed class PluginHost : IDisposable
{
    /// <summary>
    /// Temporary folder the plug-in reads and writes through. Dispose deletes it last, after the
    /// plug-in has stopped and written its final snapshot.
    /// </summary>
    public readonly DataFolder Data = new();
    public readonly World World;
    public readonly TorpedoControl.Plugin Plugin = new();
    /// <summary>
    /// While this is set, Run rewrites the lease file at most every half second. Setting it to null
    /// lets the last lease lapse.
    /// </summary>
    public Lease? Lease;
    /// <summary>
    /// These flags make Plugin.Dispose run once, even when a test calls Stop and the using block
    /// later calls Dispose.
    /// </summary>
    bool stopped, disposed;
    /// <summary>
    /// The order matters: Reset clears statics left by an earlier test before World.Build, and
    /// prepare runs before Init so the plug-in's first scan sees the moved grid or written
    /// settings. The closing Frame produces the first snapshot that Snapshot reads.
    /// </summary>
    public PluginHost(Action<World>? prepare = null)
    {
        Reset();
        World = World.Build();
        prepare?.Invoke(World);
        Plugin.Init(null!);
        Frame();
    }
    /// <summary>
    /// Clears the engine's static entities, session, camera and draw list. It runs both before
    /// building and after disposing, so no test sees another's world.
    /// </summary>
    static void Reset() { MyEntities.CloseAll(); MySession.Static = null; MySector.MainCamera = null; MyRenderProxy.Frame.Clear(); }
    /// <summary>
    /// Reads the file on every access, so each call returns what the latest frame published.
    /// </summary>
    public Snapshot Snapshot => Data.Read<Snapshot>("snapshot");
    /// <summary>
    /// Keeps only text draw calls from the current render frame, which the HUD test searches.
    /// </summary>
    public IEnumerable<string> Hud => MyRenderProxy.Frame.Where(d => d.Kind == "text").Select(d => d.Text);
    /// <summary>
    /// A 1/60 s engine step comes first so Update sees the world already advanced, as in the host.
    /// </summary>
    public void Frame() { MySandboxGame.Step(1 / 60.0); Plugin.Update(); }
    /// <summary>
    /// Stamps the live session and the current time, which the plug-in checks before taking a
    /// command. The command is returned so callers can match its Id against Snapshot.CommandId.
    /// </summary>
    public Command Send(Command command) { command.Session = Snapshot.Session; command.Utc = DateTime.UtcNow; Files.Write("command", command); return command; }
    /// <summary>
    /// The standard launch: torpedo remote and merge aimed at the raider at 100 m/s.
    /// </summary>
    public Command Launch() => Send(new Command { RemoteId = World.TorpedoRemote.EntityId, MergeId = World.TorpedoMerge.EntityId, TargetId = World.Raider.EntityId, Speed = 100 });
    /// <summary>Frames until done holds, about 15 times faster than the game runs; false after the wall-clock limit.</summary>
    public bool Run(Func<bool> done, double seconds = 8)
    {
        // The limit is wall-clock time, so the number of frames depends on machine speed; each
        // pass also sleeps 1 ms.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // MinValue makes the first pass write the lease at once.
        var leased = DateTime.MinValue;
        while (DateTime.UtcNow < end)
        {
            // The session is taken from the current snapshot each time, so a refreshed lease
            // always carries the plug-in's present session.
            if (Lease != null && DateTime.UtcNow > leased.AddSeconds(.5)) { leased = Lease.Utc = DateTime.UtcNow; Lease.Session = Snapshot.Session; Files.Write("lease", Lease); }
            Frame();
            // Checked after Frame, so done sees that frame's output.
            if (done()) return true;
            Thread.Sleep(1);
        }
        return false;
    }
    public void Stop() { if (!stopped) Plugin.Dispose(); stopped = true; }
    /// <summary>
    /// Stop comes before Reset so the plug-in writes its final snapshot while the world and folder
    /// still exist.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; Stop(); Reset(); Data.Dispose(); }
}

/// <summary>
/// End-to-end tests that drive the plug-in only through its files and the frame loop.
/// </summary>
public class PluginTorpedoJobTests
{
    [Fact]
    public void LifecyclePublishesBothSnapshotsStartsAnewOnAWorldChangeAndWritesAFinalSnapshot()
    {
        using var host = new PluginHost();
        var first = host.Snapshot;
        // The first snapshot must name the world and report radar telemetry and automatic launch.
        Assert.Equal(("Полигон", true, true), (first.World, first.HasRadarTelemetry, first.SupportsAutomaticLaunch));
        // Grid order is asserted exactly, not just membership.
        Assert.Equal(["Эскорт", "Торпеда-1", "Носитель", "Шахтёр", "База", "Рейдер"], first.Grids.Select(g => g.Name));
        Assert.Equal("Пират", Assert.Single(first.Players).Name);
        // A second snapshot, XML at LorriTor's path, is written on its own schedule. The wait
        // lasts until that file exists and the main snapshot has moved past the first one.
        Assert.True(host.Run(() => File.Exists(LorriTor.Files.SnapshotPath) && host.Snapshot.Utc > first.Utc, 3));
        Assert.Equal("Полигон", XDocument.Load(LorriTor.Files.SnapshotPath).Root!.Element("World")!.Value);
        // Replacing MySession.Static counts as a world change; one frame is enough for a new
        // session id, a state asking for a fresh launch, and an empty grid list.
        MySession.Static = new MySession { Name = "Другой мир" };
        host.Frame();
        var changed = host.Snapshot;
        Assert.NotEqual(first.Session, changed.Session);
        Assert.Equal(("Другой мир", "Мир изменился; требуется новый запуск", 0), (changed.World, changed.State, changed.Grids.Count));
        host.Stop();
        // After Stop the final snapshot has an empty session, so clients can tell the plug-in is
        // gone.
        Assert.Equal(("", "Плагин отключён"), (host.Snapshot.Session, host.Snapshot.State));
    }

    [Fact]
    public void DiscoveryOffersTheMergedTorpedoAndDescribesEveryGrid()
    {
        using var host = new PluginHost();
        var w = host.World;
        var snapshot = host.Snapshot;
        // Only the torpedo merged to the carrier qualifies as a candidate.
        var candidate = Assert.Single(snapshot.Candidates);
        Assert.True(candidate.Ready, candidate.Reason);
        // Detached is false because the merge block is still joined; the name joins the grid name
        // and the remote name.
        Assert.Equal((w.Torpedo.EntityId, w.TorpedoRemote.EntityId, w.TorpedoMerge.EntityId, 2, false, "air", "Торпеда-1 / RC торпеды"),
            (candidate.GridId, candidate.RemoteId, candidate.MergeId, candidate.Warheads, candidate.Detached, candidate.CarrierKind, candidate.Name));
        Assert.Equal([w.CarrierRemote.EntityId], candidate.CarrierRemoteIds);
        var raider = snapshot.Grids.Single(g => g.Id == w.Raider.EntityId);
        // Describes the raider as hostile, piloted, armed and powered, with two power sources it
        // can switch.
        Assert.Equal((true, "Враждебный", true, true, true, 2, true), (raider.IsEnemy, raider.Ownership, raider.HasPilot, raider.HasWeapons, raider.HasPower, raider.PowerSources, raider.CanControlPower));
        var torpedo = snapshot.Grids.Single(g => g.Id == w.Torpedo.EntityId);
        Assert.Equal((2, "Свой", w.TorpedoRemote.EntityId, w.TorpedoMerge.EntityId), (torpedo.WarheadCount, torpedo.Ownership, Assert.Single(torpedo.Remotes).Id, Assert.Single(torpedo.Merges).Id));
    }

    [Fact]
    public void CommandsSwitchTargetPowerLaunchAndStopAndALapsedLeaseStopsTheFlight()
    {
        // The target is far, so the flight outlasts the lease.
        using var host = new PluginHost(w => w.Raider.WorldMatrix = MatrixD.CreateWorld(new Vector3D(0, 10, -30000), Vector3D.Forward, Vector3D.Up));
        var w = host.World;
        // The torpedo has exactly one thruster and one gyro, whose overrides show whether the
        // plug-in is flying it.
        var thruster = w.Torpedo.GetFatBlocks().OfType<MyThrust>().Single();
        var gyro = w.Torpedo.GetFatBlocks().OfType<MyGyro>().Single();
        // A power command needs no remote; Off disables every raider battery, and the snapshot
        // then shows no power and zero enabled sources.
        host.Send(new Command { TargetId = w.Raider.EntityId, Power = TargetPowerAction.Off });
        Assert.True(host.Run(() => host.Snapshot.Grids.Single(g => g.Id == w.Raider.EntityId) is { HasPower: false, EnabledPowerSources: 0 }));
        Assert.Equal("Питание выключено: Рейдер, источников 2", host.Snapshot.State);
        Assert.All(w.RaiderBatteries, b => Assert.False(b.Enabled));
        host.Send(new Command { TargetId = w.Raider.EntityId, Power = TargetPowerAction.On });
        Assert.True(host.Run(() => w.RaiderBatteries.All(b => b.Enabled)));

        // Commands of another session, or too fast, are not taken.
        var foreign = new Command { Session = "другой", Utc = DateTime.UtcNow, RemoteId = w.TorpedoRemote.EntityId, TargetId = w.Raider.EntityId };
        // Written directly rather than through Send, so the wrong session stays on the command.
        Files.Write("command", foreign);
        // Gives the plug-in 0.3 s of frames with no exit condition.
        host.Run(() => false, .3);
        // The snapshot never acknowledges the foreign command's Id.
        Assert.NotEqual(foreign.Id, host.Snapshot.CommandId);
        // A speed of 2000 is rejected before separation, so the merge block stays enabled.
        host.Send(new Command { RemoteId = w.TorpedoRemote.EntityId, MergeId = w.TorpedoMerge.EntityId, TargetId = w.Raider.EntityId, Speed = 2000 });
        Assert.True(host.Run(() => host.Snapshot.State == "Не запущено: Некорректная скорость"));
        Assert.True(w.TorpedoMerge.Enabled);

        // The lease must exist before launch, or the flight would be stopped for lack of one.
        host.Lease = new Lease { TargetId = w.Raider.EntityId };
        host.Launch();
        // Full thrust override plus gyro override is the sign that flight control has begun.
        Assert.True(host.Run(() => thruster.ThrustOverridePercentage == 1 && gyro.GyroOverride));
        Assert.False(w.TorpedoMerge.Enabled);
        // Stop halts every flight; the wait lasts until the snapshot acknowledges this command's
        // Id, not an earlier one.
        var stop = host.Send(new Command { Stop = true });
        Assert.True(host.Run(() => host.Snapshot is { State: "Остановлены все торпеды", ActiveCount: 0, CommandAccepted: true } s && s.CommandId == stop.Id));
        // Stopping releases thrust and gyro and turns dampeners back on.
        Assert.Equal((0f, false, true), (thruster.ThrustOverride, gyro.GyroOverride, w.TorpedoRemote.DampenersOverride));

        // Separated now, it launches again; without a fresh lease every flight stops.
        host.Launch();
        // The torpedo is already separated, so a second launch starts without a merge release.
        Assert.True(host.Run(() => thruster.ThrustOverridePercentage == 1));
        // With no refresh, the last lease lapses, and the plug-in stops every flight on its own.
        host.Lease = null;
        Assert.True(host.Run(() => host.Snapshot.State == "Окно не отвечает; управление всеми торпедами остановлено"));
        Assert.Equal(0f, thruster.ThrustOverride);
    }

    [Fact]
    public void FlightSeparatesDepartsHomesAndDetonatesOnImpact()
    {
        using var host = new PluginHost();
        var w = host.World;
        var thruster = w.Torpedo.GetFatBlocks().OfType<MyThrust>().Single();
        var warheads = w.Torpedo.GetFatBlocks().OfType<MyWarhead>().ToArray();
        host.Lease = new Lease { TargetId = w.Raider.EntityId };
        host.Launch();
        // Each flag is OR-accumulated and depends on the previous one, so each stage only has to
        // hold on some frame, and in order.
        bool separated = false, departed = false, homing = false, armed = false;
        Assert.True(host.Run(() =>
        {
            // Separation means the merge block is off and neither merge block has a partner.
            separated |= !w.TorpedoMerge.Enabled && w.TorpedoMerge.Other == null && w.CarrierMerge.Other == null;
            // Departure is full thrust with dampeners off while the warheads are still unarmed;
            // arming is checked separately later.
            departed |= separated && thruster.ThrustOverridePercentage == 1 && !w.TorpedoRemote.DampenersOverride && warheads.All(h => !h.IsArmed);
            homing |= departed && host.Snapshot.State.Contains("В полёте: 1. Перехват · Корпус");
            armed |= warheads.All(h => h.IsArmed);
            // The run ends once every warhead has closed, that is, has been consumed.
            return warheads.All(h => h.Closed);
        }, 15));
        Assert.True(separated && departed && homing && armed, $"{separated} {departed} {homing} {armed}");
        // The torpedo ends within 15 m of the raider.
        Assert.InRange(Vector3D.Distance(w.Torpedo.PositionComp.GetPosition(), w.Raider.PositionComp.GetPosition()), 0, 15);
        // After impact the plug-in reports that it sent the detonation command to two warheads
        // without confirming an explosion.
        Assert.True(host.Run(() => host.Snapshot.State == "Ударная перегрузка: команда подрыва отправлена (2); взрыв не подтверждён", 2));
    }

    [Fact]
    public void HudDrawsTheLockRingTheRadarBracketsAndTheFleet()
    {
        // Settings are written in prepare so the plug-in loads the fleet at Init. The one member
        // is the carrier remote, in world "Полигон".
        using var host = new PluginHost(w => LorriTor.Files.Write(LorriTor.Files.SettingsPath, new LorriTor.Settings { FleetMembers = [w.CarrierRemote.EntityId], FleetWorld = "Полигон" }));
        var w = host.World;
        // Radar contacts include both the raider and the torpedo, so both get brackets.
        host.Lease = new Lease { TargetId = w.Raider.EntityId, RadarContacts = [w.Raider.EntityId, w.Torpedo.EntityId] };
        // Waits for the fleet header and the torpedo's radar label to appear in the same frame.
        Assert.True(host.Run(() => host.Hud.Any(t => t.StartsWith("ОТРЯД · 1")) && host.Hud.Any(t => t.StartsWith("Торпеда-1 · 3"))));
        // The lock panel shows speed with a comma decimal, and the distance follows from
        // World.Build's positions.
        Assert.Contains("ЗАХВАТ: Рейдер\nСкорость: 0,0 м/с\nРасстояние: 732 м\nПилот: Пират", host.Hud);
        Assert.Contains("Носитель / RC носителя", host.Hud);
        // Only a lower bound on red line draws is asserted.
        Assert.True(MyRenderProxy.Frame.Count(d => d.Kind == "line" && d.Color.Equals(VRageMath.Color.Red)) >= 76);
        Assert.Contains(MyRenderProxy.Frame, d => d.Kind == "line" && d.Color.Equals(VRageMath.Color.DodgerBlue));
    }

    [Fact]
    public void CameraRequestIsRefusedForAnotherFlightOrAnUnpoweredCameraAndAcceptedForItsOwnFlight()
    {
        // The raider is 6000 m out, so the flight stays active through all three requests.
        using var host = new PluginHost(w => w.Raider.WorldMatrix = MatrixD.CreateWorld(new Vector3D(0, 10, -6000), Vector3D.Forward, Vector3D.Up));
        var w = host.World;
        host.Lease = new Lease { TargetId = w.Raider.EntityId };
        host.Launch();
        Assert.True(host.Run(() => host.Snapshot.Flights.Count == 1));
        var flight = host.Snapshot.Flights[0];
        // Each request carries a fresh Id. The helper waits until camera-status is newer than the
        // write time, so it never returns a stale status.
        CameraStatus Request(string flightId)
        {
            Files.Write("camera-request", new CameraRequest { Session = host.Snapshot.Session, Id = Guid.NewGuid().ToString("N"), CameraId = w.TorpedoCamera.EntityId, FlightId = flightId, Utc = DateTime.UtcNow, Enabled = true });
            var written = DateTime.UtcNow;
            Assert.True(host.Run(() => host.Data.Read<CameraStatus>("camera-status").Utc > written));
            return host.Data.Read<CameraStatus>("camera-status");
        }
        const string refused = "Камера недоступна: проверьте питание, доступ и загрузку грида";
        // An unknown flight Id is refused even though the camera itself is available and tied to
        // the real flight.
        var status = Request(Guid.NewGuid().ToString("N"));
        var camera = status.Cameras.Single(c => c.Id == w.TorpedoCamera.EntityId);
        Assert.Equal((refused, flight.FlightId, true), (status.Message, camera.FlightId, camera.Available));
        // With the camera disabled, even its own flight is refused, and the entry gives the
        // reason.
        w.TorpedoCamera.Enabled = false;
        status = Request(flight.FlightId);
        camera = status.Cameras.Single(c => c.Id == w.TorpedoCamera.EntityId);
        Assert.Equal((refused, false, "Нет питания или повреждена"), (status.Message, camera.Available, camera.Reason));
        // Accepted, the renderer takes the camera's view; the stand-in has no Direct3D to read a frame back.
        w.TorpedoCamera.Enabled = true;
        Request(flight.FlightId);
        // Once accepted, the stream ends with a stopped message, and no frame file is written.
        Assert.True(host.Run(() => host.Data.Read<CameraStatus>("camera-status").Message.StartsWith("Видеопоток остановлен: ")));
        Assert.False(File.Exists(Path.Combine(Files.Folder, "camera-frame.bin")));
    }

    [Fact]
    public void BlueprintRequestWritesTheShipAndItsResult()
    {
        // The blueprint folder is a static global, so it is saved here and restored in finally.
        var previous = MyBlueprintUtils.BLUEPRINT_FOLDER_LOCAL;
        using var host = new PluginHost();
        MyBlueprintUtils.BLUEPRINT_FOLDER_LOCAL = Path.Combine(host.Data.Root, "Blueprints");
        try
        {
            // The same grid is listed twice; the result reports one requested and one saved, so
            // duplicates collapse.
            Files.Write("blueprint-export", new BlueprintExportRequest { Session = host.Snapshot.Session, Grids = [host.World.Carrier.EntityId, host.World.Carrier.EntityId] });
            Assert.True(host.Run(() => File.Exists(Files.At("blueprint-result")) && host.Data.Read<BlueprintExportResult>("blueprint-result").Done));
            var result = host.Data.Read<BlueprintExportResult>("blueprint-result");
            Assert.Equal(("Сохранено чертежей: 1", 1), (result.Message, result.Requested));
            // Exactly one folder is produced; its bp.sbc holds the carrier's name and one entry
            // per block.
            var grid = XDocument.Load(Path.Combine(Assert.Single(result.Folders), "bp.sbc")).Descendants("MyObjectBuilder_CubeGrid").Single();
            Assert.Equal(("Носитель", host.World.Carrier.BlocksCount), (grid.Element("DisplayName")!.Value, grid.Element("CubeBlocks")!.Elements().Count()));
        }
        finally { MyBlueprintUtils.BLUEPRINT_FOLDER_LOCAL = previous; }
    }
}

/// <summary>
/// Unit tests of the rule types, called directly with fixed inputs.
/// </summary>
public class PluginTorpedoRulesTests
{
    [Fact]
    public void CandidateReasonsNameTheFirstMissingPart()
    {
        using var host = new PluginHost();
        var w = host.World;
        // Scans only the torpedo grid, with the given remote ids treated as already under control.
        string Reason(params long[] active) => CandidateScanner.Scan(w.Torpedo, World.PlayerId, [.. active]).Single().Reason;
        T Part<T>() => w.Torpedo.GetFatBlocks().OfType<T>().Single();
        Assert.Equal("Готова", Reason());
        // An active remote is reported even when every part works.
        Assert.Equal("Уже находится под управлением", Reason(w.TorpedoRemote.EntityId));
        Part<MyBatteryBlock>().ChargeMode = ChargeMode.Recharge;
        // Each step keeps the earlier faults, so each new reason shows which check comes first:
        // gyro before battery, thrust before gyro, player control before thrust.
        Assert.Equal("Нет рабочей заряженной батареи в режиме выдачи энергии", Reason());
        Part<MyGyro>().GyroPower = 0;
        Assert.Equal("Нет рабочего доступного гироскопа с ненулевой мощностью", Reason());
        Part<MyThrust>().Enabled = false;
        Assert.Equal("Нет рабочего маршевого двигателя по направлению носа Remote Control", Reason());
        Part<MyThrust>().ThrustOverride = 1;
        // The local player now controls the torpedo's remote.
        MySession.Static!.LocalHumanPlayer!.Controller.ControlledEntity = w.TorpedoRemote;
        Assert.Equal("Часть конструкции управляется игроком", Reason());
    }

    [Fact]
    public void InterceptClosesAtTheSpeedLimitMatchesCrossingTargetsAndCancelsDrift()
    {
        var ahead = new NavVector(0, 0, -1000);
        // With nothing moving, it flies straight at the target at the 100 m/s limit, and closing
        // speed equals that speed.
        Assert.Equal(new InterceptPlan(new(0, 0, -100), new(0, 0, -1), 100), InterceptNavigation.Plan(ahead, default, default, 100, 10));
        // Crossing at 60 m/s and receding at 20: the crossing is matched and 60 m/s is left to close.
        var crossing = InterceptNavigation.Plan(ahead, new(60, 0, -80), new(60, 0, -20), 100, 10);
        // The planned velocity (60, 0, -80) has length 100; the torpedo closes 80 − 20 = 60 m/s
        // along Z.
        Assert.Equal((60, -80, 60), (Math.Round(crossing.Velocity.X, 9), Math.Round(crossing.Velocity.Z, 9), Math.Round(crossing.ClosingSpeed, 9)));
        // Drift across the line of sight is steered against.
        var drift = InterceptNavigation.Plan(ahead, new(30, 0, -90), default, 100, 10);
        // Drifting +30 across the line produces a velocity and heading with negative X, steering
        // against the drift.
        Assert.True(drift.Velocity.X < 0 && drift.Heading.X < 0);
        // The correction keeps the speed at the limit.
        Assert.Equal(100, drift.Velocity.Length, 9);
        // A target receding at 150 m/s is chased at only the 100 m/s limit.
        Assert.Equal(-100, InterceptNavigation.Plan(default, default, new(0, 0, -150), 100, 10).Velocity.Z, 9);
        // A NaN offset and a zero speed limit are both rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => InterceptNavigation.Plan(new(double.NaN, 0, 0), default, default, 100, 10));
        Assert.Throws<ArgumentException>(() => InterceptNavigation.Plan(ahead, default, default, 0, 10));
    }

    [Fact]
    public void SpiralWeavesOnlyBeyondTheStopDistanceAfterTwoSecondsAndTurnsAround()
    {
        var spiral = new SpiralNavigation();
        var far = new NavVector(0, 0, -2000);
        var velocity = new NavVector(0, 0, -100);
        var direct = InterceptNavigation.Plan(far, velocity, default, 100, 10);
        // At 250 m the plan comes back unchanged even at t = 5, since this is inside the stop
        // distance.
        Assert.Equal(direct, spiral.Apply(direct, new(0, 0, -250), velocity, 100, 10, 5));
        // At t = 0 there is no weave yet.
        Assert.Equal(direct, spiral.Apply(direct, far, velocity, 100, 10, 0));
        var weave = spiral.Apply(direct, far, velocity, 100, 10, 2);
        Assert.Equal(100, weave.Velocity.Length, 9);
        // The weave's amplitude keeps 65% of the manoeuvre acceleration at 0.1 Hz: 10·0.65/(0.2π) m/s across.
        Assert.Equal(10 * .65 / (.2 * Math.PI) / 100, Math.Tan(Math.Acos(NavVector.Dot(weave.Velocity.Unit, far.Unit))), 6);
        var half = spiral.Apply(direct, far, velocity, 100, 10, 7);
        // At t = 7, five seconds after t = 2, the 10 s period is half done, so the deviation
        // points the opposite way.
        Assert.True(NavVector.Dot(weave.Velocity - direct.Velocity, half.Velocity - direct.Velocity) < 0);
        Assert.Throws<ArgumentException>(() => spiral.Apply(direct, far, velocity, 0, 10, 2));
    }

    [Fact]
    public void AimPointPicksTheBlockOfEachModeAndFallsBackToTheHull()
    {
        using var host = new PluginHost();
        var w = host.World;
        (Vector3D Point, string Label) Aim(MyCubeGrid grid, TargetAimMode mode) { var aim = new TargetAimPoint(); return (aim.Resolve(grid, mode, Vector3D.Zero), aim.Label); }
        var turret = w.Raider.GetFatBlocks().OfType<MyLargeTurretBase>().Single();
        var cockpit = w.Raider.GetFatBlocks().OfType<MyCockpit>().Single();
        Assert.Equal((turret.PositionComp.GetPosition(), "Оружие"), Aim(w.Raider, TargetAimMode.Weapons));
        Assert.Equal((cockpit.Pilot!.PositionComp.GetPosition(), "Персонаж"), Aim(w.Raider, TargetAimMode.Character));
        Assert.Equal((w.RaiderBatteries[0].PositionComp.GetPosition(), "Энергия"), Aim(w.Raider, TargetAimMode.Power));
        w.RaiderBatteries[0].Enabled = false;
        // A disabled battery is skipped in favour of the next one.
        Assert.Equal(w.RaiderBatteries[1].PositionComp.GetPosition(), Aim(w.Raider, TargetAimMode.Power).Point);
        var hull = Aim(w.Raider, TargetAimMode.Hull);
        Assert.Equal("Корпус", hull.Label);
        // The hull point lies within 1.3 m of the grid's bounding-box centre.
        Assert.InRange(Vector3D.Distance(hull.Point, w.Raider.PositionComp.WorldAABB.Center), 0, 1.3);
        // The carrier has no weapons, so the label reports the fallback to the hull.
        Assert.Equal("Оружие не найдены — корпус", Aim(w.Carrier, TargetAimMode.Weapons).Label);
    }

    [Fact]
    public void LaunchClearanceHoldsOneAndAHalfSecondsAlongTheChosenAxis()
    {
        // Active is true only on the range [0, 1.5); negative and NaN times are inactive.
        Assert.Equal([true, true, false, false, false], new[] { 0, 1.49, 1.5, -.01, double.NaN }.Select(LaunchClearance.Active));
        var rocket = new DepartureAxes(new(1, 0, 0), new(0, 1, 0), new(0, 0, -1));
        var carrier = new DepartureAxes(new(0, 0, -1), new(0, 1, 0), new(-1, 0, 0));
        // The axes are right, up and forward: Backward negates rocket forward, and Left negates
        // rocket right.
        Assert.Equal(new NavVector(0, 0, 1), LaunchClearance.ReferenceDirection(DepartureDirection.Backward, false, rocket, carrier));
        Assert.Equal(new NavVector(-1, 0, 0), LaunchClearance.ReferenceDirection(DepartureDirection.Left, false, rocket, carrier));
        // The flag selects the carrier axes: Down negates carrier up, and Forward is carrier
        // forward.
        Assert.Equal(new NavVector(0, -1, 0), LaunchClearance.ReferenceDirection(DepartureDirection.Down, true, rocket, carrier));
        Assert.Equal(new NavVector(-1, 0, 0), LaunchClearance.ReferenceDirection(DepartureDirection.Forward, true, rocket, carrier));
        // Asking for carrier axes with none given throws.
        Assert.Throws<InvalidOperationException>(() => LaunchClearance.ReferenceDirection(DepartureDirection.Forward, true, rocket, null));
        // Full throttle at alignment 0.995, none at 0.99 or NaN.
        Assert.Equal([1f, 0f, 0f], new[] { .995, .99, double.NaN }.Select(LaunchClearance.Throttle));
        Assert.Equal("вправо", LaunchClearance.Label(DepartureDirection.Right));
    }

    [Fact]
    public void ImpactFuseFiresOnceOnASuddenStopAfterAnAcceptedFlightOnly()
    {
        // Flies at 50 m/s for the given time at 60 Hz with 30 m/s² of engine authority, then feeds the given samples.
        static bool[] Fly(double seconds, params (double Speed, double Gap, double Engine)[] after)
        {
            // A new fuse for each flight, so no state carries between cases.
            var fuse = new ImpactFuse();
            double time = 0, x = 0;
            // Each sample advances time and x by the gap, and speed is held constant over it.
            bool Feed(double speed, double gap, double engine) { time += gap; x += speed * gap; return fuse.Update(time, new(x, 0, 0), new(speed, 0, 0), engine, 0); }
            // For 1 s this is 61 samples at 50 m/s, none of which may fire.
            for (int i = 0; i <= seconds * 60; i++) Assert.False(Feed(50, 1 / 60.0, 30));
            return after.Select(s => Feed(s.Speed, s.Gap, s.Engine)).ToArray();
        }
        const double Tick = 1 / 60.0;
        // The first sudden stop fires; the next stop sample does not fire again.
        Assert.Equal([true, false], Fly(1, (0, Tick, 30), (0, Tick, 30)));
        // Half a second of flight is too short to arm the fuse.
        Assert.Equal([false], Fly(.5, (0, Tick, 30)));
        // A 0.2 s gap before the stop keeps the fuse from firing.
        Assert.Equal([false], Fly(1, (0, .2, 30)));
        // A NaN engine sample before the stop means neither sample fires.
        Assert.Equal([false, false], Fly(1, (50, Tick, double.NaN), (0, Tick, 30)));
        // Speeding up at what the engines can give is no impact.
        Assert.Equal([false, false, false], Fly(1, (50 + 100 * Tick, Tick, 100), (50 + 200 * Tick, Tick, 100), (50 + 300 * Tick, Tick, 100)));
    }
}
