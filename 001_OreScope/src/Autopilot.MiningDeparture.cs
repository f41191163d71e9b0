/*
 * Handles two parts of this autopilot: checking whether a voxel tunnel section is clear for
 * mining, and backing the ship out of a saved base dock before a flight. MiningSectionClear
 * converts sample points across the hull cross-section into voxel-map space and tests the
 * interpolated density at each one. Departure begins in BeginMagneticDockRelease or
 * BeginMiningDeparture, which store the pending command, connector, deadlines and flags in shared
 * fields. MagneticDockReleaseUpdate and MiningDepartureUpdate then poll those fields each update
 * until the step completes, times out or calls Stop. On arrival the ship either starts mining or
 * restarts its command, and the Cleanup methods restore the drill and connector settings saved at
 * the start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Serialization;
using Sandbox;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.Game;
using VRage.Game.ModAPI.Ingame;
using VRage.ModAPI;
using VRage.Library.Utils;
using VRage.Utils;
using VRage.Voxels;
using VRageMath;
using SpaceEngineers.Game.ModAPI;
using MyShipConnectorStatus = Sandbox.ModAPI.Ingame.MyShipConnectorStatus;

namespace OreScope;

/// <summary>
/// Внутриигровой пилот построенного корабля. Корабль управляется его собственными
/// блоками, гироскопами, подавителями, углом и целевым объектом в метрах.
/// </summary>
internal sealed partial class Autopilot : IDisposable
{
    /// <summary>
    /// Returns false when any masked hull sample between plane and endPlane (and along the optional
    /// correction shift) reaches solid density, and also when the scan would be too large or the
    /// voxel read did not run.
    /// </summary>
    private bool MiningSectionClear(VRageMath.Vector3D position, double plane, double? endPlane = null,
        VRageMath.Vector3D correction = default(VRageMath.Vector3D))
    {
        // The inverse map matrix turns world points into voxel-storage coordinates, so density can
        // be indexed directly.
        var inverse = VRageMath.MatrixD.Invert(miningMap.WorldMatrix);
        VRageMath.Vector3D low = new VRageMath.Vector3D(double.PositiveInfinity), high = new VRageMath.Vector3D(double.NegativeInfinity);
        double endDistance = endPlane ?? plane;
        // Depth is sampled every 0.25 m; for example plane 2 and endPlane 3 give 4 steps, which
        // means 5 sampled planes.
        int depthSteps = (int)Math.Ceiling(Math.Abs(endDistance - plane) / 0.25);
        // The correction shift is sampled every 0.02 units of its length, so a 0.1-long shift
        // gives 5 steps; a near-zero correction gives 0 steps and a single pass.
        int offsetSteps = correction.LengthSquared() > 1e-12
            ? Math.Max(1, (int)Math.Ceiling(correction.Length() / 0.02)) : 0;
        // This is the total sample count; for example 10×10 samples, 4 depth steps and 5 offset
        // steps give 11·11·5·6 = 3630. Anything above 2,000,000 is reported as not clear instead
        // of being scanned.
        if ((long)(miningSamplesX + 1) * (miningSamplesY + 1) * (depthSteps + 1) * (offsetSteps + 1) > 2000000) return false;
        VRageMath.Vector3D ToVoxel(VRageMath.Vector3D world) => VRageMath.Vector3D.Transform(world, inverse);
        // Bits of i choose each corner of the swept box: bit 8 adds the correction, bit 4 picks
        // plane or endPlane, bit 1 picks min or max X, and bit 2 picks min or max Y. All 16
        // corners are merged into a voxel-space bounding box.
        for (int i = 0; i < 16; i++)
            { var p = ToVoxel(position + (((i & 8) == 0) ? VRageMath.Vector3D.Zero : correction) + miningDirection * (((i & 4) == 0) ? plane : endDistance) + miningRight * (((i & 1) == 0) ? miningMinX : miningMaxX) +
                                        miningUp * (((i & 2) == 0) ? miningMinY : miningMaxY));
              low = VRageMath.Vector3D.Min(low, p); high = VRageMath.Vector3D.Max(high, p); }
        // The box is padded by one voxel because interpolation reads floor+1 neighbours. It is
        // then clamped to the storage bounds.
        var min = VRageMath.Vector3I.Max(VRageMath.Vector3I.Floor(low) - VRageMath.Vector3I.One, miningMap.StorageMin);
        var max = VRageMath.Vector3I.Min(VRageMath.Vector3I.Floor(high) + VRageMath.Vector3I.One,
            VRageMath.Vector3I.Min(miningMap.Storage.Size, miningMap.StorageMax) - VRageMath.Vector3I.One);
        var size = max - min + VRageMath.Vector3I.One;
        // An empty box means the section lies wholly outside the storage, so there is nothing to
        // hit.
        if (size.X <= 0 || size.Y <= 0 || size.Z <= 0) return true;
        // Reads above 262144 voxels (64³) are refused and treated as blocked.
        if ((long)size.X * size.Y * size.Z > 262144) return false;
        bool read = false;
        MyStorageData content = null;
        miningMap.Storage.PinAndExecute(delegate
        {
            content = new MyStorageData(MyStorageDataTypeFlags.Content);
            content.Resize(size);
            miningMap.Storage.ReadRange(content, MyStorageDataTypeFlags.Content, 0, min, max);
            read = true;
        });
        // If PinAndExecute did not run the delegate, the data is missing and the section counts as
        // not clear.
        if (!read) return false;
        // Coordinates are clamped into the read box, so neighbours past an edge reuse the edge
        // voxel. Index order is X fastest, then Y, then Z.
        float Density(int x, int y, int z)
        {
            x = Math.Max(0, Math.Min(size.X - 1, x - min.X));
            y = Math.Max(0, Math.Min(size.Y - 1, y - min.Y));
            z = Math.Max(0, Math.Min(size.Z - 1, z - min.Z));
            return content.Content(x + y * size.X + z * size.X * size.Y);
        }
        // An interpolated content value of 32 or more counts as solid.
        const double clearanceDensity = 32;
        int sampleSize = miningSamplesX, sampleHeight = miningSamplesY;
        if ((long)(sampleSize + 1) * (sampleHeight + 1) > 65536) throw new Exception("Слишком большое сечение для проверки тоннеля");
        for (int depthStep = 0; depthStep <= depthSteps; depthStep++)
        for (int offsetStep = 0; offsetStep <= offsetSteps; offsetStep++)
        for (int sx = 0; sx <= sampleSize; sx++)
        for (int sy = 0; sy <= sampleHeight; sy++) if (miningHullMask[sx * (sampleHeight + 1) + sy])
        {
            // Each index is turned into a fraction of its range. Math.Max(1, …) keeps a zero step
            // count from dividing by zero, so zero steps sample only the start value.
            var point = position + correction * ((double)offsetStep / Math.Max(1, offsetSteps)) +
                        miningDirection * (plane + (endDistance - plane) * depthStep / Math.Max(1, depthSteps)) +
                        miningRight * (miningMinX + (miningMaxX - miningMinX) * sx / Math.Max(1, sampleSize)) +
                        miningUp * (miningMinY + (miningMaxY - miningMinY) * sy / Math.Max(1, sampleHeight));
            var local = ToVoxel(point);
            // This is trilinear interpolation over the 8 surrounding voxels, and the weights sum
            // to 1. For example fx = 0.25 gives weight 0.75 to baseX and 0.25 to baseX + 1.
            int baseX = (int)Math.Floor(local.X), baseY = (int)Math.Floor(local.Y), baseZ = (int)Math.Floor(local.Z);
            double fx = local.X - baseX, fy = local.Y - baseY, fz = local.Z - baseZ;
            double value = 0;
            for (int oz = 0; oz < 2; oz++)
            for (int oy = 0; oy < 2; oy++)
            for (int ox = 0; ox < 2; ox++)
                value += Density(baseX + ox, baseY + oy, baseZ + oz) *
                    (ox == 0 ? 1 - fx : fx) * (oy == 0 ? 1 - fy : fy) * (oz == 0 ? 1 - fz : fz);
            // A single solid sample is enough to reject the whole section.
            if (value >= clearanceDensity) return false;
        }
        return true;
    }

    /// <summary>
    /// Ends any mining mission and puts each recorded drill back to its saved Enabled and
    /// TerrainClearingMode. Closed drills are skipped, and an exception on one drill does not stop
    /// the rest.
    /// </summary>
    private void CleanupMining()
    {
        CleanupMiningMission();
        foreach (var drill in miningDrills)
        {
            try { if (!drill.Drill.Closed) { drill.Drill.Enabled = drill.Enabled; drill.Drill.TerrainClearingMode = drill.Clearing; } }
            catch { }
        }
        // Clearing the drill list, map and mask makes the next mining setup start from empty
        // state.
        miningDrills.Clear(); miningMap = null; miningHullMask = Array.Empty<bool>();
    }

    /// <summary>
    /// Returns true only when it has started connecting a connector so the launch can wait for it.
    /// False lets the caller launch immediately, and ambiguous or inaccessible connectors throw.
    /// </summary>
    private bool BeginMagneticDockRelease(AutopilotCommand c)
    {
        if (c.Mode is AutopilotMode.Sun or AutopilotMode.ReturnBase) return false;
        var locals = grid.GetFatBlocks().OfType<IMyShipConnector>().ToArray();
        // With no connector chosen and several on the grid, one being connectable is treated as
        // ambiguous rather than guessed.
        if (c.ShipConnectorId == 0 && locals.Length > 1 && locals.Any(connector => connector.Status == MyShipConnectorStatus.Connectable))
            throw new Exception("Выберите коннектор корабля в настройках стыковки");
        // A connector that is already Connected leaves nothing for this step to release.
        if (locals.Any(connector => connector.Status == MyShipConnectorStatus.Connected)) return false;
        var candidates = locals.Where(connector => connector.Status == MyShipConnectorStatus.Connectable &&
            (c.ShipConnectorId == 0 || connector.EntityId == c.ShipConnectorId)).ToArray();
        if (candidates.Length == 0) return false;
        if (candidates.Length != 1) throw new Exception("Несколько коннекторов готовы к стыковке: оставьте один для автоматического вылета");
        var connector = candidates[0];
        if (!connector.IsFunctional || !connector.Enabled || !connector.HasPlayerAccess(MySession.Static.LocalPlayerId))
            throw new Exception("Нет доступа к коннектору для снятия магнитного притяжения");
        // These three fields hold the pending launch, and MagneticDockReleaseUpdate reads them
        // until it succeeds, times out or stops.
        pendingDockLaunch = c; pendingDockConnector = connector; pendingDockAt = DateTime.UtcNow;
        connector.Connect(); Status.State = "Подготовка вылета: стыковка для отключения магнитного притяжения";
        return true;
    }

    /// <summary>
    /// Polled while a magnetic release is pending. Once the connector reports Connected, the dock
    /// is recorded and the saved command is started. Otherwise it stops after 5 seconds, or at once
    /// on lost control or access.
    /// </summary>
    private void MagneticDockReleaseUpdate()
    {
        try
        {
            if (!ControlIsValid() || pendingDockConnector == null || pendingDockConnector.Closed || !pendingDockConnector.HasPlayerAccess(MySession.Static.LocalPlayerId))
            { Stop("Подготовка вылета отменена: ручное управление или потеря доступа"); return; }
            if (pendingDockConnector.Status == MyShipConnectorStatus.Connected)
            {
                var launch = pendingDockLaunch;
                // The pending fields are cleared before Start, so this wait ends even if Start
                // throws.
                pendingDockLaunch = null; pendingDockConnector = null;
                RecordDock(launch.ShipConnectorId);
                Start(launch, false);
            }
            else if (DateTime.UtcNow - pendingDockAt > TimeSpan.FromSeconds(5))
            { Stop("Не удалось соединить коннекторы для снятия магнитного притяжения; вылет отменён"); }
        }
        catch (Exception e) { Stop("Не удалось подготовить вылет: " + e.Message); }
    }

    /// <summary>
    /// Validates the current state against the saved profile and then disconnects. With
    /// alreadyDetached the single-connection and position checks are skipped, but orientation must
    /// still match within 0.003.
    /// </summary>
    private void BeginMiningDeparture(DockProfile profile, IMyShipConnector connector, bool alreadyDetached = false)
    {
        // Unless the ship is already detached, exactly one connector on the grid may be Connected,
        // and its partner must be the saved base connector.
        if (connector.EntityId != profile.ShipConnectorId ||
            (!alreadyDetached && (grid.GetFatBlocks().OfType<IMyShipConnector>().
                Count(c => c.Status == MyShipConnectorStatus.Connected) != 1 ||
            connector.OtherConnector?.EntityId != profile.BaseConnectorId))) throw new Exception("Для вылета нужно соединение одним коннектором с сохранённой базой");
        if (alreadyDetached && HasDockAttachment()) throw new Exception("Корабль ещё соединён с другим гридом");
        if (grid.GetFatBlocks().OfType<SpaceEngineers.Game.ModAPI.IMyLandingGear>().Any(g => g.IsLocked))
            throw new Exception("Перед вылетом освободите шасси");
        var connected = new List<MyCubeGrid>(); grid.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Mechanical, connected);
        if (connected.Any(g => g != grid)) throw new Exception("Автоматический вылет пока не поддерживает механические подсетки корабля");
        dockPlan = profile; dockShipConnector = connector;
        // The outward direction is recomputed from the connector's current forward before it is
        // used to build the approach point.
        profile.Outward = DockingGeometry.Array(DockingGeometry.DepartureDirection(connector.WorldMatrix.Forward));
        var pilotForward = DockingGeometry.Vector(profile.PilotForward);
        var pilotUp = DockingGeometry.Vector(profile.PilotUp);
        if ((!alreadyDetached && Vector3D.Distance(pilot.GetPosition(), DockingGeometry.Vector(profile.PilotPosition)) > 0.5) ||
            DockingGeometry.AlignmentError(pilot.WorldMatrix.Forward, pilotForward) > 0.003 ||
            DockingGeometry.AlignmentError(pilot.WorldMatrix.Up, pilotUp) > 0.003)
            throw new Exception("Текущая стыковка отличается от сохранённой: заново запомните базу");
        // The base grid is found by scanning all loaded grids for the saved base connector id.
        var baseGrid = MyEntities.GetEntities().OfType<MyCubeGrid>().FirstOrDefault(g => g.GetFatBlocks().OfType<IMyShipConnector>()
            .Any(c => c.EntityId == profile.BaseConnectorId)) ?? throw new Exception("База для выхода не загружена");
        // Grid radius plus the pilot's offset from the grid centre bounds how far the hull can
        // reach from the pilot. DepartureApproach uses it with the base box to place the exit
        // point.
        double controlDistance = grid.PositionComp.WorldVolume.Radius + Vector3D.Distance(pilot.GetPosition(), grid.PositionComp.WorldVolume.Center);
        profile.Approach = DockingGeometry.Array(DockingGeometry.DepartureApproach(DockingGeometry.Vector(profile.PilotPosition),
            DockingGeometry.Vector(profile.Outward), baseGrid.PositionComp.WorldAABB, controlDistance));
        ResolveDockBase();
        var gravity = pilot.GetTotalGravity();
        // Under more than 0.1 of gravity, thrust against gravity must give at least 20% of it, for
        // example 1.96 m/s² at 9.81.
        if (gravity.Length() > 0.1 && AvailableAcceleration(-Vector3D.Normalize(gravity), pilot.CalculateShipMass().PhysicalMass) < gravity.Length() * 0.2)
            throw new Exception("Недостаточно тяги для удержания корабля после отстыковки");
        var outward = DockingGeometry.Vector(profile.Outward);
        // Only a short outward step (0.1 of the unit direction) is checked here; the rest of the
        // corridor is checked during MiningDepartureUpdate.
        if (!DockCorridorClear(outward * 0.1)) throw new Exception("Вылет с базы заблокирован: " + dockObstacle);
        // The connector's Enabled state is saved so CleanupMiningDeparture can restore it.
        // departureClearSince at MinValue means detachment has not yet been seen.
        departureConnectorEnabled = connector.Enabled; dockingActive = departingBase = true; departureReleased = false;
        departureAt = DateTime.UtcNow; departureClearSince = DateTime.MinValue;
        destination = DockingGeometry.Vector(profile.Approach);
        Status.Target = profile.Name; pilot.DampenersOverride = true;
        // The connector stays disabled for the whole departure, until CleanupMiningDeparture
        // restores the saved state.
        connector.Disconnect(); connector.Enabled = false;
        Status.State = "Отсоединение от базы перед полётом";
    }

    /// <summary>
    /// Resumes a departure for a ship that is already free but still near its saved base. Any
    /// mismatch returns false instead of throwing, though BeginMiningDeparture can still throw.
    /// </summary>
    private bool TryResumeDockDeparture()
    {
        if (HasDockAttachment() || !File.Exists(DockProfile.PathFor(grid.EntityId))) return false;
        DockProfile profile;
        try { profile = LoadMiningDock(); }
        catch { return false; }
        if (DockingGeometry.AlignmentError(pilot.WorldMatrix.Forward, DockingGeometry.Vector(profile.PilotForward)) > 0.003 ||
            DockingGeometry.AlignmentError(pilot.WorldMatrix.Up, DockingGeometry.Vector(profile.PilotUp)) > 0.003) return false;
        var connector = grid.GetFatBlocks().OfType<IMyShipConnector>().FirstOrDefault(c => c.EntityId == profile.ShipConnectorId);
        if (connector == null || !connector.IsFunctional || !connector.HasPlayerAccess(MySession.Static.LocalPlayerId)) return false;
        var baseGrid = MyEntities.GetEntities().OfType<MyCubeGrid>().FirstOrDefault(g => g.GetFatBlocks().OfType<IMyShipConnector>()
            .Any(c => c.EntityId == profile.BaseConnectorId));
        if (baseGrid == null) return false;
        var zone = baseGrid.PositionComp.WorldAABB;
        // The base box is inflated by the ship's reach plus 45 m, and the pilot must lie inside
        // it.
        zone.Inflate(grid.PositionComp.WorldVolume.Radius + Vector3D.Distance(pilot.GetPosition(), grid.PositionComp.WorldVolume.Center) + 45);
        if (zone.Contains(pilot.GetPosition()) == ContainmentType.Disjoint) return false;
        // The saved pilot position is replaced with the current one, so the corridor is measured
        // from where the ship actually is.
        profile.PilotPosition = DockingGeometry.Array(pilot.GetPosition());
        BeginMiningDeparture(profile, connector, true);
        return true;
    }

    /// <summary>
    /// Runs each update during departure. First it holds the ship with zero thrust override and
    /// dampeners until it has been detached for 500 ms. Then it steers along the outward corridor
    /// to the approach point.
    /// </summary>
    private void MiningDepartureUpdate(Vector3D position, Vector3D velocity)
    {
        if (dockShipConnector == null || dockShipConnector.Closed || !dockShipConnector.IsFunctional ||
            !dockShipConnector.HasPlayerAccess(MySession.Static.LocalPlayerId))
        { Stop("Вылет отменён: коннектор корабля недоступен"); return; }
        // Any change in the ship's block count compared with the profile aborts the departure.
        if (grid.GetBlocks().Count != dockPlan.ShipBlocks) { Stop("Вылет отменён: конструкция корабля изменилась"); return; }
        bool attached = HasDockAttachment();
        if (!departureReleased)
        {
            foreach (var thrust in thrusters.Where(t => !t.Closed)) thrust.ThrustOverridePercentage = 0f;
            modifiedThrust = true; pilot.DampenersOverride = true;
            if (attached)
            {
                departureClearSince = DateTime.MinValue;
                // Detachment gets 10 seconds from departureAt before the departure gives up.
                if (DateTime.UtcNow - departureAt > TimeSpan.FromSeconds(10))
                    Stop("Не удалось отсоединить корабль от базы: проверьте коннектор и шасси");
                return;
            }
            if (departureClearSince == DateTime.MinValue) departureClearSince = DateTime.UtcNow;
            if (DateTime.UtcNow - departureClearSince < TimeSpan.FromMilliseconds(500)) return;
            // Setting nextDockCheck to MinValue forces an immediate corridor check on the first
            // free update.
            departureReleased = true; modifiedThrust = true; nextDockCheck = DateTime.MinValue;
        }
        else if (attached) { Stop("Вылет остановлен: корабль снова соединён с другим гридом"); return; }
        // The whole departure, including the release wait, is limited to 5 minutes from
        // departureAt.
        if (DateTime.UtcNow - departureAt > TimeSpan.FromMinutes(5)) { Stop("Превышено время выхода из стыковочного коридора"); return; }
        if (dockBaseConnector == null || dockBaseConnector.Closed ||
            Vector3D.Distance(dockBaseConnector.GetPosition(), DockingGeometry.Vector(dockPlan.BasePosition)) > 0.1)
        { Stop("База изменилась во время вылета"); return; }
        // Base block count and corridor clearance are rechecked at most every 200 ms.
        if (DateTime.UtcNow >= nextDockCheck)
        {
            nextDockCheck = DateTime.UtcNow.AddMilliseconds(200);
            if (dockBaseGrid.GetBlocks().Count != dockPlan.BaseBlocks || !DockCorridorClear(velocity))
            { Stop("Вылет остановлен: база изменилась или препятствие — " + dockObstacle); return; }
        }
        var pilotForward = DockingGeometry.Vector(dockPlan.PilotForward);
        var pilotUp = DockingGeometry.Vector(dockPlan.PilotUp);
        // The worse of the forward and up errors is used. Above 0.01 the departure stops, and
        // motion is allowed only below 0.003.
        double alignment = Math.Max(DockingGeometry.AlignmentError(pilot.WorldMatrix.Forward, pilotForward),
            DockingGeometry.AlignmentError(pilot.WorldMatrix.Up, pilotUp));
        Func<IMyGyro, bool> usable = g => !g.Closed && g.IsWorking && g.Enabled;
        if (alignment > 0.01 || !gyros.Any(usable)) { Stop("Ориентация потеряна при вылете с базы"); return; }
        var turn = DirectNavigation.FrameTurnRate(Vector3D.Normalize(pilot.WorldMatrix.Forward), Vector3D.Normalize(pilot.WorldMatrix.Up), pilotForward, pilotUp);
        controllingGyros = true;
        foreach (var gyro in gyros.Where(usable))
        {
            // The transposed rotation maps the world turn rate into each gyro's local frame, and
            // the negated components become pitch, yaw and roll.
            var local = Vector3D.TransformNormal(turn, MatrixD.Transpose(gyro.WorldMatrix));
            gyro.GyroOverride = true;
            gyro.Pitch = (float)(-local.X); gyro.Yaw = (float)(-local.Y); gyro.Roll = (float)(-local.Z);
        }
        var outward = DockingGeometry.Vector(dockPlan.Outward);
        // along is progress out of the dock and lateral is sideways drift. Backing in more than
        // 0.3 m or drifting more than 0.5 m aborts.
        var offset = position - DockingGeometry.Vector(dockPlan.PilotPosition);
        double along = Vector3D.Dot(offset, outward);
        var lateral = offset - outward * along;
        if (along < -0.3 || lateral.Length() > 0.5) { Stop("Отклонение от коридора вылета"); return; }
        double remaining = Vector3D.Dot(destination - position, outward);
        double braking = AvailableAcceleration(-outward, pilot.CalculateShipMass().PhysicalMass);
        if (braking < 0.01) { Stop("Недостаточно тормозной тяги при вылете"); return; }
        // Target speed is zero until alignment is under 0.003 and drift under 0.1 m, so the ship
        // only corrects its pose. After that the speed is the lowest of the braking-based profile,
        // the command speed and the game's maximum.
        double speed = alignment < 0.003 && lateral.Length() < 0.1
            ? Math.Min(DockingGeometry.DepartureSpeed(along, remaining, braking),
                Math.Min(command.Speed, (double)MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum)))
            : 0;
        double current = Vector3D.Dot(velocity, outward);
        // This is a proportional speed term with gain 1.5 plus a lateral correction; for example a
        // target of 2 m/s at 1 m/s gives 1.5 m/s² outward.
        ApplyDirectForce(outward * ((speed - current) * 1.5) + DockingGeometry.AlignmentAcceleration(-lateral, velocity - outward * current));
        if (!Status.Active) return;
        Status.Distance = Math.Max(0, remaining);
        Status.PlannedSpeed = speed;
        Status.State = "Выход из стыковочного коридора перед полётом";
        // Arrival means within ±0.5 m of the approach point, drift under 0.1 m and speed under 0.2
        // m/s.
        if (remaining < 0.5 && remaining > -0.5 && lateral.Length() < 0.1 && velocity.Length() < 0.2)
        {
            CleanupDocking();
            ReleaseGyros();
            if (command.Mode == AutopilotMode.Mining) { StartMining(); return; }
            // The command is copied before Stop so it can be restarted after the stop.
            var resume = command;
            Stop("Выход с базы завершён");
            Start(resume, true);
        }
    }

    /// <summary>
    /// Puts the ship connector back to its saved Enabled state only while a departure was active,
    /// then clears both departure flags.
    /// </summary>
    private void CleanupMiningDeparture()
    {
        if (departingBase && dockShipConnector != null)
        {
            try { if (!dockShipConnector.Closed) dockShipConnector.Enabled = departureConnectorEnabled; }
            catch { }
        }
        departingBase = departureReleased = false;
    }
}
