/*
 * Handles component resupply for the autopilot's auto-welding mode. RequestWeldSupply stops the
 * welders and sends the ship back out of the structure. BeginWeldSupply checks that the ship is
 * docked to the saved static base and resets the supply state. WeldSupplyUpdate is then polled: it
 * rechecks the dock and the projector, requests one component transfer at a time through
 * LoadWeldComponents, and waits for the ship's stock to rise before asking for more. Once the
 * Ready check has held for 3 s, it restores the batteries and tanks and restarts the saved
 * command. State passes between these calls in the weldSupply* fields, which CleanupWeldSupply
 * resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using SpaceEngineers.Game.Entities.Blocks;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRageMath;

namespace OreScope
{
    sealed partial class Autopilot
    {
        /// <summary>
        /// Lists the ship's block inventories; a block can add several. Any inaccessible inventory
        /// block throws, even one that loadingOnly would skip, so one locked block aborts the whole
        /// call. With loadingOnly, only cargo containers, welders and connectors count, because
        /// these serve as transfer targets.
        /// </summary>
        List<IMyInventory> WeldShipInventories(bool loadingOnly = false)
        {
            var result = new List<IMyInventory>();
            foreach (var block in grid.GetFatBlocks().OfType<IMyTerminalBlock>()
                .Where(b => b.HasInventory))
            {
                if (!block.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.
                    MyRelationsBetweenPlayerAndBlock.NoOwnership))
                    throw new Exception("Нет доступа к инвентарю «" + block.CustomName + "»");
                if (loadingOnly && !(block is IMyCargoContainer || block is IMyShipWelder
                    || block is IMyShipConnector))
                    continue;
                for (int i = 0; i < block.InventoryCount; i++)
                    result.Add(block.GetInventory(i));
            }
            return result;
        }

        /// <summary>
        /// Adds up component amounts by subtype across all ship inventories and ignores other item
        /// types. For example, 30 of one subtype in a container and 20 in a welder give 50. A
        /// subtype that is missing from the result means zero.
        /// </summary>
        Dictionary<string, double> WeldShipStock()
        {
            var result = new Dictionary<string, double>();
            foreach (var inventory in WeldShipInventories())
            {
                var items = new List<VRage.Game.ModAPI.Ingame.MyInventoryItem>();
                inventory.GetItems(items);
                foreach (var item in items.Where(i =>
                    i.Type.TypeId == "MyObjectBuilder_Component"))
                {
                    var key = item.Type.SubtypeId;
                    // For a new key, TryGetValue leaves amount at 0, so the first stack starts the
                    // sum.
                    double amount; result.TryGetValue(key, out amount);
                    result[key] = amount + (double)item.Amount;
                }
            }
            return result;
        }

        /// <summary>
        /// Begins the trip back to the base. It snapshots stock and remaining needs, keeps only the
        /// critical subtypes that are actually short, disables welding tools and enters the Retreat
        /// stage so the ship backs out before travelling.
        /// </summary>
        void RequestWeldSupply(Dictionary<string, double> critical)
        {
            // If the dock profile cannot be loaded, there is nowhere to fetch components, so the
            // command stops.
            try { LoadMiningDock(); }
            catch (Exception ex) { Stop("Нужны компоненты, но возврат невозможен: " + ex.Message); return; }
            weldSupplyBefore = WeldShipStock(); weldSupplyNeeds = WeldRemainingNeeds();
            weldSupplyCritical = WeldingSupplyRules.Shortages(critical, weldSupplyBefore);
            foreach (var t in weldTools) t.Item1.Enabled = false;
            weldSupplyReturning = weldSupplyRetreat = true; weldAtSite = false;
            weldStage = WeldStage.Retreat; weldStageAt = DateTime.UtcNow;
            Status.State = "Автосварка: выход из конструкции перед пополнением компонентов";
        }

        /// <summary>
        /// Runs on arrival. Single throws if the saved ship connector is gone; the check below
        /// throws unless it is connected to the saved base connector.
        /// </summary>
        void BeginWeldSupply(bool initial = false)
        {
            var profile = LoadMiningDock();
            var connector = grid.GetFatBlocks().OfType<IMyShipConnector>()
                .Single(c => c.EntityId == profile.ShipConnectorId);
            if (connector.Status != Sandbox.ModAPI.Ingame.MyShipConnectorStatus.Connected
                || connector.OtherConnector?.EntityId != profile.BaseConnectorId)
                throw new Exception("Загрузка компонентов требует стыковки с сохранённой базой");
            ResolveWeldSupplyProjection();
            // Only the initial visit snapshots stock here and treats every remaining need as
            // critical. A return trip keeps the snapshots taken by RequestWeldSupply, so later
            // usefulness checks compare against pre-trip stock.
            weldSupplyNeeds = WeldRemainingNeeds(); if (initial) { weldSupplyBefore = WeldShipStock(); weldSupplyCritical = WeldingSupplyRules.Shortages(weldSupplyNeeds, weldSupplyBefore); }
            // Releases flight control, turns welders off and zeroes thrust overrides so the docked
            // ship stays passive; modifiedThrust marks that overrides were touched.
            CleanupDocking(); ReleaseGyros();
            foreach (var w in grid.GetFatBlocks().OfType<IMyShipWelder>())
                w.Enabled = false;
            foreach (var t in thrusters.Where(t => !t.Closed))
                t.ThrustOverridePercentage = 0;
            modifiedThrust = true; pilot.DampenersOverride = true;
            weldSupplyConnector = connector; weldSupplyBaseConnector = profile.BaseConnectorId;
            weldSupplyActive = true; weldSupplyInitial = initial;
            weldSupplyReturning = weldSupplyRetreat = false;
            // MinValue timers let the first update act at once; an empty weldPendingType means no
            // transfer is outstanding.
            weldSupplyCursor = 0; weldSupplyRequestAt = weldSupplyQuietAt = nextWeldSupply = DateTime.MinValue; weldPendingType = "";
            weldSupplyPairs = weldSupplySearchRemaining = 0; weldSupplySearchComplete = false;
            weldSupplySearchAgain = DateTime.MinValue; nextWeldSupplyPlan = DateTime.UtcNow.AddSeconds(5);
            Status.Active = true; Status.CommandId = command.Id;
            Status.Ship = grid.DisplayName; Status.Target = profile.Name;
            Status.State = "База: загрузка компонентов для автосварки";
        }

        /// <summary>
        /// Runs once per poll. Control and dock loss are checked on every call; everything after
        /// the 1 s throttle runs at most once per second. Any exception stops the command with its
        /// message.
        /// </summary>
        void WeldSupplyUpdate()
        {
            try
            {
                if (!ControlIsValid()) { Stop("Пополнение сварщика остановлено: ручное управление или потеря доступа"); return; }
                if (weldSupplyConnector == null || weldSupplyConnector.Closed || weldSupplyConnector.Status != Sandbox.ModAPI.Ingame.MyShipConnectorStatus.Connected || weldSupplyConnector.OtherConnector?.EntityId != weldSupplyBaseConnector) { Stop("Пополнение сварщика остановлено: стыковка потеряна"); return; }
                if (DateTime.UtcNow < nextWeldSupply) return; nextWeldSupply = DateTime.UtcNow.AddSeconds(1);
                if (weldProjector == null || weldProjector.Closed || !weldProjector.IsWorking || !weldProjector.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership) || weldProjection == null || weldProjection.Closed || weldProjector.ProjectedGrid != weldProjection) { Stop("Пополнение сварщика остановлено: проектор или проекция изменились"); return; }
                // Every 5 s, needs are re-planned. Any change in a key or amount resets the
                // search, so scanning restarts against the new plan. Welding is finished when no
                // needs remain and every projected block has a built counterpart at full integrity
                // without deformation. The Count > 0 guard matters because All is true on an empty
                // projection.
                if (DateTime.UtcNow >= nextWeldSupplyPlan) { nextWeldSupplyPlan = DateTime.UtcNow.AddSeconds(5); var plan = WeldRemainingNeeds(); if (plan.Count != weldSupplyNeeds.Count || plan.Any(p => !weldSupplyNeeds.TryGetValue(p.Key, out var old) || old != p.Value)) { weldSupplyNeeds = plan; weldSupplySearchRemaining = 0; weldSupplySearchComplete = false; weldSupplySearchAgain = DateTime.MinValue; weldSupplyQuietAt = DateTime.MinValue; } if (weldSupplyNeeds.Count == 0 && weldProjection.GetBlocks().Count > 0 && weldProjection.GetBlocks().All(b => { var a = WeldActual(b); return a != null && a.IsFullIntegrity && !a.HasDeformation; })) { Stop("Автосварка завершена: проекция достроена; сварщик остаётся на базе"); return; } }
                var station = weldSupplyConnector.OtherConnector.CubeGrid as MyCubeGrid;
                // Only a static grid behind the base connector can serve as a source.
                if (station == null || !station.IsStatic)
                    throw new Exception("Для загрузки нужна стационарная база");
                var batteries = grid.GetFatBlocks().OfType<IMyBatteryBlock>().ToArray();
                var tanks = grid.GetFatBlocks().OfType<IMyGasTank>().ToArray();
                if (batteries.Any(b => !b.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)) || tanks.Any(t => !t.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership))) throw new Exception("Нет доступа к батареям или бакам сварщика");
                foreach (var b in batteries) { b.Enabled = true; b.ChargeMode = Sandbox.ModAPI.Ingame.ChargeMode.Recharge; }
                foreach (var t in tanks) { t.Enabled = true; t.Stockpile = true; }
                var stock = WeldShipStock();
                var deficits = WeldingSupplyRules.Shortages(weldSupplyNeeds, stock);
                bool pending = false;
                // A pending transfer is confirmed when that subtype's stock exceeds the count
                // recorded at request time, or it is abandoned after 10 s. Either way the search
                // resets. Example: requested at 40, a reading of 40 keeps it pending, 52 clears
                // it. Until then no new request is made.
                if (weldPendingType != "") { stock.TryGetValue(weldPendingType, out double pendingStock); if (pendingStock > weldPendingCount || DateTime.UtcNow - weldSupplyRequestAt > TimeSpan.FromSeconds(10)) { weldPendingType = ""; weldSupplySearchComplete = false; weldSupplySearchRemaining = 0; weldSupplySearchAgain = DateTime.MinValue; } else pending = true; }
                bool requested = false; if (!pending && deficits.Count > 0 && DateTime.UtcNow >= weldSupplySearchAgain) requested = LoadWeldComponents(station, deficits, stock);
                // On the initial visit, holding at least one unit of any needed subtype counts as
                // useful.
                bool useful = WeldingSupplyRules.ReceivedUseful(weldSupplyCritical, weldSupplyBefore, stock); if (weldSupplyInitial && weldSupplyNeeds.Any(p => stock.TryGetValue(p.Key, out double have) && have >= 1)) useful = true;
                CaptureResources(grid);
                bool power = NavigationRules.MiningServiceReady(0, Status.Batteries, Status.BatteryPercent, command.MinimumBatteryPercent, Status.HydrogenTanks, Status.HydrogenPercent, command.MinimumHydrogenPercent);
                Status.Speed = pilot.GetShipVelocities().LinearVelocity.Length();
                Status.Distance = Status.PlannedSpeed = 0;
                // The status shows at most the first four deficits.
                Status.State = "Сварщик на базе • батареи " + Status.BatteryPercent.ToString("N0") + "% • H₂ " + Status.HydrogenPercent.ToString("N0") + "% • " + (pending || requested ? "ожидание подтверждения загрузки сервером" : deficits.Count == 0 ? "компоненты загружены" : "не хватает: " + string.Join(", ", deficits.Take(4).Select(p => p.Key + " ×" + p.Value.ToString("N0"))) + "; ожидание запасов, конвейера или свободного места");
                // Departure needs Ready to hold for 3 s. The first ready pass starts the quiet
                // timer and any not-ready pass clears it.
                if (!WeldingSupplyRules.Ready(deficits.Count > 0, useful, pending || requested, weldSupplySearchComplete, power)) { weldSupplyQuietAt = DateTime.MinValue; return; }
                if (weldSupplyQuietAt == DateTime.MinValue) { weldSupplyQuietAt = DateTime.UtcNow; return; }
                if (DateTime.UtcNow - weldSupplyQuietAt < TimeSpan.FromSeconds(3)) return;
                foreach (var b in batteries) b.ChargeMode = Sandbox.ModAPI.Ingame.ChargeMode.Auto;
                foreach (var t in tanks) t.Stockpile = false;
                // The command is captured before cleanup and restarted afterwards.
                var oldCommand = command; CleanupWeldSupply(); CleanupWelding(); Start(oldCommand, true);
            }
            catch (Exception ex) { Stop("Пополнение сварщика остановлено: " + ex.Message); }
        }

        /// <summary>
        /// Issues at most one transfer per call and returns true when it does. Work is spread over
        /// calls in slices of 128 source/target pairs.
        /// </summary>
        bool LoadWeldComponents(MyCubeGrid station, Dictionary<string, double> deficits, Dictionary<string, double> stock)
        {
            // After a return trip, until something useful has arrived, only critical subtypes are
            // sought.
            if (!weldSupplyInitial && !WeldingSupplyRules.ReceivedUseful(weldSupplyCritical, weldSupplyBefore, stock)) deficits = deficits.Where(p => weldSupplyCritical.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            var shipInventories = WeldShipInventories(true);
            var grids = new List<MyCubeGrid>(); station.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Mechanical, grids);
            if (!grids.Contains(station)) grids.Add(station);
            var sources = new List<(IMyInventory I, VRage.Game.ModAPI.Ingame.MyInventoryItem Item)>();
            foreach (var block in grids.Where(g => g != grid && !g.Closed).SelectMany(g => g.GetFatBlocks().OfType<IMyTerminalBlock>())
                .Where(b => b.HasInventory && b.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)))
                for (int i = 0; i < block.InventoryCount; i++) { var inv = block.GetInventory(i); var items = new List<VRage.Game.ModAPI.Ingame.MyInventoryItem>(); inv.GetItems(items); foreach (var item in items.Where(item => item.Type.TypeId == "MyObjectBuilder_Component" && deficits.ContainsKey(item.Type.SubtypeId))) sources.Add((inv, item)); }
            // Sorting by a bool descending puts critical subtypes first.
            sources = sources.OrderByDescending(s => weldSupplyCritical.ContainsKey(s.Item.Type.SubtypeId)).ToList();
            // If there are no pairs, the scan counts as complete and is retried after 5 s.
            int total = sources.Count * shipInventories.Count; if (total == 0) { weldSupplySearchComplete = true; weldSupplySearchAgain = DateTime.UtcNow.AddSeconds(5); return false; }
            // A new scan starts when the pair count changes or the previous scan is used up.
            if (total != weldSupplyPairs || weldSupplySearchRemaining <= 0) { weldSupplyPairs = total; weldSupplySearchRemaining = total; weldSupplySearchComplete = false; }
            // A complete scan covers each source/target pair once.
            int slice = Math.Min(128, weldSupplySearchRemaining);
            for (int n = 0; n < slice; n++)
            {
                weldSupplySearchRemaining--;
                // The cursor persists across calls, so scanning resumes where it stopped; the
                // unsigned cast keeps the modulo non-negative after the int wraps. Example: 3
                // sources × 4 targets gives total 12; pick 7 maps to source 1, target 3.
                int pick = (int)(unchecked((uint)weldSupplyCursor++) % (uint)total);
                var source = sources[pick / shipInventories.Count]; var target = shipInventories[pick % shipInventories.Count];
                // Skips pairs that cannot move this item type, items that have vanished since
                // listing, and targets whose constraint rejects the item.
                if (!(source.I is MyInventory mySource) || !(target is MyInventory myTarget) || !source.I.CanTransferItemTo(target, source.Item.Type)) continue;
                var physical = mySource.GetItemByID(source.Item.ItemId); if (physical == null) continue;
                var id = physical.Value.Content.GetObjectId();
                if (!myTarget.CheckConstraint(id)) continue;
                string subtype = source.Item.Type.SubtypeId;
                double fit = (double)myTarget.ComputeAmountThatFits(id);
                // Splits the target's free room evenly among deficit subtypes, with a minimum of
                // 1. For example, fit 100 with 3 deficits gives 33; min(deficit, 33) goes to
                // TransferAmount with the stack size and fit, and results below 1 are skipped.
                double share = Math.Max(1.0, Math.Floor(fit / Math.Max(1, deficits.Count)));
                double amount = WeldingSupplyRules.TransferAmount(Math.Min(deficits[subtype], share), (double)physical.Value.Amount, fit); if (amount < 1) continue;
                MyInventory.TransferByUser(mySource, myTarget, physical.Value.ItemId, -1, (VRage.MyFixedPoint)amount);
                // Records the subtype and its pre-transfer stock so WeldSupplyUpdate can detect
                // arrival; zeroing the remaining count forces a fresh scan afterwards.
                weldSupplySearchComplete = false; weldSupplySearchRemaining = 0; weldPendingType = subtype; stock.TryGetValue(subtype, out weldPendingCount); weldSupplyRequestAt = DateTime.UtcNow;
                return true;
            }
            // The scan is complete only when every pair was tried without a transfer; a slice
            // ending mid-scan leaves the remainder for the next call.
            if (weldSupplySearchRemaining == 0) { weldSupplySearchComplete = true; weldSupplySearchAgain = DateTime.UtcNow.AddSeconds(5); }
            return false;
        }

        /// <summary>
        /// Clears the supply flags, the connector reference, the pending type and the three
        /// snapshot maps.
        /// </summary>
        void CleanupWeldSupply()
        {
            weldSupplyReturning = weldSupplyRetreat = weldSupplyActive = weldSupplyInitial = false;
            weldSupplyConnector = null; weldPendingType = ""; weldSupplyNeeds.Clear(); weldSupplyCritical.Clear(); weldSupplyBefore.Clear();
        }

        internal static double[] VectorComponents(Vector3D v) => new[] { v.X, v.Y, v.Z };
        bool IsWeldProjector(MyProjectorBase p) => p.EntityId == command.WeldProjectorId;
        bool IsOtherGrid(MyCubeGrid g) => g != grid;
        /// <summary>
        /// A dot product above .999 accepts welders within about 2.6° of the ship's forward
        /// direction.
        /// </summary>
        bool IsForwardWelder(MyShipWelder t) => t.IsFunctional && Vector3D.Dot(t.WorldMatrix.Forward, pilot.WorldMatrix.Forward) > .999;
        /// <summary>
        /// Squared distance is enough for ordering tools and avoids a square root.
        /// </summary>
        double WeldToolDistance((MyShipWelder Tool, bool Gun) t) => Vector3D.DistanceSquared(t.Tool.PositionComp.GetPosition(), pilot.GetPosition());
    }
}
