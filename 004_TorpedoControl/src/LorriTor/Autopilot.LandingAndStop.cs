/*
 * Flies a grid's final descent onto a planet, tears down all autopilot activity, and runs
 * pre-flight checks on batteries, hydrogen tanks, gyroscopes, obstacles and terrain. Descend runs
 * once per control tick. It measures the clearance of the grid's lowest bounding-box point, checks
 * lift and braking thrust, tries to lock landing gear, and turns a target velocity into per-axis
 * thrust through AllocateThrust. It ends through Stop on touchdown or on any shortfall. Stop is
 * the shared teardown path: it clears subsystem state, releases gyros, zeroes thrust overrides,
 * turns dampeners back on and marks Status inactive.
 */
namespace LorriTor;

using System.Collections.Concurrent;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.ModAPI;
using SpaceEngineers.Game.ModAPI;
using VRage.Game;
using VRage.Game.Entity;
using VRage.ModAPI;
using VRageMath;
using IMyEntity = VRage.ModAPI.IMyEntity;
using SEMyPlanet = Sandbox.Game.Entities.MyPlanet;
using SEMyCubeGrid = Sandbox.Game.Entities.MyCubeGrid;
using ChargeMode = Sandbox.ModAPI.Ingame.ChargeMode;
using LandingGearMode = SpaceEngineers.Game.ModAPI.Ingame.LandingGearMode;

sealed partial class Autopilot : IDisposable
{
    /// <summary>
    /// Horizontal error and altitude are both measured from position. Every failure path calls Stop
    /// and returns without touching thrust.
    /// </summary>
    void Descend(Vector3D position)
    {
        Vector3D gravity = pilot.GetNaturalGravity();
        // Below 0.1 m/s² the ship is treated as having left the gravity well, so "up" could no
        // longer be derived reliably.
        if (gravity.Length() < .1)
        { Stop("Гравитация потеряна"); return; }
        Vector3D up = -Vector3D.Normalize(gravity);
        Vector3D horizontalError = landingPoint - position;
        // Removes the component along up, leaving only the horizontal miss. For example, an error
        // of (3,0,4) with up (0,0,1) becomes (3,0,0).
        horizontalError -= up * Vector3D.Dot(horizontalError, up);
        // The seated pilot sits above the assembly reference point.  Measure
        // the lowest physical volume, not the controller's vertical offset.
        Vector3D groundPoint = planet.GetClosestSurfacePointGlobal(ref position);
        BoundingBoxD worldBox = grid.PositionComp.WorldAABB;
        // Support distance of the AABB along up: the centre-to-position offset plus the half
        // extents projected onto up. For example, with up=(0,1,0), HalfExtents.Y=5 and position 2
        // m above centre, lowestOffset is 7.
        double lowestOffset = Vector3D.Dot(position - worldBox.Center, up) + Math.Abs(up.X) * worldBox.HalfExtents.X
            + Math.Abs(up.Y) * worldBox.HalfExtents.Y + Math.Abs(up.Z) * worldBox.HalfExtents.Z;
        // Clearance of the box's lowest point above the nearest surface point. It goes negative if
        // the box already dips into terrain.
        double altitude = Vector3D.Distance(position, groundPoint) - lowestOffset;
        double mass = pilot.CalculateShipMass().PhysicalMass;
        // Lift counts only working thrusters whose Forward axis points within about 45° of
        // straight down.
        double vertical = thrusters.Where(thruster => thruster.IsWorking && thruster.WorldMatrix.Forward.Dot(up) < -.7).Sum(thruster => thruster.MaxEffectiveThrust);
        // Never rise while gravity is being cancelled.  The margin leaves room
        // for planetary gravity increase and grid mass changes during descent.
        if (mass <= 0 || vertical < mass * gravity.Length() * 1.2)
        { Stop("Недостаточно подъёмной тяги для посадки"); return; }
        // Braking is the acceleration available along up. The descent is refused when it is under
        // 20% of local gravity.
        double brake = AvailableAcceleration(up, mass);
        if (brake < gravity.Length() * .2)
        { Stop("Недостаточно тормозной тяги для спуска"); return; }
        Vector3D shipVelocity = pilot.GetShipVelocities().LinearVelocity;
        // verticalSpeed is positive while moving down.
        double verticalSpeed = -Vector3D.Dot(shipVelocity, up); Status.Height = altitude; Status.Gravity = gravity.Length();
        Status.BrakeAcceleration = brake; Status.ForwardAcceleration = AvailableAcceleration(-up, mass);
        // PD profile, then reconcile with the thrusters actually present.  The
        // margin keeps the ship out of freefall and prevents thrust oscillation.
        Status.VerticalSpeed = verticalSpeed;
        // Only downward speed counts: v²/(2·0.7·brake) + 2.5·v + 0.5·g. For example, v=10, brake=5
        // and g=9.81 give about 14.3 + 25 + 4.9 ≈ 44.2 m.
        Status.BrakingDistance = Math.Max(0, verticalSpeed) * Math.Max(0, verticalSpeed) / (2 * brake * .7) + 2.5 * Math.Max(0, verticalSpeed) + .5 * gravity.Length();
        var gears = grid.GetFatBlocks().OfType<IMyLandingGear>().ToArray();
        // Lock attempts are throttled to one pass every 500 ms. Only working, enabled AutoLock
        // gears already in ReadyToLock are tried.
        if (DateTime.UtcNow >= nextGearLock)
        {
            nextGearLock = DateTime.UtcNow.AddMilliseconds(500);
            foreach (var gear in gears.Where(x => x.IsWorking && x.Enabled && x.AutoLock && x.LockMode == LandingGearMode.ReadyToLock))
                FlightActuation.Action(gear, "Lock", () => gear.ApplyAction("Lock"));
        }
        // A single locked gear completes the landing and marks the target visited.
        if (gears.Any(x => x.IsWorking && x.Enabled && x.LockMode == LandingGearMode.Locked))
        { Status.Visited = 1; Stop("Посадка завершена: шасси заблокированы"); return; }
        // AutoLock is the intended hover mode.  Requiring a Locked state made a
        // correctly touching but unlocked ship ignore controls at only 2 m.
        if (altitude <= 2 && !gears.Any(x => x.IsWorking && x.Enabled && x.AutoLock))
        { Stop("Зависание над поверхностью: завершите посадку вручную или используйте шасси"); return; }
        // The 3 s dwell is intentionally scoped to landing completion.  The
        // previous generic topple guard paused departure forever when current
        // local gravity disagreed with the computed landing-target vector.
        if (altitude < 2 && horizontalError.Length() < 2 && Status.Speed < .15)
        {
            // Starts the dwell timer on the first tick inside 2 m of altitude, 2 m of horizontal
            // error and under 0.15 speed. Any tick outside these limits resets it.
            if (touchdownSince == DateTime.MinValue) touchdownSince = DateTime.UtcNow;
            // Only 3 s of uninterrupted touchdown conditions end the landing this way.
            if (DateTime.UtcNow - touchdownSince > TimeSpan.FromSeconds(3)) { Stop("Касание поверхности; проверьте фиксацию шасси"); return; }
        }
        else touchdownSince = DateTime.MinValue;
        // The horizontal velocity target is 0.2 of the error per second, capped at 3 m/s. An 8 m
        // miss gives 1.6 m/s; a 20 m miss gives 4, clamped to 3.
        Vector3D horizontal = horizontalError * .2;
        if (horizontal.Length() > 3) horizontal = Vector3D.Normalize(horizontal) * 3;
        // Fast travel bounds its descent speed by the lower of the commanded speed and the game's
        // maximum linear velocity for this grid size.
        double plannedSpeed = command.FastTravel
            ? NavigationRules.FastDescentSpeed(altitude, brake, gravity.Length(), Math.Min(command.Speed, Sandbox.Game.Entities.Cube.MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum)))
            : NavigationRules.DescentSpeed(altitude);
        // Finish side translation before burning horizontal speed into a ground
        // screen.  Near the core/voxel surface, continued lateral thrust read as
        // "not arrived" and could trap the remaining 10 cm altitude gate.
        if (horizontalError.Length() > 10) plannedSpeed = 0;
        // Holds at zero while the horizontal miss exceeds 10 m, so altitude is kept until the ship
        // is nearly overhead.
        Status.PlannedSpeed = plannedSpeed;
        // The target velocity becomes the horizontal correction plus plannedSpeed straight down.
        horizontal -= up * plannedSpeed;
        // One-shot impulses allow several seconds of hover drift: a 2 s
        // buffer still had ~0.6 m/s velocity.  Acceleration can reverse every
        // tick, so control the final decimetres as an acceleration command.
        Vector3D desired = (horizontal - shipVelocity) * 0.8;
        // Positive means upward acceleration is wanted.
        double desiredVertical = Vector3D.Dot(desired, up);
        double capability = brake * 0.9;
        // Keep the vertical command weightless while allowing the
        // forward thruster group to reverse horizontal velocity.
        double forwardCapability = Math.Max(0, Status.ForwardAcceleration) * 0.9;
        // Upward demand is limited to 90% of braking acceleration and downward demand to 90% of
        // the down-pushing group. For example, with a demand of 6 and a brake of 5, the result
        // clamps to 4.5.
        double correction = Math.Clamp(desiredVertical, -forwardCapability, capability);
        // Compensate gravity and only the genuinely required residual error.
        // A fixed 50% cap left the hull below the SE flight gate after touchdown.
        Vector3D force = (desired + up * (correction - desiredVertical) - gravity) * mass;
        // All six grid directions are served, each by thrusters facing away from it, using the
        // same convention as the lift filter.
        Vector3D[] directions = [grid.WorldMatrix.Right, grid.WorldMatrix.Left, grid.WorldMatrix.Up, grid.WorldMatrix.Down, grid.WorldMatrix.Forward, grid.WorldMatrix.Backward];
        foreach (var axis in directions)
        {
            // Non-working thrusters stay in the set handed to AllocateThrust, but only working
            // ones count as available.
            var axisThrusters = thrusters.Where(thruster => thruster.WorldMatrix.Forward.Dot(axis) < -.7).ToArray();
            double available = axisThrusters.Where(thruster => thruster.IsWorking).Sum(thruster => thruster.MaxEffectiveThrust);
            // Negative projections become zero because the opposite direction receives that
            // demand, so only one side of each pair is asked for thrust.
            double required = Math.Max(0, force.Dot(axis));
            // A direction with no thrust is tolerated while its demand stays at or below 0.2 m/s²
            // worth of force.
            if (available <= 0 && required > mass * .2)
            { Stop("Недостаточно тяги по одной из осей"); return; }
            AllocateThrust(axisThrusters, required);
        }
        // Shows braking when descending more than 0.5 m/s faster than planned. Otherwise it shows
        // fast descent for FastTravel above 8 m, or final descent.
        Status.State = (verticalSpeed > plannedSpeed + .5 ? "Торможение при посадке" : command.FastTravel && altitude > 8 ? "Быстрый спуск" : "Финальное снижение")
            + " • запас до поверхности " + altitude.ToString("N1") + " м";
    }

    /// <summary>
    /// Only when stopTarget is set are weapons shut down first. Subsystem cleanup, gyro release and
    /// thrust reset follow on every call.
    /// </summary>
    public void Stop(string reason, bool stopTarget = false)
    {
        // Manual cancel and untrusted recovery intentionally disarm the weapon;
        // a trusted service restart leaves grid-owned tasks intact.
        if (stopTarget) StopShipWeapons(reason);
        CleanupFleet();
        CleanupPrinter(reason);
        CleanupWeldSupply();
        CleanupWelding();
        miningServiceActive = miningServiceResume = miningResumeAfterDock = false;
        serviceConnector = null; miningCyclePasses = 0;
        pendingDockLaunch = null; pendingDockConnector = null;
        CleanupMining();
        CleanupDocking();
        ReleaseGyros();
        if (modifiedThrust)
            foreach (var thruster in thrusters)
            {
                // Setting override to 0 hands thrust back to the game. Closed thrusters are
                // skipped, and an exception on one does not stop the rest from being reset.
                try { if (!thruster.Closed) FlightActuation.Set(thruster, "ThrustOverridePercentage", 0, value => thruster.ThrustOverridePercentage = value); } catch { }
            }
        // Dampeners are switched back on so the ship holds itself once overrides are gone.
        if (pilot != null) try { FlightActuation.Set(pilot, "DampenersOverride", true, value => pilot.DampenersOverride = value); } catch { }
        // The reason passed in becomes the displayed state, and the queued route is dropped.
        modifiedThrust = descending = approachingGravity = false; route.Clear(); Status.Active = false; Status.State = reason;
        // -1 marks the arrival estimate as unknown.
        Status.EstimatedArrivalSeconds = -1; Status.CoordinatesEtaSupported = false;
    }
    /// <summary>
    /// Weapons are stopped unconditionally here. FlightActuation.Reset sits in finally, so it runs
    /// even if either stop throws.
    /// </summary>
    public void Dispose() { try { StopShipWeapons("Управление вооружением отключено"); Stop("Автопилот выключен", false); } finally { FlightActuation.Reset(); } }
    /// <summary>
    /// Tanks count as hydrogen only when their subtype name contains "Hydrogen"; other gas tanks
    /// are excluded.
    /// </summary>
    static IMyGasTank[] HydrogenTanks(MyCubeGrid ship) => [.. ship.GetFatBlocks().OfType<IMyGasTank>().Where(t => t.BlockDefinition.SubtypeName.Contains("Hydrogen"))];

    /// <summary>
    /// Fills Status counts and percentages from (stored, capacity) pairs; a tank's stored amount is
    /// FilledRatio·Capacity.
    /// </summary>
    void CaptureResources(MyCubeGrid ship)
    {
        var batteries = ship.GetFatBlocks().OfType<IMyBatteryBlock>().ToArray();
        var tanks = HydrogenTanks(ship);
        Status.Batteries = batteries.Length; Status.HydrogenTanks = tanks.Length;
        Status.BatteryPercent = NavigationRules.ResourcePercent(batteries.Select(b => ((double)b.CurrentStoredPower, (double)b.MaxStoredPower)));
        Status.HydrogenPercent = NavigationRules.ResourcePercent(tanks.Select(t => (t.FilledRatio * t.Capacity, (double)t.Capacity)));
    }
    void UpdateResourceSummary(MyCubeGrid ship)
    {
        // Without a ship, the summary is zeroed rather than left stale.
        if (ship == null) { Status.Batteries = Status.HydrogenTanks = 0; Status.BatteryPercent = Status.HydrogenPercent = 0; return; }
        // Results are cached for 1 s per grid, and switching grids forces an immediate refresh.
        if (resourceGrid == ship.EntityId && DateTime.UtcNow < nextResources) return;
        CaptureResources(ship); resourceGrid = ship.EntityId; nextResources = DateTime.UtcNow.AddSeconds(1);
    }

    void CheckDepartureResources(AutopilotCommand request)
    {
        // Refuses a launch by throwing, so the caller must let the exception abort the start.
        var batteries = grid.GetFatBlocks().OfType<IMyBatteryBlock>().ToArray();
        var tanks = HydrogenTanks(grid);
        // Refuse departure when any battery or hydrogen tank lacks terminal access.
        if (batteries.Any(b => !b.HasPlayerAccess(Sandbox.Game.World.MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)) ||
                tanks.Any(t => !t.HasPlayerAccess(Sandbox.Game.World.MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)))
            throw new Exception("Нет доступа к батареям или водородным бакам корабля");
        // Fresh values are read here, bypassing the one-second cache.
        CaptureResources(grid);
        // The 1e-6 tolerance lets a reading that rounds to the threshold pass. A grid without
        // batteries never fails this test.
        bool lowBattery = batteries.Length > 0 && Status.BatteryPercent + 1e-6 < request.MinimumBatteryPercent;
        bool lowHydrogen = tanks.Length > 0 && Status.HydrogenPercent + 1e-6 < request.MinimumHydrogenPercent;
        var lowResources = new List<string>();
        // A low level switches to recharge or stockpile and then throws, so the pilot relaunches
        // after refilling.
        if (lowBattery)
        {
            // Auto recharge is a recoverable pre-launch state, unlike the
            // destructive weapon/task shutdown used by mid-route failures.
            foreach (var battery in batteries)
            {
                FlightActuation.Set(battery, "Enabled", true, value => battery.Enabled = value);
                FlightActuation.Set(battery, "ChargeMode", ChargeMode.Recharge, value => battery.ChargeMode = value);
            }
            lowResources.Add("заряд батарей " + Status.BatteryPercent.ToString("N1") + "% < " + request.MinimumBatteryPercent.ToString("N1") + "% — включена зарядка");
        }
        if (lowHydrogen)
        {
            foreach (var tank in tanks)
            {
                FlightActuation.Set(tank, "Enabled", true, value => tank.Enabled = value);
                FlightActuation.Set(tank, "Stockpile", true, value => tank.Stockpile = value);
            }
            lowResources.Add("водород " + Status.HydrogenPercent.ToString("N1") + "% < " + request.MinimumHydrogenPercent.ToString("N1") + "% — включено наполнение баков");
        }
        if (lowResources.Count > 0)
            throw new Exception("Вылет отменён: " + string.Join("; ", lowResources) + ". После пополнения нажмите ЗАПУСК.");
        // Once both checks pass, only batteries left in Recharge return to Auto.
        foreach (var battery in batteries.Where(b => b.ChargeMode == ChargeMode.Recharge))
            FlightActuation.Set(battery, "ChargeMode", ChargeMode.Auto, value => battery.ChargeMode = value);
        // Stockpile is cleared on every tank so the tanks can supply gas again in flight.
        foreach (var tank in tanks)
            FlightActuation.Set(tank, "Stockpile", false, value => tank.Stockpile = value);
    }

    /// <summary>
    /// Needs at least one enabled, working gyro, and every such gyro must be accessible; otherwise
    /// it throws before changing anything.
    /// </summary>
    void PrepareGyros()
    {
        var enabled = grid.GetFatBlocks().OfType<IMyGyro>().Where(g => g.IsWorking && g.Enabled).ToArray();
        if (enabled.Length == 0) throw new InvalidOperationException("Нет включённого рабочего гироскопа");
        var inaccessible = enabled.FirstOrDefault(g => !g.HasPlayerAccess(Sandbox.Game.World.MySession.Static.LocalPlayerId,
            VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership));
        if (inaccessible != null) throw new InvalidOperationException("Нет доступа к гироскопу «" + inaccessible.CustomName + "»");
        // Any previously held gyros are released before the list is replaced.
        ReleaseGyros();
        gyros.Clear(); gyros.AddRange(enabled); controllingGyros = true;
        foreach (var gyro in gyros)
        {
            FlightActuation.Set(gyro, "GyroOverride", false, value => gyro.GyroOverride = value);
            // Writes Roll first, then Yaw, then Pitch, each taking the previous Set result as its
            // value.
            FlightActuation.Set(gyro, "Pitch", FlightActuation.Set(gyro, "Yaw", FlightActuation.Set(gyro, "Roll", 0, value => gyro.Roll = value), value => gyro.Yaw = value), value => gyro.Pitch = value);
        }
    }
    void ReleaseGyros()
    {
        // Does nothing unless PrepareGyros took control.
        if (!controllingGyros) return;
        foreach (var gyro in gyros.Where(g => !g.Closed))
        {
            try
            {
                // Rates are zeroed before the override is dropped, the reverse of PrepareGyros.
                // Errors are swallowed so each remaining gyro is still released.
                FlightActuation.Set(gyro, "Pitch", FlightActuation.Set(gyro, "Yaw", FlightActuation.Set(gyro, "Roll", 0, value => gyro.Roll = value), value => gyro.Yaw = value), value => gyro.Pitch = value);
                FlightActuation.Set(gyro, "GyroOverride", false, value => gyro.GyroOverride = value);
            }
            catch { }
        }
        controllingGyros = false;
    }
    void ScanObstacles()
    {
        obstacles.Clear(); obstacleNames.Clear(); var origin = pilot.GetPosition();
        // Adds the pilot's offset from the grid's volume centre so a sphere around the pilot
        // encloses the whole grid. For example, radius 20 plus offset 5 gives 25.
        double shipRadius = grid.PositionComp.WorldVolume.Radius + Vector3D.Distance(origin, grid.PositionComp.WorldVolume.Center);
        foreach (MyEntity entity in MyEntities.GetEntities())
        {
            // Planets are left to TerrainClear, and the grid never counts itself.
            if (entity.Closed || entity.MarkedForClose || entity == grid || entity is MyPlanet) continue;
            if (entity is MyCubeGrid other)
            {
                // Grids without physics, and grids physically linked to this one, are not
                // obstacles.
                if (other.Physics == null || grid.IsConnectedTo(other, VRage.Game.ModAPI.GridLinkTypeEnum.Physical)) continue;
                var box = other.PositionComp.WorldAABB;
                // Moving grids are padded by 3 s of their current speed.
                double margin = (other.Physics?.LinearVelocity.Length() ?? 0) * 3;
                obstacles.Add(DirectNavigation.ClearanceBounds(box, shipRadius, margin, origin, destination));
                obstacleNames.Add("корабль/база «" + other.DisplayName + "»");
            }
            else if (entity is MyVoxelMap voxel && voxel.RootVoxel == voxel)
            {
                obstacles.Add(DirectNavigation.ClearanceBounds(voxel.PositionComp.WorldAABB, shipRadius, 0, origin, destination));
                obstacleNames.Add("астероид «" + voxel.StorageName + "»");
            }
        }
        // The caller can use this to rescan at most every 250 ms.
        nextObstacles = DateTime.UtcNow.AddMilliseconds(250);
    }
    bool TerrainClear(Vector3D from, Vector3D to)
    {
        // Terrain must stay at least the grid's radius plus 30 m below every sample.
        double clearance = grid.PositionComp.WorldVolume.Radius + 30;
        foreach (var planet in MyEntities.GetEntities().OfType<SEMyPlanet>())
            for (int step = (int)Math.Clamp(Vector3D.Distance(from, to) / 100 + 1, 2, 256), i = 0; i <= step; i++)
            {
                var point = Vector3D.Lerp(from, to, (double)i / step);
                var closest = planet.GetClosestSurfacePointGlobal(ref point);
                // Compares each sample's distance from the planet centre with the nearest surface
                // point's distance, returning false at the first sample that is too low.
                if ((point - planet.PositionComp.GetPosition()).Length() - (closest - planet.PositionComp.GetPosition()).Length() < clearance) return false;
            }
        return true;
    }
}
