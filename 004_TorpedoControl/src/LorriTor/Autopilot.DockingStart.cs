/*
 * Starts an autopilot docking run and tests whether the ship can move toward a recorded base
 * connector without hitting anything. BeginDocking loads the saved dock plan and readies the ship
 * connector. If the pilot already sits at the recorded pose and a connector is connectable, it
 * jumps to the connect stage; otherwise it flies to the approach point. ResolveDockBase
 * re-validates the base against the plan and indexes base blocks near the approach corridor into a
 * 5 m spatial hash, which DockNearby queries. DockCorridorClear depends on that index and on
 * dockBaseGrid, so ResolveDockBase must have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.Game.ModAPI.Ingame;
using VRage.ModAPI;
using VRage.Utils;
using VRageMath;
using MyShipConnectorStatus = Sandbox.ModAPI.Ingame.MyShipConnectorStatus;

namespace LorriTor
{
    internal sealed partial class Autopilot : IDisposable
    {
        /// <summary>
        /// Resets all docking state from a freshly loaded plan, so calling it again restarts
        /// docking from the transit stage.
        /// </summary>
        void BeginDocking()
        {
            dockPlan = LoadMiningDock();
            dockingActive = true;
            dockStage = DockStage.Transit;
            dockPhaseAt = DateTime.UtcNow;
            // All three timers go to DateTime.MinValue, which is earlier than any real time.
            nextDockCheck = nextConnectAttempt = dockReadyWaitAt = DateTime.MinValue;
            // Single throws unless exactly one connector on this grid has the recorded id, so a
            // removed connector stops docking here.
            dockShipConnector = grid.GetFatBlocks().OfType<IMyShipConnector>()
                .Single(c => c.EntityId == dockPlan.ShipConnectorId);
            if (!dockShipConnector.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership)
                || !dockShipConnector.IsFunctional)
                throw new Exception("Коннектор корабля недоступен или повреждён");
            FlightActuation.Set(dockShipConnector, "Enabled", true, value => dockShipConnector.Enabled = value);
            FlightActuation.Set(dockShipConnector, "ThrowOut", false, value => dockShipConnector.ThrowOut = value);
            // The pilot counts as already docked in place when it is within 0.5 m of the recorded
            // position and both its forward and up axes have an alignment error under 0.01.
            if (Vector3D.Distance(pilot.GetPosition(), DockingGeometry.Vector(dockPlan.PilotPosition)) < 0.5
                && DockingGeometry.AlignmentError(pilot.WorldMatrix.Forward, DockingGeometry.Vector(dockPlan.PilotForward)) < 0.01
                && DockingGeometry.AlignmentError(pilot.WorldMatrix.Up, DockingGeometry.Vector(dockPlan.PilotUp)) < 0.01)
            {
                ResolveDockBase();
                // Either side reporting Connectable is enough to skip the flight and go straight
                // to confirming the connection.
                if (dockShipConnector.Status == MyShipConnectorStatus.Connectable
                    || dockBaseConnector.Status == MyShipConnectorStatus.Connectable)
                {
                    dockStage = DockStage.Connect;
                    destination = DockingGeometry.Vector(dockPlan.PilotPosition);
                    Status.State = "Стыковка: подтверждение готовых коннекторов";
                    return;
                }
            }
            // Otherwise the ship first flies to the approach point rather than the final pilot
            // pose.
            destination = DockingGeometry.Vector(dockPlan.Approach);
            Status.Target = dockPlan.Name;
            Fly(destination, "Возврат к базе для стыковки");
        }

        /// <summary>
        /// Finds the base connector, throws if the base no longer matches the plan, then rebuilds
        /// the block index used by DockNearby.
        /// </summary>
        void ResolveDockBase()
        {
            // Searches connectors on every loaded grid; a null result means the base is not loaded
            // or the connector is gone.
            dockBaseConnector = MyEntities.GetEntities().OfType<MyCubeGrid>()
                .SelectMany(g => g.GetFatBlocks().OfType<IMyShipConnector>())
                .FirstOrDefault(c => c.EntityId == dockPlan.BaseConnectorId);
            if (dockBaseConnector == null)
                throw new Exception("Коннектор базы не загружен или удалён");
            dockBaseGrid = dockBaseConnector.CubeGrid as MyCubeGrid;
            if (dockBaseGrid == null || !dockBaseGrid.IsStatic
                || !dockBaseConnector.IsWorking || !dockBaseConnector.Enabled
                || !dockBaseConnector.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership))
                throw new Exception("Коннектор стационарной базы выключен, повреждён или недоступен");
            // Tolerances are 0.1 m in position and a dot product of at least 0.99999 per axis,
            // roughly 0.26 degrees of rotation.
            if (Vector3D.Distance(dockBaseConnector.GetPosition(), DockingGeometry.Vector(dockPlan.BasePosition)) > 0.1
                || Vector3D.Dot(dockBaseConnector.WorldMatrix.Forward, DockingGeometry.Vector(dockPlan.BaseForward)) < 0.99999
                || Vector3D.Dot(dockBaseConnector.WorldMatrix.Up, DockingGeometry.Vector(dockPlan.BaseUp)) < 0.99999)
                throw new Exception("Положение базы изменилось: заново запомните стыковку");
            // The block count comparison is skipped when the mode is Welding.
            if (command.Mode != AutopilotMode.Welding
                && dockBaseGrid.GetBlocks().Count != dockPlan.BaseBlocks)
                throw new Exception("Конструкция базы изменилась: заново запомните стыковку");
            // A base connector already joined to anything other than this ship's recorded
            // connector is treated as occupied.
            if (dockBaseConnector.Status == MyShipConnectorStatus.Connected
                && dockBaseConnector.OtherConnector?.EntityId != dockPlan.ShipConnectorId)
                throw new Exception("Коннектор базы занят другим кораблём");
            // Both index collections are rebuilt on every call, so stale entries from an earlier
            // base never remain.
            dockBaseBoxes.Clear();
            dockBaseCells.Clear();
            // The corridor spans the straight segment from the approach point to the pilot
            // position. It is inflated by the ship's bounding-sphere radius plus 5 m, so a 20 m
            // radius ship keeps base blocks within 25 m of that segment.
            BoundingBoxD corridor = new BoundingBoxD(
                Vector3D.Min(DockingGeometry.Vector(dockPlan.PilotPosition), DockingGeometry.Vector(dockPlan.Approach)),
                Vector3D.Max(DockingGeometry.Vector(dockPlan.PilotPosition), DockingGeometry.Vector(dockPlan.Approach)));
            corridor.Inflate(grid.PositionComp.WorldVolume.Radius + 5);
            foreach (MySlimBlock slim in dockBaseGrid.GetBlocks())
            {
                BoundingBoxD box = DockBlockBox(slim, dockBaseGrid);
                if (!box.Intersects(corridor))
                    continue;
                int index = dockBaseBoxes.Count;
                // Blocks without a fat block get entity id 0, and their name falls back to the
                // grid position.
                dockBaseBoxes.Add((slim.FatBlock?.EntityId ?? 0, box,
                    DockBlockShape(slim, dockBaseGrid, Vector3D.Zero),
                    slim.BlockDefinition.DisplayNameText ?? slim.Position.ToString()));
                // Cells are 5 m cubes; a box with Min (-3, 2, 7) starts in cell (-1, 0, 1).
                Vector3I min = Vector3I.Floor(box.Min / 5.0);
                Vector3I max = Vector3I.Floor(box.Max / 5.0);
                // The cell count is multiplied as long to avoid int overflow; a block spanning
                // more than 100000 cells aborts docking.
                if ((long)(max.X - min.X + 1) * (max.Y - min.Y + 1)
                    * (max.Z - min.Z + 1) > 100000)
                    throw new Exception("Слишком крупный блок в коридоре стыковки");
                for (int z = min.Z; z <= max.Z; z++)
                for (int y = min.Y; y <= max.Y; y++)
                for (int x = min.X; x <= max.X; x++)
                {
                    Vector3I cell = new Vector3I(x, y, z);
                    List<int> items;
                    if (!dockBaseCells.TryGetValue(cell, out items))
                        dockBaseCells[cell] = items = new List<int>();
                    items.Add(index);
                }
                // The total number of distinct cells is capped at 500000 after each block is
                // added.
                if (dockBaseCells.Count > 500000)
                    throw new Exception("Слишком сложный коридор для автостыковки");
            }
        }

        /// <summary>
        /// Block Min and Max are cell indices at cell centres, so half a cell is added on each
        /// side. A single small-grid block (0.5 m) at the origin spans -0.25 to 0.25 locally. All
        /// eight corners are transformed to world space and enclosed in an axis-aligned box.
        /// </summary>
        static BoundingBoxD DockBlockBox(MySlimBlock block, MyCubeGrid owner)
        {
            Vector3D baseMin = ((Vector3D)block.Min - Vector3D.One * 0.5)
                * owner.GridSize;
            Vector3D baseMax = ((Vector3D)block.Max + Vector3D.One * 0.5)
                * owner.GridSize;
            // Starting from inverted infinities lets the first corner set both Min and Max.
            BoundingBoxD result = new BoundingBoxD(
                new Vector3D(double.PositiveInfinity), new Vector3D(double.NegativeInfinity));
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the min or max coordinate on X, Y and Z, so the loop
                // visits each corner once.
                Vector3D corner = Vector3D.Transform(new Vector3D(
                    (i & 1) == 0 ? baseMin.X : baseMax.X,
                    (i & 2) == 0 ? baseMin.Y : baseMax.Y,
                    (i & 4) == 0 ? baseMin.Z : baseMax.Z),
                    owner.WorldMatrix);
                result.Min = Vector3D.Min(result.Min, corner);
                result.Max = Vector3D.Max(result.Max, corner);
            }
            return result;
        }

        /// <summary>
        /// Builds the same local block box as DockBlockBox but hands it to SweptBlock with a world
        /// shift, giving an oriented shape covering the block's motion.
        /// </summary>
        static MyOrientedBoundingBoxD DockBlockShape(
            MySlimBlock block, MyCubeGrid owner, Vector3D shift)
        {
            BoundingBoxD local = new BoundingBoxD(
                ((Vector3D)block.Min - Vector3D.One * 0.5) * owner.GridSize,
                ((Vector3D)block.Max + Vector3D.One * 0.5) * owner.GridSize);
            return DockingGeometry.SweptBlock(local, owner.WorldMatrix, shift);
        }

        /// <summary>
        /// Returns each indexed base block whose cells overlap the box, once each even when the
        /// block spans several cells. As an iterator, its size check throws only when enumeration
        /// starts.
        /// </summary>
        IEnumerable<(long entity, BoundingBoxD box, MyOrientedBoundingBoxD shape,
            string name)> DockNearby(BoundingBoxD box)
        {
            Vector3I min = Vector3I.Floor(box.Min / 5.0);
            Vector3I max = Vector3I.Floor(box.Max / 5.0);
            if ((long)(max.X - min.X + 1) * (max.Y - min.Y + 1)
                * (max.Z - min.Z + 1) > 100000)
                throw new Exception("Слишком крупный блок корабля для проверки стыковки");
            HashSet<int> visited = new HashSet<int>();
            for (int z = min.Z; z <= max.Z; z++)
            for (int y = min.Y; y <= max.Y; y++)
            for (int x = min.X; x <= max.X; x++)
            {
                List<int> items;
                if (!dockBaseCells.TryGetValue(new Vector3I(x, y, z), out items))
                    continue;
                foreach (int item in items)
                    if (visited.Add(item))
                        yield return dockBaseBoxes[item];
            }
        }

        /// <summary>
        /// Returns false and sets dockObstacle to a reason when the ship's motion over a look-ahead
        /// distance would touch the base, another grid, a planet or an asteroid.
        /// </summary>
        bool DockCorridorClear(Vector3D velocity)
        {
            // The reason is reset so a result from an earlier call is not reported again.
            dockObstacle = "";
            double speed = velocity.Length();
            // At 0.01 m/s or less, braking is not computed and 1 is used, keeping the later
            // division finite.
            double brake = speed > 0.01
                ? AvailableAcceleration(-velocity / speed, pilot.CalculateShipMass().PhysicalMass) : 1;
            if (speed > 0.01 && brake < 0.01)
            {
                dockObstacle = "недостаточно тормозной тяги";
                return false;
            }
            // The look-ahead is 1.5 s of travel plus the stopping distance at 65% of available
            // braking. At 2 m/s with 1 m/s² of braking: 3 m + 4/1.3 ≈ 3.08 m, about 6.08 m along
            // the velocity.
            Vector3D relative = velocity * (1.5 + speed / (2 * Math.Max(0.01, brake) * 0.65));
            foreach (MySlimBlock slim in grid.GetBlocks())
            {
                BoundingBoxD box = DockBlockBox(slim, grid);
                MyOrientedBoundingBoxD shape = DockBlockShape(slim, grid, relative);
                BoundingBoxD sweptBox = new BoundingBoxD(
                    Vector3D.Min(box.Min, box.Min + relative),
                    Vector3D.Max(box.Max, box.Max + relative));
                foreach (var item in DockNearby(sweptBox))
                {
                    // The two docking connectors must meet, so only that pair is exempt from
                    // collision.
                    if (slim.FatBlock?.EntityId == dockPlan.ShipConnectorId
                        && item.entity == dockPlan.BaseConnectorId)
                        continue;
                    var target = item.shape;
                    // The cheap axis-aligned test runs first; the oriented-shape intersection
                    // decides only when it passes.
                    if (DockingGeometry.Penetrates(sweptBox, item.box)
                        && shape.Intersects(ref target))
                    {
                        dockObstacle = "блок корабля «" + slim.BlockDefinition.DisplayNameText
                            + "» и блок базы «" + item.name + "»";
                        return false;
                    }
                }
            }
            Vector3D gridCenter = grid.PositionComp.WorldVolume.Center;
            double gridRadius = grid.PositionComp.WorldVolume.Radius + 1;
            // Checks every other loaded entity, skipping closed ones, this grid and the base,
            // which was handled above.
            foreach (MyEntity obstacle in MyEntities.GetEntities())
            {
                if (obstacle.Closed || obstacle == grid || obstacle == dockBaseGrid)
                    continue;
                MyCubeGrid obstacleGrid = obstacle as MyCubeGrid;
                // Grids physically linked to this ship move with it and cannot block it.
                if (obstacleGrid != null && grid.IsConnectedTo(
                    obstacleGrid, GridLinkTypeEnum.Physical))
                    continue;
                MyPlanet planet = obstacle as MyPlanet;
                if (planet != null)
                {
                    BoundingBoxD shipBox = grid.PositionComp.WorldAABB;
                    // Planets farther than their maximum radius plus ship radius plus 100 m from
                    // the ship centre are skipped.
                    if ((gridCenter - planet.PositionComp.GetPosition()).Length()
                        > planet.MaximumRadius + gridRadius + 100)
                        continue;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3D source = new Vector3D(
                            (i & 1) == 0 ? shipBox.Min.X : shipBox.Max.X,
                            (i & 2) == 0 ? shipBox.Min.Y : shipBox.Max.Y,
                            (i & 4) == 0 ? shipBox.Min.Z : shipBox.Max.Z) + relative;
                        Vector3D surface = planet.GetClosestSurfacePointGlobal(ref source);
                        Vector3D planetCenter = planet.PositionComp.GetPosition();
                        // A shifted hull corner that is below the surface, or less than 0.1 m
                        // above it, blocks docking.
                        if ((source - planetCenter).Length() - (surface - planetCenter).Length() < 0.1)
                        {
                            dockObstacle = "поверхность планеты";
                            return false;
                        }
                    }
                    continue;
                }
                // Only grids and voxel maps are considered beyond planets.
                if (!(obstacle is MyCubeGrid) && !(obstacle is MyVoxelMap))
                    continue;
                MyVoxelMap voxel = obstacle as MyVoxelMap;
                // Only root voxel maps are tested.
                if (voxel != null && voxel.RootVoxel != voxel)
                    continue;
                BoundingBoxD obstacleBox = obstacle.PositionComp.WorldAABB;
                obstacleBox.Inflate(gridRadius);
                // The centre's path is tested against the obstacle box inflated by the ship
                // radius; missing it clears that obstacle.
                if (!DirectNavigation.Blocked(gridCenter, gridCenter + relative, obstacleBox))
                    continue;
                if (obstacleGrid != null)
                {
                    BoundingBoxD shipBox = grid.PositionComp.WorldAABB;
                    BoundingBoxD shipHullBox = new BoundingBoxD(
                        Vector3D.Min(shipBox.Min, shipBox.Min + relative),
                        Vector3D.Max(shipBox.Max, shipBox.Max + relative));
                    // Obstacle blocks are pre-filtered against the ship's whole swept box before
                    // the per-block checks.
                    var blocks = obstacleGrid.GetBlocks()
                        .Select(block => (block, box: DockBlockBox(block, obstacleGrid)))
                        .Where(item => item.box.Intersects(shipHullBox)).ToArray();
                    foreach (MySlimBlock slim in grid.GetBlocks())
                    {
                        MyOrientedBoundingBoxD shape = DockBlockShape(slim, grid, relative);
                        BoundingBoxD box = DockBlockBox(slim, grid);
                        BoundingBoxD sweptBox = new BoundingBoxD(
                            Vector3D.Min(box.Min, box.Min + relative),
                            Vector3D.Max(box.Max, box.Max + relative));
                        foreach (var item in blocks)
                        {
                            MySlimBlock stationBlock = item.block;
                            if (!DockingGeometry.Penetrates(sweptBox, item.box))
                                continue;
                            MyOrientedBoundingBoxD stationShape = DockBlockShape(
                                stationBlock, obstacleGrid, Vector3D.Zero);
                            if (shape.Intersects(ref stationShape))
                            {
                                dockObstacle = "блок корабля «" + slim.BlockDefinition.DisplayNameText
                                    + "» и объект «" + obstacleGrid.DisplayName + "», блок «"
                                    + stationBlock.BlockDefinition.DisplayNameText + "»";
                                return false;
                            }
                        }
                    }
                    continue;
                }
                // Any remaining root voxel map whose inflated box the path crosses fails outright,
                // without a finer shape test.
                dockObstacle = "границы астероида " + obstacle.EntityId;
                return false;
            }
            return true;
        }
    }
}
