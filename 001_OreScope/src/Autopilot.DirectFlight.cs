/*
 * Direct flight for the autopilot: stopping and resetting all shared state, checking batteries and
 * hydrogen before departure, taking over and releasing gyros, scanning nearby grids and asteroids
 * as boxes, building a waypoint queue around those boxes and planet terrain, and steering along it
 * each tick. BuildDirectRoute fills directPath and climbPoint, DirectUpdate consumes directPath,
 * rescans obstacles every 250 ms and turns a planned speed into thrust through ApplyDirectForce
 * and into turn rates on the gyros. PrepareGyros must run before DirectUpdate so the gyros list is
 * filled. Stop undoes everything those steps set: thrust overrides, dampeners, gyro overrides, the
 * route and Status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Gui;
using Sandbox.Game.GameSystems;
using Sandbox.Game.GameSystems.Trading;
using Sandbox.Game.Localization;
using Sandbox.Game.SessionComponents;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Sandbox.ModAPI.Interfaces;
using Sandbox.Definitions;
using VRage;
using VRage.Network;
using VRageMath;

namespace OreScope;

internal sealed partial class Autopilot : IDisposable
{
    /// <summary>
    /// Calls the cleanup of each sub-mode, clears service and pending dock state, and then returns
    /// gyros and thrusters to the player; reason becomes Status.State.
    /// </summary>
    public void Stop(string reason)
    {
        CleanupFleet();
        CleanupPrinter(reason);
        CleanupWeldSupply();
        CleanupWelding();
        miningServiceActive = miningServiceResume = miningResumeAfterDock = false;
        serviceConnector = null;
        miningCyclePasses = 0;
        pendingDockLaunch = null;
        pendingDockConnector = null;
        CleanupMining();
        CleanupDocking();
        ReleaseGyros();
        // Thrusters are cleared only when ApplyDirectForce has set overrides. Each block has its
        // own try/catch, so a removed or failing block does not leave the rest overridden.
        if (modifiedThrust)
        {
            foreach (var thrust in thrusters)
            {
                try
                {
                    if (!thrust.Closed)
                    {
                        thrust.ThrustOverridePercentage = 0;
                    }
                }
                catch
                {
                }
            }
        }

        // ApplyDirectForce turns dampeners off, so they are switched back on here.
        if (pilot != null)
        {
            try
            {
                pilot.DampenersOverride = true;
            }
            catch
            {
            }
        }

        modifiedThrust = descending = approachingGravity = false;
        route.Clear();
        Status.Active = false;
        Status.State = reason;
        // -1 means no estimate, the same value DirectUpdate writes when no ETA can be computed.
        Status.EstimatedArrivalSeconds = -1;
        Status.CoordinatesEtaSupported = false;
    }

    /// <summary>
    /// Disposing mid-flight goes through Stop, so thrust and gyro overrides are released as well.
    /// </summary>
    public void Dispose() => Stop("Автопилот выключен");

    /// <summary>
    /// Tanks count as hydrogen tanks only when their subtype name contains "Hydrogen", compared
    /// case-insensitively, so other gas tanks are left out.
    /// </summary>
    private static IMyGasTank[] HydrogenTanks(MyCubeGrid ship) =>
        [.. ship.GetFatBlocks().OfType<IMyGasTank>().Where(tank => tank.BlockDefinition.Id.SubtypeName.Contains("Hydrogen", StringComparison.OrdinalIgnoreCase))];

    /// <summary>
    /// Each block is passed to NavigationRules.ResourcePercent as a (stored, maximum) pair; for a
    /// tank the stored amount is FilledRatio × Capacity, e.g. 0.5 × 100000 gives (50000, 100000).
    /// </summary>
    private void CaptureResources(MyCubeGrid ship)
    {
        var batteries = ship.GetFatBlocks().OfType<IMyBatteryBlock>().ToArray();
        var tanks = HydrogenTanks(ship);
        Status.Batteries = batteries.Length;
        Status.HydrogenTanks = tanks.Length;
        Status.BatteryPercent = NavigationRules.ResourcePercent(batteries.Select(b => ((double)b.CurrentStoredPower, (double)b.MaxStoredPower)));
        Status.HydrogenPercent = NavigationRules.ResourcePercent(tanks.Select(t => (t.FilledRatio * t.Capacity, (double)t.Capacity)));
    }

    /// <summary>
    /// Resources are recaptured at once when the grid changes and otherwise at most once per
    /// second; a null ship zeroes the summary.
    /// </summary>
    private void UpdateResourceSummary(MyCubeGrid? ship)
    {
        if (ship == null)
        {
            Status.Batteries = Status.HydrogenTanks = 0;
            Status.BatteryPercent = Status.HydrogenPercent = 0;
            return;
        }
        if (resourceGrid != ship.EntityId || DateTime.UtcNow >= nextResources)
        {
            CaptureResources(ship);
            resourceGrid = ship.EntityId;
            nextResources = DateTime.UtcNow.AddSeconds(1);
        }
    }

    /// <summary>
    /// Pre-departure check. It throws if the local player lacks access to any battery or hydrogen
    /// tank. If a level is below the command minimum, it starts recharging or stockpiling and
    /// throws to cancel the launch, naming every shortfall.
    /// </summary>
    private void CheckDepartureResources(AutopilotCommand request)
    {
        var batteries = grid!.GetFatBlocks().OfType<IMyBatteryBlock>().ToArray();
        var tanks = HydrogenTanks(grid!);
        if (batteries.Any(b => !b.HasPlayerAccess(MySession.Static.LocalPlayerId)) ||
            tanks.Any(t => !t.HasPlayerAccess(MySession.Static.LocalPlayerId)))
        {
            throw new Exception("Нет доступа к батареям или водородным бакам корабля");
        }
        CaptureResources(grid!);
        // A level counts as low only when the ship has blocks of that kind. The 0.000001 margin
        // lets a value a hair under the minimum pass: 49.9999999 + 0.000001 is not below 50.
        bool lowElectricity = batteries.Length > 0 && Status.BatteryPercent + 0.000001 < request.MinimumBatteryPercent;
        bool lowHydrogen = tanks.Length > 0 && Status.HydrogenPercent + 0.000001 < request.MinimumHydrogenPercent;
        List<string> started = [];
        if (lowElectricity)
        {
            foreach (var battery in batteries)
            {
                battery.Enabled = true;
                battery.ChargeMode = Sandbox.ModAPI.Ingame.ChargeMode.Recharge;
            }
            started.Add("заряд батарей " + Status.BatteryPercent.ToString("N1") + "% < " + request.MinimumBatteryPercent.ToString("N1") + "% — включена зарядка");
        }
        if (lowHydrogen)
        {
            foreach (var tank in tanks)
            {
                tank.Enabled = true;
                tank.Stockpile = true;
            }
            started.Add("водород " + Status.HydrogenPercent.ToString("N1") + "% < " + request.MinimumHydrogenPercent.ToString("N1") + "% — включено наполнение баков");
        }
        if (started.Count > 0)
        {
            throw new Exception("Вылет отменён: " + string.Join("; ", started) + ". После пополнения нажмите ЗАПУСК.");
        }
        // This is reached only when both levels are fine. Every battery left in Recharge, whoever
        // set it, goes back to Auto, and tanks stop stockpiling so they can feed the flight.
        foreach (var battery in batteries.Where(b => b.ChargeMode == Sandbox.ModAPI.Ingame.ChargeMode.Recharge))
        {
            battery.ChargeMode = Sandbox.ModAPI.Ingame.ChargeMode.Auto;
        }
        foreach (var tank in tanks)
        {
            tank.Stockpile = false;
        }
    }

    /// <summary>
    /// Only gyros that are working and enabled are taken. It throws if there are none or if any of
    /// them lacks player access. Overrides start off and at zero; DirectUpdate switches them on.
    /// </summary>
    private void PrepareGyros()
    {
        var available = grid!.GetFatBlocks().OfType<IMyGyro>()
            .Where(g => g.IsWorking && g.Enabled).ToArray();
        if (available.Length == 0)
        {
            throw new InvalidOperationException("Нет включённого рабочего гироскопа");
        }
        var blocked = available.FirstOrDefault(g => !g.HasPlayerAccess(MySession.Static.LocalPlayerId));
        if (blocked != null)
        {
            throw new InvalidOperationException("Нет доступа к гироскопу «" + blocked.CustomName + "»");
        }
        // Old overrides are released while the previous list is still held, before it is replaced.
        ReleaseGyros();
        gyros.Clear();
        gyros.AddRange(available);
        controllingGyros = true;
        foreach (var gyro in gyros)
        {
            gyro.GyroOverride = false;
            gyro.Yaw = gyro.Roll = gyro.Pitch = 0;
        }
    }

    /// <summary>
    /// Does nothing unless controllingGyros is set. Rates are zeroed before override is turned off,
    /// and each gyro is handled inside its own try/catch.
    /// </summary>
    private void ReleaseGyros()
    {
        if (!controllingGyros)
        {
            return;
        }
        foreach (var gyro in gyros)
        {
            try
            {
                if (!gyro.Closed)
                {
                    gyro.Yaw = gyro.Roll = gyro.Pitch = 0;
                    gyro.GyroOverride = false;
                }
            }
            catch
            {
            }
        }
        controllingGyros = false;
    }

    /// <summary>
    /// Rebuilds obstacles and obstacleNames as parallel lists, so index i names box i;
    /// BuildDirectRoute relies on this when it reports a blocked point.
    /// </summary>
    private void ScanObstacles()
    {
        obstacles.Clear();
        obstacleNames.Clear();
        var position = pilot!.GetPosition();
        // Boxes are tested against the pilot position, so the margin is the hull radius plus the
        // pilot's offset from the grid centre. With radius 20 m and the pilot 5 m off centre, the
        // margin is 25 m.
        double reserve = grid!.PositionComp.WorldVolume.Radius + Vector3D.Distance(position, grid.PositionComp.WorldVolume.Center);
        foreach (var entity in MyEntities.GetEntities())
        {
            // Planets are skipped here because TerrainClear handles them.
            if (entity.Closed || entity.MarkedForClose || entity == grid || entity is MyPlanet)
            {
                continue;
            }
            if (entity is MyCubeGrid other)
            {
                // Grids without physics and grids physically connected to this ship, such as a
                // docked base, are not obstacles. A moving grid gets an extra margin of its speed
                // × 3.
                if (other.Physics != null && !grid.IsConnectedTo(other, VRage.Game.ModAPI.GridLinkTypeEnum.Physical))
                {
                    var bounds = other.PositionComp.WorldAABB;
                    float otherSpeed = other.Physics?.LinearVelocity.Length() ?? 0f;
                    var clearance = DirectNavigation.ClearanceBounds(
                        bounds, reserve, otherSpeed * 3f, position, destination);
                    obstacles.Add(clearance);
                    obstacleNames.Add("корабль/база «" + other.DisplayName + "»");
                }
                continue;
            }
            // Only root voxel maps are added, so each asteroid gives one box.
            if (entity is MyVoxelMap voxel && voxel.RootVoxel == voxel)
            {
                var bounds = DirectNavigation.ClearanceBounds(
                    voxel.PositionComp.WorldAABB, reserve, 0, position, destination);
                obstacles.Add(bounds);
                obstacleNames.Add("астероид «" + voxel.StorageName + "»");
            }
        }
        nextObstacles = DateTime.UtcNow.AddMilliseconds(250);
    }

    /// <summary>
    /// Returns false if any sampled point of the segment lies closer than hull radius + 30 m to the
    /// closest surface point of any planet. Height is the difference between the distances of the
    /// point and of the surface point from the planet centre.
    /// </summary>
    private bool TerrainClear(VRageMath.Vector3D from, VRageMath.Vector3D to)
    {
        double reserve = grid!.PositionComp.WorldVolume.Radius + 30;
        foreach (var planet in MyEntities.GetEntities().OfType<MyPlanet>())
        {
            // About one sample per 100 m, clamped to 2..256; the loop checks samples + 1 points,
            // including both ends. A 1000 m segment gives 11 intervals, or 12 points about 91 m
            // apart.
            int samples = (int)Math.Clamp(Vector3D.Distance(from, to) / 100 + 1, 2, 256);
            for (int sample = 0; sample <= samples; sample++)
            {
                var point = Vector3D.Lerp(from, to, sample / (double)samples);
                var surface = planet.GetClosestSurfacePointGlobal(ref point);
                if ((point - planet.PositionComp.GetPosition()).Length() - (surface - planet.PositionComp.GetPosition()).Length() < reserve)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Clears directPath and then fills it. It throws if the start or the destination lies inside
    /// any clearance box. If the straight line meets terrain, it plans a climb and an arc around
    /// the planet nearest the start before going on to the destination.
    /// </summary>
    private void BuildDirectRoute(VRageMath.Vector3D from, VRageMath.Vector3D to)
    {
        directPath.Clear();
        terrainThreat = false;
        ScanObstacles();
        for (int i = 0; i < obstacles.Count; i++)
        {
            if (obstacles[i].Contains(from) != VRageMath.ContainmentType.Disjoint)
            {
                throw new InvalidOperationException("Начальная точка слишком близко к объекту: " + obstacleNames[i] + ". Габариты корабля не позволяют построить свободный выход.");
            }
            if (obstacles[i].Contains(to) != VRageMath.ContainmentType.Disjoint)
            {
                throw new InvalidOperationException("Точка назначения слишком близко к объекту: " + obstacleNames[i] + ". Задайте GPS дальше от него.");
            }
        }
        var terrain = new List<VRageMath.Vector3D>();
        if (!TerrainClear(from, to))
        {
            var planet = MyEntities.GetEntities().OfType<MyPlanet>()
                .OrderBy(p => Vector3D.DistanceSquared(p.PositionComp.GetPosition(), from))
                .FirstOrDefault();
            if (planet == null)
            {
                throw new InvalidOperationException("Рельеф перекрывает маршрут");
            }
            VRageMath.Vector3D center = planet.PositionComp.GetPosition();
            VRageMath.Vector3D fromDirection = Vector3D.Normalize(from - center);
            VRageMath.Vector3D toDirection = Vector3D.Normalize(to - center);
            // angle is the arc between the start and end directions seen from the planet centre.
            // side is the part of toDirection perpendicular to fromDirection, so the two make a
            // plane for the arc.
            double angle = Math.Acos(Math.Clamp(Vector3D.Dot(fromDirection, toDirection), -1, 1));
            VRageMath.Vector3D side = toDirection - fromDirection * Vector3D.Dot(fromDirection, toDirection);
            // When the start and end directions are parallel or opposite, side vanishes and any
            // perpendicular vector is used.
            if (side.LengthSquared() < 1e-8)
            {
                side = Vector3D.CalculatePerpendicularVector(fromDirection);
            }
            else
            {
                side.Normalize();
            }
            // The arc stays at least 1000 m plus the hull radius above the planet's maximum
            // radius, and at the start or end height if either is higher.
            double radius = Math.Max(planet.MaximumRadius + grid!.PositionComp.WorldVolume.Radius + 1000, Math.Max((from - center).Length(), (to - center).Length()));
            // Roughly 0.05 rad per segment: a 1 rad arc gives 20 segments, so 21 points including
            // the climb point.
            int segments = Math.Max(1, (int)Math.Ceiling(angle / 0.05));
            terrain.Add(center + fromDirection * radius);
            for (int segment = 1; segment <= segments; segment++)
            {
                terrain.Add(center + (fromDirection * Math.Cos(angle * segment / segments) + side * Math.Sin(angle * segment / segments)) * radius);
            }
        }
        terrain.Add(to);
        // climbPoint is set only when an arc was planned. DirectUpdate compares the current
        // waypoint with it to skip terrain checks on the climb.
        climbPoint = terrain.Count > 1 ? terrain[0] : null;
        var current = from;
        foreach (var target in terrain)
        {
            // Only boxes within 2000 m of the segment's bounding box are passed to the router.
            var corridor = new VRageMath.BoundingBoxD(Vector3D.Min(current, target), Vector3D.Max(current, target));
            corridor.Inflate(2000);
            var segmentObstacles = obstacles.Where(b => b.Intersects(corridor)).ToArray();
            foreach (var waypoint in DirectNavigation.Route(current, target, segmentObstacles))
            {
                // Every detour waypoint is rechecked against terrain, since the router only sees
                // boxes.
                // The climb straight up from the start is exempt, since the start itself may sit on
                // the surface.
                if (!(terrain.Count > 1 && current == from && target == terrain[0]) && !TerrainClear(current, waypoint))
                {
                    throw new InvalidOperationException("Обход препятствия пересекает рельеф планеты");
                }
                directPath.Enqueue(waypoint);
                current = waypoint;
            }
        }
    }

    /// <summary>
    /// Runs once per tick while flying. An empty path only brakes to zero velocity.
    /// </summary>
    private void DirectUpdate(VRageMath.Vector3D position, VRageMath.Vector3D velocity)
    {
        if (command.Mode == AutopilotMode.Coordinates)
        {
            Status.EstimatedArrivalSeconds = -1;
        }
        if (directPath.Count == 0)
        {
            ApplyDirectForce(-velocity * 1.2);
            return;
        }
        bool rescan = DateTime.UtcNow >= nextObstacles;
        if (rescan)
        {
            ScanObstacles();
        }
        double mass = pilot!.CalculateShipMass().PhysicalMass;
        // Flight stops if mass is not positive or no usable gyro is left.
        if (mass <= 0 || !gyros.Any(g => !g.Closed && g.IsWorking && g.Enabled))
        {
            Stop("Потеря массы или гироскопов");
            return;
        }
        var waypoint = directPath.Peek();
        var toWaypoint = waypoint - position;
        double waypointDistance = toWaypoint.Length();
        // A waypoint is dropped only when the ship is within 4 m of it and slower than 1 m/s. The
        // last waypoint is never dropped, so the ship keeps holding it.
        if (waypointDistance < 4 && velocity.Length() < 1 && directPath.Count > 1)
        {
            directPath.Dequeue();
            lastProgress = DateTime.UtcNow;
            waypoint = directPath.Peek();
            toWaypoint = waypoint - position;
            waypointDistance = toWaypoint.Length();
        }
        // Unit heading to the waypoint; when the ship sits on the point, the pilot's forward
        // vector is used instead.
        var toDestination = waypointDistance > 0.01 ? toWaypoint / waypointDistance : pilot.WorldMatrix.Forward;

        // Braking capacity is measured against the velocity, or against the heading when the ship
        // moves slower than 1 m/s.
        double maximumAcceleration = AvailableAcceleration(velocity.LengthSquared() > 1 ? -Vector3D.Normalize(velocity)
            : -toDestination, mass);
        if (command.Mode is AutopilotMode.Landing or AutopilotMode.Coordinates || dockingActive)
        {
            // Available deceleration changes with gravity along the braking path, so sample it
            // at several points ahead and keep the lowest value.
            if (maximumAcceleration > 0.001)
            {
                VRageMath.Vector3D brakeDirection = velocity.LengthSquared() > 1 ? Vector3D.Normalize(velocity) : toDestination;
                // Estimated braking distance is v²/(2·a·0.65) + 2.5·v + 1000, capped at the
                // waypoint distance. With v = 100 and a = 10 it is about 769 + 250 + 1000 = 2019
                // m, so gravity is sampled at about 505, 1010, 1515 and 2019 m ahead.
                double brakingDistanceEstimate = Math.Min(waypointDistance, velocity.LengthSquared() / (2 * maximumAcceleration * 0.65)
                    + velocity.Length() * 2.5 + 1000);
                // Artificial gravity is taken as constant along the path; only natural gravity is
                // sampled at the points ahead.
                VRageMath.Vector3D artificialGravity = pilot.GetTotalGravity() - pilot.GetNaturalGravity();
                for (int step = 1; step <= 4; step++)
                {
                    var sample = MyGravityProviderSystem.CalculateNaturalGravityInPoint(
                        position + brakeDirection * (brakingDistanceEstimate * step / 4)) + artificialGravity;
                    maximumAcceleration = Math.Min(maximumAcceleration, AvailableAcceleration(-brakeDirection, mass, sample));
                }
            }
        }
        Status.BrakeAcceleration = maximumAcceleration;
        Status.ForwardAcceleration = AvailableAcceleration(toDestination, mass);
        double speed = velocity.Length();
        // Reported braking distance uses the same 0.65 safety factor without the 1000 m pad; it is
        // -1 when braking capacity is negligible.
        Status.BrakingDistance = maximumAcceleration > 0.001 ? speed * speed / (2 * maximumAcceleration * 0.65) + speed * 2.5 : -1;
        Status.WorldSpeedLimit = MyGridPhysics.GetShipMaxLinearVelocity(grid!.GridSizeEnum);
        // The cruise limit is the command speed capped by the world speed limit, and further
        // capped at 30 m/s unless FastTravel is set.
        double cruiseLimit = Math.Min(command.Speed, Status.WorldSpeedLimit);
        if (!command.FastTravel)
        {
            cruiseLimit = Math.Min(cruiseLimit, 30);
        }
        if (cruiseLimit < 1 || maximumAcceleration < 0.01)
        {
            Stop("Недостаточная тормозная тяга или ограничение скорости мира");
            return;
        }
        // The final waypoint of a coordinates flight is held to within 1 m; every other case
        // allows 4 m.
        double closeLimit = command.Mode == AutopilotMode.Coordinates && directPath.Count == 1 ? 1 : 4;
        double plannedSpeed = NavigationRules.DirectSpeed(waypointDistance, maximumAcceleration, cruiseLimit, closeLimit);
        // Do not follow a cruise plan through rock.
        VRageMath.Vector3D aheadPoint = speed > 0.1
            ? position + Vector3D.Normalize(velocity) * Math.Min(Status.BrakingDistance + 50, Math.Max(0, waypointDistance - 2))
            : position;
        // The path counts as blocked if any box cuts either the line to the waypoint or the
        // look-ahead line. That line runs along the current velocity for the braking distance + 50
        // m, but stops 2 m short of the waypoint.
        bool hitPath = obstacles.Any(bounds =>
            DirectNavigation.Blocked(position, waypoint, bounds) ||
            DirectNavigation.Blocked(position, aheadPoint, bounds));
        // While blocked, the target speed is zero. Below 0.5 m/s the ship brakes and the route is
        // rebuilt from its current position; BuildDirectRoute throws if that position or the
        // destination is inside a box.
        if (hitPath)
        {
            plannedSpeed = 0;
            if (speed < 0.5)
            {
                ApplyDirectForce(-velocity * 1.2);
                // ApplyDirectForce may have called Stop, which ends the update.
                if (!Status.Active)
                {
                    return;
                }
                // Once nearly stopped, rebuild the route around the obstacle.
                Status.State = "Перестроение маршрута для облёта препятствия";
                BuildDirectRoute(position, destination);
                return;
            }
        }
        if (rescan)
        {
            // Terrain is rechecked only on rescan ticks, every 250 ms, and terrainThreat keeps its
            // value in between. The climb from the start is not checked, as in BuildDirectRoute.
            terrainThreat = waypoint != climbPoint && !TerrainClear(position, aheadPoint);
        }
        if (terrainThreat)
        {
            plannedSpeed = 0;
        }
        // The ETA is computed only for coordinates flights with a clear path. It sums
        // NavigationRules.TravelSeconds over each leg plus 4.5 s per waypoint. Only the first leg
        // starts at the current velocity projected on the leg; later legs start from rest, since
        // waypoints advance below 1 m/s.
        if (command.Mode == AutopilotMode.Coordinates && !hitPath && !terrainThreat)
        {
            double arrival = 0;
            VRageMath.Vector3D predictedPosition = position;
            bool first = true;
            foreach (var point in directPath)
            {
                var leg = point - predictedPosition;
                double distance = leg.Length();
                VRageMath.Vector3D direction = distance > 0.001 ? leg / distance : toDestination;
                double pairAcceleration = AvailableAcceleration(direction, mass) * 0.65;
                double opposingAcceleration = Math.Min(maximumAcceleration, AvailableAcceleration(-direction, mass)) * 0.65;
                double initialSpeed = first ? Vector3D.Dot(velocity, direction) : 0;
                double estimate = NavigationRules.TravelSeconds(Math.Max(0, distance - 1), initialSpeed, cruiseLimit, pairAcceleration, opposingAcceleration);
                // One leg without a valid estimate makes the whole ETA -1.
                if (estimate < 0 || !double.IsFinite(estimate))
                {
                    arrival = -1;
                    break;
                }
                arrival += estimate + 4.5;
                predictedPosition = point;
                first = false;
            }
            Status.EstimatedArrivalSeconds = arrival;
        }
        Status.PlannedSpeed = plannedSpeed;
        // An obstacle or terrain warning takes priority in the status text, then an intermediate
        // waypoint, then braking, then plain flight.
        Status.State = hitPath || terrainThreat ? "Торможение перед препятствием"
            : directPath.Count > 1 ? "Обход препятствия / промежуточная точка"
            : plannedSpeed < speed - 1 ? "Торможение к цели" : "Самостоятельный перелёт";
        if (command.Mode == AutopilotMode.Landing)
        {
            Status.Gravity = pilot.GetNaturalGravity().Length();
            Status.State = (approachingGravity ? "Перелёт к гравитации планеты" : "Подход над GPS посадки") + " • " + Status.State;
        }
        if (command.Mode == AutopilotMode.Coordinates)
        {
            Status.State = "Полёт к координатам • " + Status.State;
        }
        // Inside the close limit the target speed is zero, so the force only holds the point.
        if (waypointDistance < closeLimit)
        {
            plannedSpeed = 0;
        }

        var targetVelocity = toDestination * plannedSpeed;
        // The velocity error is scaled by 1.2: with a target of 10 m/s and a current speed of 5
        // m/s along the heading, 6 m/s² is requested.
        ApplyDirectForce((targetVelocity - velocity) * 1.2);
        // The update ends if ApplyDirectForce has stopped the autopilot.
        if (!Status.Active)
        {
            return;
        }

        // Point the nose at the heading and keep the grid upright in gravity.
        controllingGyros = true;
        // No heading turn within 10 m of the waypoint, so the nose does not swing around as the
        // point passes under it.
        var turnRate = waypointDistance > 10 ? DirectNavigation.TurnRate(pilot.WorldMatrix.Forward, toDestination)
            : VRageMath.Vector3D.Zero;
        var gravity = pilot.GetNaturalGravity();
        // In natural gravity the cross product of ship up and the sky direction measures tilt.
        // Only its part along the heading is kept, so the correction rolls the ship about its
        // nose, with a gain of 0.5.
        if (gravity.LengthSquared() > 0.01)
        {
            var gravityDirection = -Vector3D.Normalize(gravity);
            var alignment = Vector3D.Cross(pilot.WorldMatrix.Up, gravityDirection);
            turnRate += toDestination * Vector3D.Dot(alignment, toDestination) * 0.5;
        }
        // The turn-rate vector is limited to a length of 0.5.
        if (turnRate.Length() > 0.5)
        {
            turnRate = Vector3D.Normalize(turnRate) * 0.5;
        }
        foreach (var gyro in gyros.Where(g => !g.Closed && g.IsWorking && g.Enabled))
        {
            // The world-space rate is turned into each gyro's own axes by the transposed gyro
            // matrix before it is written with overrides on.
            var local = Vector3D.TransformNormal(turnRate, MatrixD.Transpose(gyro.WorldMatrix));
            gyro.GyroOverride = true;
            gyro.Pitch = (float)-local.X;
            gyro.Yaw = (float)-local.Y;
            gyro.Roll = (float)-local.Z;
        }
    }

    /// <summary>
    /// Turns a desired world acceleration into per-axis thrust. Flight stops first if the ship is
    /// still attached by a dock. Dampeners are turned off so they do not act against the overrides.
    /// </summary>
    private void ApplyDirectForce(VRageMath.Vector3D acceleration)
    {
        if (HasDockAttachment())
        {
            Stop("Тяга заблокирована: корабль ещё соединён с базой или другим гридом");
            return;
        }
        modifiedThrust = true;
        pilot!.DampenersOverride = false;
        double mass = pilot.CalculateShipMass().PhysicalMass;
        // The required force is (acceleration − total gravity) × mass, so thrust also carries the
        // ship's weight.
        var required = (acceleration - pilot.GetTotalGravity()) * mass;
        VRageMath.Vector3D[] axes =
        [
            grid!.WorldMatrix.Right, grid.WorldMatrix.Left,
            grid.WorldMatrix.Up, grid.WorldMatrix.Down,
            grid.WorldMatrix.Forward, grid.WorldMatrix.Backward
        ];
        foreach (var axis in axes)
        {
            // For each of the six grid directions, the group holds the thrusters whose Backward
            // vector is within 45° of it (cos 45° ≈ 0.7071). The group also includes non-working
            // thrusters, but only working, enabled ones count toward capacity.
            var group = thrusters.Where(t => !t.Closed && Vector3D.Dot(t.WorldMatrix.Backward, axis) > 0.7071).ToArray();
            double capacity = group.Where(t => t.IsWorking && t.Enabled).Sum(t => t.MaxEffectiveThrust);
            // This is the part of the required force along the axis in newtons; a negative part
            // becomes 0 here and falls to the opposite axis.
            double axisAcceleration = Math.Max(0, Vector3D.Dot(required, axis));
            // A direction with no capacity stops flight only when it needs more than 0.2 × mass,
            // i.e. 0.2 m/s²; smaller needs are let through.
            if (capacity <= 0 && axisAcceleration > mass * 0.2)
            {
                Stop("Нет тяги по требуемой оси");
                return;
            }
            AllocateThrust(group, axisAcceleration);
        }
    }
}
