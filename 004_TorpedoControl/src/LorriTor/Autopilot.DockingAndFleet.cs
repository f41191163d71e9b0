/*
 * Runs the last stage of automatic docking and the fleet-level bookkeeping of the autopilot.
 * DockingUpdate runs each tick as a state machine over dockStage. In Transit it reuses
 * DirectUpdate to reach the resolved dock. In Align it holds the approach point while the gyros
 * turn the ship to the planned frame. In the final stage it moves along the outward corridor and
 * asks for the connection, and any failed check ends the run through Stop. The fleet methods poll
 * shared files on throttled timers, rebuild a list with one remote per grid and its hardware
 * counts, and hand per-tick control to FleetController, which cleanup disposes.
 */
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Sandbox.ModAPI.Ingame;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.Game.ModAPI.Ingame;
using VRageMath;

namespace LorriTor
{
    sealed partial class Autopilot : IDisposable
    {
        /// <summary>
        /// Takes the pilot's world position and velocity. The connector checks come first, so a
        /// connected state is handled before any thrust is applied. Each Stop is followed by
        /// return, so nothing later in the tick acts on a cancelled run.
        /// </summary>
        void DockingUpdate(Vector3D position, Vector3D velocity)
        {
            // Access is checked for the local player on every tick, so a connector that is lost,
            // switched off or no longer accessible ends docking at once.
            if (dockShipConnector == null || dockShipConnector.Closed || !dockShipConnector.IsWorking ||
                !dockShipConnector.HasPlayerAccess(MySession.Static.LocalPlayerId))
            {
                Stop("Потеря коннектора корабля");
                return;
            }

            // A connection is the success path, but only when the other side is the base connector
            // recorded in dockPlan.
            if (dockShipConnector.Status == MyShipConnectorStatus.Connected)
            {
                if (dockShipConnector.OtherConnector?.EntityId != dockPlan.BaseConnectorId)
                {
                    // The ship is disconnected before stopping so it does not stay latched to an
                    // unplanned connector.
                    FlightActuation.Action(dockShipConnector, "Disconnect", () => dockShipConnector.Disconnect());
                    Stop("Подключение к неверному коннектору отменено");
                    return;
                }

                // In mining mode, docking is a service stop rather than the end of the run, and
                // miningResumeAfterDock is passed on to the mining service.
                if (command.Mode == AutopilotMode.Mining)
                {
                    BeginMiningService(miningResumeAfterDock);
                    return;
                }
                // Welding continues after docking only when the dock was a supply return.
                if (command.Mode == AutopilotMode.Welding && weldSupplyReturning)
                {
                    BeginWeldSupply();
                    return;
                }
                Stop(command.Mode == AutopilotMode.ReturnBase
                    ? "Возврат завершён: корабль пристыкован к базе"
                    : "Автобурение завершено: корабль пристыкован к базе");
                return;
            }
            // The plan recorded the ship's block count, and any added or lost block cancels the
            // run.
            if (grid.BlocksCount != dockPlan.ShipBlocks)
            {
                Stop("Конструкция корабля изменилась: автостыковка отменена");
                return;
            }

            // In gravity, the thrust available against the gravity vector must give at least 20%
            // of g for the current, possibly loaded, mass. For example, at 9.81 m/s² at least
            // about 1.96 m/s² is needed. Below 0.1 m/s² of gravity the check is skipped.
            var gravity = pilot.GetTotalGravity();
            if (gravity.Length() > 0.1 &&
                AvailableAcceleration(-Vector3D.Normalize(gravity), pilot.CalculateShipMass().PhysicalMass) <
                    gravity.Length() * 0.2)
            {
                Stop("Недостаточно тяги для удержания загруженного корабля у базы");
                return;
            }
            if (dockStage == DockStage.Transit)
            {
                // Keep the exact return to the resolved dock until it is reached or a safety check stops it.
                DirectUpdate(position, velocity);
                if (!Status.Active) return;
                Status.State = "Возврат к базе • " + Status.State;
                // Progress counts only when the distance drops more than 2 m below the best so
                // far, so small jitter does not reset the 90-second stall timer.
                if (Status.Distance < bestDistance - 2)
                {
                    bestDistance = Status.Distance;
                    lastProgress = DateTime.UtcNow;
                }
                if (DateTime.UtcNow - lastProgress > TimeSpan.FromSeconds(90))
                {
                    Stop("Нет продвижения к базе");
                    return;
                }
                // Transit ends when at most one waypoint is left, the ship is within 6 m of
                // destination and slower than 0.5 m/s. The base is then resolved again, and the
                // turning space is checked before Align starts.
                if (directPath.Count <= 1 &&
                    Vector3D.Distance(position, destination) < 6 &&
                    velocity.Length() < 0.5)
                {
                    ResolveDockBase();
                    if (!SunRotationClear())
                    {
                        Stop("Нет места для выравнивания перед стыковкой");
                        return;
                    }
                    dockStage = DockStage.Align;
                    dockPhaseAt = DateTime.UtcNow;
                }
                return;
            }

            // From here on the base connector must be live, enabled, accessible and on a static
            // grid, because the plan's positions are world coordinates.
            if (dockBaseConnector == null || dockBaseConnector.Closed || !dockBaseConnector.IsWorking ||
                !dockBaseConnector.Enabled || !dockBaseConnector.HasPlayerAccess(MySession.Static.LocalPlayerId) ||
                !dockBaseGrid.IsStatic)
            {
                Stop("Коннектор базы недоступен");
                return;
            }
            // A base connector that is connected to anything other than this ship's connector
            // counts as occupied.
            if (dockBaseConnector.Status == MyShipConnectorStatus.Connected &&
                (dockBaseConnector.OtherConnector == null ||
                 dockBaseConnector.OtherConnector.EntityId != dockShipConnector.EntityId))
            {
                Stop("Коннектор базы занят");
                return;
            }
            if (!gyros.Any(g => !g.Closed && g.Enabled && g.IsWorking))
            {
                Stop("Потеря гироскопов при стыковке");
                return;
            }

            // The target frame comes from the plan. The attitude errors are in radians, as the
            // status text converts them with 180/π. They are compared below with 0.003 to count as
            // aligned and with 0.01 to abort in the corridor.
            var targetForward = Vector3D.Normalize(DockingGeometry.Vector(dockPlan.PilotForward));
            var targetUp = Vector3D.Normalize(DockingGeometry.Vector(dockPlan.PilotUp));
            var shipForward = Vector3D.Normalize(pilot.WorldMatrix.Forward);
            var shipUp = Vector3D.Normalize(pilot.WorldMatrix.Up);
            var forwardError = DockingGeometry.AlignmentError(shipForward, targetForward);
            var upError = DockingGeometry.AlignmentError(shipUp, targetUp);
            var angularVelocity = pilot.GetShipVelocities().AngularVelocity;
            var angularSpeed = angularVelocity.Length();
            var aligned = forwardError < 0.003 && upError < 0.003 && angularSpeed < 0.01;
            // FrameTurnRate gives a world-space turn demand. Each gyro gets it rotated into its
            // own axes by the transpose of its world matrix, and each axis is negated before it is
            // written.
            var gyroDemand = DirectNavigation.FrameTurnRate(shipForward, shipUp, targetForward, targetUp);
            controllingGyros = true;
            foreach (var gyro in gyros.Where(g => !g.Closed && g.IsWorking && g.Enabled))
            {
                var setting = Vector3D.TransformNormal(gyroDemand, MatrixD.Transpose(gyro.WorldMatrix));
                FlightActuation.Set(gyro, "GyroOverride", true, m => gyro.GyroOverride = m);
                FlightActuation.Set(gyro, "Pitch", (float)(-setting.X), p => gyro.Pitch = p);
                FlightActuation.Set(gyro, "Yaw", (float)(-setting.Y), y => gyro.Yaw = y);
                FlightActuation.Set(gyro, "Roll", (float)(-setting.Z), r => gyro.Roll = r);
            }

            if (dockStage == DockStage.Align)
            {
                // The obstruction check is throttled to one every 200 ms through nextDockCheck,
                // which the final stage shares.
                if (DateTime.UtcNow >= nextDockCheck)
                {
                    nextDockCheck = DateTime.UtcNow.AddMilliseconds(200);
                    if (!SunRotationClear())
                    {
                        Stop("Область выравнивания перед стыковкой перекрыта");
                        return;
                    }
                }
                // During Align the ship holds the plan's approach point while the gyros turn it,
                // and Status.Distance shows the remaining offset.
                var alignmentOffset = DockingGeometry.Vector(dockPlan.Approach) - position;
                var alignmentAcceleration = DockingGeometry.AlignmentAcceleration(alignmentOffset, velocity);
                ApplyDirectForce(alignmentAcceleration);
                Status.Distance = alignmentOffset.Length();
                Status.PlannedSpeed = 0;
                Status.State = "Автостыковка: выравнивание • угол " +
                    (Math.Max(forwardError, upError) * 180 / Math.PI).ToString("F3") +
                    "° • вращение " + (angularSpeed * 180 / Math.PI).ToString("F3") + "°/с";
                if (!Status.Active) return;
                // Align has two minutes from dockPhaseAt. Moving to Connect needs both the
                // attitude limits and ReadyForCorridor on the offset, the outward direction and
                // the velocity.
                if (DateTime.UtcNow - dockPhaseAt > TimeSpan.FromMinutes(2))
                {
                    Stop("Не удалось выровнять корабль перед стыковкой");
                    return;
                }
                if (aligned && DockingGeometry.ReadyForCorridor(alignmentOffset,
                        DockingGeometry.Vector(dockPlan.Outward), velocity))
                {
                    dockStage = DockStage.Connect;
                    dockPhaseAt = DateTime.UtcNow;
                }
                return;
            }

            // Every 200 ms the base is compared with the plan. It must have the same block count,
            // its connector must be within 0.1 m of the planned spot, and the forward and up axes
            // must have a dot product of at least 0.99999, which allows about 0.26° of tilt.
            if (DateTime.UtcNow >= nextDockCheck)
            {
                nextDockCheck = DateTime.UtcNow.AddMilliseconds(200);
                if (dockBaseGrid.BlocksCount != dockPlan.BaseBlocks ||
                    Vector3D.Distance(dockBaseConnector.GetPosition(), DockingGeometry.Vector(dockPlan.BasePosition)) > 0.1 ||
                    Vector3D.Dot(dockBaseConnector.WorldMatrix.Forward, DockingGeometry.Vector(dockPlan.BaseForward)) < 0.99999 ||
                    Vector3D.Dot(dockBaseConnector.WorldMatrix.Up, DockingGeometry.Vector(dockPlan.BaseUp)) < 0.99999)
                {
                    Stop("База изменилась во время стыковки");
                    return;
                }
                if (!DockCorridorClear(velocity))
                {
                    Stop("Стыковка остановлена: " + dockObstacle);
                    return;
                }
            }

            // In the corridor the attitude limit is looser than the 0.003 needed to enter it.
            // Small drift is tolerated, but an error above 0.01 rad (about 0.57°) stops the run.
            if (forwardError > 0.01 || upError > 0.01)
            {
                Stop("Ориентация потеряна в коридоре стыковки");
                return;
            }

            // Position is split relative to the planned pilot point: station is the distance along
            // outward, and lateral is the rest. For example, relative (0.2, 0, 3) with outward (0,
            // 0, 1) gives station 3 and lateral 0.2, which is inside the 0.5 m corridor. A station
            // below -0.3 means the ship has overshot the point.
            var outward = DockingGeometry.Vector(dockPlan.Outward);
            var pilotTarget = DockingGeometry.Vector(dockPlan.PilotPosition);
            var relative = position - pilotTarget;
            var station = Vector3D.Dot(relative, outward);
            var lateral = relative - outward * station;
            if (station < -0.3 || lateral.Length() > 0.5)
            {
                Stop("Отклонение от коридора стыковки");
                return;
            }

            // Either side being Connectable is enough to try, but only within 0.5 m of the pilot
            // point, below 0.2 m/s and with almost no rotation.
            var connectorArmed = dockShipConnector.Status == MyShipConnectorStatus.Connectable;
            var baseArmed = dockBaseConnector.Status == MyShipConnectorStatus.Connectable;
            if ((connectorArmed || baseArmed) &&
                relative.Length() < 0.5 &&
                velocity.Length() < 0.2 &&
                angularSpeed < 0.01)
            {
                // A Connectable connector may face a different neighbour, so the pair is checked
                // against the plan's ids before connecting.
                if ((dockShipConnector.OtherConnector != null &&
                        dockShipConnector.OtherConnector.EntityId != dockPlan.BaseConnectorId) ||
                    (dockBaseConnector.OtherConnector != null &&
                        dockBaseConnector.OtherConnector.EntityId != dockPlan.ShipConnectorId))
                {
                    Stop("Готовый коннектор относится к другому кораблю; соединение отменено");
                    return;
                }
                // Before connecting, thrust overrides are zeroed, dampeners are switched on and
                // the gyros stay overridden, so the ship holds still while the server confirms.
                foreach (var thruster in thrusters.Where(t => !t.Closed))
                    FlightActuation.Set(thruster, "ThrustOverridePercentage", 0, p => thruster.ThrustOverridePercentage = p);
                modifiedThrust = true;
                FlightActuation.Set(pilot, "DampenersOverride", true, d => pilot.DampenersOverride = d);
                foreach (var gyro in gyros.Where(g => !g.Closed && g.IsWorking && g.Enabled))
                {
                    FlightActuation.Set(gyro, "GyroOverride", true, m => gyro.GyroOverride = m);
                    FlightActuation.Set(gyro, "Pitch", FlightActuation.Set(gyro, "Yaw", FlightActuation.Set(gyro, "Roll", 0, r => gyro.Roll = r), y => gyro.Yaw = y), p => gyro.Pitch = p);
                }
                // The confirmation window starts only once. It is reset to MinValue only when the
                // ship leaves the stop point, further down.
                if (dockReadyWaitAt == DateTime.MinValue) dockReadyWaitAt = DateTime.UtcNow;
                // Connect is retried at most once a second on each armed side.
                if (DateTime.UtcNow >= nextConnectAttempt)
                {
                    nextConnectAttempt = DateTime.UtcNow.AddSeconds(1);
                    if (connectorArmed) FlightActuation.Action(dockShipConnector, "Connect", () => dockShipConnector.Connect());
                    if (baseArmed) FlightActuation.Action(dockBaseConnector, "Connect", () => dockBaseConnector.Connect());
                }
                Status.Distance = relative.Length();
                Status.PlannedSpeed = 0;
                Status.State = "Стыковка: запрос соединения, ожидание сервера • корабль " +
                    dockShipConnector.Status + " • база " + dockBaseConnector.Status;
                // The wait for Connected is capped at two minutes. Once Connected, the branch at
                // the top of the next tick finishes the run.
                if (dockShipConnector.Status != MyShipConnectorStatus.Connected &&
                    DateTime.UtcNow - dockReadyWaitAt > TimeSpan.FromMinutes(2))
                    Stop("Сервер не подтвердил соединение за 2 минуты • корабль " +
                        dockShipConnector.Status + " • база " + dockBaseConnector.Status);
                return;
            }
            // The whole corridor phase may last up to an hour.
            if (DateTime.UtcNow - dockPhaseAt > TimeSpan.FromHours(1))
            {
                Stop("Превышено время точной стыковки");
                return;
            }

            // Acceleration along outward is the thrust that pushes the ship away from the base,
            // which is the braking direction while it closes in along -outward.
            var mass = pilot.CalculateShipMass().PhysicalMass;
            var forwardAcceleration = AvailableAcceleration(outward, mass);
            if (forwardAcceleration < 0.01)
            {
                Stop("Недостаточно тормозной тяги для стыковки");
                return;
            }

            // Forward speed is allowed only when aligned and within 0.1 m laterally. It is then
            // the smallest of DockSpeed for the remaining station and braking, the commanded
            // speed, and the grid's maximum linear speed. Otherwise it is 0 and the ship only
            // corrects its position.
            var plannedSpeed = aligned && lateral.Length() < 0.1
                ? Math.Min(DockingGeometry.DockSpeed(station,
                    forwardAcceleration),
                    Math.Min(command.Speed, MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum)))
                : 0;
            var axialVelocity = Vector3D.Dot(velocity, outward);
            var lateralVelocity = velocity - outward * axialVelocity;
            // The axial part drives velocity toward -plannedSpeed with a gain of 1.5. For example,
            // closing at 1 m/s (axial -1) with a plan of 0.5 gives (-0.5 + 1) × 1.5 = 0.75 along
            // outward, which is a braking push. The lateral error uses the same alignment law as
            // Align.
            var force = outward * ((-plannedSpeed - axialVelocity) * 1.5) +
                DockingGeometry.AlignmentAcceleration(-lateral, lateralVelocity);
            ApplyDirectForce(force);
            if (!Status.Active) return;
            Status.Distance = relative.Length();
            Status.PlannedSpeed = plannedSpeed;
            Status.State = station > 2 ? "Автостыковка: подход с расчётом торможения" :
                "Автостыковка: точное соединение";

            // If the ship rests within 0.1 m at under 0.1 m/s but neither connector is ready, the
            // ready wait starts, and docking stops after two minutes without readiness.
            if (relative.Length() < 0.1 && velocity.Length() < 0.1)
            {
                if (dockReadyWaitAt == DateTime.MinValue) dockReadyWaitAt = DateTime.UtcNow;
                Status.State += " • ожидание готовности: корабль " + dockShipConnector.Status + " • база " + dockBaseConnector.Status;
                if (DateTime.UtcNow - dockReadyWaitAt > TimeSpan.FromMinutes(2))
                {
                    Stop("Готовность не подтверждена за 2 минуты • корабль " + dockShipConnector.Status + " • база " +
                        dockBaseConnector.Status);
                    return;
                }
            }
            else dockReadyWaitAt = DateTime.MinValue;
        }


        /// <summary>
        /// Resets all docking state, including the mining departure and the base boxes and cells,
        /// so the next docking starts from a new plan.
        /// </summary>
        void CleanupDocking()
        {
            CleanupMiningDeparture();
            dockingActive = false;
            dockPlan = null;
            dockShipConnector = dockBaseConnector = null;
            dockBaseGrid = null;
            dockBaseBoxes.Clear();
            dockBaseCells.Clear();
        }

        /// <summary>
        /// While a fleet runs, the controller's own member list is returned. Otherwise the selected
        /// ids filter the last summary, and ids not found in it are dropped.
        /// </summary>
        public FleetShipInfo[] HudMembers(IEnumerable<long> selected)
        {
            if (fleetController != null) return fleetController.HudMembers;
            var ids = selected.ToHashSet();
            return Status.FleetShips.Where(s => ids.Contains(s.RemoteId)).ToArray();
        }
        /// <summary>
        /// Polls at most every 250 ms. A request is handled once per id, and only if it is for this
        /// session and its time is within 10 seconds of now. For each distinct remote whose grid
        /// carries railguns, a RailgunAimProgram is built, and any issue it reports becomes the
        /// status text.
        /// </summary>
        void PrepareFleetPrograms()
        {
            if (DateTime.UtcNow < fleetPrepareAt)
                return;
            fleetPrepareAt = DateTime.UtcNow.AddMilliseconds(250);
            try
            {
                // An IOException or InvalidOperationException while reading is ignored, and the
                // next poll tries again.
                var request = Files.Read<FleetPreparation>(Files.FleetPreparationPath);
                if (request == null || request.Id == fleetPreparedRequest)
                    return;
                // The id is recorded before the session and time check, so a stale or foreign
                // request is skipped for good instead of being rechecked on every poll.
                fleetPreparedRequest = request.Id;
                if (request.Session != session || Math.Abs((DateTime.UtcNow - request.Utc).TotalSeconds) > 10)
                    return;
                foreach (var remoteId in request.Remotes.Distinct())
                {
                    // An error for one remote is reported in the status, and the loop goes on with
                    // the next remote.
                    try
                    {
                        var controller = ResolveController(remoteId);
                        var grid = controller?.CubeGrid as MyCubeGrid;
                        if (grid == null || RailgunWeapons.Guns(grid).Length == 0)
                            continue;
                        var program = new RailgunAimProgram(grid, MySession.Static.LocalPlayerId);
                        if (program.Issue.Length > 0)
                            Status.State = program.Issue;
                    }
                    catch (Exception error)
                    {
                        Status.State = "Подготовка скрипта: " + error.Message;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// The support flags, attack lists and target id are set on every tick, with empty lists
        /// and target 0 when no fleet runs.
        /// </summary>
        void UpdateFleetSummary()
        {
            Status.FleetSupported = true;
            Status.RemoteFleetJumpSupported = true;
            Status.FleetAttackSupported = true;
            Status.FleetAttackWaitingSupported = true;
            Status.FleetCharacterLeaderSupported = true;
            Status.AttackBatchSupported = true;
            Status.AttackingRemotes = fleetController?.AttackingRemotes ?? new List<long>();
            Status.AttackingBuilders = fleetController?.AttackingBuilders ?? new List<long>();
            Status.FleetAttackTargetId = fleetController?.RadarTargetId ?? 0;
            if (DateTime.UtcNow < fleetSummaryAt)
                return;
            // The ship list is rebuilt at most every 2 seconds. Among the ready remotes on one
            // grid, the highest Available wins and ties go to the lowest id. The result is sorted
            // by name.
            fleetSummaryAt = DateTime.UtcNow.AddSeconds(2);
            // One remote stands for each ship grid.
            Status.FleetShips = Status.RemoteControllers
                .Where(r => FleetHardware.Ready(r.Id, MySession.Static.LocalPlayerId))
                .GroupBy(r => r.GridId)
                .Select(g => g.OrderByDescending(r => r.Available).ThenBy(r => r.Id).First())
                .Select(r => new FleetShipInfo
                {
                    Name = r.Name,
                    RemoteId = r.Id,
                    GridId = r.GridId,
                })
                .Select(ShipHardware)
                .OrderBy(s => s.Name)
                .ToList();
        }

        /// <summary>
        /// Counts what the fleet list shows of a ship: railguns, welders and guns on its grid and
        /// the grids joined to it, and its jump drives with the range they reach.
        /// </summary>
        static FleetShipInfo ShipHardware(FleetShipInfo ship)
        {
            // An id that no longer resolves to a remote control leaves the entry with only its
            // name and ids.
            if (!MyEntities.TryGetEntityById(ship.RemoteId, out VRage.Game.Entity.MyEntity entity) || entity is not Sandbox.ModAPI.IMyRemoteControl remote) return ship;
            var blocks = FleetHardware.Carrier(remote); var drives = blocks.OfType<MyJumpDrive>().ToArray(); long user = MySession.Static.LocalPlayerId;
            ship.Railguns = RailgunWeapons.Guns((MyCubeGrid)remote.CubeGrid).Length;
            ship.Welders = blocks.OfType<Sandbox.ModAPI.IMyShipWelder>().Count();
            ship.Weapons = blocks.OfType<Sandbox.ModAPI.IMyUserControllableGun>().Count();
            // ChargedDrives counts the drives that can jump for the local player, and JumpRange is
            // taken from the grid's jump system for the same player.
            ship.JumpDrives = drives.Length; ship.ChargedDrives = drives.Count(d => d.CanJumpAndHasAccess(user));
            ship.JumpRange = ((MyCubeGrid)remote.CubeGrid).GridSystems.JumpSystem.GetMaxJumpDistance(user);
            return ship;
        }

        /// <summary>
        /// When the remote id is 0 in formation mode, the resolved ship is kept only if its grid is
        /// open, dynamic and has physics. Otherwise the controller gets null. The single-ship
        /// pilot, grid and thrusters are cleared, so FleetController alone steers the run.
        /// </summary>
        void StartFleet(AutopilotCommand c)
        {
            var selected = ResolveController(c.RemoteControllerId);
            if (c.RemoteControllerId == 0 && c.Mode == AutopilotMode.Formation)
            {
                var currentGrid = (selected as Sandbox.Game.Entities.MyShipController)?.CubeGrid;
                if (currentGrid == null || currentGrid.Closed || currentGrid.IsStatic || currentGrid.Physics == null)
                    selected = null;
            }
            fleetController = new FleetController(c, selected);
            command = c;
            selectedRemoteId = c.RemoteControllerId;
            pilot = null;
            grid = null;
            thrusters.Clear();
            Status.Active = true; Status.CommandId = c.Id; Status.Ship = fleetController.LeaderName;
            Status.ShipGridId = fleetController.LeaderGridId;
            Status.Target = c.Mode == AutopilotMode.Formation ? "Боевое построение" : "Общий прыжок";
            Status.FleetCharacterLeader = fleetController.CharacterLeader;
            Status.State = c.Mode == AutopilotMode.Formation ? "Формирование строя" : "Проверка общего прыжка";
            Status.Visited = 0; Status.Total = c.FleetMembers.Count;
            // Only a plain formation, with no attack batch and no attack remote, is published as a
            // FormationStarted action under the command id.
            if (c.Mode == AutopilotMode.Formation && !c.AttackBatch && c.AttackRemoteId == 0)
            {
                Status.FleetActionId = c.Id; Status.FleetActionKind = "FormationStarted";
            }
        }

        /// <summary>
        /// Every 200 ms the published attack target is read. A missing, unreadable or rejected
        /// record gives target 0, which clears the radar target. When Update returns true, the run
        /// stops with the state it set. Any other exception stops the run with its message plus the
        /// controller's progress summary.
        /// </summary>
        void UpdateFleet()
        {
            try
            {
                if (DateTime.UtcNow >= fleetTargetAt)
                {
                    fleetTargetAt = DateTime.UtcNow.AddMilliseconds(200);
                    var receivedTarget = 0L;
                    try
                    {
                        var published = Files.Read<FleetAttackTarget>(Files.FleetAttackTargetPath);
                        if (published != null && published.Fresh(session, DateTime.UtcNow))
                        {
                            receivedTarget = published.TargetId;
                            fleetController.SetAimMode(published.AimMode);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    fleetController.SetRadarTarget(receivedTarget);
                }
                if (fleetController.Update(Status))
                    Stop(Status.State);
            }
            catch (Exception error)
            {
                var progress = fleetController?.ProgressSummary;
                Stop("Группа: " + error.Message + (string.IsNullOrEmpty(progress) ? "" : " • " + progress));
            }
        }

        /// <summary>
        /// The field is cleared before Dispose runs, and the fleet fields of Status are then reset,
        /// with the attack lists emptied.
        /// </summary>
        void CleanupFleet()
        {
            var controller = fleetController;
            fleetController = null;
            controller?.Dispose();
            Status.FleetCharacterLeader = false;
            Status.FleetState = "";
            Status.AttackingRemotes.Clear();
            Status.AttackingBuilders.Clear();
        }
    }
}
