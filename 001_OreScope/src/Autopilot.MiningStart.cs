/*
 * StartMining checks that the ship, its drills and the target asteroid are ready for an automatic
 * mining run, then works out the geometry the run needs. Every hull block corner is projected onto
 * the cockpit's right, up and forward axes. This gives a padded tunnel cross-section, a sampled
 * hull mask, the hull front and the forward reach of the drills. It then fixes a straight approach
 * line from outside the asteroid toward the centre of its bounding box and resets the run's stage,
 * timers and status. Finally it either undocks first or starts the mission directly; any failed
 * check throws with a message instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Weapons;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using SpaceEngineers.Game.ModAPI;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRageMath;

namespace OreScope;

internal sealed partial class Autopilot : IDisposable
{
    private void StartMining()
    {
        // The dock plan for returning after mining is loaded before any checks run.
        if (command.DockAfterMining) dockPlan = LoadMiningDock();
        var snapped = grid.GetFatBlocks().OfType<IMyShipConnector>()
            .Where(c => c.Status == Sandbox.ModAPI.Ingame.MyShipConnectorStatus.Connected).ToArray();
        DockProfile departureDock = null;
        if (snapped.Length != 0)
        {
            // Zero connected connectors means a free-flight start, and more than one is rejected.
            if (snapped.Length != 1)
                throw new Exception("Для автоматического вылета нужен ровно один подключённый коннектор");
            departureDock = LoadMiningDock();
            // Both the ship connector and the base connector must match the stored profile,
            // otherwise the ship is attached to a different base.
            if (snapped[0].EntityId != departureDock.ShipConnectorId ||
                snapped[0].OtherConnector?.EntityId != departureDock.BaseConnectorId)
                throw new Exception("Корабль пристыкован к другой базе: заново запомните стыковку");
            if (grid.GetFatBlocks().OfType<IMyLandingGear>().Any(g => g.IsLocked))
                throw new Exception("Перед вылетом освободите шасси корабля");
        }
        if (grid.GetFatBlocks().OfType<IMyShipDrill>().Any(d => d.Enabled))
            throw new Exception("Перед автобурением выключите ручной запуск буров");
        var connected = new System.Collections.Generic.List<MyCubeGrid>();
        grid.GetConnectedGrids(GridLinkTypeEnum.Physical, connected);
        // While docked, the physical link through the connector also pulls in the base grid, so
        // only mechanical links are checked here; without a dock, any other physically connected
        // grid is rejected.
        if (departureDock != null)
        {
            var mechanical = new System.Collections.Generic.List<MyCubeGrid>();
            grid.GetConnectedGrids(GridLinkTypeEnum.Mechanical, mechanical);
            if (mechanical.Any(g => g != grid))
                throw new Exception("Автобурение пока не поддерживает корабль с роторами или поршнями на подсетках");
        }
        else if (connected.Any(g => g != grid))
            throw new Exception("Автобурение пока поддерживает корабль без присоединённых подсеток");
        // Only a root voxel map that is still open and has the commanded id is accepted.
        miningMap = MyEntities.GetEntities().OfType<MyVoxelMap>()
            .FirstOrDefault(m => m.EntityId == command.AsteroidId && !m.Closed && m.RootVoxel == m);
        if (miningMap == null) throw new Exception("Астероид не загружен");
        miningDrills.Clear();
        // A dot product above 0.999 keeps drills within about 2.6 degrees of the cockpit's forward
        // axis.
        var forwardDrills = grid.GetFatBlocks().OfType<IMyShipDrill>()
            .Where(d => d.IsFunctional && Vector3D.Dot(d.WorldMatrix.Forward, pilot.WorldMatrix.Forward) > 0.999);
        foreach (var drill in forwardDrills)
        {
            if (!drill.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership))
                throw new Exception("Нет доступа к бурам");
            // Each drill is kept together with its enabled flag and terrain clearing mode as they
            // were before the run.
            miningDrills.Add((drill, drill.Enabled, drill.TerrainClearingMode));
        }
        if (miningDrills.Count == 0)
            throw new Exception("Нужны исправные буры, направленные вперёд относительно кабины");
        var shipPosition = pilot.GetPosition();
        var pilotMatrix = pilot.WorldMatrix;
        var shipForward = pilotMatrix.Forward;
        var shipRight = pilotMatrix.Right;
        var shipUp = pilotMatrix.Up;
        var drillBlockIds = miningDrills.Select(d => d.Drill.EntityId).ToHashSet();
        var hullFootprints = new List<MiningFootprint>();
        // Bounds start at opposite infinities, so the first corner processed sets them.
        miningMinX = miningMinY = miningRear = double.PositiveInfinity;
        miningMaxX = miningMaxY = miningFront = double.NegativeInfinity;
        foreach (var block in grid.GetBlocks())
        {
            double blockMinX = double.PositiveInfinity, blockMinY = double.PositiveInfinity;
            double blockMaxX = double.NegativeInfinity, blockMaxY = double.NegativeInfinity;
            var half = new Vector3D(0.5, 0.5, 0.5);
            // Block Min and Max are cell indices, so padding by half a cell gives the outer faces
            // in metres; a single block at cell 0 on a 2.5 m grid spans -1.25 to 1.25.
            var blockBox = new BoundingBoxD(((Vector3D)block.Min - half) * grid.GridSize,
                ((Vector3D)block.Max + half) * grid.GridSize);
            // Bits 0, 1 and 2 of the corner index choose the min or max face on X, Y and Z,
            // covering all eight corners.
            for (int corner = 0; corner < 8; corner++)
            {
                var point = new Vector3D(
                    (corner & 1) == 0 ? blockBox.Min.X : blockBox.Max.X,
                    (corner & 2) == 0 ? blockBox.Min.Y : blockBox.Max.Y,
                    (corner & 4) == 0 ? blockBox.Min.Z : blockBox.Max.Z);
                var world = Vector3D.Transform(point, grid.WorldMatrix);
                var offset = world - shipPosition;
                double x = Vector3D.Dot(offset, shipRight), y = Vector3D.Dot(offset, shipUp);
                double f = Vector3D.Dot(offset, shipForward);
                blockMinX = Math.Min(blockMinX, x); blockMaxX = Math.Max(blockMaxX, x);
                blockMinY = Math.Min(blockMinY, y); blockMaxY = Math.Max(blockMaxY, y);
                miningMinX = Math.Min(miningMinX, x); miningMaxX = Math.Max(miningMaxX, x);
                miningMinY = Math.Min(miningMinY, y); miningMaxY = Math.Max(miningMaxY, y);
                miningRear = Math.Min(miningRear, f);
                // Drill blocks are left out of the hull front, so it marks the foremost non-drill
                // point, while the rear still includes drills.
                if (block.FatBlock == null || !drillBlockIds.Contains(block.FatBlock.EntityId))
                    miningFront = Math.Max(miningFront, f);
            }
            // Each block's footprint is widened by 5 cm on every side.
            hullFootprints.Add(new MiningFootprint(
                blockMinX - 0.05, blockMaxX + 0.05, blockMinY - 0.05, blockMaxY + 0.05));
        }
        // The front stays infinite when every block is a drill.
        if (!double.IsFinite(miningFront)) throw new Exception("Не удалось определить габариты корпуса");
        miningMinX -= 0.05; miningMaxX += 0.05; miningMinY -= 0.05; miningMaxY += 0.05;
        // The cross-section is sampled every 0.25 m, so a 5.1 m width gives ceil(20.4) = 21
        // samples.
        miningSamplesX = (int)Math.Ceiling((miningMaxX - miningMinX) / 0.25);
        miningSamplesY = (int)Math.Ceiling((miningMaxY - miningMinY) / 0.25);
        miningHullMask = MiningGeometry.FootprintMask(
            miningMinX, miningMaxX, miningMinY, miningMaxY, miningSamplesX, miningSamplesY, hullFootprints);
        var circles = new List<DrillCircle>();
        // The tool front is at least 0.5 m ahead of the hull even before the drills are measured.
        miningToolFront = miningFront + 0.5;
        foreach (var drill in miningDrills)
        {
            var block = (MyShipDrill)drill.Drill;
            var definition = (MyShipDrillDefinition)block.BlockDefinition;
            // The cutting centre lies CutOutOffset ahead of the drill along its own forward axis.
            var center = block.PositionComp.GetPosition() + block.WorldMatrix.Forward * definition.CutOutOffset;
            var offset = center - shipPosition;
            if (Vector3D.Dot(offset, shipForward) < miningFront + 0.5)
                throw new Exception("Буры должны выступать перед корпусом минимум на 0,5 м рабочими центрами");
            // The cutting radius is shrunk slightly for coverage checks; a 1.5 m radius becomes
            // 1.45 m.
            circles.Add(new DrillCircle(Vector3D.Dot(offset, shipRight), Vector3D.Dot(offset, shipUp), definition.CutOutRadius * 0.98 - 0.02));
            // The tool front ends at the farthest drill centre plus its cutting radius.
            miningToolFront = Math.Max(miningToolFront, Vector3D.Dot(offset, shipForward) + definition.CutOutRadius);
        }
        // Unless uncovered zones are allowed, every block footprint must lie inside the union of
        // the drill circles.
        if (!command.AllowUncoveredMining && hullFootprints.Any(block =>
            !MiningGeometry.Covers(block.MinX, block.MaxX, block.MinY, block.MaxY, circles)))
            throw new Exception("Рабочие зоны буров не перекрывают сечение блоков корабля: расширьте буровую решётку или включите «Не перекрытые зоны»");
        var box = miningMap.PositionComp.WorldAABB;
        var center3d = box.Center;
        var toShip = shipPosition - center3d;
        // Within 1 m of the box centre, no outward direction can be derived.
        if (toShip.LengthSquared() < 1.0) throw new Exception("Начните автобурение снаружи астероида");
        toShip.Normalize();
        miningDirection = -toShip;
        // The ship's up vector is projected off the mining direction; if they are nearly parallel
        // (remaining length under 0.1), any perpendicular vector is used instead.
        var upHint = shipUp - miningDirection * Vector3D.Dot(shipUp, miningDirection);
        miningUp = upHint.LengthSquared() > 0.01 ? Vector3D.Normalize(upHint) :
            Vector3D.CalculatePerpendicularVector(miningDirection);
        miningRight = Vector3D.Normalize(Vector3D.Cross(miningDirection, miningUp));
        // The entry point lies on the same outward ray, past the box's half-diagonal plus the
        // ship's bounding radius plus 60 m.
        miningEntry = center3d + toShip * (box.HalfExtents.Length() + grid.PositionComp.WorldVolume.Radius + 60);
        miningLimit = command.MiningDistance;
        // Для токарного выравнивания коннектора угол должен быть заметно
        // меньше поперечного допуска; фиксированные 2 градуса на длинном
        // корабле превращались бы в десятки сантиметров бокового занесения.
        miningAngleTolerance = Math.Min(0.002, 0.02 /
            Math.Max(1, Math.Abs(miningRear) + Math.Abs(miningFront)));
        miningBlockCount = grid.GetBlocks().Count;
        miningStage = MiningStage.Approach;
        miningReturnReason = "";
        // All run timestamps and flags are reset so nothing from a previous run carries over.
        miningProbeAt = miningCargoAt = miningBlockedAt = miningAlignmentReadyAt = DateTime.MinValue;
        miningClear = false;
        miningAirDistance = 0;
        Status.Target = miningMap.StorageName;
        Status.Total = 1;
        Status.Drills = miningDrills.Count;
        Status.TunnelWidth = miningMaxX - miningMinX;
        Status.TunnelHeight = miningMaxY - miningMinY;
        // A docked start goes through departure from the single connected connector, and the drill
        // circles are not passed on in that path.
        if (departureDock != null)
        {
            BeginMiningDeparture(departureDock, snapped[0], alreadyDetached: false);
            return;
        }
        BeginMiningMission(circles);
    }
}
