/*
 * Drives a ship-mounted welder through a staged loop, once per tick: it picks blocks still missing
 * from a projector's projection, flies to a work pose beside each one, and holds there while the
 * welders build it. WeldingUpdate is the state machine. WeldSweepClear and WeldRotationClear are
 * the collision tests it and BeginWeldLocalTransit run before any move or turn, and they leave the
 * obstacle's name in weldClearanceReason. The weld fields (stage, timers, pose, candidate queue,
 * local path) carry state between ticks, so each stage change also resets weldStageAt for the
 * timeouts. WeldBlockNeeds and WeldRemainingNeeds total missing components for resupply, and
 * CleanupWelding restores welder and projector settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.ModAPI;
using Sandbox.Game.World;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRage.ObjectBuilders;
using VRage.Utils;
using VRageMath;
using IngameBlocks = Sandbox.ModAPI.Ingame;
using IngameInterfaces = Sandbox.ModAPI.Ingame.Interfaces;
using Sandbox.ModAPI.Interfaces;

namespace OreScope;

internal sealed partial class Autopilot
{
    /// <summary>
    /// Runs once per control tick with the pilot's world position and velocity. The three guard
    /// blocks stop the whole run before any stage logic, so no stage has to re-check projector,
    /// geometry or welder health.
    /// </summary>
    private void WeldingUpdate(Vector3D position, Vector3D velocity)
    {
        if (weldProjector == null || weldProjector.Closed || !weldProjector.IsWorking ||
            weldProjection == null || weldProjection.Closed || weldProjector.ProjectedGrid != weldProjection)
        {
            Stop("Автосварка остановлена: проектор или проекция недоступны");
            return;
        }
        // The base grid and the projection are compared with the anchor positions and forward
        // vectors stored at the start. A drift over 0.1 m or an alignment error above 0.003 makes
        // every precomputed pose stale, so the run stops.
        if (Vector3D.Distance(weldAnchor, weldProjector.CubeGrid.PositionComp.GetPosition()) > .1 ||
            DockingGeometry.AlignmentError(weldBaseForward, weldProjector.CubeGrid.WorldMatrix.Forward) > .003 ||
            Vector3D.Distance(weldProjectionAnchor, weldProjection.PositionComp.GetPosition()) > .1 ||
            DockingGeometry.AlignmentError(weldProjectionForward, weldProjection.WorldMatrix.Forward) > .003)
        {
            Stop("Автосварка остановлена: основание или положение проекции изменилось");
            return;
        }
        // A single unusable welder stops the run, including one the local player can no longer
        // access.
        if (weldTools.Any(t => t.Welder.Closed || !t.Welder.IsFunctional || !t.Welder.HasPlayerAccess(MySession.Static.LocalPlayerId)))
        {
            Stop("Сварщик повреждён или недоступен");
            return;
        }

        switch (weldStage)
        {
            // Select brakes the ship while choosing the next block. It returns after every
            // decision, so the code after the switch serves only the moving stages.
            case WeldStage.Select:
                ApplyDirectForce(-velocity * 1.5);
                // ApplyDirectForce can end the run. Status.Active is then false and nothing more
                // may change this tick.
                if (!Status.Active) return;
                // An empty queue is rescanned only after weldStageAt has passed; this is how the 5
                // second retry delays set below take effect.
                if (weldCandidates.Count == 0 && DateTime.UtcNow < weldStageAt) return;
                if (weldCandidates.Count == 0 && !ScanWeldTargets()) return;
                if (weldCandidates.Count == 0)
                {
                    Status.State = "Автосварка: нет доступных блоков — проверьте привязку проекции и начальный блок";
                    weldStageAt = DateTime.UtcNow.AddSeconds(5);
                    return;
                }
                var target = weldCandidates.Dequeue();
                var currentBlock = WeldActual(target.Block);
                // A block finished since the scan is dropped, and the next tick dequeues the
                // following one.
                if (currentBlock != null && currentBlock.IsFullIntegrity && !currentBlock.HasDeformation) return;
                // The current approach fields are saved because the lines below overwrite them
                // speculatively. They must be put back if no approach works for this target.
                var previousOuter = weldOuter;
                var previousForward = weldForward;
                var previousUp = weldUp;
                var previousPose = weldPose;
                weldGhost = target.Block;
                weldForward = Vector3D.Normalize(target.DirectionFromBlock);
                // Removes the forward component from the pilot's up vector, so the ship keeps as
                // much of its current roll as possible. If up is nearly parallel to forward, the
                // remainder is shorter than 0.1 (squared length .01), and any perpendicular vector
                // is used instead.
                var localUp = pilot.WorldMatrix.Up - weldForward * Vector3D.Dot(pilot.WorldMatrix.Up, weldForward);
                weldUp = localUp.LengthSquared() > .01 ? Vector3D.Normalize(localUp) :
                    Vector3D.CalculatePerpendicularVector(weldForward);
                // Grid-local box of the ghost block: cell indices widened by half a cell on each
                // side, then scaled by cell size. A one-cell block at (0,0,0) on a 2.5 m grid
                // spans -1.25 to 1.25 on each axis.
                var blockBox = new BoundingBoxD(
                    (weldGhost.Min - Vector3D.One * .5) * weldProjection.GridSize,
                    (weldGhost.Max + Vector3D.One * .5) * weldProjection.GridSize);
                var projectionFace = WeldingGeometry.WorkFace(
                    blockBox, weldProjection.WorldMatrix, weldForward);
                weldPose = WeldingGeometry.WorkPose(
                    projectionFace, weldForward, weldUp, weldTool, weldRadius);
                // Standoff is the grid's bounding radius plus the pilot's offset from the grid
                // centre. That is the farthest any part of the ship can reach from the pilot while
                // it turns.
                var minimumStandoff = grid.PositionComp.WorldVolume.Radius +
                                      Vector3D.Distance(position, grid.PositionComp.WorldVolume.Center);
                var foundApproach = false;
                // The first approach point where the whole ship can rotate freely becomes
                // weldOuter, the spot where the Turn stage reorients before moving in.
                foreach (var candidate in WeldingGeometry.Approaches(weldPose, weldForward, minimumStandoff))
                {
                    if (!WeldRotationClear(candidate)) continue;
                    weldOuter = candidate;
                    foundApproach = true;
                    break;
                }
                // With no usable approach, the saved approach fields are restored and the next
                // candidate is tried.
                if (!foundApproach)
                {
                    weldFailureReason = "Нет места для разворота рядом с блоком: " + weldClearanceReason;
                    weldOuter = previousOuter;
                    weldForward = previousForward;
                    weldUp = previousUp;
                    weldPose = previousPose;
                    WeldNextCandidate();
                    return;
                }
                // If the ship already faces the work direction, sits within 10 m of the work pose,
                // and has a clear straight path, it moves straight in without passing through
                // weldOuter.
                if (DockingGeometry.AlignmentError(pilot.WorldMatrix.Forward, weldForward) < .003 &&
                    DockingGeometry.AlignmentError(pilot.WorldMatrix.Up, weldUp) < .003 &&
                    Vector3D.Distance(position, weldPose) < 10 &&
                    WeldSweepClear(position, weldPose))
                {
                    weldStage = WeldStage.Approach;
                    weldStageAt = DateTime.UtcNow;
                    return;
                }
                // weldAtSite means the ship is still parked at the last block it worked on. The
                // target is requeued, and the ship first retreats to that previous block's outer
                // point, so Select runs again from open space.
                if (weldAtSite)
                {
                    weldCandidates.Enqueue(target);
                    weldOuter = previousOuter;
                    weldForward = previousForward;
                    weldUp = previousUp;
                    weldAtSite = false;
                    weldStage = WeldStage.Retreat;
                    weldStageAt = DateTime.UtcNow;
                    return;
                }
                // Otherwise the ship flies to weldOuter while keeping its present orientation.
                if (!BeginWeldLocalTransit(position)) WeldNextCandidate();
                return;
        }

        // LocalTransit keeps the attitude frozen at its start value; every other moving stage
        // turns toward the work orientation.
        var attitudeForward =
            weldStage == WeldStage.LocalTransit ? weldEscapeForward : weldForward;
        var attitudeUp = weldStage == WeldStage.LocalTransit ? weldEscapeUp : weldUp;
        // FrameTurnRate gives a world-space turn rate. Multiplying by the transpose of each gyro's
        // world matrix (its inverse rotation) expresses the rate in that gyro's axes, and the sign
        // flip maps it onto override pitch, yaw and roll.
        var rotation = DirectNavigation.FrameTurnRate(
            Vector3D.Normalize(pilot.WorldMatrix.Forward), Vector3D.Normalize(pilot.WorldMatrix.Up),
            attitudeForward, attitudeUp);
        controllingGyros = true;
        foreach (var gyro in gyros.Where(g => !g.Closed && g.Enabled && g.IsWorking))
        {
            var local = Vector3D.TransformNormal(rotation, MatrixD.Transpose(gyro.WorldMatrix));
            gyro.GyroOverride = true;
            gyro.Pitch = (float)-local.X;
            gyro.Yaw = (float)-local.Y;
            gyro.Roll = (float)-local.Z;
        }
        // Aligned requires both axes within 0.003 error and angular speed under 0.003. The ship
        // must have stopped turning, not merely be passing through the right attitude.
        var aligned = DockingGeometry.AlignmentError(pilot.WorldMatrix.Forward, attitudeForward) < .003 &&
                      DockingGeometry.AlignmentError(pilot.WorldMatrix.Up, attitudeUp) < .003 &&
                      pilot.GetShipVelocities().AngularVelocity.Length() < .003;

        // Turn rotates in place at weldOuter. The rotation sphere is rechecked every tick because
        // other grids may have moved in.
        if (weldStage == WeldStage.Turn)
        {
            if (!WeldRotationClear(position))
            {
                Stop("Нет свободного места для разворота сварщика: " + weldClearanceReason);
                return;
            }
            // Holds the ship on weldOuter while the gyros turn it.
            ApplyDirectForce(DockingGeometry.AlignmentAcceleration(weldOuter - position, velocity));
            Status.State = "Автосварка: выравнивание вне конструкции";
            // Once aligned and below 0.15 m/s, the straight line to the work pose is tested. If it
            // is blocked, only this target is abandoned, not the run.
            if (aligned && velocity.Length() < .15)
            {
                if (WeldSweepClear(position, weldPose))
                {
                    weldStage = WeldStage.Approach;
                    weldStageAt = DateTime.UtcNow;
                }
                else
                {
                    weldFailureReason = "Рабочий подход перекрыт: " + weldClearanceReason;
                    WeldNextCandidate();
                }
            }
            else if (DateTime.UtcNow-weldStageAt>TimeSpan.FromSeconds(60)) Stop("Не удалось выровнять сварщик");
            return;
        }

        // Waypoint for each stage: the head of the local path in LocalTransit, the outer point in
        // Retreat, and the work pose in Approach and Work.
        var nextTarget = weldStage == WeldStage.LocalTransit ? weldLocalPath.Peek() :
                         weldStage == WeldStage.Retreat ? weldOuter : weldPose;
        var distance = Vector3D.Distance(position, nextTarget);
        // Work holds the ship at the pose and runs the welders until the real block is complete.
        if (weldStage == WeldStage.Work)
        {
            var currentTargetBlock = WeldActual(weldGhost);
            if (currentTargetBlock != null && currentTargetBlock.IsFullIntegrity && !currentTargetBlock.HasDeformation)
            {
                foreach (var t in weldTools) t.Welder.Enabled = false;
                // Clearing the queue and zeroing weldScanOffset forces a fresh scan, since
                // finishing one block can make others weldable.
                weldStage = WeldStage.Select; weldScanOffset = 0; weldCandidates.Clear(); weldStageAt = DateTime.UtcNow;
                return;
            }
            // Checks where the ship will be in half a second at its current velocity, so drift
            // toward the structure stops the run before contact.
            if (!WeldSweepClear(position, position + velocity * .5))
            {
                Stop("Корпус сварщика слишком близко к конструкции");
                return;
            }
            ApplyDirectForce(DockingGeometry.AlignmentAcceleration(weldPose - position, velocity));
            if (!Status.Active) return;
            // Welders are on only within 0.25 m of the pose, below 0.15 m/s, and aligned;
            // otherwise they are switched off every tick.
            var allowWork = aligned && distance < .25 && velocity.Length() < .15;
            foreach (var tool in weldTools) tool.Welder.Enabled = allowWork;
            var integrity = currentTargetBlock?.Integrity ?? 0;
            // Any integrity gain above 0.001 restarts the 15 second no-progress timer.
            if (integrity > weldLastIntegrity + .001) { weldLastIntegrity = integrity; weldProgressAt = DateTime.UtcNow; }
            Status.State = "Автосварка: " + weldGhost.BlockDefinition.DisplayNameText +
                           " • полностью " + Status.WeldingComplete + " / " + Status.WeldingTotal;
            // When the welders are allowed to run but none reports working, the status points to
            // missing power rather than missing parts.
            if (aligned && distance < .25 && weldTools.All(t => !t.Welder.IsWorking))
                Status.State += " • сварщики не получают питание";
            else if (DateTime.UtcNow-weldProgressAt>TimeSpan.FromSeconds(15))
            {
                // After 15 seconds without progress, a real shortage in ship stock triggers a
                // resupply request. Otherwise the status lists up to four missing components.
                var missing = WeldBlockNeeds(weldGhost);
                if (WeldingSupplyRules.Shortages(missing, WeldShipStock()).Count > 0 && allowWork)
                {
                    RequestWeldSupply(missing);
                    return;
                }
                Status.State += " • ожидание компонентов / конвейера" +
                                (missing.Count > 0
                                    ? ": " + string.Join(", ", missing.Take(4).Select(m => m.Key + " ×" + m.Value))
                                    : "; проверьте ограничения сварки");
            }
            Status.Distance = distance; Status.PlannedSpeed = 0; return;
        }

        // Direction is zero within 1 mm of the target, avoiding division by a near-zero distance.
        var direction = distance > .001 ? (nextTarget - position) / distance : Vector3D.Zero;
        var speed = velocity.Length();
        var mass = pilot.CalculateShipMass().PhysicalMass;
        // Braking capability is measured opposite to the motion. When nearly stopped, it falls
        // back to opposite the target direction, or to opposite weldForward when the ship is also
        // on the target.
        var reverseAcceleration = AvailableAcceleration(
            speed > .01 ? -velocity / speed : distance > .001 ? -direction : -weldForward, mass);
        // Velocity times (1.5 s + speed/(2·0.65·a)) gives 1.5 s of travel plus the stopping
        // distance at 65% of available deceleration. At 2 m/s with a = 1 m/s², that is 1.5 + 1.54
        // ≈ 3.04 s, a point about 6.1 m ahead.
        var brakePoint = position + velocity * (1.5 + speed / (2 * Math.Max(.01, reverseAcceleration) * .65));
        if (!WeldSweepClear(position, brakePoint))
        {
            Stop("Препятствие на пути сварщика: торможение");
            return;
        }
        // A blocked path to the waypoint makes the ship brake. If the blocked leg is a retreat or
        // transit, the run stops; during Approach the ship switches to Retreat once below 0.1 m/s.
        if (!WeldSweepClear(position, nextTarget))
        {
            ApplyDirectForce(-velocity * 1.5);
            if (!Status.Active) return;
            if (weldStage == WeldStage.Retreat || weldStage == WeldStage.LocalTransit)
            {
                Stop("Выход сварщика перекрыт: " + weldClearanceReason);
            }
            else if (speed < .1)
            {
                weldStage = WeldStage.Retreat;
                weldStageAt = DateTime.UtcNow;
            }
            return;
        }
        // Distance-based speed caps: local transit allows 100 m/s beyond 100 m, 10 m/s beyond 5 m,
        // and 0.5 m/s otherwise; other stages allow 5 m/s beyond 5 m and 0.5 m/s otherwise. The
        // lowest of this cap, command.Speed and the game's grid speed limit is passed to
        // DirectSpeed.
        var speedCap = weldStage == WeldStage.LocalTransit
            ? distance > 100 ? 100 : distance > 5 ? 10 : .5
            : distance > 5 ? 5 : .5;
        // Planned speed stays zero until the ship is aligned, so it only translates after turning.
        var desired = aligned
            ? NavigationRules.DirectSpeed(
                distance, Math.Max(.01, reverseAcceleration),
                Math.Min(Math.Min(command.Speed, MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum)),
                    speedCap),
                .03)
            : 0;
        ApplyDirectForce((direction * desired - velocity) * 1.5);
        if (!Status.Active) return;
        Status.Distance = distance;
        Status.PlannedSpeed = desired;
        Status.State = weldStage == WeldStage.LocalTransit
            ? "Автосварка: перелёт к рабочей стороне без разворота"
            : weldStage == WeldStage.Retreat ? "Автосварка: выход для смены стороны" : "Автосварка: подход к блоку";
        // Arrival means within 0.15 m and under 0.1 m/s.
        if (distance < .15 && speed < .1)
        {
            if (weldStage == WeldStage.LocalTransit)
            {
                // Each reached waypoint is dequeued. After the last one, which is always
                // weldOuter, the ship enters Turn.
                weldLocalPath.Dequeue(); weldStageAt = DateTime.UtcNow;
                if (weldLocalPath.Count == 0) weldStage = WeldStage.Turn;
                else destination = weldLocalPath.Peek();
            }
            else if (weldStage == WeldStage.Retreat)
            {
                // A retreat started for resupply hands over to docking instead of selecting
                // another block.
                if (weldSupplyRetreat)
                {
                    weldSupplyRetreat = false; weldAtSite = false; BeginDocking();
                    Status.State = "Автосварка: возврат на базу за компонентами"; return;
                }
                weldStage = WeldStage.Select;
                weldStageAt = DateTime.UtcNow;
            }
            else
            {
                // weldLastIntegrity starts at 0, so the first integrity reading counts as
                // progress.
                weldStage = WeldStage.Work; weldAtSite = true; weldLastIntegrity = 0;
                weldProgressAt = DateTime.UtcNow;
            }
        }
        else if (DateTime.UtcNow - weldStageAt>TimeSpan.FromMinutes(5)) Stop("Нет продвижения сварщика к блоку");
    }

    /// <summary>
    /// Tests whether the ship, shifted so the pilot sits at from, can travel straight to to without
    /// touching unconnected grids, asteroids or planet terrain. On failure weldClearanceReason
    /// names the obstacle; on success it is left empty.
    /// </summary>
    private bool WeldSweepClear(Vector3D from, Vector3D to)
    {
        weldClearanceReason = "";
        if (!TerrainClear(from, to))
        {
            weldClearanceReason = "недостаточный запас до поверхности планеты";
            return false;
        }
        // Offset that moves the ship's current boxes so the test starts at from rather than at the
        // ship's present position.
        var worldShift = from - pilot.GetPosition();
        var travel = to - from;
        foreach (var entity in MyEntities.GetEntities())
        {
            if (entity.Closed || ReferenceEquals(entity, grid) || entity is MyPlanet) continue;
            if (entity is MyCubeGrid other)
            {
                // Grids without physics and grids physically connected to this one are ignored.
                if (other.Physics == null || grid.IsConnectedTo(other, GridLinkTypeEnum.Physical)) continue;
                var ownerBox = grid.PositionComp.WorldAABB;
                ownerBox.Min += worldShift;
                ownerBox.Max += worldShift;
                // Broad phase: the shifted ship bounding box at the start and end of travel,
                // merged and inflated by 0.2 m, filters grids and then blocks before the per-block
                // sweep.
                var broad = new BoundingBoxD(Vector3D.Min(ownerBox.Min, ownerBox.Min + travel),
                    Vector3D.Max(ownerBox.Max, ownerBox.Max + travel));
                broad.Inflate(.2);
                if (!other.PositionComp.WorldAABB.Intersects(broad)) continue;
                var obstacles = other.GetBlocks().Select(b => (Block: b, Box: DockBlockBox(b, other)))
                    .Where(b => b.Box.Intersects(broad)).ToArray();
                foreach (var block in grid.GetBlocks())
                {
                    var matrix = grid.WorldMatrix;
                    matrix.Translation += worldShift;
                    var localBox = new BoundingBoxD(
                        (block.Min - Vector3D.One * .5) * grid.GridSize,
                        (block.Max + Vector3D.One * .5) * grid.GridSize);
                    // Each of the ship's blocks becomes an oriented box swept along travel with
                    // 0.1 m of padding. It is tested against every obstacle block that passed the
                    // broad phase.
                    var swept = DockingGeometry.SweptBlock(localBox, matrix, travel);
                    swept.HalfExtent += new Vector3D(.1);
                    foreach (var obstacle in obstacles)
                    {
                        var obstacleShape = DockBlockShape(
                            obstacle.Block, other, Vector3D.Zero);
                        if (!swept.Intersects(ref obstacleShape)) continue;
                        weldClearanceReason = other.DisplayName + " / " +
                            obstacle.Block.BlockDefinition.DisplayNameText;
                        return false;
                    }
                }
                continue;
            }
            // Only root voxel maps are checked, and conservatively: the whole asteroid AABB, grown
            // by the ship radius plus 1 m, counts as blocked space for the segment.
            if (entity is not MyVoxelMap map || !ReferenceEquals(map.RootVoxel, map)) continue;
            var sweep = map.PositionComp.WorldAABB;
            sweep.Inflate(grid.PositionComp.WorldVolume.Radius + 1);
            if (DirectNavigation.Blocked(from, to, sweep))
            {
                weldClearanceReason = "астероид «" + map.StorageName + "»";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Tests whether the ship can turn to any attitude while the pilot stays at position. The
    /// sphere radius is ship radius plus pilot-to-centre offset plus 1 m, so it encloses the ship
    /// in every orientation around the pilot.
    /// </summary>
    private bool WeldRotationClear(Vector3D position)
    {
        if (!TerrainClear(position, position))
        {
            weldClearanceReason = "поверхность планеты";
            return false;
        }
        var safetyRadius = grid.PositionComp.WorldVolume.Radius +
                           Vector3D.Distance(pilot.GetPosition(), grid.PositionComp.WorldVolume.Center) +
                           1;
        var rotationSphere = new BoundingSphereD(position, safetyRadius);
        foreach (var entity in MyEntities.GetEntities())
        {
            if (entity.Closed || ReferenceEquals(entity, grid) || entity is MyPlanet) continue;
            if (entity is MyCubeGrid other)
            {
                if (other.Physics == null || grid.IsConnectedTo(other, GridLinkTypeEnum.Physical)) continue;
                if (!rotationSphere.Intersects(other.PositionComp.WorldAABB)) continue;
                // Any block box or root asteroid AABB touching the sphere fails the test.
                foreach (var block in other.GetBlocks())
                    if (rotationSphere.Intersects(DockBlockBox(block, other)))
                    {
                        weldClearanceReason = other.DisplayName + " / " +
                            block.BlockDefinition.DisplayNameText;
                        return false;
                    }
                continue;
            }
            if (entity is not MyVoxelMap map || !ReferenceEquals(map.RootVoxel, map)) continue;
            if (!rotationSphere.Intersects(map.PositionComp.WorldAABB)) continue;
            weldClearanceReason = "астероид «" + map.StorageName + "»";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Builds the path to weldOuter: a direct leg when it is clear, otherwise the first detour
    /// point from LocalDetours whose two legs are both clear. Returns false with weldFailureReason
    /// set if neither works.
    /// </summary>
    private bool BeginWeldLocalTransit(Vector3D position)
    {
        weldLocalPath.Clear();
        if (!WeldSweepClear(position, weldOuter))
        {
            var routed = false;
            foreach (var midpoint in WeldingGeometry.LocalDetours(weldPose, weldOuter, position))
            {
                if (!WeldSweepClear(position, midpoint) || !WeldSweepClear(midpoint, weldOuter)) continue;
                weldLocalPath.Enqueue(midpoint);
                routed = true;
                break;
            }
            if (!routed)
            {
                weldFailureReason = "Местный подход перекрыт: " + weldClearanceReason;
                return false;
            }
        }
        weldLocalPath.Enqueue(weldOuter);
        // Freezes the current attitude so the ship crosses without rotating; turning happens only
        // once it reaches weldOuter.
        weldEscapeForward = Vector3D.Normalize(pilot.WorldMatrix.Forward);
        weldEscapeUp = Vector3D.Normalize(pilot.WorldMatrix.Up);
        destination = weldLocalPath.Peek();
        weldStage = WeldStage.LocalTransit;
        weldStageAt = DateTime.UtcNow;
        Status.State = "Автосварка: местный перелёт к рабочей стороне";
        return true;
    }

    /// <summary>
    /// Returns to Select. With an empty queue it also delays the rescan by 5 seconds and shows the
    /// last failure reason.
    /// </summary>
    private void WeldNextCandidate()
    {
        weldStage = WeldStage.Select;
        weldStageAt = DateTime.UtcNow;
        if (weldCandidates.Count == 0)
        {
            weldStageAt = DateTime.UtcNow.AddSeconds(5);
            Status.State = "Автосварка: нет свободного подхода" +
                           (weldFailureReason != "" ? " • " + weldFailureReason : "");
        }
    }

    /// <summary>
    /// Turns off each welder and restores its saved conveyor setting. Errors are swallowed per
    /// welder, so one failing block does not skip the rest.
    /// </summary>
    private void CleanupWelding()
    {
        foreach (var (welder, oldUse) in weldTools)
        {
            try { if (!welder.Closed) { welder.Enabled = false; ((IngameBlocks.IMyShipToolBase)welder).UseConveyorSystem = oldUse; } }
            catch { }
        }
        weldTools.Clear();
        try
        {
            // KeepProjection is restored only when weldProjectionOwned is set and the projector is
            // still open.
            if (weldProjectionOwned && weldProjector is { Closed: false })
                weldProjector.SetValueBool("KeepProjection", weldKeepProjection);
        }
        catch { }
        weldProjectionOwned = false; weldProjector = null; weldProjection = null;
        weldCandidates.Clear(); weldLocalPath.Clear();
    }

    /// <summary>
    /// Reuses the cached projector and projection while they still match each other. Otherwise it
    /// searches the fat blocks of all grids for the projector with command.WeldProjectorId, and
    /// throws if that projector is missing, not working, inaccessible, not projecting, or on this
    /// ship's grid.
    /// </summary>
    private void ResolveWeldSupplyProjection()
    {
        if (weldProjector != null && !weldProjector.Closed && weldProjection != null &&
            !weldProjection.Closed && weldProjector.ProjectedGrid == weldProjection)
            return;
        weldProjector = MyEntities.GetEntities().OfType<MyCubeGrid>().SelectMany(g => g.GetFatBlocks().OfType<MyProjectorBase>())
            .FirstOrDefault(p => p.EntityId == command.WeldProjectorId);
        if (weldProjector == null || !weldProjector.IsWorking ||
            !weldProjector.HasPlayerAccess(MySession.Static.LocalPlayerId) ||
            weldProjector.ProjectedGrid == null || weldProjector.CubeGrid == grid)
            throw new Exception("Проектор для пополнения компонентов недоступен");
        weldProjection = weldProjector.ProjectedGrid;
    }

    /// <summary>
    /// Returns the components still needed per subtype. It uses the built block's own missing list
    /// if the block exists, otherwise the whole definition. Repeated definition entries are summed,
    /// so entries of 10 and 5 for one subtype give 15.
    /// </summary>
    private Dictionary<string, double> WeldBlockNeeds(MySlimBlock ghost)
    {
        var actual = WeldActual(ghost);
        var missing = new Dictionary<string, double>();
        if (actual != null)
        {
            var actualMissing = new Dictionary<string, int>();
            actual.GetMissingComponents(actualMissing);
            foreach (var item in actualMissing)
                if (item.Value > 0) missing[item.Key] = item.Value;
        }
        else foreach (var component in ghost.BlockDefinition.Components)
        {
            var subtype = component.Definition.Id.SubtypeName;
            missing.TryGetValue(subtype, out var amount);
            missing[subtype] = amount + component.Count;
        }
        return missing;
    }

    /// <summary>
    /// Sums WeldBlockNeeds over every ghost block in the projection. It throws if
    /// ResolveWeldSupplyProjection fails or the projection has more than 20000 blocks.
    /// </summary>
    private Dictionary<string, double> WeldRemainingNeeds()
    {
        ResolveWeldSupplyProjection();
        var projectionBlocks = weldProjection.GetBlocks();
        if (projectionBlocks.Count > 20000) throw new Exception("Проекция слишком велика для автопополнения");
        var result = new Dictionary<string, double>();
        foreach (var ghost in projectionBlocks)
            foreach (var item in WeldBlockNeeds(ghost))
            {
                result.TryGetValue(item.Key, out var amount);
                result[item.Key] = amount + item.Value;
            }
        return result;
    }
}
