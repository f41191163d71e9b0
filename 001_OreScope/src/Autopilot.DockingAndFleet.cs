/*
 * Drives the final docking of the ship to a planned base connector and runs fleet commands.
 * DockingUpdate is called with the current position and velocity and moves through the Approach,
 * Align and Connect stages held in dockStage. At every stage it rechecks the ship connector, and
 * once past Approach also the base connector, the gyros and the base structure, calling Stop with
 * a reason on the first failure. In the Connect stage DockCorridorClear runs at most every 200 ms
 * and fills dockObstacle with the first thing in the way. StartFleet builds a FleetController,
 * UpdateFleet advances it until it reports completion or throws, and CleanupFleet disposes it.
 */
using System;
using System.Linq;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.GameSystems;
using Sandbox.Game;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.Utils;
using VRageMath;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Entities.Planet;
using Sandbox.ModAPI.Ingame;

namespace OreScope
{
    internal sealed partial class Autopilot : IDisposable
    {
        /// <summary>
        /// Returns false and sets dockObstacle when the ship's swept motion would reach a base
        /// block, another grid, a planet surface or an asteroid box; returns true only after every
        /// check passes.
        /// </summary>
        bool DockCorridorClear(Vector3D velocity)
        {
            // Cleared first so a true result leaves no stale reason from an earlier call.
            dockObstacle = "";
            var speed = velocity.Length();
            // Braking acceleration is measured against the direction of travel; when the ship is
            // nearly still, 1 is used so the sweep formula below never divides by a near-zero
            // value.
            var reverseAccel = speed > 0.01 ? AvailableAcceleration(-velocity / speed, pilot.CalculateShipMass().PhysicalMass) : 1;
            if (speed > 0.01 && reverseAccel < 0.01) { dockObstacle = "недостаточно тормозной тяги"; return false; }
            // Sweep is 1.5 s of travel plus the stopping distance at 65% of braking, along the
            // velocity. Example: 2 m/s with 1 m/s² braking gives 1.5 + 2/1.3 ≈ 3.04 s, so a sweep
            // of about 6.1 m.
            var sweep = velocity * (1.5 + speed / (2 * Math.Max(0.01, reverseAccel) * .65));

            // Фактические боксы блоков корабля проверяются против ближайших
            // блоков базы на всём участке перемещения.
            foreach (var block in grid.GetBlocks())
            {
                // The block's current box is stretched along the sweep, so both its start and end
                // positions are covered.
                var boxShip = DockBlockBox(block, grid);
                var shipShape = DockBlockShape(block, grid, sweep);
                var shipSweep = new BoundingBoxD(Vector3D.Min(boxShip.Min, boxShip.Min + sweep), Vector3D.Max(boxShip.Max, boxShip.Max + sweep));
                // Items from DockNearby are used as the base block id, box, shape and display
                // name.
                foreach (var item in DockNearby(shipSweep))
                {
                    // При готовых коннекторах соприкасающиеся коллайдеры являются самим
                    // контактом стыковки и не должны останавливать подход.
                    var blockId = block.FatBlock?.EntityId;
                    // Only the exact ship and base connector pair from the plan is exempt; any
                    // other contact still blocks.
                    var isDockConnector = blockId == dockPlan.ShipConnectorId && item.Item1 == dockPlan.BaseConnectorId;
                    var shape = item.Item3;
                    // The cheap box penetration test runs before the finer shape intersection.
                    if (!isDockConnector && DockingGeometry.Penetrates(shipSweep, item.Item2) && shipShape.Intersects(ref shape))
                    { dockObstacle = "блок корабля «" + block.BlockDefinition.DisplayNameText + "» и блок базы «" + item.Item4 + "»"; return false; }
                }
            }
            // The second pass scans every world entity with a radius one metre larger than the
            // ship's bounding sphere.
            var center = grid.PositionComp.WorldVolume.Center;
            double searchR = grid.PositionComp.WorldVolume.Radius + 1;
            foreach (MyEntity entity in MyEntities.GetEntities())
            {
                // The base grid is skipped here because the block-level pass above already covered
                // it.
                if (entity.Closed || entity == grid || entity == dockBaseGrid) continue;
                MyCubeGrid g = entity as MyCubeGrid;
                // Grids physically linked to the ship move with it, so they cannot block its path.
                if (g != null && grid.IsConnectedTo(g, GridLinkTypeEnum.Physical)) continue;
                MyPlanet planet = entity as MyPlanet;
                if (planet != null)
                {
                    BoundingBoxD world = grid.PositionComp.WorldAABB;
                    // Planets whose farthest surface is more than 100 m beyond the search radius
                    // are ignored.
                    if ((center - planet.PositionComp.GetPosition()).Length() > planet.MaximumRadius + searchR + 100) continue;
                    // Each of the eight corners of the ship's box, shifted to the end of the
                    // sweep, is tested. A corner counts as touching when its distance from the
                    // planet centre is less than 0.1 m above the closest surface point's distance.
                    // Points between the start and the end are not sampled.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3D p = new Vector3D((i & 1) == 0 ? world.Min.X : world.Max.X, (i & 2) == 0 ? world.Min.Y : world.Max.Y, (i & 4) == 0 ? world.Min.Z : world.Max.Z) + sweep;
                        Vector3D origin = planet.PositionComp.GetPosition();
                        if ((p - origin).Length() - (planet.GetClosestSurfacePointGlobal(ref p) - origin).Length() < 0.1)
                        { dockObstacle = "поверхность планеты"; return false; }
                    }
                    continue;
                }
                // Only grids and voxel maps are considered, and a voxel map counts only when it is
                // its own root.
                if (!(entity is MyCubeGrid || entity is MyVoxelMap)) continue;
                MyVoxelMap voxel = entity as MyVoxelMap;
                if (voxel != null && !ReferenceEquals(voxel.RootVoxel, voxel)) continue;
                BoundingBoxD box = entity.PositionComp.WorldAABB;
                box.Inflate(searchR);
                // The entity's box, grown by the search radius, must cross the segment traced by
                // the ship centre; otherwise the entity is skipped.
                if (!DirectNavigation.Blocked(center, center + sweep, box)) continue;
                MyCubeGrid otherGrid = entity as MyCubeGrid;
                if (otherGrid != null)
                {
                    BoundingBoxD sweptHull = new BoundingBoxD(Vector3D.Min(grid.PositionComp.WorldAABB.Min, grid.PositionComp.WorldAABB.Min + sweep), Vector3D.Max(grid.PositionComp.WorldAABB.Max, grid.PositionComp.WorldAABB.Max + sweep));
                    // Blocks of the other grid are first filtered against the swept box of the
                    // whole ship, so the inner loop only sees candidates near the path.
                    var nearby = otherGrid.GetBlocks().Select(blockValue => (Block: blockValue, Box: DockBlockBox(blockValue, otherGrid))).Where(item => item.Box.Intersects(sweptHull)).ToArray();
                    foreach (var shipBlock in grid.GetBlocks())
                    {
                        var shipShape = DockBlockShape(shipBlock, grid, sweep);
                        var shipBox = DockBlockBox(shipBlock, grid);
                        var sweepBox = new BoundingBoxD(Vector3D.Min(shipBox.Min, shipBox.Min + sweep), Vector3D.Max(shipBox.Max, shipBox.Max + sweep));
                        foreach (var nearbyBlock in nearby)
                        {
                            if (!DockingGeometry.Penetrates(sweepBox, nearbyBlock.Item2)) continue;
                            var nearbyCurrentBlock = nearbyBlock.Block;
                            // The other grid is treated as stationary, so its block shape gets a
                            // zero sweep.
                            var occupied = DockBlockShape(nearbyCurrentBlock, otherGrid, Vector3D.Zero);
                            if (shipShape.Intersects(ref occupied)) { dockObstacle = "блок корабля «" + shipBlock.BlockDefinition.DisplayNameText + "» и объект «" + otherGrid.DisplayName + "», блок «" + nearbyCurrentBlock.BlockDefinition.DisplayNameText + "»"; return false; }
                        }
                    }
                }
                else { dockObstacle = "границы астероида " + entity.EntityId; return false; }
            }
            return true;
        }

        /// <summary>
        /// Called with the current position and velocity. Every exit either returns for this call
        /// or calls Stop with a reason.
        /// </summary>
        void DockingUpdate(Vector3D position, Vector3D velocity)
        {
            // The ship connector must stay present, working and accessible in every stage.
            if (dockShipConnector == null || dockShipConnector.Closed || !dockShipConnector.IsWorking || !dockShipConnector.HasPlayerAccess(MySession.Static.LocalPlayerId))
            { Stop("Потеря коннектора корабля"); return; }
            if (dockShipConnector.Status == MyShipConnectorStatus.Connected)
            {
                // A connection to any connector other than the planned base one is undone at once.
                if (dockShipConnector.OtherConnector?.EntityId != dockPlan.BaseConnectorId)
                { dockShipConnector.Disconnect(); Stop("Подключение к неверному коннектору отменено"); return; }
                // A successful dock resumes mining service or weld supply when those modes asked
                // for it; otherwise the command ends.
                if (command.Mode == AutopilotMode.Mining) BeginMiningService(miningResumeAfterDock);
                else if (command.Mode == AutopilotMode.Welding && weldSupplyReturning) BeginWeldSupply(false);
                else Stop(command.Mode == AutopilotMode.ReturnBase ? "Возврат завершён: корабль пристыкован к базе" : "Автобурение завершено: корабль пристыкован к базе");
                return;
            }
            // The plan was built for a fixed block count, so any added or lost block cancels
            // docking.
            if (grid.GetBlocks().Count != dockPlan.ShipBlocks) { Stop("Конструкция корабля изменилась: автостыковка отменена"); return; }
            var gravity = pilot.GetTotalGravity();
            // In gravity the ship must be able to push upward with at least 20% of gravity.
            // Example: at 9.81 m/s² it needs about 1.96 m/s² of thrust against gravity.
            if (gravity.Length() > .1 && AvailableAcceleration(-Vector3D.Normalize(gravity), pilot.CalculateShipMass().PhysicalMass) < gravity.Length() * .2) { Stop("Недостаточно тяги для удержания загруженного корабля у базы"); return; }
            if (dockStage == DockStage.Approach)
            {
                DirectUpdate(position, velocity);
                if (!Status.Active) return;
                Status.State = "Возврат к базе • " + Status.State;
                // Progress counts only when the distance drops by more than 2 m below the best so
                // far; 90 s without such a drop stops the approach.
                if (Status.Distance < bestDistance - 2) { bestDistance = Status.Distance; lastProgress = DateTime.UtcNow; }
                if (DateTime.UtcNow - lastProgress > TimeSpan.FromSeconds(90)) { Stop("Нет продвижения к базе"); return; }
                // The switch to Align needs at most one path point left, less than 6 m to the
                // destination and less than 0.5 m/s. ResolveDockBase runs before the rotation room
                // is checked.
                if (directPath.Count <= 1 && Vector3D.Distance(position, destination) < 6 && velocity.Length() < .5)
                {
                    ResolveDockBase();
                    if (!SunRotationClear()) { Stop("Нет места для выравнивания перед стыковкой"); return; }
                    dockStage = DockStage.Align; dockPhaseAt = DateTime.UtcNow;
                }
                return;
            }
            // Структура базы контролируется всё время сближения, а не только на шаге Align.
            if (dockBaseConnector == null || dockBaseConnector.Closed || !dockBaseConnector.IsWorking || !dockBaseConnector.Enabled || !dockBaseConnector.HasPlayerAccess(MySession.Static.LocalPlayerId) || !dockBaseGrid.IsStatic)
            { Stop("Коннектор базы недоступен"); return; }
            if (dockBaseConnector.Status == MyShipConnectorStatus.Connected && dockBaseConnector.OtherConnector?.EntityId != dockShipConnector.EntityId)
            { Stop("Коннектор базы занят"); return; }
            if (!gyros.Any(g => !g.Closed && g.Enabled && g.IsWorking))
            { Stop("Потеря гироскопов при стыковке"); return; }
            // Target orientations come from the plan. Aligned means both axis errors are below
            // 0.003 rad (about 0.17°) and rotation is below 0.01 rad/s.
            var shipForward = Vector3D.Normalize(DockingGeometry.Vector(dockPlan.PilotForward));
            var shipUp = Vector3D.Normalize(DockingGeometry.Vector(dockPlan.PilotUp));
            var pilotForward = Vector3D.Normalize(pilot.WorldMatrix.Forward);
            var pilotUp = Vector3D.Normalize(pilot.WorldMatrix.Up);
            var forwardError = DockingGeometry.AlignmentError(pilotForward, shipForward);
            var upError = DockingGeometry.AlignmentError(pilotUp, shipUp);
            var angularSpeed = pilot.GetShipVelocities().AngularVelocity.Length();
            var aligned = forwardError < .003 && upError < .003 && angularSpeed < .01;
            Vector3D desired = DirectNavigation.FrameTurnRate(pilotForward, pilotUp, shipForward, shipUp);
            controllingGyros = true;
            foreach (var gyro in gyros.Where(g => !g.Closed && g.IsWorking && g.Enabled))
            {
                // The transposed gyro matrix is the inverse rotation, so the world turn rate is
                // expressed in each gyro's own axes before being written negated.
                Vector3D local = Vector3D.TransformNormal(desired, MatrixD.Transpose(gyro.WorldMatrix));
                gyro.GyroOverride = true; gyro.Pitch = (float)-local.X; gyro.Yaw = (float)-local.Y; gyro.Roll = (float)-local.Z;
            }
            if (dockStage == DockStage.Align)
            {
                // Rotation room is rechecked at most every 200 ms while aligning.
                if (DateTime.UtcNow >= nextDockCheck) { nextDockCheck = DateTime.UtcNow.AddMilliseconds(200); if (!SunRotationClear()) { Stop("Область выравнивания перед стыковкой перекрыта"); return; } }
                Vector3D align = DockingGeometry.Vector(dockPlan.Approach) - position;
                // The ship holds at the planned approach point while it turns.
                ApplyDirectForce(DockingGeometry.AlignmentAcceleration(align, velocity));
                Status.Distance = align.Length(); Status.PlannedSpeed = 0;
                Status.State = "Автостыковка: выравнивание • угол " + (Math.Max(forwardError, upError)*180/Math.PI).ToString("F3") + "° • вращение " + (angularSpeed*180/Math.PI).ToString("F3") + "°/с";
                if (!Status.Active) return;
                if (DateTime.UtcNow - dockPhaseAt > TimeSpan.FromMinutes(2)) { Stop("Не удалось выровнять корабль перед стыковкой"); return; }
                // Connect starts only when the ship is aligned and ReadyForCorridor accepts the
                // offset and velocity.
                if (aligned && DockingGeometry.ReadyForCorridor(align, DockingGeometry.Vector(dockPlan.Outward), velocity)) { dockStage = DockStage.Connect; dockPhaseAt = DateTime.UtcNow; }
                return;
            }
            if (DateTime.UtcNow >= nextDockCheck)
            {
                nextDockCheck = DateTime.UtcNow.AddMilliseconds(200);
                // The base must keep the planned block count, its connector must stay within 0.1
                // m, and its forward and up must keep a dot product of at least 0.99999 (about
                // 0.26°).
                if (dockBaseGrid.GetBlocks().Count != dockPlan.BaseBlocks || Vector3D.Distance(dockBaseConnector.GetPosition(), DockingGeometry.Vector(dockPlan.BasePosition)) > .1 || Vector3D.Dot(dockBaseConnector.WorldMatrix.Forward, DockingGeometry.Vector(dockPlan.BaseForward)) < .99999 || Vector3D.Dot(dockBaseConnector.WorldMatrix.Up, DockingGeometry.Vector(dockPlan.BaseUp)) < .99999)
                { Stop("База изменилась во время стыковки"); return; }
                // Просчёт коридора стыковки только раз в 200 мс, вместо ~60 раз/сек.
                if (!DockCorridorClear(velocity)) { Stop("Стыковка остановлена: " + dockObstacle); return; }
            }
            // Inside the corridor the tolerance is 0.01 rad, looser than the 0.003 rad needed to
            // enter it.
            if (forwardError > .01 || upError > .01)
            { Stop("Ориентация потеряна в коридоре стыковки"); return; }
            Vector3D outward = DockingGeometry.Vector(dockPlan.Outward);
            Vector3D pilotPosition = DockingGeometry.Vector(dockPlan.PilotPosition);
            // Axis is the offset along the outward direction and radial is the rest. A negative
            // axis means the ship has passed the target toward the base; more than 0.3 m past, or
            // more than 0.5 m sideways, aborts.
            Vector3D corrected = position - pilotPosition;
            var axisCorridor = Vector3D.Dot(corrected, outward);
            var radialCorridor = corrected - outward * axisCorridor;
            if (axisCorridor < -.3 || radialCorridor.Length() > .5) { Stop("Отклонение от коридора стыковки"); return; }
            var shipReady = dockShipConnector.Status == MyShipConnectorStatus.Connectable;
            var baseReady = dockBaseConnector.Status == MyShipConnectorStatus.Connectable;
            // Once either connector reports Connectable close to the target, the ship stops
            // thrusting and requests the connection instead of moving.
            if ((shipReady || baseReady) && corrected.Length()<.5 && velocity.Length()<.2 && angularSpeed<.01)
            {
                // A ready connector already paired with anything other than the planned partner
                // cancels the connection.
                if (dockShipConnector.OtherConnector != null && dockShipConnector.OtherConnector.EntityId != dockPlan.BaseConnectorId || dockBaseConnector.OtherConnector != null && dockBaseConnector.OtherConnector.EntityId != dockPlan.ShipConnectorId) { Stop("Готовый коннектор относится к другому кораблю; соединение отменено"); return; }
                // Thrust overrides are zeroed, dampeners are turned on and the gyros are locked at
                // zero rate, so the ship holds still while the connection is requested.
                foreach (var t in thrusters.Where(t=>!t.Closed)) t.ThrustOverridePercentage=0;
                modifiedThrust=true; pilot.DampenersOverride=true;
                foreach (var g in gyros.Where(g=>!g.Closed && g.IsWorking && g.Enabled)) { g.GyroOverride=true; g.Pitch=g.Yaw=g.Roll=0; }
                // The wait timer starts only once and is reset below whenever the ship is no
                // longer close.
                if (dockReadyWaitAt == DateTime.MinValue) dockReadyWaitAt = DateTime.UtcNow;
                // Connect requests are repeated at most once per second.
                if (DateTime.UtcNow >= nextConnectAttempt)
                {
                    nextConnectAttempt = DateTime.UtcNow.AddSeconds(1);
                    if (shipReady) dockShipConnector.Connect();
                    if (baseReady) dockBaseConnector.Connect();
                }
                Status.Distance = corrected.Length(); Status.PlannedSpeed = 0;
                Status.State = "Стыковка: запрос соединения, ожидание сервера • корабль " + dockShipConnector.Status + " • база " + dockBaseConnector.Status;
                if (dockShipConnector.Status != MyShipConnectorStatus.Connected && DateTime.UtcNow - dockReadyWaitAt > TimeSpan.FromMinutes(2))
                { Stop("Сервер не подтвердил соединение за 2 минуты • корабль " + dockShipConnector.Status + " • база " + dockBaseConnector.Status); return; }
                return;
            }
            // Counted from entering Connect, this caps the whole precise approach at one hour.
            if (DateTime.UtcNow - dockPhaseAt > TimeSpan.FromHours(1)) { Stop("Превышено время точной стыковки"); return; }
            var accel = AvailableAcceleration(outward, pilot.CalculateShipMass().PhysicalMass);
            if (accel < .01) { Stop("Недостаточно тормозной тяги для стыковки"); return; }
            // Forward speed is allowed only when aligned and within 0.1 m of the axis; otherwise
            // it is zero, so the lateral error is corrected first. It is capped by the command
            // speed and the grid's maximum speed.
            double targetSpeed = aligned && radialCorridor.Length() < .1 ? Math.Min(DockingGeometry.DockSpeed(axisCorridor, accel), Math.Min(command.Speed, Sandbox.Game.Entities.Cube.MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum))) : 0;
            var approachSpeed = Vector3D.Dot(velocity,outward); var transverse=velocity-outward*approachSpeed;
            // Inward is negative along outward. Example: a target of 1 m/s while stopped gives (-1
            // - 0) × 1.5, that is 1.5 m/s² toward the base, plus the lateral correction.
            var thrustDesired=outward*((-targetSpeed-approachSpeed)*1.5)+DockingGeometry.AlignmentAcceleration(-radialCorridor,transverse);
            ApplyDirectForce(thrustDesired);
            if (!Status.Active) return;
            Status.Distance=corrected.Length(); Status.PlannedSpeed=targetSpeed; Status.State = axisCorridor>2?"Автостыковка: подход с расчётом торможения":"Автостыковка: точное соединение";
            // Stopped within 0.1 m but without a Connectable connector, the ship waits up to two
            // minutes for readiness.
            if (corrected.Length()<.1 && velocity.Length()<.1)
            {
                if (dockReadyWaitAt == DateTime.MinValue) dockReadyWaitAt = DateTime.UtcNow;
                Status.State += " • ожидание готовности: корабль " + dockShipConnector.Status + " • база " + dockBaseConnector.Status;
                if (DateTime.UtcNow - dockReadyWaitAt > TimeSpan.FromMinutes(2)) { Stop("Готовность не подтверждена за 2 минуты • корабль " + dockShipConnector.Status + " • база " + dockBaseConnector.Status); return; }
            }
            else dockReadyWaitAt = DateTime.MinValue;
        }

        /// <summary>
        /// Also clears the mining departure state and the cached base boxes and cells.
        /// </summary>
        void CleanupDocking() { CleanupMiningDeparture(); dockingActive=false; dockPlan=null; dockShipConnector=dockBaseConnector=null; dockBaseGrid=null; dockBaseBoxes.Clear(); dockBaseCells.Clear(); }

        /// <summary>
        /// The support flags are set on every call, but the ship list is rebuilt at most every 2 s.
        /// Each grid gets one entry, preferring an available controller and then the lowest id, and
        /// the list is sorted by name.
        /// </summary>
        void UpdateFleetSummary()
        {
            Status.FleetSupported = Status.RemoteFleetJumpSupported = true;
            if (DateTime.UtcNow < fleetSummaryAt) return;
            fleetSummaryAt = DateTime.UtcNow.AddSeconds(2);
            Status.FleetShips = Status.RemoteControllers.GroupBy(r => r.GridId)
                .Select(g => g.OrderByDescending(r => r.Available).ThenBy(r => r.Id).First())
                .Select(r=>new FleetShipInfo{GridId=r.GridId,RemoteControllerId=r.Id,Name=r.Name,Selected=r.GridId==Status.ControlledGridId})
                .OrderBy(s=>s.Name).ToList();
        }

        /// <summary>
        /// The resolved remote controller and the command go into a new FleetController. The
        /// single-ship pilot, grid and thrusters are cleared, and progress is counted against the
        /// fleet member count.
        /// </summary>
        void StartFleet(AutopilotCommand c)
        {
            var remote = ResolveController(c.RemoteControllerId);
            fleetController = new FleetController(c, remote);
            command = c; selectedRemoteId = c.RemoteControllerId; pilot = null; grid = null; thrusters.Clear();
            Status.Active = true; Status.CommandId = c.Id; Status.Ship = fleetController.LeaderName;
            Status.Target = c.Mode == AutopilotMode.Formation ? "Боевое построение" : "Общий прыжок";
            Status.State = c.Mode == AutopilotMode.Formation ? "Формирование строя" : "Проверка общего прыжка";
            Status.Visited = 0; Status.Total = c.FleetMembers.Count;
        }

        /// <summary>
        /// Update returns true when the fleet command is done, and its final state becomes the stop
        /// reason. Any exception stops the command with its message and the controller's progress
        /// summary.
        /// </summary>
        void UpdateFleet()
        {
            try
            {
                bool finished = fleetController.Update(Status);
                if (finished) Stop(Status.State);
            }
            catch (Exception e)
            {
                var summary = fleetController?.ProgressSummary; Stop("Группа: " + e.Message + (string.IsNullOrEmpty(summary)?"":" • " + summary));
            }
        }

        void CleanupFleet()
        {
            // The field is cleared before Dispose, so no later call sees the controller even if
            // Dispose throws.
            var done = fleetController; fleetController = null;
            done?.Dispose();
            Status.FleetState = "";
        }
    }
}
