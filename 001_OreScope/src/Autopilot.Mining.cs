/*
 * Runs an asteroid drilling cycle as a state machine over miningStage: scanning, approaching the
 * entry point, aligning, cutting along the tunnel axis, and returning out of it. MiningUpdate
 * measures progress as the projection of the ship's position onto miningDirection from
 * miningEntry, and treats the rest of the offset as lateral error. It steers the gyros toward
 * miningDirection and miningUp, and drives thrust toward a desired velocity along that axis. Voxel
 * checks use MiningSlabClear, which reads asteroid content inside a box built from the ship's
 * cross-section extents over an axial interval. BeginMiningReturn switches the stage to Returning,
 * and MiningTrafficBlocked looks for grids or root voxel maps along the predicted stopping path.
 */
using System;
using System.Linq;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.Game.ModAPI.Ingame.Utilities;
using VRage.Game.ModAPI.Interfaces;
using VRage.ModAPI;
using VRageMath;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Localization;
using Sandbox.Game.World;
using Sandbox.Game.WorldEnvironment.Modules;
using Sandbox.ModAPI;
using Sandbox.ModAPI.Interfaces;
using SpaceEngineers.Game.ModAPI;
using VRage.Library.Utils;
using VRageRender;

namespace OreScope
{
    internal sealed partial class Autopilot : IDisposable
    {
        /// <summary>
        /// Advances the mining state machine by one step. Damage and cargo checks run before
        /// steering and feeding, so a return they start takes effect in the same call.
        /// </summary>
        void MiningUpdate(Vector3D position, Vector3D velocity)
        {
            // Every later voxel read goes through miningMap.Storage, so an unloaded asteroid or
            // storage ends the run here.
            if (miningMap == null || miningMap.Closed || miningMap.Storage == null || miningMap.Storage.Closed)
            {
                Stop("Астероид выгружен; бурение остановлено");
                return;
            }
            if (miningStage == MiningStage.Scanning)
            {
                // While scanning, the ship is only damped: the force input is 1.5 times the
                // negative velocity, so a 2 m/s drift yields a 3 m/s² request against it.
                ApplyDirectForce(-velocity * 1.5);
                if (Status.Active) MiningMissionScanStep();
                return;
            }
            if (miningStage == MiningStage.Approaching)
            {
                DirectUpdate(position, velocity);
                if (!Status.Active) return;
                Status.State = "Автобурение: подход • " + Status.State;
                // Only an improvement of more than 2 m counts as progress, so small distance
                // jitter cannot keep resetting the 90-second timeout.
                if (Status.Distance < bestDistance - 2)
                {
                    bestDistance = Status.Distance;
                    lastProgress = DateTime.UtcNow;
                }
                if (DateTime.UtcNow - lastProgress > TimeSpan.FromSeconds(90)) { Stop("Нет продвижения к точке бурения"); return; }
                // Switching to Align needs all three conditions: at most one path node left,
                // within 6 m of miningEntry, and under 0.5 m/s.
                if (directPath.Count <= 1 && Vector3D.Distance(position, miningEntry) < 6 && velocity.Length() < 0.5)
                {
                    miningStage = MiningStage.Align;
                    miningLastMove = DateTime.UtcNow;
                }
                return;
            }
            // Signed depth along the axis. For example, 4 m past miningEntry gives 4, and a point
            // behind the entry is negative but is reported as 0 in the status below.
            double progress = Vector3D.Dot(position - miningEntry, miningDirection);
            var lateral = position - miningEntry - miningDirection * progress;
            Status.MiningProgress = Math.Max(0, progress);
            Status.Distance = Math.Max(0, miningLimit - progress);
            // A block count that differs from miningBlockCount is treated as damage. So is any
            // drill that is closed or not functional.
            if (miningStage != MiningStage.Returning && (grid.GetBlocks().Count != miningBlockCount ||
                miningDrills.Any(d => d.drill.Closed || !d.drill.IsFunctional))) BeginMiningReturn("Повреждение корабля или буров");
            // Inventories are sampled every 500 ms across cargo containers and drills. With no
            // capacity at all the percentage becomes 100, which triggers an immediate return.
            if (miningStage != MiningStage.Returning && DateTime.UtcNow >= miningCargoAt)
            {
                miningCargoAt = DateTime.UtcNow.AddMilliseconds(500);
                double volume = 0, capacity = 0;
                bool drillFull = false;
                foreach (var block in grid.GetFatBlocks().Where(b => b is IMyCargoContainer || b is IMyShipDrill))
                if (block is IMyTerminalBlock terminal && terminal.HasInventory)
                    for (int i = 0; i < terminal.InventoryCount; i++)
                    {
                        var inventory = terminal.GetInventory(i);
                        double current = (double)inventory.CurrentVolume, max = (double)inventory.MaxVolume;
                        volume += current;
                        capacity += max;
                        // One drill inventory at 95% is enough to return, even when total cargo is
                        // lower. For example, 950 of 1000 in a drill trips it.
                        if (block is IMyShipDrill && max > 0 && current / max >= 0.95) drillFull = true;
                    }
                Status.CargoPercent = capacity > 0 ? volume / capacity * 100 : 100;
                // Only the cargo case sets miningResumeAfterDock, marking the return as a trip to
                // unload rather than a fault.
                if (drillFull || Status.CargoPercent >= 95) { BeginMiningReturn("Груз заполнен на 95%"); miningResumeAfterDock = true; }
            }
            Vector3D forward = Vector3D.Normalize(pilot.WorldMatrix.Forward), up = Vector3D.Normalize(pilot.WorldMatrix.Up);
            double directionError = DockingGeometry.AlignmentError(forward, miningDirection), upError = DockingGeometry.AlignmentError(up, miningUp);
            double angle = Math.Max(directionError, upError);
            double angular = pilot.GetShipVelocities().AngularVelocity.Length();
            Vector3D turn = DirectNavigation.TurnRate(forward, miningDirection);
            // Roll is the signed angle from up to miningUp about miningDirection: atan2 of the
            // cross product's axial component over the clamped dot product.
            double roll = Math.Atan2(Vector3D.Dot(Vector3D.Cross(up, miningUp), miningDirection), Math.Clamp(Vector3D.Dot(up, miningUp), -1, 1));
            turn += miningDirection * roll * 1.2;
            // The combined turn vector is capped at magnitude 0.4, keeping its direction.
            if (turn.Length() > 0.4) turn = Vector3D.Normalize(turn) * 0.4;
            controllingGyros = true;
            foreach (var gyro in gyros.Where(g => !g.Closed && g.IsWorking && g.Enabled))
            {
                // The transpose of the gyro's world matrix inverts its rotation, giving the turn
                // in gyro-local axes. All three components are then negated for the override.
                Vector3D local = Vector3D.TransformNormal(turn, MatrixD.Transpose(gyro.WorldMatrix));
                gyro.GyroOverride = true;
                gyro.Pitch = (float)-local.X;
                gyro.Yaw = (float)-local.Y;
                gyro.Roll = (float)-local.Z;
            }
            // Used only in the Align branch. The cutting path recomputes it with FeedAligned
            // further down.
            bool aligned = angle < miningAngleTolerance && angular < miningAngleTolerance;
            if (miningStage == MiningStage.Align)
            {
                ApplyDirectForce(DockingGeometry.AlignmentAcceleration(miningEntry - position, velocity));
                Status.PlannedSpeed = 0;
                // The displayed threshold is the fixed 0.005 rad (about 0.2865°), not
                // miningAngleTolerance.
                string posture = "угол " + (angle * 180 / Math.PI).ToString("F4") + "° / " + (0.005 * 180 / Math.PI).ToString("F4") + "° • до точки " + Vector3D.Distance(position, miningEntry).ToString("F2") + " м • скорость " + velocity.Length().ToString("F3") + " м/с • вращение " + (angular * 180 / Math.PI).ToString("F4") + "°/с";
                Status.State = "Автобурение: выравнивание • " + posture;
                if (!Status.Active) return;
                // Readiness must hold without a break for 500 ms. Any failing sample resets the
                // start time to MinValue.
                bool ready = MiningGeometry.ReadyForCut(position - miningEntry, miningDirection, velocity, angle, angular) && MiningMissionAimReady(position, forward, up);
                if (!ready) miningAlignmentReadyAt = DateTime.MinValue;
                else if (miningAlignmentReadyAt == DateTime.MinValue) miningAlignmentReadyAt = DateTime.UtcNow;
                if (ready && DateTime.UtcNow - miningAlignmentReadyAt >= TimeSpan.FromMilliseconds(500))
                {
                    // On commit the axis is re-based on the ship's actual pose, so residual
                    // alignment error does not show up as offset or angle during cutting. Up is
                    // made orthogonal to forward by removing its forward component, and right is
                    // then their cross product.
                    miningEntry = position;
                    miningDirection = forward;
                    miningUp = Vector3D.Normalize(up - forward * Vector3D.Dot(up, forward));
                    miningRight = Vector3D.Normalize(Vector3D.Cross(miningDirection, miningUp));
                    foreach (var drill in miningDrills) { drill.drill.TerrainClearingMode = false; drill.drill.Enabled = true; }
                    miningStage = MiningStage.Cutting;
                    // Tools count as ready, and the first probe runs, 3 s after cutting starts,
                    // which leaves the settling window below.
                    miningProbeAt = miningToolsReadyAt = DateTime.UtcNow.AddSeconds(3);
                    miningClear = false;
                    miningLastMove = DateTime.UtcNow;
                    miningLastProgress = 0;
                }
                else if (DateTime.UtcNow - miningLastMove > TimeSpan.FromSeconds(60)) Stop("Не удалось выровнять буровой корабль: " + posture);
                return;
            }
            // For the first 3 s of cutting, thrust overrides are zeroed, dampeners enabled and
            // gyros held at zero rate, so the ship settles before feeding.
            if (miningStage == MiningStage.Cutting && DateTime.UtcNow < miningToolsReadyAt)
            {
                foreach (var thruster in thrusters.Where(t => !t.Closed)) thruster.ThrustOverridePercentage = 0;
                modifiedThrust = true;
                pilot.DampenersOverride = true;
                foreach (var gyro in gyros.Where(g => !g.Closed && g.IsWorking && g.Enabled))
                {
                    gyro.GyroOverride = true;
                    gyro.Yaw = gyro.Pitch = gyro.Roll = 0;
                }
                miningLastMove = DateTime.UtcNow;
                Status.PlannedSpeed = 0;
                Status.State = "Автобурение: стабилизация гасителями и гироскопами перед подачей";
                return;
            }
            if (miningStage == MiningStage.Cutting)
            {
                // A pass ends at miningLimit, or within 0.1 m of it when slower than 0.2 m/s.
                // miningNextPass is set after BeginMiningReturn because that method clears it.
                if (progress >= miningLimit || (progress >= miningLimit - 0.1 && velocity.Length() < 0.2))
                {
                    BeginMiningReturn("Проход завершён");
                    miningNextPass = true;
                    Status.MiningMissionState = "Проход завершён; после выхода будет проверен остаток породы";
                }
                // The stage is checked again because the completion test above may already have
                // switched to Returning.
                if (miningStage == MiningStage.Cutting && miningDrills.Any(d => !d.drill.IsWorking || !d.drill.Enabled)) BeginMiningReturn("Буры не работают или нет питания");
            }
            // Probes run every 200 ms. They test the section just ahead of miningFront when
            // cutting, or just behind miningRear when returning. miningBlockedAt keeps the time of
            // the first blocked probe.
            if (DateTime.UtcNow >= miningProbeAt)
            {
                miningProbeAt = DateTime.UtcNow.AddMilliseconds(200);
                miningClear = MiningSectionClear(position, miningStage == MiningStage.Returning ? miningRear - 0.5 : miningFront + 0.5, null, Vector3D.Zero);
                miningAirDistance = miningClear ? MiningAirClearance(position, miningStage == MiningStage.Returning) : 0;
                if (!miningClear && miningBlockedAt == DateTime.MinValue) miningBlockedAt = DateTime.UtcNow;
                if (miningClear) miningBlockedAt = DateTime.MinValue;
            }
            if (miningStage == MiningStage.Cutting && miningBlockedAt != DateTime.MinValue && DateTime.UtcNow - miningBlockedAt > TimeSpan.FromSeconds(15)) BeginMiningReturn("Буры не освобождают место перед корпусом");
            // While returning, a tunnel behind the ship that stays blocked for 2 s stops the run
            // instead of waiting.
            if (miningStage == MiningStage.Returning && !miningClear && miningBlockedAt != DateTime.MinValue && DateTime.UtcNow - miningBlockedAt > TimeSpan.FromSeconds(2)) { Stop("Обратный тоннель перекрыт; требуется ручное управление"); return; }
            // Only depth more than 0.1 m beyond the best so far counts as movement for the
            // 30-second stall check.
            if (progress > miningLastProgress + 0.1) { miningLastProgress = progress; miningLastMove = DateTime.UtcNow; }
            double offset = lateral.Length();
            bool safeCorrection = false;
            if (offset > 0.02)
            {
                Vector3D drift = velocity - miningDirection * Vector3D.Dot(velocity, miningDirection);
                double driftSpeed = drift.Length(), pathSpeed = Math.Abs(Vector3D.Dot(velocity, miningDirection));
                double mass = pilot.CalculateShipMass().PhysicalMass;
                double driftAcceleration = driftSpeed > 1e-3 ? AvailableAcceleration(-drift / driftSpeed, mass) : 1;
                double pathAcceleration = AvailableAcceleration(Vector3D.Dot(velocity, miningDirection) >= 0 ? -miningDirection : miningDirection, mass);
                const double deadTime = 2.5;
                // Each margin is distance covered during a 2.5 s dead time plus braking distance
                // at 65% of available acceleration. For example, a drift of 0.1 m/s at 2 m/s²
                // gives 0.25 + 0.01/2.6 ≈ 0.254 m.
                double steeringMargin = driftSpeed * deadTime + driftSpeed * driftSpeed / (2 * Math.Max(0.01, driftAcceleration) * 0.65), pathMargin = pathSpeed * deadTime + pathSpeed * pathSpeed / (2 * Math.Max(0.01, pathAcceleration) * 0.65);
                double steeringBand = offset + steeringMargin + grid.PositionComp.WorldVolume.Radius * angle + 1;
                // The wide slab check is only tried for offsets under 2 m and angles under 0.02
                // rad. Its length covers the hull plus the path margin at both ends.
                safeCorrection = MiningGeometry.CanRecoverDrift(offset, angle, offset < 2 && angle < 0.02 && MiningSlabClear(position, miningRear - pathMargin - 2, miningToolFront + pathMargin + 2, steeringBand));
                // Fallback for a nearly settled ship: both the return-to-axis vector and the
                // projected drift sweep must hit clear sections.
                if (!safeCorrection && offset < 0.15 && driftSpeed < 0.05 && angle < miningAngleTolerance && pathSpeed < 1.5)
                {
                    Vector3D correction = drift * (0.5 + driftSpeed / (2 * Math.Max(0.01, driftAcceleration) * 0.65));
                    double from = miningRear - 0.5, to = miningFront + 0.5;
                    safeCorrection = MiningSectionClear(position, from, to, -lateral) && MiningSectionClear(position, from, to, correction);
                }
            }
            // Ready only with more than 3 m of clear air ahead, an angle under 0.005 rad, and a
            // clear slab slightly wider than the current offset.
            bool rollVectorReady = miningClear && miningAirDistance > 3 && angle < 0.005 && MiningSlabClear(position, miningRear - 1, miningToolFront + 3, offset + grid.PositionComp.WorldVolume.Radius * 0.005 + 0.5);
            // Instead of steering back, the axis is moved sideways to pass through the ship, which
            // sets the offset to zero.
            if (miningStage == MiningStage.Cutting && offset > 0.02 && MiningGeometry.CanSettleAirAxis(offset, velocity.Length(), progress, rollVectorReady, MiningMissionAimReady(position, forward, up)))
            {
                miningEntry += lateral;
                lateral = Vector3D.Zero;
                offset = 0;
                safeCorrection = false;
            }
            // Above 0.03 m without a confirmed clear correction the pass is abandoned. Above 0.08
            // m on the next line the run stops entirely.
            if (offset > 0.03 && miningStage == MiningStage.Cutting && !safeCorrection) BeginMiningReturn("Отклонение от оси тоннеля: " + offset.ToString("F3") + " м • проход " + Math.Max(0, progress).ToString("F1") + " м; свободная зона коррекции не подтверждена");
            if (offset > 0.08 && !safeCorrection) { Stop("Корабль сместился с оси тоннеля: " + offset.ToString("F3") + " м; безопасная коррекция не подтверждена"); return; }
            aligned = MiningGeometry.FeedAligned(angle, angular, miningAngleTolerance, rollVectorReady);
            if (miningStage == MiningStage.Cutting && DateTime.UtcNow - miningLastMove > TimeSpan.FromSeconds(30))
            {
                string status = "Нет продвижения: угол " + (angle * 180 / Math.PI).ToString("F4") + "° / " + ((rollVectorReady ? 0.005 : miningAngleTolerance) * 180 / Math.PI).ToString("F4") + "° • вращение " + (angular * 180 / Math.PI).ToString("F4") + "°/с • смещение " + offset.ToString("F3") + " м • впереди свободно " + miningAirDistance.ToString("F1") + " м • сечение " + (miningClear ? "свободно" : "перекрыто") + (safeCorrection ? " • коррекция оси" : "");
                // If no pass has been made and depth is under 0.5 m, drilling never started, so
                // the run stops rather than backing out.
                if (progress < 0.5 && Status.MiningPasses == 0)
                {
                    Status.MiningMissionState = "Бурение не началось: " + status;
                    Stop(Status.MiningMissionState);
                    return;
                }
                BeginMiningReturn(status);
            }
            // The ship is back at the entry when depth is under 0.5 m and speed under 0.2 m/s. A
            // completed pass then disables the drills and rescans.
            if (miningStage == MiningStage.Returning && progress < 0.5 && velocity.Length() < 0.2)
            {
                if (miningNextPass)
                {
                    foreach (var drill in miningDrills) drill.drill.Enabled = false;
                    Status.MiningPasses++;
                    BeginMiningMissionScan();
                    return;
                }
                Status.Visited = 1;
                if (command.DockAfterMining) { CleanupMining(); BeginDocking(); }
                else Stop("Возврат завершён: " + miningReturnReason);
                return;
            }
            if (MiningTrafficBlocked(position, velocity))
            {
                Stop("Объект перекрывает буровой проход; требуется ручное управление");
                return;
            }
            bool returning = miningStage == MiningStage.Returning;
            // The sign carries direction. Returning speed is also limited to 0.3 times depth: 10 m
            // in with a return speed of 5 gives -3, and only the sign of this value survives to
            // the assignment below.
            double feedSpeed = returning ? -Math.Min(command.MiningReturnSpeed, Math.Max(0, progress) * 0.3) : command.MiningSpeed;
            // Braking acts against the direction of motion: -miningDirection while cutting and
            // +miningDirection while returning.
            double availableBrake = AvailableAcceleration(miningStage == MiningStage.Returning ? miningDirection : -miningDirection, pilot.CalculateShipMass().PhysicalMass);
            if (availableBrake < 0.01) { Stop("Недостаточно тормозной тяги для автобурения"); return; }
            double absoluteSpeed = Math.Min(command.Speed, MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum));
            double limit = returning ? NavigationRules.MiningFeedSpeed(Math.Abs(feedSpeed), availableBrake) : Math.Min(command.MiningSpeed, absoluteSpeed);
            // Clear air is reduced by a quarter second of travel at the current speed.
            double clearAvailable = Math.Max(0, miningAirDistance - velocity.Length() * 0.25);
            bool fastApproach = miningClear && clearAvailable > 3;
            if (fastApproach)
            {
                double targetSpeed = returning ? command.MiningReturnSpeed : Math.Min(command.Speed, MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum));
                if (!returning && !command.FastTravel) targetSpeed = Math.Min(targetSpeed, 30);
                double approachSpeed = NavigationRules.DirectSpeed(clearAvailable, availableBrake, targetSpeed, 3);
                if (returning) approachSpeed = Math.Min(approachSpeed, NavigationRules.DirectSpeed(Math.Max(0, progress), availableBrake, targetSpeed, 0.25));
                // Fast travel can only raise the limit, and only when more than 3 m of air is
                // clear ahead.
                limit = Math.Max(limit, approachSpeed);
            }
            // The final cap on the way in keeps the ship able to stop at miningLimit.
            if (!returning) limit = Math.Min(limit, NavigationRules.DirectSpeed(Math.Max(0, miningLimit - progress), availableBrake, Math.Max(0.001, limit), 0));
            feedSpeed = Math.Sign(feedSpeed) * limit;
            Status.BrakeAcceleration = availableBrake;
            Status.BrakingDistance = velocity.LengthSquared() / (2 * availableBrake * 0.65) + velocity.Length() * 2.5;
            // Feeding stops when the ship is misaligned, the section is blocked, or a correction
            // is under way above 0.08 m. Any other correction limits feed to 0.3 m/s.
            if (!aligned || !miningClear || (safeCorrection && offset > 0.08)) feedSpeed = 0;
            else if (safeCorrection) feedSpeed = Math.Sign(feedSpeed) * Math.Min(Math.Abs(feedSpeed), 0.3);
            Status.PlannedSpeed = Math.Abs(feedSpeed);
            // The desired velocity pulls back toward the axis at 0.5 per second of lateral offset.
            // The force input is 1.5 times the velocity error.
            Vector3D desired = miningDirection * feedSpeed - lateral * 0.5;
            ApplyDirectForce((desired - velocity) * 1.5);
            if (!Status.Active) return;
            Status.State = safeCorrection ? "Автобурение: коррекция курса по проверенному свободному пути • " + offset.ToString("F3") + " м" : miningStage == MiningStage.Returning ? "Возврат из тоннеля: " + miningReturnReason : aligned ? !miningClear ? "Автобурение: ожидание освобождения тоннеля" : fastApproach && limit > command.MiningSpeed ? "Автобурение: подлёт к породе • свободно " + clearAvailable.ToString("N1") + " м" : "Автобурение: добыча" : "Автобурение: доводка направления • угол " + (angle * 180 / Math.PI).ToString("F4") + "° / " + ((rollVectorReady ? 0.005 : miningAngleTolerance) * 180 / Math.PI).ToString("F4") + "° • вращение " + (angular * 180 / Math.PI).ToString("F4") + "°/с";
        }

        /// <summary>
        /// Repeat calls while already Returning are ignored. Clearing miningNextPass makes a fault
        /// return end the run at the exit instead of rescanning, and resetting miningProbeAt makes
        /// the next update probe at once.
        /// </summary>
        void BeginMiningReturn(string reason)
        {
            if (miningStage == MiningStage.Returning) return;
            miningNextPass = false;
            Status.MiningMissionState = "Добыча прервана: " + reason;
            miningStage = MiningStage.Returning;
            miningReturnReason = reason;
            miningClear = false;
            miningProbeAt = miningBlockedAt = DateTime.MinValue;
        }

        /// <summary>
        /// Predicts a point 2.5 s of travel ahead plus the braking distance at 65% of available
        /// deceleration. Any eligible entity whose box, inflated by the grid radius plus 0.5 m,
        /// blocks the segment from here to that point stops the run.
        /// </summary>
        bool MiningTrafficBlocked(Vector3D position, Vector3D velocity)
        {
            double speed = velocity.Length();
            double deceleration = speed > 0.01 ? AvailableAcceleration(-velocity / speed, pilot.CalculateShipMass().PhysicalMass) : 1;
            Vector3D future = position + velocity * (2.5 + speed / (2 * Math.Max(0.01, deceleration) * 0.65));
            foreach (var entity in MyEntities.GetEntities())
            {
                // The ship, the mined asteroid, planets and physically connected grids are
                // skipped. Of the rest, only other grids and root voxel maps are tested.
                if (entity.Closed || entity == grid || entity == miningMap || entity is MyPlanet) continue;
                if (entity is MyCubeGrid foreign && grid.IsConnectedTo(foreign, GridLinkTypeEnum.Physical)) continue;
                if (!(entity is MyCubeGrid) && !(entity is MyVoxelMap)) continue;
                if (entity is MyVoxelMap voxel && voxel.RootVoxel != voxel) continue;
                var box = entity.PositionComp.WorldAABB;
                box.Inflate(grid.PositionComp.WorldVolume.Radius + 0.5);
                if (DirectNavigation.Blocked(position, future, box)) return true;
            }
            return false;
        }

        /// <summary>
        /// Measures outward from the tool front when cutting, or from behind the rear when
        /// returning. The sign flips the slab offsets so AirClearance always counts distance away
        /// from the hull.
        /// </summary>
        double MiningAirClearance(Vector3D position, bool returning)
        {
            double front = returning ? miningRear - 0.5 : miningToolFront + 1, sign = returning ? -1 : 1;
            return MiningGeometry.AirClearance((from, to) => MiningSlabClear(position, front + sign * from, front + sign * to));
        }

        /// <summary>
        /// Tests whether an oriented box along the tunnel holds any voxel content. Its axial range
        /// is from..to, and its cross-section is the ship extents widened by margin on each side.
        /// </summary>
        bool MiningSlabClear(Vector3D position, double from, double to, double margin = 0)
        {
            var inv = MatrixD.Invert(miningMap.WorldMatrix);
            var min = new Vector3D(double.PositiveInfinity);
            var max = new Vector3D(double.NegativeInfinity);
            // Bits of i choose the corner: bit 2 picks from or to, bit 0 the right extent, and bit
            // 1 the up extent.
            for (int i = 0; i < 8; i++)
            {
                var world = position + miningDirection * ((i & 4) == 0 ? from : to) + miningRight * ((i & 1) == 0 ? miningMinX - margin : miningMaxX + margin) + miningUp * ((i & 2) == 0 ? miningMinY - margin : miningMaxY + margin);
                // Moves each corner into the asteroid's local frame, then shifts it by half its
                // size and StorageMin into storage coordinates.
                var local = Vector3D.Transform(world, inv) + miningMap.SizeInMetresHalf + miningMap.StorageMin;
                min = Vector3D.Min(min, local);
                max = Vector3D.Max(max, local);
            }
            // The bounding range is padded by one cell each way and clamped inside the storage.
            var start = Vector3I.Max(Vector3I.Floor(min) - Vector3I.One, miningMap.StorageMin);
            var end = Vector3I.Min(Vector3I.Floor(max) + Vector3I.One, Vector3I.Min(miningMap.Storage.Size, miningMap.StorageMax) - Vector3I.One);
            var size = end - start + Vector3I.One;
            // A range entirely outside the storage counts as clear.
            if (size.X <= 0 || size.Y <= 0 || size.Z <= 0) return true;
            long voxels = (long)size.X * size.Y * size.Z;
            // Ranges over 262144 cells are reported as blocked rather than read.
            if (voxels > 262144) return false;
            bool clear = false;
            // Content is read at LOD 0 into the shared miningData buffer, and any nonzero cell
            // marks the slab as blocked.
            miningMap.Storage.PinAndExecute(() =>
            {
                miningData.Resize(start, end);
                miningMap.Storage.ReadRange(miningData, VRage.Voxels.MyStorageDataTypeFlags.Content, 0, start, end);
                clear = true;
                for (int i = 0; i < miningData.SizeLinear; i++) if (miningData.Content(i) > 0) { clear = false; break; }
            });
            return clear;
        }
    }
}
