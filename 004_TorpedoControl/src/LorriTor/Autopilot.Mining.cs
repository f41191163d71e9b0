/*
 * Runs one mining pass as a per-tick state machine over miningStage. Scanning holds the ship still
 * while the mission scan steps. Approach reuses the direct navigator until the ship rests near
 * miningEntry. Align turns and rolls the ship onto the cut axis, Cutting feeds forward along
 * miningDirection, and Returning backs out toward the entry. Progress and drift are measured
 * against the line through miningEntry along miningDirection, and field timers (miningCargoAt,
 * miningProbeAt, miningBlockedAt, miningLastMove) carry checks and stall detection across calls.
 * BeginMiningReturn moves to Returning, and MiningTrafficBlocked checks other grids and voxel
 * roots along the stopping path.
 */
using Sandbox.Game.Entities;
using Sandbox.ModAPI;
using System.Linq;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRageMath;

namespace LorriTor;

sealed partial class Autopilot
    {
    /// <summary>
    /// Each stage branch returns early, so order matters: the load check comes first, then Scanning
    /// and Approach, then the axis measurements shared by Align, Cutting and Returning.
    /// </summary>
    void MiningUpdate(Vector3D position, Vector3D velocity)
        {
        // Every later measurement depends on the voxel map, so an unloaded asteroid or storage
        // stops the run before any actuation.
        if (miningMap == null || miningMap.Closed || miningMap.Storage == null || miningMap.Storage.Closed)
            { Stop("Астероид выгружен; бурение остановлено", false); return; }
        if (miningStage == MiningStage.Scanning)
            {
            // A damping force against velocity with gain 1.5 holds the ship still; at 2 m/s the
            // request is 3 along the opposite direction.
            ApplyDirectForce(-velocity * 1.5);
            if (Status.Active) MiningMissionScanStep();
            return;
            }
        if (miningStage == MiningStage.Approach)
            {
            DirectUpdate(position, velocity);
            if (!Status.Active) return;
            Status.State = "Автобурение: подход • " + Status.State;
            // Only a drop of more than 2 m below the best distance so far counts as progress. With
            // best 100, a distance of 98.5 does not reset the 90 s timer. The switch to Align
            // needs at most one path point left, under 6 m to the entry and under 0.5 m/s, and it
            // starts the 60 s align timeout.
            if (Status.Distance < bestDistance - 2) { bestDistance = Status.Distance; lastProgress = System.DateTime.UtcNow; }
            if (System.DateTime.UtcNow - lastProgress > System.TimeSpan.FromSeconds(90)) Stop("Нет продвижения к точке бурения", false);
            else if (directPath.Count <= 1 && Vector3D.Distance(position, miningEntry) < 6 && velocity.Length() < .5)
                { miningStage = MiningStage.Align; miningLastMove = System.DateTime.UtcNow; }
            return;
            }
        // progress is the signed distance along the axis from the entry, and drift is the
        // perpendicular remainder. With entry at the origin, direction +X and position (5, 0.1,
        // 0), progress is 5 and drift is (0, 0.1, 0).
        double progress = Vector3D.Dot(position - miningEntry, miningDirection);
        Vector3D drift = position - miningEntry - miningDirection * progress;
        // A ship behind the entry has negative progress, which is shown as zero; Distance is what
        // remains to miningLimit.
        Status.MiningProgress = System.Math.Max(0, progress); Status.Distance = System.Math.Max(0, miningLimit - progress);
        // Any change in block count from miningBlockCount, or any closed or non-functional drill,
        // starts the return.
        if (miningStage != MiningStage.Returning && (grid.GetBlocks().Count != miningBlockCount || miningDrills.Any(d => d.Block.Closed || !d.Block.IsFunctional)))
            BeginMiningReturn("Повреждение корабля или буров");
        if (miningStage != MiningStage.Returning && System.DateTime.UtcNow >= miningCargoAt)
            {
            // Inventories are polled at most once every 500 ms.
            miningCargoAt = System.DateTime.UtcNow.AddMilliseconds(500);
            double current = 0, maxVolume = 0; bool drillFull = false;
            // Volumes are summed over every inventory of cargo containers and drills. A single
            // drill at 95% of its own capacity counts as full even when the total is lower.
            foreach (MyCubeBlock block in grid.GetFatBlocks().Where(b => b is IMyCargoContainer || b is IMyShipDrill))
                if (block is IMyTerminalBlock term && term.HasInventory)
                    for (int i = 0; i < term.InventoryCount; i++) { var inv = term.GetInventory(i); double cur = (double)inv.CurrentVolume, cap = (double)inv.MaxVolume; current += cur; maxVolume += cap; if (block is IMyShipDrill && cap > 0 && cur / cap >= .95) drillFull = true; }
            // With no capacity at all the percentage reads 100, so the next line starts the return
            // at once.
            Status.CargoPercent = maxVolume > 0 ? current / maxVolume * 100 : 100;
            if (drillFull || Status.CargoPercent >= 95) { BeginMiningReturn("Груз заполнен на 95%"); miningResumeAfterDock = true; }
            }
        Vector3D pilotForward = Vector3D.Normalize(pilot.WorldMatrix.Forward);
        Vector3D pilotUp = Vector3D.Normalize(pilot.WorldMatrix.Up);
        double forwardError = DockingGeometry.AlignmentError(pilotForward, miningDirection);
        double upError = DockingGeometry.AlignmentError(pilotUp, miningUp);
        // The larger of the forward and up errors is used, so a correct heading with a wrong roll
        // still counts as misaligned.
        double angleError = System.Math.Max(forwardError, upError);
        double angular = pilot.GetShipVelocities().AngularVelocity.Length();
        Vector3D turnRate = DirectNavigation.TurnRate(pilotForward, miningDirection);
        // atan2 of the sine (cross product projected on the axis) and the clamped cosine gives a
        // signed roll in -π..π. A 90° roll offset gives ±π/2, which adds about 1.88 rad/s before
        // the cap.
        double roll = System.Math.Atan2(Vector3D.Dot(Vector3D.Cross(pilotUp, miningUp), miningDirection), System.Math.Clamp(Vector3D.Dot(pilotUp, miningUp), -1, 1));
        turnRate += miningDirection * roll * 1.2;
        // The combined rate is capped at 0.4 rad/s and keeps its direction.
        if (turnRate.Length() > .4) turnRate = Vector3D.Normalize(turnRate) * .4;
        controllingGyros = true;
        foreach (IMyGyro gyro in gyros.Where(g => !g.Closed && g.IsWorking && g.Enabled))
            {
            // The transpose of the gyro's orthonormal rotation maps the world turn rate into
            // gyro-local axes.
            Vector3D local = Vector3D.TransformNormal(turnRate, MatrixD.Transpose(gyro.WorldMatrix));
            FlightActuation.Set(gyro, "GyroOverride", true, value => gyro.GyroOverride = value);
            FlightActuation.Set(gyro, "Pitch", (float)-local.X, value => gyro.Pitch = value);
            FlightActuation.Set(gyro, "Yaw", (float)-local.Y, value => gyro.Yaw = value);
            FlightActuation.Set(gyro, "Roll", (float)-local.Z, value => gyro.Roll = value);
            }
        bool aimed = angleError < miningAngleTolerance && angular < miningAngleTolerance;
        if (miningStage == MiningStage.Align)
            {
            // While the gyros turn the ship, a translational force keeps it on the entry point.
            ApplyDirectForce(DockingGeometry.AlignmentAcceleration(miningEntry - position, velocity));
            // The threshold shown is the fixed 0.005 rad used for air alignment, not
            // miningAngleTolerance.
            Status.PlannedSpeed = 0; string note = "угол " + (angleError*180/System.Math.PI).ToString("F4") + "° / " + (.005*180/System.Math.PI).ToString("F4") + "° • до точки " + Vector3D.Distance(position, miningEntry).ToString("F2") + " м • скорость " + velocity.Length().ToString("F3") + " м/с • вращение " + (angular*180/System.Math.PI).ToString("F4") + "°/с"; Status.State = "Автобурение: выравнивание • " + note;
            if (!Status.Active) return;
            bool drillReady = MiningGeometry.ReadyForCut(position - miningEntry, miningDirection, velocity, angleError, angular) && MiningMissionAimReady(position, pilotForward, pilotUp);
            // Readiness must hold for 500 ms in a row; any tick that is not ready clears the timer
            // to MinValue.
            if (!drillReady) miningAlignmentReadyAt = System.DateTime.MinValue;
            else if (miningAlignmentReadyAt == System.DateTime.MinValue) miningAlignmentReadyAt = System.DateTime.UtcNow;
            if (drillReady && System.DateTime.UtcNow - miningAlignmentReadyAt >= System.TimeSpan.FromMilliseconds(500))
                {
                // The axis is re-anchored to the actual pose. The entry becomes the current
                // position and the direction becomes the real forward. Up is made orthogonal to
                // forward by subtracting its projection, and right comes from the cross product.
                // Later drift is then measured from where cutting really starts.
                miningEntry = position; miningDirection = pilotForward; miningUp = Vector3D.Normalize(pilotUp - pilotForward * Vector3D.Dot(pilotUp, pilotForward)); miningRight = Vector3D.Normalize(Vector3D.Cross(miningDirection, miningUp));
                foreach (var drill in miningDrills) { FlightActuation.Set(drill.Block, "TerrainClearingMode", false, value => drill.Block.TerrainClearingMode = value); FlightActuation.Set(drill.Block, "Enabled", true, value => drill.Block.Enabled = value); }
                // Probing begins when the tools are ready, 3 s later, and the stall timer starts
                // now.
                miningStage = MiningStage.Cutting; miningToolsReadyAt = System.DateTime.UtcNow.AddSeconds(3); miningProbeAt = miningToolsReadyAt; miningClear = false; miningLastMove = System.DateTime.UtcNow; miningLastProgress = 0; return;
                }
            // This timeout counts from entry into Align, since miningLastMove is not refreshed in
            // this branch.
            if (System.DateTime.UtcNow - miningLastMove > System.TimeSpan.FromSeconds(60)) Stop("Не удалось выровнять буровой корабль: " + note, false);
            return;
            }
        if (miningStage == MiningStage.Cutting && System.DateTime.UtcNow < miningToolsReadyAt)
            {
            // For the first 3 s of Cutting, thrust overrides are zeroed, dampeners are turned on
            // and all gyro axes are set to zero with override kept on, so the ship settles before
            // feeding.
            foreach (var thruster in thrusters.Where(t => !t.Closed)) FlightActuation.Set(thruster, "ThrustOverridePercentage", 0, value => thruster.ThrustOverridePercentage = value);
            modifiedThrust = true;
            FlightActuation.Set(pilot, "DampenersOverride", true, value => pilot.DampenersOverride = value);
            foreach (var gyro in gyros.Where(g => !g.Closed && g.IsWorking && g.Enabled)) { FlightActuation.Set(gyro, "GyroOverride", true, value => gyro.GyroOverride = value); FlightActuation.Set(gyro, "Pitch", FlightActuation.Set(gyro, "Yaw", FlightActuation.Set(gyro, "Roll", 0, value => gyro.Roll = value), value => gyro.Yaw = value), value => gyro.Pitch = value); }
            miningLastMove = System.DateTime.UtcNow; Status.PlannedSpeed = 0; Status.State = "Автобурение: стабилизация гасителями и гироскопами перед подачей"; return;
            }
        if (miningStage == MiningStage.Cutting)
            {
            // A pass also ends within 0.1 m of the limit if the ship is below 0.2 m/s, so a ship
            // that braked just short still finishes.
            bool passComplete = progress >= miningLimit || (progress >= miningLimit - .1 && velocity.Length() < .2);
            // miningNextPass is set after BeginMiningReturn because that method clears it.
            if (passComplete) { BeginMiningReturn("Проход завершён"); miningNextPass = true; Status.MiningMissionState = "Проход завершён; после выхода будет проверен остаток породы"; }
            }
        if (miningStage == MiningStage.Cutting && miningDrills.Any(d => !d.Block.IsWorking || !d.Block.Enabled)) BeginMiningReturn("Буры не работают или нет питания");
        if (System.DateTime.UtcNow >= miningProbeAt)
            {
            // Probes run every 200 ms. The section 0.5 m beyond the front is checked while
            // cutting, or 0.5 m behind the rear while returning. Air distance is only measured
            // when that section is clear and is 0 otherwise.
            miningProbeAt = System.DateTime.UtcNow.AddMilliseconds(200);
            miningClear = MiningSectionClear(position, miningStage == MiningStage.Returning ? miningRear - .5 : miningFront + .5);
            miningAirDistance = miningClear ? MiningAirClearance(position, miningStage == MiningStage.Returning) : 0;
            // miningBlockedAt marks the start of one continuous blocked period and is cleared by
            // any clear probe.
            if (!miningClear && miningBlockedAt == System.DateTime.MinValue) miningBlockedAt = System.DateTime.UtcNow;
            if (miningClear) miningBlockedAt = System.DateTime.MinValue;
            }
        // Cutting tolerates 15 s of blockage before returning. The return path gets only 2 s
        // before a stop, since there is no way left to back out.
        if (miningStage == MiningStage.Cutting && miningBlockedAt != System.DateTime.MinValue && System.DateTime.UtcNow - miningBlockedAt > System.TimeSpan.FromSeconds(15))
            BeginMiningReturn("Буры не освобождают место перед корпусом");
        if (miningStage == MiningStage.Returning && !miningClear && miningBlockedAt != System.DateTime.MinValue && System.DateTime.UtcNow - miningBlockedAt > System.TimeSpan.FromSeconds(2))
            { Stop("Обратный тоннель перекрыт; требуется ручное управление", false); return; }
        // miningLastMove is refreshed only on more than 0.1 m of new forward progress, which
        // drives the 30 s stall check.
        if (progress > miningLastProgress + .1) { miningLastProgress = progress; miningLastMove = System.DateTime.UtcNow; }
        double driftDistance = drift.Length();
        bool recoverableDrift = false;
        // Drift recovery is evaluated only above 0.02 m.
        if (driftDistance > .02)
            {
            Vector3D lateralVelocity = velocity - miningDirection * Vector3D.Dot(velocity, miningDirection);
            double lateralSpeed = lateralVelocity.Length();
            double forwardSpeed = System.Math.Abs(Vector3D.Dot(velocity, miningDirection));
            double mass = pilot.CalculateShipMass().PhysicalMass;
            double lateralDeceleration = lateralSpeed > .001 ? AvailableAcceleration(-lateralVelocity / lateralSpeed, mass) : 1;
            double forwardDeceleration = AvailableAcceleration(Vector3D.Dot(velocity, miningDirection) >= 0 ? -miningDirection : miningDirection, mass);
            // A stop distance is 2.5 s of travel plus v²/(2·a·0.65), using 65% of the available
            // deceleration. At 0.2 m/s with a = 1 it is 0.5 + 0.04/1.3 ≈ 0.53 m.
            double lateralStop = lateralSpeed * 2.5 + lateralSpeed * lateralSpeed / (2 * System.Math.Max(.01, lateralDeceleration) * .65);
            double forwardStop = forwardSpeed * 2.5 + forwardSpeed * forwardSpeed / (2 * System.Math.Max(.01, forwardDeceleration) * .65);
            // Side clearance is the drift, plus the lateral stop, plus the sweep from tilt (hull
            // radius × angle error), plus a 1 m margin.
            double sideDistance = driftDistance + lateralStop + grid.PositionComp.WorldVolume.Radius * angleError + 1;
            // The slab check runs only for drift under 2 m and angle under 0.02 rad; otherwise it
            // is passed as false.
            recoverableDrift = MiningGeometry.CanRecoverDrift(driftDistance, angleError, driftDistance < 2 && angleError < .02 && MiningSlabClear(position, miningRear - forwardStop - 2, miningToolFront + forwardStop + 2, sideDistance));
            // As a fallback for small, slow drift, the section is checked both shifted back onto
            // the axis (-drift) and along the lateral stopping path.
            if (!recoverableDrift && driftDistance < .15 && lateralSpeed < .05 && angleError < miningAngleTolerance && forwardSpeed < 1.5)
                {
                // The magnitude is 0.5 s of lateral travel plus v²/(1.3·a), which is the same stop
                // distance formula without the 2.5 s term.
                Vector3D lateralStopPath = lateralVelocity * (.5 + lateralSpeed / (2 * System.Math.Max(.01, lateralDeceleration) * .65));
                double rear = miningRear - .5;
                double front = miningFront + .5;
                recoverableDrift = MiningSectionClear(position, rear, front, -drift) && MiningSectionClear(position, rear, front, lateralStopPath);
                }
            }
        // Air alignment requires a clear section, more than 3 m of air ahead, an angle under 0.005
        // rad, and a clear slab sized by drift plus tilt sweep.
        bool airAligned = miningClear && miningAirDistance > 3 && angleError < .005 && MiningSlabClear(position, miningRear - 1, miningToolFront + 3, driftDistance + grid.PositionComp.WorldVolume.Radius * .005 + .5);
        // When settling is allowed, the entry is shifted by the drift, so the axis moves to pass
        // through the ship instead of the ship moving back to the axis.
        if (miningStage == MiningStage.Cutting && driftDistance > .02 && MiningGeometry.CanSettleAirAxis(driftDistance, velocity.Length(), progress, airAligned, MiningMissionAimReady(position, pilotForward, pilotUp))) { miningEntry += drift; drift = Vector3D.Zero; driftDistance = 0; recoverableDrift = false; }
        // Drift over 0.03 m while cutting without confirmed recovery starts a return. Over 0.08 m
        // without recovery, the next line stops in any post-Align stage.
        if (driftDistance > .03 && miningStage == MiningStage.Cutting && !recoverableDrift)
            BeginMiningReturn("Отклонение от оси тоннеля: " + driftDistance.ToString("F3") + " м • проход " + System.Math.Max(0, progress).ToString("F1") + " м; свободная зона коррекции не подтверждена");
        if (driftDistance > .08 && !recoverableDrift) { Stop("Корабль сместился с оси тоннеля: " + driftDistance.ToString("F3") + " м; безопасная коррекция не подтверждена", false); return; }
        // This recomputed aim decides whether the feed moves at all.
        aimed = MiningGeometry.FeedAligned(angleError, angular, miningAngleTolerance, airAligned);
        if (miningStage == MiningStage.Cutting && System.DateTime.UtcNow - miningLastMove > System.TimeSpan.FromSeconds(30))
            {
            string diagnostic = "Нет продвижения: угол " + (angleError*180/System.Math.PI).ToString("F4") + "° / " + ((airAligned ? .005 : miningAngleTolerance)*180/System.Math.PI).ToString("F4") + "° • вращение " + (angular*180/System.Math.PI).ToString("F4") + "°/с • смещение " + driftDistance.ToString("F3") + " м • впереди свободно " + miningAirDistance.ToString("F1") + " м • сечение " + (miningClear ? "свободно" : "перекрыто") + (recoverableDrift ? " • коррекция оси" : "");
            // On the first pass with under 0.5 m cut, the ship stops instead of returning, since
            // there is no tunnel to back out of.
            if (progress < .5 && Status.MiningPasses == 0)
                {
                Status.MiningMissionState = "Бурение не началось: " + diagnostic;
                Stop(Status.MiningMissionState, false);
                return;
                }
            BeginMiningReturn(diagnostic);
            }
        // The return is done once the ship is within 0.5 m of the entry and below 0.2 m/s. A
        // pending next pass turns the drills off, counts the pass and starts a new scan. Otherwise
        // the ship either cleans up and docks or stops.
        if (miningStage == MiningStage.Returning && progress < .5 && velocity.Length() < .2)
            {
            if (miningNextPass) { foreach (var drill in miningDrills) FlightActuation.Set(drill.Block, "Enabled", false, value => drill.Block.Enabled = value); Status.MiningPasses++; BeginMiningMissionScan(); return; }
            Status.Visited = 1; if (command.DockAfterMining) { CleanupMining(); BeginDocking(); }
            else Stop("Возврат завершён: " + miningReturnReason, false);
            return;
            }
        // The traffic check runs every tick after alignment, in both Cutting and Returning.
        if (MiningTrafficBlocked(position, velocity))
            { Stop("Объект перекрывает буровой проход; требуется ручное управление", false); return; }

        bool returning = miningStage == MiningStage.Returning;
        // The return speed is capped at 0.3 × progress, so it slows near the entry; at progress 10
        // the cap is 3 m/s. The negative sign means backward along the axis.
        double requestedSpeed = returning ? -System.Math.Min(command.MiningReturnSpeed, System.Math.Max(0, progress) * .3) : command.MiningSpeed;
        // Braking acts against the direction of motion: -axis while cutting and +axis while
        // returning.
        double brake = AvailableAcceleration(miningStage == MiningStage.Returning ? miningDirection : -miningDirection, pilot.CalculateShipMass().PhysicalMass);
        if (brake < .01) { Stop("Недостаточно тормозной тяги для автобурения", false); return; }
        double max = System.Math.Min(command.Speed, (double)Sandbox.Game.Entities.Cube.MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum));
        double feedSpeed = returning ? NavigationRules.MiningFeedSpeed(System.Math.Abs(requestedSpeed), brake) : System.Math.Min(command.MiningSpeed, max);
        // The air run is shortened by 0.25 s of travel at the current speed. With 10 m of air at 4
        // m/s, 9 m is used.
        double airLength = System.Math.Max(0, miningAirDistance - velocity.Length() * .25);
        bool fastClear = miningClear && airLength > 3;
        if (fastClear)
            {
            double airMax = returning ? command.MiningReturnSpeed : System.Math.Min(command.Speed, (double)Sandbox.Game.Entities.Cube.MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum));
            // Without FastTravel, forward flight through air is capped at 30 m/s.
            if (!returning && !command.FastTravel) airMax = System.Math.Min(airMax, 30);
            double airSpeed = NavigationRules.DirectSpeed(airLength, brake, airMax, 3);
            // On return, the speed is also limited so the ship can stop within 0.25 m of the
            // entry.
            if (returning) airSpeed = System.Math.Min(airSpeed, NavigationRules.DirectSpeed(System.Math.Max(0, progress), brake, airMax, .25));
            feedSpeed = System.Math.Max(feedSpeed, airSpeed);
            }
        // The forward feed is limited so the ship can stop at miningLimit.
        if (!returning) feedSpeed = System.Math.Min(feedSpeed, NavigationRules.DirectSpeed(System.Math.Max(0, miningLimit - progress), brake, System.Math.Max(.001, feedSpeed), 0));
        // The sign restores the direction. When returning with progress at or below 0, the
        // requested speed is -0, whose sign is 0, so the ship holds still.
        requestedSpeed = System.Math.Sign(requestedSpeed) * feedSpeed;
        Status.BrakeAcceleration = brake; Status.BrakingDistance = velocity.LengthSquared() / (2 * brake * .65) + velocity.Length() * 2.5;
        // Speed is zero while the ship is unaimed, the section is blocked, or drift is large; a
        // recoverable drift limits speed to 0.3 m/s.
        if (!aimed || !miningClear || (recoverableDrift && driftDistance > .08)) requestedSpeed = 0;
        else if (recoverableDrift) requestedSpeed = System.Math.Sign(requestedSpeed) * System.Math.Min(System.Math.Abs(requestedSpeed), .3);
        Status.PlannedSpeed = System.Math.Abs(requestedSpeed);
        // The -0.5·drift term pulls the ship back toward the axis; a 0.04 m drift gives 0.02 m/s
        // of lateral correction.
        Vector3D desired = miningDirection * requestedSpeed - drift * .5;
        ApplyDirectForce((desired - velocity) * 1.5);
        if (!Status.Active) return;
        // The status text checks in priority order: drift correction, return, aiming, blockage,
        // fast approach, then normal mining.
        Status.State = recoverableDrift ? "Автобурение: коррекция курса по проверенному свободному пути • " + driftDistance.ToString("F3") + " м"
            : miningStage == MiningStage.Returning ? "Возврат из тоннеля: " + miningReturnReason
            : !aimed ? "Автобурение: доводка направления • угол " + (angleError*180/System.Math.PI).ToString("F4") + "° / " + ((airAligned ? .005 : miningAngleTolerance)*180/System.Math.PI).ToString("F4") + "° • вращение " + (angular*180/System.Math.PI).ToString("F4") + "°/с"
            : !miningClear ? "Автобурение: ожидание освобождения тоннеля"
            : (fastClear && feedSpeed > command.MiningSpeed) ? "Автобурение: подлёт к породе • свободно " + airLength.ToString("N1") + " м"
            : "Автобурение: добыча";
        }

    /// <summary>
    /// This does nothing when the ship is already returning, so the first reason is kept. It clears
    /// miningNextPass, which callers that want another pass must set afterward. Clearing
    /// miningClear and resetting miningProbeAt forces a rear probe on the next tick before any
    /// backward motion.
    /// </summary>
    void BeginMiningReturn(string reason)
        {
        if (miningStage == MiningStage.Returning) return;
        miningNextPass = false;
        Status.MiningMissionState = "Добыча прервана: " + reason;
        miningStage = MiningStage.Returning; miningReturnReason = reason; miningClear = false; miningProbeAt = System.DateTime.MinValue; miningBlockedAt = System.DateTime.MinValue;
        }
    /// <summary>
    /// The projected point is the position after 2.5 s at the current velocity plus the stopping
    /// distance. The segment to it is tested against inflated bounds of other grids not physically
    /// connected to this one, and of root voxel maps other than the mined asteroid. Planets are
    /// ignored.
    /// </summary>
    bool MiningTrafficBlocked(Vector3D position, Vector3D velocity)
        {
        double speed = velocity.Length();
        double deceleration = speed > .01 ? AvailableAcceleration(-velocity / speed, pilot.CalculateShipMass().PhysicalMass) : 1;
        Vector3D target = position + velocity * (2.5 + speed / (2 * System.Math.Max(.01, deceleration) * .65));
        foreach (MyEntity entity in MyEntities.GetEntities())
            {
            if (entity.Closed || entity == grid || entity == miningMap || entity is MyPlanet) continue;
            if (entity is MyCubeGrid other && grid.IsConnectedTo(other, GridLinkTypeEnum.Physical)) continue;
            if (entity is MyCubeGrid or MyVoxelMap)
                {
                // Only root voxel maps are tested; child voxels are skipped.
                if (entity is MyVoxelMap voxel && voxel.RootVoxel != voxel) continue;
                // The box is inflated by the ship's bounding radius plus 0.5 m, so a segment test
                // on the ship's centre accounts for its size.
                BoundingBoxD box = entity.PositionComp.WorldAABB; box.Inflate(grid.PositionComp.WorldVolume.Radius + .5);
                if (DirectNavigation.Blocked(position, target, box)) return true;
                }
            }
        return false;
        }
    }
