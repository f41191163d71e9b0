/*
 * Drives the ship through automatic welding of blocks from a projection. WeldingUpdate advances a
 * stage machine (Select, Turn, LocalTransit, Approach, Work, Retreat) by one step per call, and
 * its fields persist between calls. Each call first ends the run if the projector, the projection,
 * the base pose or a welder becomes unusable. It then either picks the next candidate block and
 * plans a work pose plus an outer turning point, or steers the gyros and thrust toward the current
 * stage's target. WeldSweepClear and WeldRotationClear test clearance against other grids and
 * asteroids and leave the obstacle's name in weldClearanceReason for status texts.
 */
using System;
using System.Linq;
using VRage;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.Components;
using VRage.Game.ModAPI;
using VRage.Input;
using VRage.Utils;
using VRageMath;
using Sandbox;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.Graphics;
using Sandbox.ModAPI;
using Sandbox.ModAPI.Ingame;
using Sandbox.ModAPI.Interfaces;
using SpaceEngineers.Game.Entities.Blocks;

namespace LorriTor
{
    sealed partial class Autopilot
    {
        /// <summary>
        /// Every exit path returns after doing one stage's work; Stop ends the run with a status
        /// message.
        /// </summary>
        private void WeldingUpdate(Vector3D position, Vector3D velocity)
        {
            // Candidate blocks and work poses are expressed in this projection's grid, so losing
            // the projector or switching to another projected grid ends welding.
            if (weldProjector == null || weldProjector.Closed || !weldProjector.IsWorking ||
                weldProjection == null || weldProjection.Closed || weldProjector.ProjectedGrid != weldProjection)
            { Stop("Автосварка остановлена: проектор или проекция недоступны", false); return; }
            // Planned poses hold only while base and projection stay put: a drift over 0.1 m or an
            // alignment error over 0.003 from the saved anchors stops the run.
            if (Vector3D.Distance(weldAnchor, weldProjector.CubeGrid.PositionComp.GetPosition()) > 0.1 ||
                DockingGeometry.AlignmentError(weldBaseForward, weldProjector.CubeGrid.WorldMatrix.Forward) > 0.003 ||
                Vector3D.Distance(weldProjectionAnchor, weldProjection.PositionComp.GetPosition()) > 0.1 ||
                DockingGeometry.AlignmentError(weldProjectionForward, weldProjection.WorldMatrix.Forward) > 0.003)
            { Stop("Автосварка остановлена: основание или положение проекции изменилось", false); return; }
            if (weldTools.Any(t => t.Item1.Closed || !t.Item1.IsFunctional || !t.Item1.HasPlayerAccess(MySession.Static.LocalPlayerId)))
            { Stop("Сварщик повреждён или недоступен", false); return; }
            if (weldStage == WeldStage.Select)
            {
                // While choosing, the ship is braked toward rest. The run can end inside
                // ApplyDirectForce, so Status.Active is rechecked before going on.
                ApplyDirectForce(-velocity * 1.5);
                if (!Status.Active) return;
                // An empty queue with weldStageAt still in the future is a cooldown, set five
                // seconds ahead after a failed search, so no rescan happens until it passes.
                if (weldCandidates.Count == 0 && DateTime.UtcNow < weldStageAt) return;
                if (weldCandidates.Count == 0 && !ScanWeldTargets()) return;
                if (weldCandidates.Count == 0)
                { Status.State = "Автосварка: нет доступных блоков — проверьте привязку проекции и начальный блок";
                  weldStageAt = DateTime.UtcNow.AddSeconds(5); return; }
                var next = weldCandidates.Dequeue();
                var current = WeldActual(next.Item1);
                // A block already at full integrity with no deformation is dropped, and the next
                // call dequeues the following candidate.
                if (current != null && current.IsFullIntegrity && !current.HasDeformation) return;
                // The current frame is saved so that a rejected candidate or a retreat can restore
                // the outer point and orientation the ship is using now.
                var oldOuter = weldOuter; var oldForward = weldForward; var oldUp = weldUp; var oldPose = weldPose;
                weldGhost = next.Item1; weldForward = Vector3D.Normalize(next.Item2);
                // Up is the pilot's current up with its part along weldForward removed, to keep
                // roll small. If the squared length left is 0.01 or less (pilot up nearly parallel
                // to forward), any perpendicular is used.
                var preferred = pilot.WorldMatrix.Up - weldForward * Vector3D.Dot(pilot.WorldMatrix.Up, weldForward);
                weldUp = preferred.LengthSquared() > 0.01 ? Vector3D.Normalize(preferred) : Vector3D.CalculatePerpendicularVector(weldForward);
                // The ghost's cell range is widened by half a cell on each side and scaled by grid
                // size, giving a box in projection-local metres. For example, a single cell at
                // 0,0,0 on a 2.5 m grid spans -1.25..1.25 on each axis.
                var face = WeldingGeometry.WorkFace(new BoundingBoxD(((Vector3D)weldGhost.Min - Vector3D.One * 0.5) * weldProjection.GridSize,
                    ((Vector3D)weldGhost.Max + Vector3D.One * 0.5) * weldProjection.GridSize), weldProjection.WorldMatrix, weldForward);
                weldPose = WeldingGeometry.WorkPose(face, weldForward, weldUp, weldTool, weldRadius);
                // safe is the grid radius plus the pilot's offset from the grid centre, i.e. how
                // far the hull reaches from the pilot. The first approach point where the ship can
                // turn freely becomes weldOuter.
                var safe = grid.PositionComp.WorldVolume.Radius + Vector3D.Distance(position, grid.PositionComp.WorldVolume.Center);
                bool foundRotation = false;
                foreach (var approach in WeldingGeometry.Approaches(weldPose, weldForward, safe))
                { if (!WeldRotationClear(approach)) continue; weldOuter = approach; foundRotation = true; break; }
                // With no turnable approach, the old frame is restored and the candidate is
                // abandoned rather than requeued.
                if (!foundRotation)
                { weldFailureReason = "Нет места для разворота рядом с блоком: " + weldClearanceReason; weldOuter = oldOuter; weldForward = oldForward; weldUp = oldUp; weldPose = oldPose; WeldNextCandidate(); return; }
                // If the ship is already oriented, within 10 m and on a clear sweep, it approaches
                // at once. If it has just worked at another block, it requeues this candidate and
                // first retreats to the old outer point. Otherwise it plans a transit, and skips
                // the candidate when no path exists.
                if (DockingGeometry.AlignmentError(pilot.WorldMatrix.Forward, weldForward) < 0.003 &&
                    DockingGeometry.AlignmentError(pilot.WorldMatrix.Up, weldUp) < 0.003 &&
                    Vector3D.Distance(position, weldPose) < 10 && WeldSweepClear(position, weldPose))
                { weldStage = WeldStage.Approach; weldStageAt = DateTime.UtcNow; }
                else if (weldAtSite)
                { weldCandidates.Enqueue(next); weldOuter = oldOuter; weldForward = oldForward; weldUp = oldUp; weldAtSite = false; weldStage = WeldStage.Retreat; weldStageAt = DateTime.UtcNow; }
                else if (!BeginWeldLocalTransit(position)) WeldNextCandidate();
                return;
            }
            // LocalTransit holds the orientation frozen when the transit began, so the ship moves
            // without rotating near the structure; the other stages steer toward the weld frame.
            var navForward = weldStage == WeldStage.LocalTransit ? weldEscapeForward : weldForward;
            var navUp = weldStage == WeldStage.LocalTransit ? weldEscapeUp : weldUp;
            var angular = DirectNavigation.FrameTurnRate(Vector3D.Normalize(pilot.WorldMatrix.Forward), Vector3D.Normalize(pilot.WorldMatrix.Up), navForward, navUp);
            controllingGyros = true;
            foreach (var gyro in gyros.Where(g => !g.Closed && g.Enabled && g.IsWorking))
            {
                // The transpose of the gyro's world matrix turns the world-space turn rate into
                // the gyro's own axes, and the components are negated before being written as
                // overrides.
                var local = Vector3D.TransformNormal(angular, MatrixD.Transpose(gyro.WorldMatrix));
                FlightActuation.Set(gyro, "GyroOverride", true, value => gyro.GyroOverride = value);
                FlightActuation.Set(gyro, "Pitch", (float)-local.X, value => gyro.Pitch = value);
                FlightActuation.Set(gyro, "Yaw", (float)-local.Y, value => gyro.Yaw = value);
                FlightActuation.Set(gyro, "Roll", (float)-local.Z, value => gyro.Roll = value);
            }
            // aligned needs both axes within 0.003 of the target frame and an angular speed under
            // 0.003. Translation below waits for it.
            bool aligned = DockingGeometry.AlignmentError(pilot.WorldMatrix.Forward, navForward) < 0.003 &&
                DockingGeometry.AlignmentError(pilot.WorldMatrix.Up, navUp) < 0.003 &&
                pilot.GetShipVelocities().AngularVelocity.Length() < 0.003;
            if (weldStage == WeldStage.Turn)
            {
                // The turning sphere is rechecked on every step while the ship holds weldOuter,
                // since other grids can move in.
                if (!WeldRotationClear(position))
                { Stop("Нет свободного места для разворота сварщика: " + weldClearanceReason, false); return; }
                ApplyDirectForce(DockingGeometry.AlignmentAcceleration(weldOuter - position, velocity));
                Status.State = "Автосварка: выравнивание вне конструкции";
                // Once the ship is aligned and under 0.15 m/s, the sweep to the work pose decides
                // between Approach and the next candidate. Staying in Turn over 60 s stops the
                // run.
                if (aligned && velocity.Length() < 0.15)
                {
                    if (WeldSweepClear(position, weldPose)) { weldStage = WeldStage.Approach; weldStageAt = DateTime.UtcNow; }
                    else { weldFailureReason = "Рабочий подход перекрыт: " + weldClearanceReason; WeldNextCandidate(); }
                }
                else if (DateTime.UtcNow - weldStageAt > TimeSpan.FromSeconds(60)) Stop("Не удалось выровнять сварщик", false);
                return;
            }
            // The target is the head of the local path in LocalTransit, the outer point in
            // Retreat, and the work pose in Approach and Work.
            var destinationPoint = weldStage == WeldStage.LocalTransit ? weldLocalPath.Peek() :
                (weldStage == WeldStage.Retreat ? weldOuter : weldPose);
            var distance = Vector3D.Distance(position, destinationPoint);
            if (weldStage == WeldStage.Work)
            {
                var actual = WeldActual(weldGhost);
                // When the real block is complete, the tools are switched off, and the queue and
                // scan offset are reset so that the next Select rescans from the start.
                if (actual != null && actual.IsFullIntegrity && !actual.HasDeformation)
                {
                    foreach (var tool in weldTools) FlightActuation.Set(tool.Item1, "Enabled", false, value => tool.Item1.Enabled = value);
                    weldStage = WeldStage.Select; weldScanOffset = 0; weldCandidates.Clear(); weldStageAt = DateTime.UtcNow; return;
                }
                // The half second of travel ahead must stay clear while the ship holds the pose.
                if (!WeldSweepClear(position, position + velocity * 0.5))
                { Stop("Корпус сварщика слишком близко к конструкции", false); return; }
                ApplyDirectForce(DockingGeometry.AlignmentAcceleration(weldPose - position, velocity));
                if (!Status.Active) return;
                // Welders run only while the ship is aligned, within 0.25 m of the pose and under
                // 0.15 m/s; they switch off again as soon as any of these fails.
                foreach (var tool in weldTools) FlightActuation.Set(tool.Item1, "Enabled", aligned && distance < 0.25 && velocity.Length() < 0.15, value => tool.Item1.Enabled = value);
                var integrity = actual?.Integrity ?? 0f;
                // Only a rise of more than 0.001 integrity counts as progress; weldProgressAt
                // drives the 15-second stall check.
                if (integrity > weldLastIntegrity + 0.001) { weldLastIntegrity = integrity; weldProgressAt = DateTime.UtcNow; }
                Status.State = "Автосварка: " + weldGhost.BlockDefinition.DisplayNameText + " • полностью " + Status.WeldingComplete + " / " + Status.WeldingTotal;
                if (aligned && distance < 0.25 && weldTools.All(t => !t.Item1.IsWorking)) Status.State += " • сварщики не получают питание";
                else if (DateTime.UtcNow - weldProgressAt > TimeSpan.FromSeconds(15))
                {
                    var needed = WeldBlockNeeds(weldGhost);
                    // After a stall, the ship requests supply if its stock lacks parts and it is
                    // in place and still. Otherwise it lists up to four needed items, or a hint
                    // about welding limits when nothing is needed.
                    if (WeldingSupplyRules.Shortages(needed, WeldShipStock()).Count > 0 && aligned && distance < 0.25 && velocity.Length() < 0.15)
                    { RequestWeldSupply(needed); return; }
                    Status.State += " • ожидание компонентов / конвейера" + (needed.Count > 0 ? ": " + string.Join(", ", needed.Take(4).Select(m => m.Key + " ×" + m.Value)) : "; проверьте ограничения сварки");
                }
                Status.Distance = distance; Status.PlannedSpeed = 0; return;
            }
            var dir = distance > 0.001 ? (destinationPoint - position) / distance : Vector3D.Zero;
            var speed = velocity.Length();
            var mass = ((Sandbox.ModAPI.Ingame.IMyShipController)pilot).CalculateShipMass().PhysicalMass;
            // At rest, braking is judged toward the target's opposite, and with no target offset
            // it is judged along -weldForward, so AvailableAcceleration always gets a direction.
            var brakeDir = speed > 0.01 ? -velocity / speed : distance > 0.001 ? -dir : -weldForward;
            var accel = AvailableAcceleration(brakeDir, mass);
            // The velocity is projected over a 1.5 s margin plus the braking time at 65% of the
            // available acceleration. At 2 m/s and 1 m/s² that is 1.5 + 2/1.3 ≈ 3.04 s, a point
            // about 6.1 m ahead.
            var stopPoint = position + velocity * (1.5 + speed / (2 * Math.Max(0.01, accel) * 0.65));
            if (!WeldSweepClear(position, stopPoint)) { Stop("Препятствие на пути сварщика: торможение", false); return; }
            // A blocked path to the target means braking. Retreat and LocalTransit have no
            // fallback and stop the run, while Approach switches to Retreat once under 0.1 m/s.
            if (!WeldSweepClear(position, destinationPoint))
            {
                ApplyDirectForce(-velocity * 1.5);
                if (!Status.Active) return;
                if (weldStage == WeldStage.Retreat || weldStage == WeldStage.LocalTransit)
                { Stop("Выход сварщика перекрыт: " + weldClearanceReason, false); return; }
                if (speed < 0.1) { weldStage = WeldStage.Retreat; weldStageAt = DateTime.UtcNow; }
                return;
            }
            // LocalTransit caps speed at 100 m/s beyond 100 m, 10 m/s beyond 5 m and 0.5 m/s
            // inside that; the other stages use 5 m/s beyond 5 m and 0.5 m/s inside. The command
            // speed and the grid's maximum speed can lower the cap.
            var threshold = weldStage == WeldStage.LocalTransit ? (distance > 100 ? 100.0 : distance > 5 ? 10.0 : 0.5) :
                (distance > 5 ? 5.0 : 0.5);
            // No translation is asked for until the ship is aligned; DirectSpeed then shapes the
            // speed from the distance and acceleration, under that cap.
            var target = aligned ? NavigationRules.DirectSpeed(distance, Math.Max(0.01, accel), Math.Min(Math.Min(command.Speed,
                (double)MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum)), threshold), 0.030) : 0;
            ApplyDirectForce((dir * target - velocity) * 1.5);
            if (!Status.Active) return;
            Status.Distance = distance; Status.PlannedSpeed = target;
            Status.State = weldStage == WeldStage.LocalTransit ? "Автосварка: перелёт к рабочей стороне без разворота" :
                (weldStage == WeldStage.Retreat ? "Автосварка: выход для смены стороны" : "Автосварка: подход к блоку");
            // Arrival means under 0.15 m and under 0.1 m/s. A finished retreat either docks for
            // components or returns to Select, and reaching the work pose enters Work with
            // progress tracking reset. Five minutes in a stage without arriving stops the run.
            if (distance < 0.15 && speed < 0.1)
            {
                if (weldStage == WeldStage.LocalTransit)
                {
                    // Each reached waypoint is popped. After the last one the ship turns at
                    // weldOuter; otherwise destination moves to the next waypoint.
                    weldLocalPath.Dequeue(); weldStageAt = DateTime.UtcNow;
                    if (weldLocalPath.Count == 0) weldStage = WeldStage.Turn; else destination = weldLocalPath.Peek();
                }
                else if (weldStage == WeldStage.Retreat)
                { if (weldSupplyRetreat) { weldSupplyRetreat = false; weldAtSite = false; BeginDocking(); Status.State = "Автосварка: возврат на базу за компонентами"; } else { weldStage = WeldStage.Select; weldStageAt = DateTime.UtcNow; } }
                else { weldStage = WeldStage.Work; weldAtSite = true; weldLastIntegrity = 0; weldProgressAt = DateTime.UtcNow; }
            }
            else if (DateTime.UtcNow - weldStageAt > TimeSpan.FromMinutes(5)) Stop("Нет продвижения сварщика к блоку", false);
        }

        /// <summary>
        /// Checks whether the ship, placed with the pilot at from, can slide to to without its
        /// blocks touching another grid's blocks or nearing an asteroid.
        /// </summary>
        private bool WeldSweepClear(Vector3D from, Vector3D to)
        {
            weldClearanceReason = "";
            if (!TerrainClear(from, to)) { weldClearanceReason = "недостаточный запас до поверхности планеты"; return false; }
            // offset moves the grid's current boxes to where they would be with the pilot at from;
            // relative is the travel vector.
            var offset = from - pilot.GetPosition(); var relative = to - from;
            foreach (var entity in MyEntities.GetEntities())
            {
                // Planets are covered by TerrainClear, so only other grids and asteroids are
                // tested here.
                if (entity.Closed || entity == grid || entity is MyPlanet) continue;
                if (entity is MyCubeGrid other && other.Physics != null && !grid.IsConnectedTo(other, GridLinkTypeEnum.Physical))
                {
                    var envelope = grid.PositionComp.WorldAABB; envelope.Min += offset; envelope.Max += offset;
                    // As a broad phase, the union of the start and end boxes, grown by 0.2 m,
                    // rejects grids and blocks that the ship cannot reach.
                    var common = new BoundingBoxD(Vector3D.Min(envelope.Min, envelope.Min + relative), Vector3D.Max(envelope.Max, envelope.Max + relative));
                    common.Inflate(0.2); if (!other.PositionComp.WorldAABB.Intersects(common)) continue;
                    var targetBlocks = other.GetBlocks().Select(b => (Block: b, Box: DockBlockBox(b, other))).Where(b => b.Box.Intersects(common)).ToArray();
                    if (targetBlocks.Length == 0) continue;
                    foreach (var block in grid.GetBlocks())
                    {
                        var matrix = grid.WorldMatrix; matrix.Translation += offset;
                        // Each own block box is swept along relative and padded by 0.1 m per
                        // half-extent, then tested against every nearby target block shape.
                        var moving = DockingGeometry.SweptBlock(new BoundingBoxD(((Vector3D)block.Min - Vector3D.One * 0.5) * grid.GridSize,
                            ((Vector3D)block.Max + Vector3D.One * 0.5) * grid.GridSize), matrix, relative);
                        moving.HalfExtent += new Vector3D(0.1);
                        foreach (var target in targetBlocks)
                        {
                            var shape = DockBlockShape(target.Block, other, Vector3D.Zero);
                            if (moving.Intersects(ref shape)) { weldClearanceReason = other.DisplayName + " / " + target.Block.BlockDefinition.DisplayNameText; return false; }
                        }
                    }
                }
                else if (entity is MyVoxelMap voxel && voxel.RootVoxel == voxel)
                {
                    // Asteroids get only a coarse test: the root voxel's box is grown by the grid
                    // radius plus 1 m, and the path segment is checked against it.
                    var volume = voxel.PositionComp.WorldAABB;
                    volume.Inflate(grid.PositionComp.WorldVolume.Radius + 1);
                    if (DirectNavigation.Blocked(from, to, volume)) { weldClearanceReason = "астероид «" + voxel.StorageName + "»"; return false; }
                }
            }
            return true;
        }

        /// <summary>
        /// The sphere radius is the grid radius plus the pilot's offset from the grid centre plus 1
        /// m. This covers the hull in every orientation about the pilot.
        /// </summary>
        private bool WeldRotationClear(Vector3D position)
        {
            if (!TerrainClear(position, position)) { weldClearanceReason = "поверхность планеты"; return false; }
            var extent = grid.PositionComp.WorldVolume.Radius + Vector3D.Distance(pilot.GetPosition(), grid.PositionComp.WorldVolume.Center) + 1;
            var sphere = new BoundingSphereD(position, extent);
            foreach (var entity in MyEntities.GetEntities())
            {
                if (entity.Closed || entity == grid || entity is MyPlanet) continue;
                if (entity is MyCubeGrid other)
                {
                    // Any block box of a nearby physical, unconnected grid inside the sphere
                    // blocks the turn; for asteroids only the box overlap is tested.
                    if (other.Physics != null && !grid.IsConnectedTo(other, GridLinkTypeEnum.Physical) && sphere.Intersects(other.PositionComp.WorldAABB))
                        foreach (var block in other.GetBlocks())
                            if (sphere.Intersects(DockBlockBox(block, other)))
                            { weldClearanceReason = other.DisplayName + " / " + block.BlockDefinition.DisplayNameText; return false; }
                }
                else if (entity is MyVoxelMap voxel && voxel.RootVoxel == voxel && sphere.Intersects(voxel.PositionComp.WorldAABB))
                { weldClearanceReason = "астероид «" + voxel.StorageName + "»"; return false; }
            }
            return true;
        }

        /// <summary>
        /// Goes straight to weldOuter when that sweep is clear, otherwise via the first detour
        /// whose two legs are both clear. Returns false, with weldFailureReason set, when neither
        /// works.
        /// </summary>
        private bool BeginWeldLocalTransit(Vector3D position)
        {
            weldLocalPath.Clear();
            if (!WeldSweepClear(position, weldOuter))
            {
                bool found = false;
                foreach (var via in WeldingGeometry.LocalDetours(weldPose, weldOuter, position))
                    if (WeldSweepClear(position, via) && WeldSweepClear(via, weldOuter)) { weldLocalPath.Enqueue(via); found = true; break; }
                if (!found) { weldFailureReason = "Местный подход перекрыт: " + weldClearanceReason; return false; }
            }
            weldLocalPath.Enqueue(weldOuter);
            // The current orientation becomes the escape frame, so the ship does not rotate until
            // it reaches weldOuter and enters Turn.
            weldEscapeForward = Vector3D.Normalize(pilot.WorldMatrix.Forward);
            weldEscapeUp = Vector3D.Normalize(pilot.WorldMatrix.Up);
            destination = weldLocalPath.Peek(); weldStage = WeldStage.LocalTransit; weldStageAt = DateTime.UtcNow;
            Status.State = "Автосварка: местный перелёт к рабочей стороне";
            return true;
        }

        /// <summary>
        /// With the queue empty, weldStageAt is pushed five seconds ahead so that Select waits
        /// before rescanning, and the last failure reason is shown.
        /// </summary>
        private void WeldNextCandidate()
        {
            weldStage = WeldStage.Select; weldStageAt = DateTime.UtcNow;
            if (weldCandidates.Count == 0)
            { weldStageAt = DateTime.UtcNow.AddSeconds(5); Status.State = "Автосварка: нет свободного подхода" + (weldFailureReason != "" ? " • " + weldFailureReason : ""); }
        }

        private void CleanupWelding()
        {
            // Each welder is switched off and gets back its saved conveyor setting (Item2). A
            // throwing tool is skipped, so the rest are still restored.
            foreach (var tool in weldTools)
                try { if (!tool.Item1.Closed) { FlightActuation.Set(tool.Item1, "Enabled", false, value => tool.Item1.Enabled = value); FlightActuation.Set(tool.Item1, "UseConveyorSystem", tool.Item2, value => ((Sandbox.ModAPI.Ingame.IMyShipToolBase)tool.Item1).UseConveyorSystem = value); } } catch { }
            weldTools.Clear();
            // KeepProjection is restored only while weldProjectionOwned is set, and the flag is
            // cleared right after.
            try { if (weldProjectionOwned && weldProjector != null && !weldProjector.Closed) weldProjector.SetValueBool("KeepProjection", weldKeepProjection); } catch { }
            weldProjectionOwned = false;
            weldProjector = null; weldProjection = null; weldCandidates.Clear(); weldLocalPath.Clear();
        }
    }
}
