/*
 * Plans and flies a direct route to a point, and records and reloads a docking profile for the
 * ship. BuildDirectRoute fills directPath with waypoints: first around obstacle boxes from
 * ScanObstacles, then, if terrain blocks the straight line, over the nearest planet along an arc.
 * DirectUpdate runs per tick. It consumes that queue, limits speed by the braking thrust
 * available, brakes for obstacles or terrain seen ahead, and rebuilds the route once stopped. It
 * drives thrusters through ApplyDirectForce and steers the gyros. RecordDock writes a DockProfile
 * file per ship grid; UpdateDockSummary rereads it at most every 2 s for status, and
 * LoadMiningDock reloads and checks it against the current ship.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.GameSystems;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage;
using VRageMath;
using VRage.Game.Entity;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRage.Game.ObjectBuilders.Definitions;
using VRage.ObjectBuilders;
using VRage.Utils;

namespace LorriTor;

partial class Autopilot : IDisposable
{
    /// <summary>
    /// Throws before queuing anything if either endpoint lies inside an obstacle box, because no
    /// route could leave or reach it.
    /// </summary>
    void BuildDirectRoute(Vector3D from, Vector3D to)
    {
        // terrainThreat is reset so a threat flagged on the old route does not freeze the new one
        // until the next rescan tick.
        directPath.Clear(); terrainThreat = false;
        ScanObstacles();
        for (var i = 0; i < obstacles.Count; i++)
        {
            if (obstacles[i].Contains(from) != ContainmentType.Disjoint) throw new InvalidOperationException("Начальная точка слишком близко к объекту: " + obstacleNames[i] + ". Габариты корабля не позволяют построить свободный выход.");
            if (obstacles[i].Contains(to) != ContainmentType.Disjoint) throw new InvalidOperationException("Точка назначения слишком близко к объекту: " + obstacleNames[i] + ". Задайте GPS дальше от него.");
        }

        // Each leg only considers obstacles near its own corridor, so
        // unrelated obstacles do not merge into one unnecessarily huge box.
        var points = new List<Vector3D>();
        if (!TerrainClear(from, to))
        {
            var planet = MyEntities.GetEntities().OfType<MyPlanet>()
                .OrderBy(p => Vector3D.DistanceSquared(p.PositionComp.GetPosition(), from)).FirstOrDefault();
            if (planet == null) throw new InvalidOperationException("Рельеф перекрывает маршрут");
            var center = planet.PositionComp.GetPosition();
            // f and u are unit directions from the planet centre to the two endpoints; angle is
            // the arc between them.
            var f = Vector3D.Normalize(from - center); var u = Vector3D.Normalize(to - center);
            var angle = Math.Acos(Math.Clamp(Vector3D.Dot(f, u), -1, 1));
            // axis is the part of u perpendicular to f, so f·cos t + axis·sin t sweeps from f to
            // u. When the endpoints lie on one line through the centre, any perpendicular is used
            // instead.
            var axis = u - f * Vector3D.Dot(f, u);
            if (axis.LengthSquared() < 1e-8) axis = Vector3D.CalculatePerpendicularVector(f); else axis.Normalize();
            // All arc points share this radius: at least 1000 m plus the ship's bounding radius
            // above the planet's highest terrain, or the farther endpoint's distance if that is
            // larger.
            var radius = Math.Max(planet.MaximumRadius + grid.PositionComp.WorldVolume.Radius + 1000, Math.Max((from - center).Length(), (to - center).Length()));
            // Keep every corridor tangent-local. On a sphere this creates a
            // continuous orbit-like route instead of a bow-shaped arc above it.
            var sampleStep = 0.05; var samples = Math.Max(1, (int)Math.Ceiling(angle / sampleStep));
            // The first point lies straight above the start; it becomes climbPoint. The last
            // sample lands straight above the target, after which `to` is added as the descent.
            points.Add(center + f * radius);
            for (var i = 1; i <= samples; i++) points.Add(center + (f * Math.Cos(angle * i / samples) + axis * Math.Sin(angle * i / samples)) * radius);
        }
        points.Add(to);
        // climbPoint stays null when the terrain was clear, since then points holds only the
        // destination.
        climbPoint = points.Count > 1 ? points[0] : null;

        var previous = from;
        foreach (var point in points)
        {
            // The corridor is the segment's axis-aligned box grown by 2000 m on every side.
            var corridor = new BoundingBoxD(Vector3D.Min(previous, point), Vector3D.Max(previous, point)); corridor.Inflate(2000);
            var local = obstacles.Where(b => b.Intersects(corridor)).ToArray();
            // Each part is checked against terrain and queued in order. previous advances to it,
            // so the next check and the next leg start from the last queued point.
            foreach (var part in DirectNavigation.Route(previous, point, local, maximumIterations: 32))
            {
                // The climb straight up from the start is exempt, since the start itself may sit on
                // the surface.
                if (!(previous == from && point == climbPoint) && !TerrainClear(previous, part)) throw new InvalidOperationException("Обход препятствия пересекает рельеф планеты");
                directPath.Enqueue(part); previous = part;
            }
        }
    }

    /// <summary>
    /// Called each tick with the ship's world position and velocity. It reads the head of
    /// directPath and writes all the Status fields shown in the UI.
    /// </summary>
    void DirectUpdate(Vector3D position,Vector3D velocity)
    {
        // ETA is reset every tick and only recomputed below when the path is clear, so a stale
        // value is never shown while braking.
        if (command.Mode == AutopilotMode.Coordinates) Status.EstimatedArrivalSeconds = -1;
        // With nothing queued the ship just brakes, at 1.2 times its velocity per second.
        if (directPath.Count == 0) { ApplyDirectForce(-velocity * 1.2); return; }
        var rescan = DateTime.UtcNow >= nextObstacles; if (rescan) ScanObstacles();
        var mass = pilot.CalculateShipMass().PhysicalMass;
        // Zero mass or no working gyro ends the flight, because neither thrust sizing nor steering
        // would work.
        if (mass <= 0 || !gyros.Any(g => !g.Closed && g.IsWorking && g.Enabled)) { Stop("Потеря массы или гироскопов"); return; }
        var waypoint = directPath.Peek(); var toWaypoint = waypoint - position; var distance = toWaypoint.Length();
        // A waypoint is dropped only when the ship is within 4 m and below 1 m/s. The last one is
        // never dropped here, so arrival ends with the ship holding over it.
        if (distance < 4.0 && velocity.Length() < 1.0 && directPath.Count > 1) { directPath.Dequeue(); lastProgress = DateTime.UtcNow; waypoint = directPath.Peek(); toWaypoint = waypoint - position; distance = toWaypoint.Length(); }
        var forward = distance > 0.01 ? toWaypoint / distance : pilot.WorldMatrix.Forward;
        // Braking capacity is measured against the current motion when moving faster than 1 m/s,
        // otherwise against the planned heading.
        var acceleration = AvailableAcceleration(velocity.LengthSquared() > 1.0 ? -Vector3D.Normalize(velocity) : -forward, mass);
        if (command.Mode == AutopilotMode.Landing || command.Mode == AutopilotMode.Coordinates || dockingActive)
        {
            if (acceleration > .001)
            {
                // Sample natural gravity along the braking path so the weakest
                // point limits the planned deceleration.
                var brakeDirection = velocity.LengthSquared() > 1.0 ? Vector3D.Normalize(velocity) : forward;
                // The look-ahead covers braking distance at 65% of capacity, plus 2.5 s of travel,
                // plus 1000 m, capped at the waypoint. Example: 100 m/s at 10 m/s² gives 769 + 250
                // + 1000 = 2019 m, sampled at each quarter.
                var lookAhead = Math.Min(distance, velocity.LengthSquared() / (2 * acceleration * .65) + velocity.Length() * 2.5 + 1000);
                // Artificial gravity is taken as constant along the path; only natural gravity is
                // resampled.
                var artificialGravity = pilot.GetTotalGravity() - pilot.GetNaturalGravity();
                for (var i = 1; i <= 4; i++)
                {
                    var pointGravity = MyGravityProviderSystem.CalculateNaturalGravityInPoint(position + brakeDirection * (lookAhead * i / 4)) + artificialGravity;
                    acceleration = Math.Min(acceleration, AvailableAcceleration(-brakeDirection, mass, pointGravity));
                }
            }
        }
        Status.BrakeAcceleration = acceleration;
        Status.ForwardAcceleration = AvailableAcceleration(forward, mass);
        var speed = velocity.Length();
        // Example: 30 m/s with 5 m/s² of braking gives 900 / 6.5 + 75 ≈ 213 m. The value is -1
        // when there is effectively no braking thrust.
        Status.BrakingDistance = acceleration > .001 ? speed * speed / (2 * acceleration * .65) + speed * 2.5 : -1;
        Status.WorldSpeedLimit = MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum);
        var requested = Math.Min(command.Speed, Status.WorldSpeedLimit);
        // Without FastTravel the requested speed is capped at 30 m/s whatever the command asked.
        if (!command.FastTravel) requested = Math.Min(requested, 30);
        if (requested < 1 || acceleration < .01) { Stop("Недостаточная тормозная тяга или ограничение скорости мира"); return; }
        // Only the final waypoint of a coordinates flight uses a 1 m arrival radius; all others
        // use 4 m.
        double arrivalRadius = command.Mode == AutopilotMode.Coordinates && directPath.Count == 1 ? 1 : 4;
        var advance=NavigationRules.DirectSpeed(distance,acceleration,requested,arrivalRadius);
        // The probe point lies along the current motion, one braking distance plus 50 m ahead but
        // no farther than 2 m short of the waypoint distance. When nearly stationary it is the
        // ship's own position.
        var probePoint=speed>.1?position+Vector3D.Normalize(velocity)*Math.Min(Status.BrakingDistance+50,Math.Max(0,distance-2)):position;
        // A waypoint is dropped up to 4 m short of it, so the next leg may start 4 m off the route:
        // the boxes the route was planned around are checked 4 m smaller.
        var blocked = obstacles.Select(b => { b.Inflate(-4); return b; }).Any(b =>
            DirectNavigation.Blocked(position, waypoint, b) || DirectNavigation.Blocked(position, probePoint, b));
        if (blocked)
        {
            advance = 0;
            // Once blocked, the target speed is zero. The route is only rebuilt from the current
            // position after the ship has slowed below 0.5 m/s.
            if (speed < .5)
            {
                ApplyDirectForce(-velocity * 1.2);
                // ApplyDirectForce may have called Stop, in which case no new route is built.
                if (!Status.Active) return;
                Status.State = "Перестроение маршрута для облёта препятствия";
                BuildDirectRoute(position, destination);
                return;
            }
        }
        // The terrain check runs only on rescan ticks, so the last result holds between scans. The
        // climb from the start is not checked, for the same reason as in BuildDirectRoute.
        if (rescan) terrainThreat = waypoint != climbPoint && !TerrainClear(position, probePoint);
        if (terrainThreat) advance = 0;

        // The ETA sums every queued leg, treating each as its own accelerate-cruise-brake profile.
        if (command.Mode == AutopilotMode.Coordinates && !blocked && !terrainThreat)
        {
            double eta = 0; var legStart = position; var firstLeg = true;
            foreach (var point in directPath)
            {
                var leg = point - legStart; var legLength = leg.Length();
                var legAxis = legLength > .001 ? leg / legLength : forward;
                // Both leg accelerations keep a 65% margin. Braking is the weaker of the current
                // braking figure and the reverse thrust along the leg.
                var legAcceleration = AvailableAcceleration(legAxis, mass) * .65;
                var legBraking = Math.Min(acceleration, AvailableAcceleration(-legAxis, mass)) * .65;
                // Only the first leg starts with the current velocity projected onto it. Later
                // legs start from rest, because waypoints are dropped below 1 m/s.
                var entrySpeed = firstLeg ? Vector3D.Dot(velocity, legAxis) : 0;
                var seconds = NavigationRules.TravelSeconds(Math.Max(0, legLength - 1), entrySpeed, requested, legAcceleration, legBraking);
                if (seconds < 0 || !double.IsFinite(seconds)) { eta = -1; break; }
                // Each leg adds 4.5 s for settling at its waypoint. An unreachable leg turns the
                // whole ETA into -1.
                eta += seconds + 4.5;
                legStart = point; firstLeg = false;
            }
            Status.EstimatedArrivalSeconds = eta;
        }

        Status.PlannedSpeed = advance;
        // The status texts are chosen in priority order: a hazard ahead, then an intermediate
        // waypoint, then braking when the plan is more than 1 m/s below the current speed.
        Status.State =
            blocked || terrainThreat ? "Торможение перед препятствием" :
            directPath.Count > 1 ? "Обход препятствия / промежуточная точка" :
            advance < speed - 1 ? "Торможение к цели" : "Самостоятельный перелёт";
        if (command.Mode == AutopilotMode.Landing)
        {
            Status.Gravity = pilot.GetNaturalGravity().Length();
            Status.State = (approachingGravity ? "Перелёт к гравитации планеты" : "Подход над GPS посадки") + " • " + Status.State;
        }
        if (command.Mode == AutopilotMode.Coordinates) Status.State = "Полёт к координатам • " + Status.State;
        // Inside the arrival radius the target velocity is zero, so thrust only cancels the
        // remaining motion.
        if (distance < arrivalRadius) advance = 0;
        var targetVelocity = forward * advance;
        ApplyDirectForce((targetVelocity - velocity) * 1.2);
        if (!Status.Active) return;
        controllingGyros = true;
        // Within 10 m of the waypoint the heading is not turned, since the direction to it swings
        // sharply at short range.
        var turnRate = distance > 10 ? DirectNavigation.TurnRate(pilot.WorldMatrix.Forward, forward) : Vector3D.Zero;
        var gravity = pilot.GetNaturalGravity();
        // The cross product of the ship's up with the direction away from gravity gives the turn
        // that levels the ship. Only its part along the heading is kept, at half gain, so it rolls
        // the ship without changing where it points.
        if (gravity.LengthSquared() > .01) { var roll = Vector3D.Cross(pilot.WorldMatrix.Up, -Vector3D.Normalize(gravity)); turnRate += forward * Vector3D.Dot(roll, forward) * .5; }
        // The combined rate is clamped to a magnitude of 0.5.
        if (turnRate.Length() > .5) turnRate = Vector3D.Normalize(turnRate) * .5;
        foreach (var gyro in gyros.Where(g => !g.Closed && g.IsWorking && g.Enabled))
        {
            // The transposed gyro matrix turns the world-space rate into the gyro's own axes; each
            // axis is then written negated.
            var values = Vector3D.TransformNormal(turnRate, MatrixD.Transpose(gyro.WorldMatrix));
            FlightActuation.Set(gyro, "GyroOverride", true, v => gyro.GyroOverride = v);
            FlightActuation.Set(gyro, "Pitch", (float)-values.X, v => gyro.Pitch = v);
            FlightActuation.Set(gyro, "Yaw", (float)-values.Y, v => gyro.Yaw = v);
            FlightActuation.Set(gyro, "Roll", (float)-values.Z, v => gyro.Roll = v);
        }
    }

    /// <summary>
    /// Takes the wanted acceleration in world space. Total gravity is subtracted, so the thrusters
    /// also carry the ship's weight.
    /// </summary>
    void ApplyDirectForce(Vector3D acceleration)
    {
        if (HasDockAttachment()) { Stop("Тяга заблокирована: корабль ещё соединён с базой или другим гридом"); return; }
        modifiedThrust = true;
        FlightActuation.Set(pilot, "DampenersOverride", false, v=>pilot.DampenersOverride=v);
        var mass = pilot.CalculateShipMass().PhysicalMass;
        var force = (acceleration - pilot.GetTotalGravity()) * mass;
        // Each of the six grid directions is handled separately. A force's negative part on one
        // axis is served when its opposite axis is processed.
        var axes = new[] { grid.WorldMatrix.Right, grid.WorldMatrix.Left, grid.WorldMatrix.Up, grid.WorldMatrix.Down, grid.WorldMatrix.Forward, grid.WorldMatrix.Backward };
        for (var a = 0; a < axes.Length; a++)
        {
            // These are thrusters whose Forward points within 60° of the opposite of the axis, so
            // they push along the axis.
            var axis = axes[a]; var available = thrusters.Where(t=>Vector3D.Dot(t.WorldMatrix.Forward,-axis)>.5 && t.IsWorking && t.Enabled && !t.Closed).ToArray();
            var capacity = available.Where(GridThrustSystem.WithinLimit).Sum(GridThrustSystem.EffectiveForce);
            var needed = Math.Max(0, Vector3D.Dot(force, axis));
            // Stopping requires both no capacity and a demand above 0.2 m/s² times the mass (2000
            // N for 10 t). Smaller unmet demands are tolerated.
            if (capacity <= 0 && needed > mass * .2) { Stop("Нет тяги по требуемой оси"); return; }
            // Allocation runs for every axis, including those whose demand is zero.
            AllocateThrust(available, needed);
        }
    }

    /// <summary>
    /// Allowed only while the autopilot is idle. The ship must be non-static and joined to a static
    /// base grid by exactly one connector.
    /// </summary>
    void RecordDock(long selectedConnectorId = 0)
    {
        if (Status.Active) throw new Exception("Сначала остановите автопилот");
        var controller = ResolveController(selectedRemoteId) as MyShipController; IMyShipController cockpit = controller;
        if (controller == null || cockpit == null || controller.CubeGrid.IsStatic) throw new Exception("Сядьте в кабину пристыкованного корабля");
        if (!cockpit.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)) throw new Exception("Нет доступа к кабине");
        var shipConnectors = controller.CubeGrid.GetFatBlocks().OfType<IMyShipConnector>()
            .Where(c => c.Status == Sandbox.ModAPI.Ingame.MyShipConnectorStatus.Connected && c.OtherConnector != null).ToArray();
        if (shipConnectors.Length != 1) throw new Exception("Для запоминания базы корабль должен быть пристыкован ровно одним коннектором");
        var connector = shipConnectors[0];
        var baseConnector = connector.OtherConnector;
        var baseGrid = baseConnector.CubeGrid as MyCubeGrid;
        if (selectedConnectorId != 0 && connector.EntityId != selectedConnectorId) throw new Exception("С базой соединён другой коннектор: подключите выбранный коннектор корабля");
        // With no connector selected, the ship may own only one connector of any status, so the
        // saved connector is unambiguous.
        if (selectedConnectorId == 0 && controller.CubeGrid.GetFatBlocks().OfType<IMyShipConnector>().Count() > 1)
            throw new Exception("Выберите коннектор корабля в настройках стыковки");
        if (baseGrid == null || !baseGrid.IsStatic) throw new Exception("Поддерживается стыковка со стационарной базой");
        if (!connector.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership) ||
            !baseConnector.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)) throw new Exception("Нет доступа к одному из коннекторов");
        // The departure direction is derived from the ship connector's facing at the moment of
        // recording.
        var outward = DockingGeometry.DepartureDirection(connector.WorldMatrix.Forward);
        // Conservative approach boundary: distance to grid center plus the
        // bounding radius contains every pilot on/outside the hull.
        var shipCloseDistance = controller.CubeGrid.PositionComp.WorldVolume.Radius + Vector3D.Distance(
            cockpit.GetPosition(), controller.CubeGrid.PositionComp.WorldVolume.Center);
        var approach = DockingGeometry.DepartureApproach(cockpit.GetPosition(), outward,
            baseGrid.PositionComp.WorldAABB, shipCloseDistance);
        var profile = new DockProfile { Name = baseGrid.DisplayName + " / " + baseConnector.CustomName, World = MySession.Static.Name,
            ShipGridId = controller.CubeGrid.EntityId, CabinId = cockpit.EntityId, ShipConnectorId = connector.EntityId, BaseConnectorId = baseConnector.EntityId,
            ShipBlocks = controller.CubeGrid.GetBlocks().Count, BaseBlocks = baseGrid.GetBlocks().Count,
            PilotPosition = DockingGeometry.Array(cockpit.GetPosition()), PilotForward = DockingGeometry.Array(cockpit.WorldMatrix.Forward), PilotUp = DockingGeometry.Array(cockpit.WorldMatrix.Up),
            Outward = DockingGeometry.Array(outward), Approach = DockingGeometry.Array(approach),
            BasePosition = DockingGeometry.Array(baseConnector.GetPosition()), BaseForward = DockingGeometry.Array(baseConnector.WorldMatrix.Forward), BaseUp = DockingGeometry.Array(baseConnector.WorldMatrix.Up) };
        if (!profile.Valid()) throw new Exception("Не удалось проверить положение стыковки");
        // The profile file is keyed by the ship grid id, the same key UpdateDockSummary and
        // LoadMiningDock read back.
        Files.Write(DockProfile.PathFor(controller.CubeGrid.EntityId), profile);
        rememberedDock = profile; dockSummaryGrid = controller.CubeGrid.EntityId;
        // Pushing the next summary refresh 2 s out keeps UpdateDockSummary from rereading the file
        // right after it was written.
        nextDockSummary = DateTime.UtcNow.AddSeconds(2);
        Status.DockSaved = true; Status.DockRecordId = Status.CommandId;
        Status.DockName = profile.Name; Status.State = "База запомнена: " + profile.Name;
    }

    /// <summary>
    /// Rebuilds the connector list on every call; controller may be null. The saved profile is
    /// reread only when the grid changes or after 2 s.
    /// </summary>
    void UpdateDockSummary(MyShipController controller)
    {
        Status.ConnectorSelectionSupported = true;
        Status.ShipGridId = controller?.CubeGrid.EntityId ?? 0;
        Status.SavedShipConnectorId = 0;
        Status.ShipConnectors = controller == null ? new List<DockConnectorInfo>() : controller.CubeGrid.GetFatBlocks().OfType<IMyShipConnector>().OrderBy(c => c.EntityId)
            .Select(c => new DockConnectorInfo { Id = c.EntityId, Name = c.CustomName, State = c.Status == Sandbox.ModAPI.Ingame.MyShipConnectorStatus.Connected ? "соединён" : c.Status == Sandbox.ModAPI.Ingame.MyShipConnectorStatus.Connectable ? "готов" : "свободен" }).ToList();
        Status.DockingSupported = true;
        if (controller == null) { Status.DockSaved = false; Status.DockName = ""; return; }
        if (dockSummaryGrid != controller.CubeGrid.EntityId || DateTime.UtcNow >= nextDockSummary)
        {
            // rememberedDock is cleared before reading, so a missing, unreadable or mismatched
            // file leaves no dock reported.
            dockSummaryGrid = controller.CubeGrid.EntityId; nextDockSummary = DateTime.UtcNow.AddSeconds(2); rememberedDock = null;
            try
            {
                var path = DockProfile.PathFor(dockSummaryGrid);
                if (File.Exists(path))
                {
                    var p = Files.Read<DockProfile>(path);
                    // A profile counts only for the same world name and the exact cabin now in
                    // use.
                    if (p.Valid() && p.World == MySession.Static.Name && p.CabinId == controller.EntityId) rememberedDock = p;
                }
            }
            catch { }
        }
        Status.DockSaved = rememberedDock != null; Status.DockName = rememberedDock?.Name ?? "";
        Status.SavedShipConnectorId = rememberedDock?.ShipConnectorId ?? 0;
    }

    /// <summary>
    /// Loads the saved profile for this grid and throws with a reason if it does not match the
    /// current ship, cabin, world or connector selection.
    /// </summary>
    DockProfile LoadMiningDock()
    {
        var path = DockProfile.PathFor(grid.EntityId);
        if (!File.Exists(path)) throw new Exception("База не сохранена: пристыкуйтесь вручную и нажмите «Запомнить базу»");
        var profile = Files.Read<DockProfile>(path);
        // With command null these comparisons are false, so the connector-selection checks are
        // skipped.
        if (command?.ShipConnectorId == 0 && grid.GetFatBlocks().OfType<IMyShipConnector>().Count() > 1)
            throw new Exception("Выберите коннектор корабля в настройках стыковки");
        if (command?.ShipConnectorId > 0 && profile.ShipConnectorId != command.ShipConnectorId)
            throw new Exception("Сохранённая база использует другой коннектор корабля: пристыкуйте выбранный и заново запомните базу");
        if (!profile.Valid() || profile.World != MySession.Static.Name || profile.ShipGridId != grid.EntityId || profile.CabinId != pilot.EntityId)
            throw new Exception("Сохранённая база относится к другому миру, кораблю или кабине");
        // Any change in the ship's block count invalidates the profile, as does losing the saved
        // connector.
        if (profile.ShipBlocks != grid.GetBlocks().Count || !grid.GetFatBlocks().OfType<IMyShipConnector>().Any(c => c.EntityId == profile.ShipConnectorId))
            throw new Exception("Конструкция корабля изменилась: заново запомните стыковку");
        // Outward is recomputed from the base connector's saved facing, not from the stored
        // departure direction.
        profile.Outward = DockingGeometry.Array(Vector3D.Normalize(DockingGeometry.Vector(profile.BaseForward)));
        // Refresh the whole approach segment every dock.
        var baseGrid = MyEntities.GetEntities().OfType<MyCubeGrid>()
            .FirstOrDefault(g => g.GetFatBlocks().OfType<IMyShipConnector>().Any(c => c.EntityId == profile.BaseConnectorId));
        if (baseGrid != null)
        {
            // The approach uses the recorded pilot position but the ship's current bounding size.
            var shipClose = grid.PositionComp.WorldVolume.Radius + Vector3D.Distance(
                pilot.GetPosition(), grid.PositionComp.WorldVolume.Center);
            profile.Approach = DockingGeometry.Array(DockingGeometry.DepartureApproach(
                DockingGeometry.Vector(profile.PilotPosition), DockingGeometry.Vector(profile.Outward),
                baseGrid.PositionComp.WorldAABB, shipClose));
        }
        return profile;
    }
}
