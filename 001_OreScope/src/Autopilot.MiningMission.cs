/*
 * Runs the autopilot's multi-pass asteroid mining mission and the base service stop between
 * sorties. BeginMiningMission fixes the mining axes, the material filter and the storage bounds,
 * and subscribes to voxel changes. MiningMissionScanStep is then called repeatedly to read the
 * storage a few chunks at a time, measure the remaining rock and choose the next target. When a
 * scan completes it either ends the mission through FinishMiningMission or sets the entry point
 * and flies the next pass. A version counter, bumped by the storage change event, invalidates a
 * scan that overlaps an edit. BeginMiningService and MiningServiceUpdate run the docked phase:
 * they unload ore, charge batteries and fill tanks, then restart mining or stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using SpaceEngineers.Game.ModAPI;
using VRage;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRageMath;
using VRage.Game;
using VRage.Voxels;
using MyInventoryItem = VRage.Game.ModAPI.Ingame.MyInventoryItem;

namespace OreScope
{
    internal sealed partial class Autopilot: IDisposable
    {
        /// <summary>
        /// Compares printerStage against six exact, case-sensitive stage strings; any other value,
        /// including null, gives false.
        /// </summary>
        private bool PrinterApproaching { get { string s = printerStage; return s == "APPROACH" || s == "APPROACH_TURN" || s == "APPROACH_ENTER" || s == "LOCAL_SIDE" || s == "LOCAL_TURN" || s == "LOCAL_ENTER"; } }

        /// <summary>
        /// Reports whether the grid is held by something outside itself: a connected connector, a
        /// locked landing gear, or a physically linked grid that is either static or not reachable
        /// through a mechanical link.
        /// </summary>
        private bool HasDockAttachment()
        {
            // With no grid there is nothing to check, and the method reports attached.
            if (grid == null) return true;
            if (grid.GetFatBlocks().OfType<IMyShipConnector>().Any(c => c.Status == Sandbox.ModAPI.Ingame.MyShipConnectorStatus.Connected) ||
                grid.GetFatBlocks().OfType<IMyLandingGear>().Any(g => g.IsLocked))
                return true;
            var physical = new List<MyCubeGrid>();
            grid.GetConnectedGrids(GridLinkTypeEnum.Physical, physical);
            var mechanical = new List<MyCubeGrid>();
            grid.GetConnectedGrids(GridLinkTypeEnum.Mechanical, mechanical);
            // The physical list can contain the grid itself, so it is excluded. A grid that is
            // linked physically but not mechanically is attached by something other than a rotor
            // or piston, such as a connector.
            return physical.Any(g => g != grid && (g.IsStatic || !mechanical.Contains(g)));
        }

        /// <summary>
        /// Captures the current mining axes so that every pass reuses them. The aim circle is the
        /// one nearest the drill-pattern centre by X²+Y², and First throws if the circles list is
        /// empty.
        /// </summary>
        private void BeginMiningMission(IReadOnlyList<DrillCircle> circles)
        {
            missionForward = miningDirection;
            missionUp = miningUp;
            missionRight = miningRight;
            missionAim = circles.OrderBy(c => c.X * c.X + c.Y * c.Y).First();
            Array.Clear(missionMaterials);
            // Flags each voxel material index that counts as mineable. In whole-asteroid mode
            // every material is flagged; otherwise only materials whose mined ore passes the ore
            // filter, with a null filter treated as an empty string.
            foreach (var m in MyDefinitionManager.Static.GetVoxelMaterialDefinitions())
                missionMaterials[m.Index] = command.MiningTarget == MiningTargetMode.WholeAsteroid || OreRules.Matches(new OreInfo { Ore = m.MinedOre }, command.MiningOreFilter ?? "");
            // Clamps the scan box to the voxel storage, giving inclusive bounds; missionMax is one
            // less than the exclusive upper limit.
            missionMin = Vector3I.Max(Vector3I.Zero, miningMap.StorageMin);
            missionMax = Vector3I.Min(miningMap.Storage.Size, miningMap.StorageMax) - Vector3I.One;
            var size = missionMax - missionMin + Vector3I.One;
            // Counts 16-voxel chunks per axis, rounded up. For example, 100×40×17 voxels gives
            // 7×3×2 = 42 chunks. The long arithmetic keeps the product from overflowing before the
            // 524288-chunk limit is checked.
            missionChunks = ((size.X + 15L) / 16) * ((size.Y + 15L) / 16) * ((size.Z + 15L) / 16);
            if (size.X <= 0 || size.Y <= 0 || size.Z <= 0 || missionChunks > 524288) throw new Exception("Размер астероида превышает лимит точного сканирования добычи");
            // -1 means no previous pass exists yet, so the first scan is never treated as making
            // no progress.
            missionPreviousUnits = -1;
            missionVersion = 0;
            missionDirtyTicks = 0;
            // CleanupMiningMission removes this handler; missionSubscribed records that the
            // removal is due.
            miningMap.Storage.RangeChanged += MiningMissionChanged;
            missionSubscribed = true;
            Status.MultiPassMiningSupported = true;
            Status.MiningPasses = miningCyclePasses;
            BeginMiningMissionScan();
        }

        /// <summary>
        /// Can run outside the scan's thread, so both fields are written atomically. Bumping the
        /// version invalidates any scan in progress, and the tick stamp marks the time of the last
        /// edit.
        /// </summary>
        private void MiningMissionChanged(Vector3I min, Vector3I max, VRage.Voxels.MyStorageDataTypeFlags flags)
        {
            Interlocked.Increment(ref missionVersion);
            Interlocked.Exchange(ref missionDirtyTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Restarts a full scan from the first chunk and records the storage version the scan is
        /// valid for.
        /// </summary>
        private void BeginMiningMissionScan()
        {
            miningStage = MiningStage.Scanning;
            miningNextPass = false;
            missionCursor = missionMin;
            missionDone = missionUnits = 0;
            missionFound = false;
            missionBest = double.PositiveInfinity;
            missionScanVersion = Volatile.Read(ref missionVersion);
            // Converts the ship position into storage voxel coordinates by inverting the
            // asteroid's world matrix and then shifting by half its size and by StorageMin. The
            // target conversion in MiningMissionScanStep reverses this.
            missionScanOrigin = Vector3D.Transform(pilot.GetPosition(), MatrixD.Invert(miningMap.WorldMatrix)) + miningMap.SizeInMetresHalf + (Vector3D)miningMap.StorageMin;
            Status.MiningMissionState = "Проверка оставшейся породы по LOD0";
            Status.PlannedSpeed = 0;
        }

        private void MiningMissionScanStep()
        {
            // If the storage changed during the scan, the scan waits until one second (10,000,000
            // ticks) has passed since the last edit and then starts over. This avoids restarting
            // on every edit while drills are cutting.
            if (missionScanVersion != Volatile.Read(ref missionVersion))
            {
                Status.State = "Автобурение: ожидание обновления породы перед точным сканированием";
                if (DateTime.UtcNow.Ticks - Interlocked.Read(ref missionDirtyTicks) < 10000000) return;
                BeginMiningMissionScan();
            }
            long tick = Stopwatch.GetTimestamp();
            int budget = 0;
            // Each call handles at most 64 chunks and stops after about 2 ms, so a large asteroid
            // is scanned across many ticks.
            while (missionDone < missionChunks && budget++ < 64 && Stopwatch.GetElapsedTime(tick).TotalMilliseconds < 2)
            {
                var end = VoxelAnalysis.End(missionCursor, missionMax);
                var size = end - missionCursor + Vector3I.One;
                missionData.Resize(missionCursor, end);
                bool read = false;
                // Material data is read only for non-empty chunks in vein mode. If the pinned
                // callback does not run, read stays false and the same chunk is retried on the
                // next call.
                miningMap.Storage.PinAndExecute(() =>
                {
                    miningMap.Storage.ReadRange(missionData, VRage.Voxels.MyStorageDataTypeFlags.Content, 0, missionCursor, end);
                    bool hasVoxels = false;
                    for (int n = 0; n < missionData.SizeLinear; n++)
                        if (missionData.Content(n) > 0) { hasVoxels = true; break; }
                    if (hasVoxels && command.MiningTarget == MiningTargetMode.Veins)
                        miningMap.Storage.ReadRange(missionData, VRage.Voxels.MyStorageDataTypeFlags.Material, 0, missionCursor, end);
                    read = true;
                });
                if (!read) return;
                // Adds this chunk's matching content to missionUnits and keeps the matching voxel
                // closest to the scan origin in missionTargetVoxel, with missionBest holding its
                // distance.
                missionFound |= VoxelAnalysis.SelectMiningTarget(
                    missionData, size, missionCursor, missionScanOrigin, command.MiningTarget == MiningTargetMode.WholeAsteroid, missionMaterials,
                    ref missionUnits, ref missionBest, ref missionTargetVoxel);
                missionDone++;
                missionCursor = VoxelAnalysis.Next(missionCursor, missionMin, missionMax);
            }
            // A full voxel carries 255 content units, so dividing by 255 gives the equivalent
            // number of full voxels, shown as cubic metres.
            Status.MiningRemainingVolume = missionUnits / 255.0;
            Status.State = "Автобурение: точный поиск " + (command.MiningTarget == MiningTargetMode.Veins ? "жил" : "породы") + " • " + ((double)missionDone * 100 / missionChunks).ToString("N0") + "% • проходов: " + Status.MiningPasses;
            // A result is used only after every chunk is read and no edit arrived during the scan;
            // otherwise the check at the top restarts the scan.
            if (missionDone < missionChunks || missionScanVersion != Volatile.Read(ref missionVersion)) return;
            if (!missionFound)
            {
                FinishMiningMission(command.MiningTarget == MiningTargetMode.Veins
                    ? "Выбранная руда в астероиде больше не обнаружена (LOD0)"
                    : "Астероид разобран: порода больше не обнаружена (LOD0)");
                return;
            }
            // Ends the mission when a pass did not reduce the matching volume. For example, 5100
            // units before and 5100 after means the drills removed nothing.
            if (missionPreviousUnits >= 0 && missionUnits >= missionPreviousUnits)
            {
                FinishMiningMission("Работа остановлена: предыдущий проход не уменьшил объём выбранной породы; проверьте буры и доступность жилы");
                return;
            }
            missionPreviousUnits = missionUnits;
            // This reverses the world-to-storage transform in BeginMiningMissionScan. The added 0.5
            // moves from the voxel corner to its centre.
            missionTarget = Vector3D.Transform((Vector3D)missionTargetVoxel + Vector3D.One * 0.5 - (Vector3D)miningMap.StorageMin - (Vector3D)miningMap.SizeInMetresHalf, miningMap.WorldMatrix);
            miningDirection = missionForward;
            miningUp = missionUp;
            miningRight = missionRight;
            // The entry distance covers the asteroid's bounding half-diagonal, the ship's radius
            // and a 60 m margin, so the pass starts outside the rock.
            double radius = miningMap.PositionComp.WorldAABB.HalfExtents.Length() + grid.PositionComp.WorldVolume.Radius + 60;
            var centre = miningMap.PositionComp.WorldAABB.Center;
            // Projects the target's offset from the asteroid centre onto the mining direction and
            // adds the radius, giving the run-in distance from the entry point to the target.
            double entry = Vector3D.Dot(missionTarget - centre, miningDirection) + radius;
            miningEntry = MiningGeometry.PassEntry(missionTarget, miningDirection, miningRight, miningUp, missionAim, entry);
            double centreLimit = entry + Math.Abs(miningRear) + 10;
            // Vein passes are limited to the run-in distance plus the rear offset and 10 m.
            // Whole-asteroid passes may go further if the configured mining distance is larger.
            miningLimit = command.MiningTarget == MiningTargetMode.Veins ? centreLimit : Math.Max(command.MiningDistance, centreLimit);
            miningStage = MiningStage.Approach;
            miningReturnReason = "";
            miningClear = false;
            miningAirDistance = 0;
            // Resets every mining timer so that no delay carried over from the previous pass
            // affects the new approach.
            miningAlignmentReadyAt = miningBlockedAt = miningCargoAt = miningProbeAt = DateTime.MinValue;
            Status.MiningMissionState = (command.MiningTarget == MiningTargetMode.Veins ? "Добыча жил" : "Разбор астероида") + " • проход " + (Status.MiningPasses + 1) + " • осталось " + Status.MiningRemainingVolume.ToString("N1") + " м³";
            Status.Total = Status.MiningPasses + 1;
            Status.Visited = Status.MiningPasses;
            destination = miningEntry;
            Fly(destination, "Автобурение: подход к выбранной точке породы");
        }

        /// <summary>
        /// Reports whether the target lies ahead of the ship and inside the aim circle. With no
        /// active mission or no target it always reports ready.
        /// </summary>
        private bool MiningMissionAimReady(Vector3D position, Vector3D forward, Vector3D up)
        {
            if (!missionSubscribed || !missionFound) return true;
            var right = Vector3D.Normalize(Vector3D.Cross(forward, up));
            var toTarget = missionTarget - position;
            double x = Vector3D.Dot(toTarget, right) - missionAim.X, y = Vector3D.Dot(toTarget, up) - missionAim.Y;
            // The lateral offset must be within half the circle radius, since radius² × 0.25 =
            // (radius/2)². A circle of radius 4 m therefore needs the target within 2 m of the
            // circle centre.
            return Vector3D.Dot(toTarget, forward) > 0 && x * x + y * y < missionAim.Radius * missionAim.Radius * 0.25;
        }

        /// <summary>
        /// Ends the mission and clears the resume flag, so that docking does not lead to another
        /// sortie.
        /// </summary>
        private void FinishMiningMission(string reason)
        {
            miningResumeAfterDock = false;
            Status.MiningMissionState = reason;
            Status.Visited = Status.Total = Status.MiningPasses;
            if (command.DockAfterMining)
            {
                CleanupMining();
                BeginDocking();
                // Reassigned after the cleanup and docking calls so that the final reason is the
                // text left showing.
                Status.MiningMissionState = reason;
            }
            else Stop(reason);
        }

        /// <summary>
        /// Detaches the storage handler; any exception during removal is ignored. The flags are
        /// cleared even when unsubscribing fails.
        /// </summary>
        private void CleanupMiningMission()
        {
            if (missionSubscribed)
            {
                try
                {
                    if (miningMap?.Storage != null) miningMap.Storage.RangeChanged -= MiningMissionChanged;
                }
                catch { }
            }
            missionSubscribed = false;
            miningNextPass = false;
        }

        /// <summary>
        /// Enters the docked service phase. Single throws unless exactly one connector matches the
        /// saved ship connector ID, and the connector must be joined to the saved base connector.
        /// </summary>
        private void BeginMiningService(bool resume)
        {
            var profile = LoadMiningDock();
            var connector = grid.GetFatBlocks().OfType<IMyShipConnector>().Single(c => c.EntityId == profile.ShipConnectorId);
            if (connector.Status != Sandbox.ModAPI.Ingame.MyShipConnectorStatus.Connected || connector.OtherConnector?.EntityId != profile.BaseConnectorId)
                throw new Exception("Обслуживание требует соединения с сохранённой базой");
            CleanupMining();
            CleanupDocking();
            ReleaseGyros();
            // Zeroes thrust overrides and switches dampeners on so the ship holds still while
            // docked.
            foreach (var thruster in thrusters.Where(t => !t.Closed)) thruster.ThrustOverridePercentage = 0;
            modifiedThrust = true;
            pilot.DampenersOverride = true;
            serviceConnector = connector;
            serviceBaseConnector = profile.BaseConnectorId;
            miningServiceActive = true;
            miningServiceResume = resume;
            serviceUnloadCursor = 0;
            nextService = serviceReadySince = DateTime.MinValue;
            // NaN marks that no ore total has been measured yet; the first measurement then counts
            // as progress.
            servicePreviousOre = double.NaN;
            serviceUnloadProgress = DateTime.UtcNow;
            Status.Active = true;
            Status.Ship = grid.DisplayName;
            Status.Target = profile.Name;
            Status.PlannedSpeed = 0;
            Status.State = "База: зарядка, наполнение баков и выгрузка руды";
        }

        /// <summary>
        /// Runs every update but does its work at most once per second. Any exception, including
        /// the access checks here, stops the service and shows the exception message.
        /// </summary>
        private void MiningServiceUpdate()
        {
            try
            {
                if (!ControlIsValid())
                { Stop("Обслуживание остановлено: ручное управление или потеря доступа к кораблю"); return; }
                if (serviceConnector == null || serviceConnector.Closed || serviceConnector.Status != Sandbox.ModAPI.Ingame.MyShipConnectorStatus.Connected || serviceConnector.OtherConnector?.EntityId != serviceBaseConnector)
                { Stop("Обслуживание остановлено: стыковка с базой потеряна"); return; }
                if (DateTime.UtcNow < nextService) return;
                nextService = DateTime.UtcNow.AddSeconds(1);
                var batteries = grid.GetFatBlocks().OfType<IMyBatteryBlock>().ToArray();
                var tanks = grid.GetFatBlocks().OfType<IMyGasTank>().ToArray();
                if (batteries.Any(b => !b.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)) || tanks.Any(t => !t.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)))
                    throw new Exception("Нет доступа к батареям или бакам корабля");
                foreach (var battery in batteries) { battery.Enabled = true; battery.ChargeMode = Sandbox.ModAPI.Ingame.ChargeMode.Recharge; }
                foreach (var tank in tanks) { tank.Enabled = true; tank.Stockpile = true; }
                var dockGrid = serviceConnector.OtherConnector.CubeGrid as MyCubeGrid;
                if (dockGrid == null || !dockGrid.IsStatic) throw new Exception("Для обслуживания нужна стационарная база");
                // Destinations are the accessible cargo containers, refineries and connectors on
                // the static base grid.
                var destinationInventories = dockGrid.GetFatBlocks().OfType<IMyTerminalBlock>()
                    .Where(b => b.HasInventory && b.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership) && (b is IMyCargoContainer || b is IMyRefinery || b is IMyShipConnector))
                    .Select(b => b.GetInventory()).ToArray();
                int attempts = 0;
                bool transferRequested = false;
                var source = new List<(VRage.Game.ModAPI.IMyInventory inventory, MyInventoryItem item)>();
                // Collects every ore stack in the ship's inventories. An inventory the player
                // cannot access stops the service instead of being skipped.
                foreach (var block in grid.GetFatBlocks().OfType<IMyTerminalBlock>().Where(b => b.HasInventory))
                {
                    if (!block.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership))
                        throw new Exception("Нет доступа к инвентарю «" + block.CustomName + "»");
                    for (int index = 0; index < block.InventoryCount; index++)
                    {
                        var inventory = block.GetInventory(index); var items = new List<MyInventoryItem>(); inventory.GetItems(items);
                        for (int i = items.Count - 1; i >= 0; i--) if (items[i].Type.TypeId == "MyObjectBuilder_Ore") source.Add((inventory, items[i]));
                    }
                }
                if (source.Count > 0)
                {
                    // Moves one ore stack per call in round-robin order. For example, with 5
                    // stacks and cursor 7 this call uses stack 2 and stores cursor 3.
                    int index = serviceUnloadCursor % source.Count;
                    var entry = source[index];
                    foreach (var destinationInventory in destinationInventories)
                    {
                        // Destinations are tried in order, and the first one that accepts a
                        // non-zero amount receives the transfer request.
                        if (++attempts > 64) break;
                        var from = entry.inventory as MyInventory;
                        if (from == null) continue;
                        var to = destinationInventory as MyInventory;
                        if (to == null || !((VRage.Game.ModAPI.Ingame.IMyInventory)entry.inventory).CanTransferItemTo(destinationInventory, entry.item.Type)) continue;
                        var sourceItem = from.GetItemByID(entry.item.ItemId);
                        if (!sourceItem.HasValue) break;
                        var type = sourceItem.Value.Content.GetObjectId();
                        if (!to.CheckConstraint(type)) continue;
                        var amount = MyFixedPoint.Min(sourceItem.Value.Amount, to.ComputeAmountThatFits(type));
                        if (amount <= 0) continue;
                        MyInventory.TransferByUser(from, to, sourceItem.Value.ItemId, amount: amount);
                        transferRequested = true;
                        break;
                    }
                    serviceUnloadCursor = (index + 1) % source.Count;
                }
                // Re-totals the ore on board in kilograms to detect whether earlier transfer
                // requests have taken effect.
                double remainingOre = 0;
                foreach (var block in grid.GetFatBlocks().OfType<IMyTerminalBlock>().Where(b => b.HasInventory))
                    for (int index = 0; index < block.InventoryCount; index++)
                    {
                        var items = new List<MyInventoryItem>(); block.GetInventory(index).GetItems(items);
                        remainingOre += items.Where(item => item.Type.TypeId == "MyObjectBuilder_Ore").Sum(item => (double)item.Amount);
                    }
                CaptureResources(grid);
                // Any drop larger than 0.000001 counts as progress. If no drop occurs for 10 s
                // while transfers are being requested, the status warns that the server has not
                // confirmed the unload.
                if (double.IsNaN(servicePreviousOre) || remainingOre < servicePreviousOre - 0.000001) serviceUnloadProgress = DateTime.UtcNow;
                servicePreviousOre = remainingOre;
                Status.Speed = pilot.GetShipVelocities().LinearVelocity.Length(); Status.Distance = 0; Status.PlannedSpeed = 0;
                bool ready = NavigationRules.MiningServiceReady(remainingOre, Status.Batteries, Status.BatteryPercent, command.MinimumBatteryPercent, Status.HydrogenTanks, Status.HydrogenPercent, command.MinimumHydrogenPercent);
                Status.State = "Обслуживание базы • руда на корабле: " + remainingOre.ToString("N1") + " кг • батареи " + Status.BatteryPercent.ToString("N1") + " / " + command.MinimumBatteryPercent.ToString("N1") + "% • H₂ " + Status.HydrogenPercent.ToString("N1") + " / " + command.MinimumHydrogenPercent.ToString("N1") + "%" + (remainingOre > 0 ? transferRequested ? DateTime.UtcNow - serviceUnloadProgress > TimeSpan.FromSeconds(10) ? " • сервер не подтвердил выгрузку; проверьте доступ к инвентарям" : " • запрос выгрузки отправлен, ожидается подтверждение сервера" : " • ожидается место или доступный конвейер базы" : " • руда выгружена");
                // Readiness must hold without a break: any update that is not ready clears the
                // start of the ready period.
                if (!ready) { serviceReadySince = DateTime.MinValue; return; }
                if (!miningServiceResume) { Stop("Добыча завершена: руда выгружена, батареи и баки пополнены; корабль на базе"); return; }
                // When resuming, the ship waits until it has been ready for 2 s. It then restores
                // automatic battery mode and normal tank use, keeps the pass count and restarts
                // the mining command.
                if (serviceReadySince == DateTime.MinValue) { serviceReadySince = DateTime.UtcNow; return; }
                if (DateTime.UtcNow - serviceReadySince < TimeSpan.FromSeconds(2)) return;
                foreach (var battery in batteries) battery.ChargeMode = Sandbox.ModAPI.Ingame.ChargeMode.Auto;
                foreach (var tank in tanks) tank.Stockpile = false;
                miningCyclePasses = Status.MiningPasses;
                miningServiceActive = miningResumeAfterDock = false;
                serviceConnector = null;
                Start(command, true);
            }
            catch (Exception ex) { Stop("Обслуживание остановлено: " + ex.Message); }
        }
    }
}
