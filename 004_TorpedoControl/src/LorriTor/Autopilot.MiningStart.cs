/*
 * Prepares the ship for automated drilling and then hands off to departure or to the mining
 * mission. It checks the docking state, manual drill use, attached subgrids and the target
 * asteroid, and records each forward-facing drill with its previous settings. It measures every
 * block in the cockpit's right/up/forward frame to get the tunnel size, a sampled hull mask and
 * the hull front and rear, then requires the drill cutting circles to cover each block's
 * cross-section unless the command allows gaps. Finally it fixes an approach axis toward the
 * asteroid's bounding-box center, resets the shared mining fields and publishes status, throwing
 * an exception if any check fails.
 */
namespace LorriTor
{
    using Sandbox.ModAPI;
    using System.Text.Json;
    using System.Xml.Serialization;
    using SpaceEngineers.Game.ModAPI;
    using ParallelTasks;
    using Sandbox.Definitions;
    using Sandbox.Game;
    using Sandbox.Game.Entities;
    using Sandbox.Game.Entities.Cube;
    using Sandbox.Game.Gui;
    using Sandbox.Game.Weapons;
    using Sandbox.Game.Lights;
    using Sandbox.Game.World;
    using Sandbox.Graphics.GUI;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SharpDX;
    using VRage;
    using VRage.Game;
    using VRage.Game.Entity;
    using VRage.Game.GUI.TextPanel;
    using VRage.ModAPI;
    using VRage.Utils;
    using VRageMath;

    internal sealed partial class Autopilot : IDisposable
    {
        void StartMining()
        {
            // The dock profile is loaded only when the command asks to dock after mining; a
            // departure loads its own copy below.
            if (command.DockAfterMining)
            {
                dockPlan = LoadMiningDock();
            }
            // Only connectors in the Connected state count: none means the ship starts undocked,
            // and more than one is rejected.
            var connectors = grid.GetFatBlocks()
                .OfType<IMyShipConnector>()
                .Where(c => c.Status == Sandbox.ModAPI.Ingame.MyShipConnectorStatus.Connected)
                .ToArray();
            DockProfile departure = null;
            if (connectors.Length != 0)
            {
                if (connectors.Length != 1)
                    throw new Exception("Для автоматического вылета нужен ровно один подключённый коннектор");
                departure = LoadMiningDock();
                // The current connector pair must match the stored profile's ship and base
                // connector ids, so a departure only starts from the remembered dock; a null
                // OtherConnector never matches.
                if (connectors[0].EntityId != departure.ShipConnectorId ||
                    connectors[0].OtherConnector?.EntityId != departure.BaseConnectorId)
                    throw new Exception("Корабль пристыкован к другой базе: заново запомните стыковку");
                if (grid.GetFatBlocks().OfType<IMyLandingGear>().Any(g => g.IsLocked))
                    throw new Exception("Перед вылетом освободите шасси корабля");
            }
            if (grid.GetFatBlocks().OfType<IMyShipDrill>().Any(d => d.Enabled))
                throw new Exception("Перед автобурением выключите ручной запуск буров");
            var connected = new List<MyCubeGrid>();
            grid.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Physical, connected);
            // When docked, the Physical group also holds the base through the connector, so the
            // check uses Mechanical links instead; when undocked, any other physically linked grid
            // is rejected.
            if (departure != null)
            {
                var p = new List<MyCubeGrid>();
                grid.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Mechanical, p);
                if (p.Any(g => g != grid))
                    throw new Exception("Автобурение пока не поддерживает корабль с роторами или поршнями на подсетках");
            }
            else if (connected.Any(g => g != grid))
            {
                throw new Exception("Автобурение пока поддерживает корабль без присоединённых подсеток");
            }
            // Only a loaded, unclosed root voxel map with the command's asteroid id is accepted.
            miningMap = MyEntities.GetEntities().OfType<MyVoxelMap>()
                .FirstOrDefault(m => m.EntityId == command.AsteroidId && !m.Closed && m.RootVoxel == m);
            if (miningMap == null)
                throw new Exception("Астероид не загружен");
            miningDrills.Clear();
            // A drill is kept only if it is functional and its forward axis is within about 2.6
            // degrees of the cockpit's forward (dot above 0.999).
            foreach (var drill in grid.GetFatBlocks().OfType<IMyShipDrill>()
                .Where(d => d.IsFunctional && Vector3D.Dot(d.WorldMatrix.Forward, pilot.WorldMatrix.Forward) > 0.999))
            {
                if (!drill.HasPlayerAccess(MySession.Static.LocalPlayerId))
                    throw new Exception("Нет доступа к бурам");
                // Each drill is stored with its Enabled state and terrain clearing mode as they
                // were before the mission.
                miningDrills.Add((drill, drill.Enabled, drill.TerrainClearingMode));
            }
            if (miningDrills.Count == 0)
                throw new Exception("Нужны исправные буры, направленные вперёд относительно кабины");
            // Hull and drill positions are measured relative to the cockpit, with X along right, Y
            // along up and Z along forward.
            var pilotPos = pilot.GetPosition();
            Vector3D forward = pilot.WorldMatrix.Forward;
            var right = pilot.WorldMatrix.Right;
            var up = pilot.WorldMatrix.Up;
            var drillIds = miningDrills.Select(d => d.Item1.EntityId).ToHashSet();
            var footprints = new List<MiningFootprint>();
            // The extremes start at opposite infinities so that the first corner sets them.
            miningMinX = miningMinY = miningRear = double.PositiveInfinity;
            miningMaxX = miningMaxY = miningFront = double.NegativeInfinity;
            foreach (var block in grid.GetBlocks())
            {
                double minPositionX = double.PositiveInfinity, maxPositionX = double.NegativeInfinity;
                double minPositionY = double.PositiveInfinity, maxPositionY = double.NegativeInfinity;
                // Min and Max are cell indices, so half a cell is added on each side; a one-cell
                // block at (0,0,0) on a 2.5 m grid spans -1.25 to 1.25 m.
                var bounds = new BoundingBoxD(((Vector3D)block.Min - Vector3D.One * .5) * grid.GridSize,
                                              ((Vector3D)block.Max + Vector3D.One * .5) * grid.GridSize);
                // Bits 0, 1 and 2 of i pick the min or max of X, Y and Z, so i from 0 to 7 visits
                // all eight corners.
                for (var i = 0; i < 8; ++i)
                {
                    var local = new Vector3D((i & 1) == 0 ? bounds.Min.X : bounds.Max.X,
                                            (i & 2) == 0 ? bounds.Min.Y : bounds.Max.Y,
                                            (i & 4) == 0 ? bounds.Min.Z : bounds.Max.Z);
                    var position = Vector3D.Transform(local, grid.WorldMatrix) - pilotPos;
                    var positionX = Vector3D.Dot(position, right);
                    var positionY = Vector3D.Dot(position, up);
                    var positionZ = Vector3D.Dot(position, forward);
                    minPositionX = Math.Min(minPositionX, positionX);
                    maxPositionX = Math.Max(maxPositionX, positionX);
                    minPositionY = Math.Min(minPositionY, positionY);
                    maxPositionY = Math.Max(maxPositionY, positionY);
                    miningMinX = Math.Min(miningMinX, positionX);
                    miningMaxX = Math.Max(miningMaxX, positionX);
                    miningMinY = Math.Min(miningMinY, positionY);
                    miningMaxY = Math.Max(miningMaxY, positionY);
                    miningRear = Math.Min(miningRear, positionZ);
                    // Selected drill blocks extend the rear but not the front, so miningFront is
                    // the hull surface behind the drills.
                    if (block.FatBlock == null || !drillIds.Contains(block.FatBlock.EntityId))
                        miningFront = Math.Max(miningFront, positionZ);
                }
                footprints.Add(new(minPositionX - 0.05, maxPositionX + 0.05, minPositionY - 0.05, maxPositionY + 0.05));
            }
            // miningFront stays at negative infinity when every block is a selected drill, which
            // leaves the hull front unknown.
            if (!double.IsFinite(miningFront))
                throw new Exception("Не удалось определить габариты корпуса");
            miningMinX -= .05; miningMaxX += .05;
            miningMinY -= .05; miningMaxY += .05;
            // The hull mask is sampled every 0.25 m; a width of 5.1 m gives ceil(20.4) = 21
            // samples.
            miningSamplesX = (int)Math.Ceiling((miningMaxX - miningMinX) / .25);
            miningSamplesY = (int)Math.Ceiling((miningMaxY - miningMinY) / .25);
            miningHullMask = MiningGeometry.FootprintMask(miningMinX, miningMaxX, miningMinY, miningMaxY,
                                                          miningSamplesX, miningSamplesY, footprints);
            var circles = new List<DrillCircle>();
            // The tool front starts 0.5 m ahead of the hull and grows to the farthest tip of any
            // cutting sphere.
            miningToolFront = miningFront + 0.5;
            foreach (var item in miningDrills)
            {
                var drill = (MyShipDrill)item.Item1;
                var definition = (MyShipDrillDefinition)drill.BlockDefinition;
                // The cutting center sits CutOutOffset along the drill's forward axis from the
                // block position, measured from the cockpit.
                var localPosition = drill.PositionComp.GetPosition() + drill.WorldMatrix.Forward * definition.CutOutOffset - pilotPos;
                var axial = Vector3D.Dot(localPosition, forward);
                if (axial < miningFront + .5)
                    throw new Exception("Буры должны выступать перед корпусом минимум на 0,5 м рабочими центрами");
                // Each radius is shrunk by 2% and 2 cm as a margin; a 1.3 m radius becomes 1.254
                // m.
                circles.Add(new(Vector3D.Dot(localPosition, right), Vector3D.Dot(localPosition, up), definition.CutOutRadius * .98 - .02));
                miningToolFront = Math.Max(miningToolFront, axial + definition.CutOutRadius);
            }
            if (!command.AllowUncoveredMining && footprints.Any(block =>
                !MiningGeometry.Covers(block.MinX, block.MaxX, block.MinY, block.MaxY, circles)))
                throw new Exception("Рабочие зоны буров не перекрывают сечение блоков корабля: расширьте буровую решётку или включите «Не перекрытые зоны»");
            var asteroidBounds = miningMap.PositionComp.WorldAABB;
            var center = asteroidBounds.Center;
            var from = pilotPos - center;
            // Within 1 m of the box center the direction to the asteroid would be undefined.
            if (from.LengthSquared() < 1)
                throw new Exception("Начните автобурение снаружи астероида");
            from.Normalize();
            miningDirection = -from;
            // Cockpit up minus its part along the mining axis gives an up that is perpendicular to
            // the axis; if its squared length is 0.01 or less, up nearly lies along the axis, so
            // any perpendicular vector is used.
            var up0 = up - miningDirection * Vector3D.Dot(up, miningDirection);
            miningUp = up0.LengthSquared() > .01 ? Vector3D.Normalize(up0) : Vector3D.CalculatePerpendicularVector(miningDirection);
            miningRight = Vector3D.Normalize(Vector3D.Cross(miningDirection, miningUp));
            // The entry point lies on the same ray outside the asteroid, past the box
            // half-diagonal plus the grid's bounding radius plus 60 m.
            miningEntry = center + from * (asteroidBounds.HalfExtents.Length() + grid.PositionComp.WorldVolume.Radius + 60);
            miningLimit = command.MiningDistance;
            // The tolerance is the smaller of 0.002 and 0.02 divided by the ship's length; a rear
            // of -3 m and a front of 12 m give 0.02/15 ≈ 0.00133.
            miningAngleTolerance = Math.Min(0.002, 0.02 / Math.Max(1d, Math.Abs(miningRear) + Math.Abs(miningFront)));
            miningBlockCount = grid.GetBlocks().Count;
            miningStage = MiningStage.Approach;
            miningReturnReason = "";
            // The timestamps, the clear flag and the air distance are reset so that no state from
            // an earlier run carries over.
            miningProbeAt = miningCargoAt = miningBlockedAt = miningAlignmentReadyAt = DateTime.MinValue;
            miningClear = false;
            miningAirDistance = 0;
            Status.Target = miningMap.StorageName;
            Status.Total = 1;
            Status.Drills = miningDrills.Count;
            Status.TunnelWidth = miningMaxX - miningMinX;
            Status.TunnelHeight = miningMaxY - miningMinY;
            // A docked start leaves through the matched connector first; otherwise the mission
            // starts at once with the computed drill circles.
            if (departure != null)
                BeginMiningDeparture(departure, connectors[0], false);
            else
                BeginMiningMission(circles);
        }
    }
}
