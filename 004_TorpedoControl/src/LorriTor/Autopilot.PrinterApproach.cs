/*
 * Supervises an automated flight that brings a projector-carrying grid to a target point, and
 * finds nearby projectors, programmable blocks and welder walls the local player can use.
 * PrinterAdvanceApproach moves a string-named stage machine through local or waypoint legs,
 * in-place turns and entry moves, and finishes in ALIGN. PrinterApproachSafety runs the speed,
 * receding and clearance checks for the current stage and stops the flight by throwing with a
 * readable message. Clearance checks set weldClearanceReason before returning false, and the
 * throwing callers read it next. PrinterNativeBrake keeps a latched braking state across calls and
 * logs throttled JSON-lines trace rows, while UpdatePrinterDiscovery rescans at most every two
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using ParallelTasks;
using VRageMath;
using VRage.Game;
using VRage.Game.Entity;
using VRage.ModAPI;
using VRage.Input;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using SpaceEngineers.Game.Entities.Blocks;
using VRage.Game.ModAPI.Ingame;

namespace LorriTor
{
    sealed partial class Autopilot : IDisposable
    {
        void PrinterApproachSafety()
        {
            Vector3D projector = printerProjector.PositionComp.GetPosition();
            double distance = Vector3D.Distance(projector, printerTarget);
            // The projector-to-target distance is published every call, even in turn stages where
            // the speed checks below are skipped.
            Printer.ToPoint = distance;
            // Turn stages pivot around the projector, so travel speed and drifting away from the
            // target are only judged on translating stages.
            if (PrinterApproaching && !printerStage.EndsWith("TURN"))
            {
                Sandbox.ModAPI.Ingame.MyShipVelocities velocity = pilot.GetShipVelocities();
                if (velocity.LinearVelocity.Length() > 4.0) throw new Exception("Скорость автоподлёта превысила 4 м/с; торможение");
                // Velocity projected onto the unit vector from target to projector is positive
                // when moving away; the guard returns zero instead of dividing by a near-zero
                // distance.
                double receding = distance > 0.000001 ? Vector3D.Dot(velocity.LinearVelocity, projector - printerTarget) / distance : 0.0;
                // Trips only when more than 3 m beyond printerBest and receding above 0.3 m/s for
                // over 1.5 s without a break. For example, with best 10 m, now at 13.5 m and
                // receding at 0.5 m/s, the timer starts; any sample that fails the test resets it.
                if (distance > printerBest + 3.0 && receding > 0.3)
                {
                    if (printerRecedingAt == DateTime.MinValue) printerRecedingAt = DateTime.UtcNow;
                    if (DateTime.UtcNow - printerRecedingAt > TimeSpan.FromSeconds(1.5)) throw new Exception("Буксир удаляется от цели: до точки " + distance.ToString("N1") + " м; торможение");
                }
                else printerRecedingAt = DateTime.MinValue;
            }
            // Each turn stage gets its own rotation check; every other stage sweeps the straight
            // path from projector to target.
            if (printerStage == "LOCAL_TURN" && !PrinterLocalTurnClear(projector)) throw new Exception("Местный поворот перекрыт: " + weldClearanceReason);
            if (printerStage == "APPROACH_TURN" && !PrinterTurnClear(projector)) throw new Exception("Разворот буксира перекрыт: " + weldClearanceReason);
            if (printerStage != "LOCAL_TURN" && printerStage != "APPROACH_TURN" && !PrinterSweepClear(projector, printerTarget)) throw new Exception("Подлёт перекрыт: " + weldClearanceReason);
        }

        /// <summary>
        /// Samples the rotation from the pilot's current orientation to printerApproachHome as
        /// poses pivoting on center, and tests the own grid's inflated block boxes in each pose
        /// against blocks of unconnected grids inside a sphere of turn radius plus 0.15 m.
        /// </summary>
        bool PrinterLocalTurnClear(Vector3D center)
        {
            double angle = PrinterGeometry.RotationAngle(pilot.WorldMatrix, printerApproachHome);
            double radius = PrinterRotationRadius();
            BoundingSphereD envelope = new BoundingSphereD(center, radius + 0.15);
            Vector3D projectorLocal = Vector3D.Transform(printerProjector.PositionComp.GetPosition(), MatrixD.Invert(grid.WorldMatrix));
            // Chooses enough samples that the arc at the turn radius moves at most 0.4 m per step.
            // For example, 1.571 rad at 20 m gives 31.4 / 0.4 = 78.5, so 79 steps; the count is
            // clamped to 1–256.
            int steps = (int)Math.Clamp(Math.Ceiling(angle * radius / 0.4), 1, 256);
            MatrixD[] poses = new MatrixD[steps + 1];
            // Both ends are included, so the start and final orientations are tested too.
            for (int i = 0; i <= steps; i++) poses[i] = PrinterGeometry.TurnPose(grid.WorldMatrix, pilot.WorldMatrix, printerApproachHome, projectorLocal, center, i / (double)steps);
            // Inflates boxes by the margin covering rotation through half a step, so gaps between
            // sampled poses are still covered.
            double margin = PrinterGeometry.RotationMargin(radius, angle / (2 * steps));
            // Own block bounds are computed once in grid space and reused for every pose.
            BoundingBoxD[] blocks = grid.GetBlocks().Select(b => PrinterBlockBounds(b, grid)).ToArray();
            foreach (MyEntity entity in MyEntities.GetEntities())
            {
                if (entity.Closed || entity == grid || entity is MyPlanet) continue;
                MyCubeGrid other = entity as MyCubeGrid;
                if (other != null)
                {
                    // Physically connected grids move with this grid and are skipped, as are grids
                    // without physics or whose world box misses the envelope.
                    if (other.Physics == null || grid.IsConnectedTo(other, VRage.Game.ModAPI.GridLinkTypeEnum.Physical) || !envelope.Intersects(other.PositionComp.WorldAABB)) continue;
                    // Filters the other grid's blocks by the envelope once and precomputes their
                    // oriented boxes, so the pose loops only test close candidates.
                    var targets = other.GetBlocks().Select(b => new { Block = b, Bounds = DockBlockBox(b, other) }).Where(b => envelope.Intersects(b.Bounds)).Select(b => new { b.Block, b.Bounds, Box = new MyOrientedBoundingBoxD(PrinterBlockBounds(b.Block, other), other.WorldMatrix) }).ToArray();
                    foreach (MatrixD pose in poses)
                        foreach (BoundingBoxD bounds in blocks)
                        {
                            MyOrientedBoundingBoxD box = new MyOrientedBoundingBoxD(bounds, pose);
                            box.HalfExtent = box.HalfExtent + new Vector3D(margin);
                            // A sphere around the inflated box gives a cheap reject before the
                            // costlier oriented-box test.
                            BoundingSphereD local = new BoundingSphereD(box.Center, box.HalfExtent.Length());
                            foreach (var target in targets)
                            {
                                if (!local.Intersects(target.Bounds)) continue;
                                var oriented = target.Box;
                                if (box.Intersects(ref oriented))
                                {
                                    // The reason names grid, block type, block position and the
                                    // full turn angle in degrees.
                                    weldClearanceReason = other.DisplayName + " / " + target.Block.BlockDefinition.DisplayNameText + " " + target.Block.Position + " (поворот " + (angle * 180.0 / Math.PI).ToString("N1") + "°)";
                                    return false;
                                }
                            }
                        }
                }
                else if (entity is MyVoxelMap asteroid && asteroid.RootVoxel == asteroid && envelope.Intersects(asteroid.PositionComp.WorldAABB))
                {
                    weldClearanceReason = "астероид";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Latching brake. It engages when moving above 0.08 m/s and the stop distance exceeds the
        /// remaining distance, speed is over maximum + 0.15, or velocity points away from the
        /// error. It returns true while engaged and releases below 0.025 m/s.
        /// </summary>
        bool PrinterNativeBrake(Vector3D error, Vector3D velocity, double braking, double maximum)
        {
            double speed = velocity.Length();
            double distance = error.Length();
            double stopDistance = PrinterGeometry.BrakeDistance(speed, braking);
            if (!printerNativeBraking && speed > 0.08 && (distance < stopDistance || speed > maximum + 0.15 || Vector3D.Dot(error, velocity) < 0.0))
            {
                printerNativeBraking = true;
                printerBrakeResponseAt = DateTime.UtcNow;
                printerBrakeBestSpeed = speed;
            }
            if (!printerNativeBraking) return false;
            // Watchdog: speed must fall by at least 0.005 m/s below its best within 1.5 s, or the
            // flight stops while speed is still above 0.05 m/s.
            if (speed < printerBrakeBestSpeed - 0.005) { printerBrakeBestSpeed = speed; printerBrakeResponseAt = DateTime.UtcNow; }
            if (speed > 0.05 && DateTime.UtcNow - printerBrakeResponseAt > TimeSpan.FromSeconds(1.5)) throw new Exception("Нет реакции на торможение: скорость " + speed.ToString("N2") + " м/с. Подлёт остановлен; проверьте управление кораблём");
            // BrakeAcceleration yields an acceleration, so it is scaled by mass to get the force
            // passed to PrinterApplyForce.
            Vector3D force = PrinterGeometry.BrakeAcceleration(velocity, braking) * Printer.Mass;
            PrinterApplyForce(force);
            pilot.DampenersOverride = true;
            PrinterTrace(error, velocity, force);
            if (speed < 0.025) { printerNativeBraking = false; return false; }
            return true;
        }

        static double[] Components(Vector3D v) => new[] { v.X, v.Y, v.Z };
        void PrinterTrace(Vector3D error, Vector3D velocity, Vector3D force)
        {
            // At most one row per 500 ms and 2000 rows in total; this method never resets the
            // counter.
            if (DateTime.UtcNow < printerTraceAt || printerTraceRows >= 2000) return;
            printerTraceAt = DateTime.UtcNow.AddMilliseconds(500);
            printerTraceRows++;
            // Any failure while building or writing the row is swallowed, so tracing cannot
            // interrupt the flight.
            try
            {
                var line = new { time = DateTime.UtcNow, stage = printerStage, target = Components(printerTarget), projector = Components(printerProjector.PositionComp.GetPosition()), error = Components(error), velocity = Components(velocity), angular = Components(pilot.GetShipVelocities().AngularVelocity), angle = Printer.Angle, forward = Components(pilot.WorldMatrix.Forward), up = Components(pilot.WorldMatrix.Up), homeForward = Components(printerHome.Forward), homeUp = Components(printerHome.Up), native = grid.GridSystems.GyroSystem.AutopilotEnabled, gyros = gyros.Select(g => new { id = g.EntityId, overrideActive = g.GyroOverride, power = g.GyroPower, working = g.IsWorking, pyr = new[] { g.Pitch, g.Yaw, g.Roll }, command = printerGyroCommands.TryGetValue(g.EntityId, out var c) ? Components(c.Item1) : null, force = (g as MyGyro)?.MaxGyroForce ?? 0f }).ToArray(), accel = Components(force / Printer.Mass), mass = Printer.Mass, brake = printerNativeBraking, dampeners = pilot.DampenersOverride, thrusters = thrusters.Select(t => new { id = t.EntityId, ratio = t.ThrustOverridePercentage, current = t.CurrentThrust, maximum = t.MaxEffectiveThrust, working = t.IsWorking }).ToArray() };
                // One JSON object per line is appended, giving a JSON Lines file in Files.Folder.
                File.AppendAllText(Path.Combine(Files.Folder, "printer-flight-trace.jsonl"), JsonSerializer.Serialize(line) + Environment.NewLine);
            }
            catch { }
        }

        void PrinterAdvanceApproach()
        {
            // Adopts the approach orientation as home, and targets the projector's current
            // position so the grid turns in place.
            if (printerStage == "LOCAL_SIDE") { printerHome = printerApproachHome; PrinterApproachStage("LOCAL_TURN", printerProjector.PositionComp.GetPosition()); }
            else if (printerStage == "LOCAL_TURN")
            {
                if (!PrinterSweepClear(printerProjector.PositionComp.GetPosition(), printerOrigin)) throw new Exception("Прямое выравнивание перекрыто: " + weldClearanceReason);
                PrinterApproachStage("LOCAL_ENTER", printerOrigin);
            }
            else if (printerStage == "LOCAL_ENTER") PrinterBeginStage("ALIGN");
            else if (printerStage == "APPROACH")
            {
                // Waypoints are consumed one per call, and the turn begins only once the queue is
                // empty.
                if (printerApproachPath.Count > 0) PrinterApproachStage("APPROACH", printerApproachPath.Dequeue());
                else
                {
                    // Turn clearance is checked before home is changed, so a blocked turn stops
                    // the flight without starting the turn.
                    if (!PrinterTurnClear(printerProjector.PositionComp.GetPosition())) throw new Exception("Нет места для разворота: " + weldClearanceReason);
                    printerHome = printerApproachHome;
                    PrinterApproachStage("APPROACH_TURN", printerProjector.PositionComp.GetPosition());
                }
            }
            else if (printerStage == "APPROACH_TURN")
            {
                if (!PrinterSweepClear(printerProjector.PositionComp.GetPosition(), printerOrigin)) throw new Exception("Вход в коридор перекрыт корпусом буксира: " + weldClearanceReason);
                // Enters by aiming 10 m along printerAxis from printerOrigin.
                PrinterApproachStage("APPROACH_ENTER", printerOrigin + printerAxis * 10.0);
            }
            else PrinterBeginStage("ALIGN");
        }

        void UpdatePrinterDiscovery()
        {
            Printer.Supported = Printer.LocalAlignmentSupported = true;
            Printer.Session = session;
            Printer.World = MySession.Static?.Name ?? "";
            Printer.ProgrammableBlockSupported = true;
            // The flags above are refreshed on every call; the entity scan runs at most once per
            // two seconds.
            if (DateTime.UtcNow < printerDiscoveryAt) return;
            printerDiscoveryAt = DateTime.UtcNow.AddSeconds(2);
            var player = MySession.Static?.LocalCharacter?.PositionComp.GetPosition();
            // Without a local character the projector and wall lists are emptied, while Programs
            // keeps its previous contents.
            if (player == null) { Printer.Projectors.Clear(); Printer.Walls.Clear(); return; }
            // 25,000,000 is 5000 squared, so grids whose box center lies within 5 km of the player
            // are considered.
            var grids = MyEntities.GetEntities().OfType<MyCubeGrid>().Where(g => !g.Closed && !g.MarkedForClose && g.Physics != null && Vector3D.DistanceSquared(player.Value, g.PositionComp.WorldAABB.Center) < 25000000.0).ToArray();
            Printer.Programs = grids.Where(g => !g.IsStatic).SelectMany(g => g.GetFatBlocks().OfType<MyProgrammableBlock>()).Where(b => b.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)).Select(b => new PrinterProgramInfo { Id = b.EntityId, GridId = b.CubeGrid.EntityId, Name = b.CubeGrid.DisplayName + " / " + b.CustomName }).OrderBy(b => b.Name).ToList();
            // Projectors are taken only from non-static grids with a grid size above 2, which
            // rules out small-grid blocks.
            Printer.Projectors = grids.Where(g => !g.IsStatic && g.GridSize > 2f).SelectMany(g => g.GetFatBlocks().OfType<MyProjectorBase>()).Where(p => p.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)).Select(p => new PrinterProjectorInfo { Id = p.EntityId, GridId = p.CubeGrid.EntityId, Name = p.CubeGrid.DisplayName + " / " + p.CustomName, Total = ((Sandbox.ModAPI.Ingame.IMyProjector)p).TotalBlocks }).OrderBy(p => p.Name).ToList();
            var walls = new List<PrinterWallInfo>();
            foreach (MyCubeGrid grid in grids.Where(g => g.IsStatic && g.GridSize > 2f))
            {
                MyShipWelder[] welders = grid.GetFatBlocks().OfType<MyShipWelder>().Where(w => w.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)).ToArray();
                // Only static large grids with at least 228 accessible welders count as walls.
                if (welders.Length < 228) continue;
                MyShipWelder[] anchors = welders.Where(w => ((Sandbox.ModAPI.Ingame.IMyTerminalBlock)w).CustomName == "[P3D] WELD 001").ToArray();
                // If no welder carries the anchor name, the one lowest along the wall's up axis,
                // then its right axis, is used; the axes come from the first welder's wall matrix.
                if (anchors.Length == 0)
                {
                    MyShipWelder origin = welders[0];
                    MatrixD frame = PrinterWallMatrix(origin);
                    anchors = new[] { welders.OrderBy(w => Vector3D.Dot(w.PositionComp.GetPosition(), frame.Up)).ThenBy(w => Vector3D.Dot(w.PositionComp.GetPosition(), frame.Right)).First() };
                }
                // Every welder with the anchor name adds its own wall entry, each reporting a
                // fixed 228 welders.
                foreach (MyShipWelder welder in anchors) walls.Add(new PrinterWallInfo { Id = welder.EntityId, GridId = grid.EntityId, Name = grid.DisplayName + " / " + welder.CustomName, Welders = 228 });
            }
            Printer.Walls = walls;
        }
    }
}
