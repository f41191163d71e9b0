/*
 * Resupplies an autowelding ship with components while it is docked at its saved base. It finds
 * the projector that holds the welder's target projection, adds up what the projection still needs
 * for each component subtype, and compares that with the components already in the ship's
 * inventories. RequestWeldSupply moves an active weld run into its retreat stage with the weld
 * tools off. BeginWeldSupply requires docking to the saved base connector and sets up the supply
 * state. WeldSupplyUpdate throttles itself to one pass per second, keeps the ship charging and
 * loading, and restarts the saved command once every readiness condition has held for three
 * seconds.
 */
using HarmonyLib;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.World;
using Sandbox.Game;
using Sandbox.Game.Entities.Cube;
using Sandbox.ModAPI;
using SpaceEngineers.Game.Entities.Blocks;
using System;
using System.Collections.Generic;
using System.Linq;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRageMath;
using MyInventoryItem = VRage.Game.ModAPI.Ingame.MyInventoryItem;
using MyShipConnectorStatus = Sandbox.ModAPI.Ingame.MyShipConnectorStatus;
using ChargeMode = Sandbox.ModAPI.Ingame.ChargeMode;

namespace LorriTor
{
    internal sealed partial class Autopilot : IDisposable
    {
        /// <summary>
        /// Keeps the cached projector and projection while both are open and still linked.
        /// Otherwise it scans every grid in the world for a projector whose id is the command's
        /// WeldProjectorId. It throws if that projector is missing, not working, inaccessible to
        /// the local player, has no projection, or sits on the welder's own grid.
        /// </summary>
        void ResolveWeldSupplyProjection()
        {
            // The cache check avoids the world-wide block scan below on every call.
            if (weldProjector != null && !weldProjector.Closed && weldProjection != null &&
                !weldProjection.Closed && weldProjector.ProjectedGrid == weldProjection)
                return;
            weldProjector = MyEntities.GetEntities().OfType<MyCubeGrid>()
                .SelectMany(g => g.GetFatBlocks().OfType<MyProjectorBase>())
                .FirstOrDefault(p => p.EntityId == command.WeldProjectorId);
            if (weldProjector == null || !weldProjector.IsWorking ||
                !weldProjector.HasPlayerAccess(MySession.Static.LocalPlayerId) ||
                weldProjector.ProjectedGrid == null || weldProjector.CubeGrid == grid)
                throw new Exception("Проектор для пополнения компонентов недоступен");
            weldProjection = weldProjector.ProjectedGrid;
        }

        /// <summary>
        /// Works out one ghost block's needs by subtype. If WeldActual yields a placed block, only
        /// its positive missing-component counts are used. Otherwise the block definition's full
        /// component list is used and summed by subtype. For example, entries SteelPlate 10 and
        /// SteelPlate 5 yield SteelPlate 15.
        /// </summary>
        Dictionary<string, double> WeldBlockNeeds(MySlimBlock ghost)
        {
            MySlimBlock actual = WeldActual(ghost);
            var needs = new Dictionary<string, double>();
            if (actual != null)
            {
                var missing = new Dictionary<string, int>();
                actual.GetMissingComponents(missing);
                foreach (var entry in missing) if (entry.Value > 0) needs[entry.Key] = entry.Value;
            }
            else foreach (var component in ghost.BlockDefinition.Components)
            {
                string id = component.Definition.Id.SubtypeName;
                needs.TryGetValue(id, out double old);
                needs[id] = old + component.Count;
            }
            return needs;
        }

        /// <summary>
        /// Sums WeldBlockNeeds over every block of the projection. It resolves the projection first
        /// so that weldProjection is set, and throws above 20000 blocks so the per-block work stays
        /// bounded.
        /// </summary>
        Dictionary<string, double> WeldRemainingNeeds()
        {
            ResolveWeldSupplyProjection();
            var blocks = weldProjection.GetBlocks();
            if (blocks.Count > 20000)
                throw new Exception("Проекция слишком велика для автопополнения");
            var needs = new Dictionary<string, double>();
            foreach (MySlimBlock ghost in blocks)
                foreach (var entry in WeldBlockNeeds(ghost))
                {
                    needs.TryGetValue(entry.Key, out double old);
                    needs[entry.Key] = old + entry.Value;
                }
            return needs;
        }

        /// <summary>
        /// Collects every inventory index of each terminal block on the grid that has an inventory.
        /// The access check runs before the loadingOnly filter, so an inaccessible block throws
        /// even if the filter would have skipped it. With loadingOnly, only cargo containers, ship
        /// welders and connectors are kept.
        /// </summary>
        List<IMyInventory> WeldShipInventories(bool loadingOnly = false)
        {
            var result = new List<IMyInventory>();
            foreach (var block in grid.GetFatBlocks().OfType<IMyTerminalBlock>().Where(b => b.HasInventory))
            {
                if (!block.HasPlayerAccess(MySession.Static.LocalPlayerId))
                    throw new Exception("Нет доступа к инвентарю «" + block.CustomName + "»");
                if (loadingOnly && !(block is IMyCargoContainer) &&
                    !(block is IMyShipWelder) && !(block is IMyShipConnector)) continue;
                for (int i = 0; i < block.InventoryCount; i++)
                    result.Add(((IMyEntity)block).GetInventory(i));
            }
            return result;
        }

        /// <summary>
        /// Counts only items whose TypeId is MyObjectBuilder_Component, summed across all
        /// accessible inventories, keyed by subtype.
        /// </summary>
        Dictionary<string, double> WeldShipStock()
        {
            var result = new Dictionary<string, double>();
            foreach (IMyInventory inventory in WeldShipInventories())
            {
                var items = new List<MyInventoryItem>();
                inventory.GetItems(items);
                foreach (var item in items.Where(i => i.Type.TypeId == "MyObjectBuilder_Component"))
                {
                    result.TryGetValue(item.Type.SubtypeId, out double old);
                    result[item.Type.SubtypeId] = old + (double)item.Amount;
                }
            }
            return result;
        }

        /// <summary>
        /// If the base dock profile cannot be loaded, the run stops instead of retreating. The
        /// stock snapshot taken here is the baseline that WeldSupplyUpdate later compares against
        /// to judge whether useful components arrived. weldSupplyCritical holds the shortages of
        /// the passed critical set against that snapshot.
        /// </summary>
        void RequestWeldSupply(Dictionary<string, double> critical)
        {
            try { LoadMiningDock(); }
            catch (Exception ex) { Stop("Нужны компоненты, но возврат невозможен: " + ex.Message, false); return; }
            weldSupplyBefore = WeldShipStock();
            weldSupplyNeeds = WeldRemainingNeeds();
            weldSupplyCritical = WeldingSupplyRules.Shortages(critical, weldSupplyBefore);
            foreach (var tool in weldTools) FlightActuation.Set(tool.Item1, "Enabled", false, v => tool.Item1.Enabled = v);
            weldSupplyReturning = true; weldSupplyRetreat = true; weldAtSite = false;
            weldStage = WeldStage.Retreat; weldStageAt = DateTime.UtcNow;
            Status.State = "Автосварка: выход из конструкции перед пополнением компонентов";
        }

        /// <summary>
        /// Requires exactly one connector with the saved id (Single throws otherwise), and that
        /// connector must be connected to the saved base connector. With initial set, the stock
        /// baseline and critical shortages are taken here, because RequestWeldSupply did not run
        /// first.
        /// </summary>
        void BeginWeldSupply(bool initial = false)
        {
            DockProfile profile = LoadMiningDock();
            IMyShipConnector connector = grid.GetFatBlocks().OfType<IMyShipConnector>()
                .Single(c => ((IMyEntity)c).EntityId == profile.ShipConnectorId);
            if (connector.Status != MyShipConnectorStatus.Connected ||
                ((IMyEntity)connector.OtherConnector)?.EntityId != profile.BaseConnectorId)
                throw new Exception("Загрузка компонентов требует стыковки с сохранённой базой");
            ResolveWeldSupplyProjection();
            weldSupplyNeeds = WeldRemainingNeeds();
            if (initial)
            {
                weldSupplyBefore = WeldShipStock();
                weldSupplyCritical = WeldingSupplyRules.Shortages(weldSupplyNeeds, weldSupplyBefore);
            }
            CleanupDocking(); ReleaseGyros();
            // Welders off, thrust overrides zeroed and dampeners on, so the docked ship stays
            // passive while it loads.
            foreach (IMyShipWelder tool in grid.GetFatBlocks().OfType<IMyShipWelder>()) FlightActuation.Set(tool, "Enabled", false, v => tool.Enabled = v);
            foreach (IMyThrust thruster in thrusters.Where(t => !t.Closed)) FlightActuation.Set(thruster, "ThrustOverridePercentage", 0, v => thruster.ThrustOverridePercentage = v);
            modifiedThrust = true;
            FlightActuation.Set(pilot, "DampenersOverride", true, v => pilot.DampenersOverride = v);
            weldSupplyConnector = connector; weldSupplyBaseConnector = profile.BaseConnectorId;
            weldSupplyActive = true; weldSupplyInitial = initial;
            weldSupplyReturning = weldSupplyRetreat = false; weldSupplyCursor = 0;
            // MinValue lets the first WeldSupplyUpdate pass run at once, while replanning waits
            // five seconds.
            weldSupplyRequestAt = weldSupplyQuietAt = nextWeldSupply = DateTime.MinValue;
            weldPendingType = ""; weldSupplyPairs = weldSupplySearchRemaining = 0;
            weldSupplySearchComplete = false; weldSupplySearchAgain = DateTime.MinValue;
            nextWeldSupplyPlan = DateTime.UtcNow.AddSeconds(5);
            Status.Active = true; Status.CommandId = command.Id;
            Status.Ship = grid.DisplayName; Status.Target = profile.Name;
            Status.State = "База: загрузка компонентов для автосварки";
        }

        void WeldSupplyUpdate()
        {
            try
            {
                if (!ControlIsValid())
                {
                    Stop("Пополнение сварщика остановлено: ручное управление или потеря доступа", false);
                    return;
                }
                // Control and docking are checked on every call, before the one-second throttle
                // below.
                if (weldSupplyConnector == null || weldSupplyConnector.Closed ||
                    weldSupplyConnector.Status != MyShipConnectorStatus.Connected ||
                    ((IMyEntity)weldSupplyConnector.OtherConnector)?.EntityId != weldSupplyBaseConnector)
                { Stop("Пополнение сварщика остановлено: стыковка потеряна", false); return; }
                // The remaining work runs at most once per second.
                if (DateTime.UtcNow < nextWeldSupply) return;
                nextWeldSupply = DateTime.UtcNow.AddSeconds(1);
                if (weldProjector == null || weldProjector.Closed || !weldProjector.IsWorking ||
                    !weldProjector.HasPlayerAccess(MySession.Static.LocalPlayerId) ||
                    weldProjection == null || weldProjection.Closed ||
                    weldProjector.ProjectedGrid != weldProjection)
                { Stop("Пополнение сварщика остановлено: проектор или проекция изменились", false); return; }
                // Every five seconds the needs are recomputed. Any change in subtype count or in a
                // value resets the search and quiet state so loading restarts against the new
                // needs.
                if (DateTime.UtcNow >= nextWeldSupplyPlan)
                {
                    nextWeldSupplyPlan = DateTime.UtcNow.AddSeconds(5);
                    Dictionary<string, double> freshNeeds = WeldRemainingNeeds();
                    if (freshNeeds.Count != weldSupplyNeeds.Count ||
                        freshNeeds.Any(p => !weldSupplyNeeds.TryGetValue(p.Key, out double old) || old != p.Value))
                    {
                        weldSupplyNeeds = freshNeeds;
                        weldSupplySearchRemaining = 0;
                        weldSupplySearchComplete = false;
                        weldSupplySearchAgain = DateTime.MinValue;
                        weldSupplyQuietAt = DateTime.MinValue;
                    }
                    // An empty needs map is not enough to finish. The projection must be non-empty
                    // and every ghost must map to a placed block at full integrity with no
                    // deformation.
                    if (weldSupplyNeeds.Count == 0 && weldProjection.GetBlocks().Count > 0 &&
                        weldProjection.GetBlocks().All(b => { MySlimBlock a = WeldActual(b); return a != null && a.IsFullIntegrity && !a.HasDeformation; }))
                    { Stop("Автосварка завершена: проекция достроена; сварщик остаётся на базе", false); return; }
                }
                // The other connector's grid must be a static MyCubeGrid; it is also the source
                // grid passed to LoadWeldComponents.
                if (!(((IMyCubeBlock)weldSupplyConnector.OtherConnector).CubeGrid
                    is MyCubeGrid baseGrid) || !baseGrid.IsStatic)
                    throw new Exception("Для загрузки нужна стационарная база");
                IMyBatteryBlock[] batteries = grid.GetFatBlocks().OfType<IMyBatteryBlock>().ToArray();
                IMyGasTank[] tanks = grid.GetFatBlocks().OfType<IMyGasTank>().ToArray();
                if (batteries.Any(b => !b.HasPlayerAccess(MySession.Static.LocalPlayerId)) ||
                    tanks.Any(t => !t.HasPlayerAccess(MySession.Static.LocalPlayerId)))
                    throw new Exception("Нет доступа к батареям или бакам сварщика");
                // While docked, batteries are forced to recharge and tanks to stockpile. Both are
                // returned to normal just before the restart.
                foreach (IMyBatteryBlock battery in batteries)
                { FlightActuation.Set(battery, "Enabled", true, v => battery.Enabled = v);
                  FlightActuation.Set(battery, "ChargeMode", ChargeMode.Recharge, v => battery.ChargeMode = v); }
                foreach (IMyGasTank tank in tanks)
                { FlightActuation.Set(tank, "Enabled", true, v => tank.Enabled = v);
                  FlightActuation.Set(tank, "Stockpile", true, v => tank.Stockpile = v); }
                Dictionary<string, double> stock = WeldShipStock();
                Dictionary<string, double> shortages = WeldingSupplyRules.Shortages(weldSupplyNeeds, stock);
                bool waitingForDelivery = false;
                // A pending request clears once the stock of that subtype exceeds
                // weldPendingCount, or after 10 seconds, and then the search starts over. For
                // example, with a pending count of 40, a stock of 40 keeps waiting and 41 clears
                // it.
                if (weldPendingType != "")
                {
                    stock.TryGetValue(weldPendingType, out double received);
                    if (received > weldPendingCount ||
                        DateTime.UtcNow - weldSupplyRequestAt > TimeSpan.FromSeconds(10))
                    { weldPendingType = ""; weldSupplySearchComplete = false; weldSupplySearchRemaining = 0;
                      weldSupplySearchAgain = DateTime.MinValue; }
                    else waitingForDelivery = true;
                }
                bool moved = false;
                // A new load attempt is made only when nothing is pending, something is short, and
                // the search retry time has passed.
                if (!waitingForDelivery && shortages.Count > 0 && DateTime.UtcNow >= weldSupplySearchAgain)
                    moved = LoadWeldComponents(baseGrid, shortages, stock);
                // On an initial supply run, holding at least one unit of any needed subtype counts
                // as critical readiness.
                bool criticalReady = WeldingSupplyRules.ReceivedUseful(weldSupplyCritical, weldSupplyBefore, stock);
                if (weldSupplyInitial && weldSupplyNeeds.Any(p => stock.TryGetValue(p.Key, out double q) && q >= 1))
                    criticalReady = true;
                CaptureResources(grid);
                // Power readiness uses the command's minimum battery and hydrogen percentages
                // against the values captured just above.
                bool power = NavigationRules.MiningServiceReady(0, Status.Batteries, Status.BatteryPercent,
                    command.MinimumBatteryPercent, Status.HydrogenTanks, Status.HydrogenPercent, command.MinimumHydrogenPercent);
                Status.Speed = pilot.GetShipVelocities().LinearVelocity.Length();
                Status.Distance = Status.PlannedSpeed = 0;
                Status.State = "Сварщик на базе • батареи " + Status.BatteryPercent.ToString("N0") +
                    "% • H₂ " + Status.HydrogenPercent.ToString("N0") + "% • " + (waitingForDelivery || moved
                    ? "ожидание подтверждения загрузки сервером" : shortages.Count == 0 ? "компоненты загружены"
                    : "не хватает: " + string.Join(", ", shortages.Take(4).Select(p => p.Key + " ×" + p.Value.ToString("N0")))
                    + "; ожидание запасов, конвейера или свободного места");
                // Any failed readiness check resets the quiet timer. Leaving therefore needs three
                // seconds of unbroken readiness: the first ready pass stamps the time, and later
                // passes wait until three seconds have passed.
                if (!WeldingSupplyRules.Ready((shortages.Count > 0), criticalReady,
                    waitingForDelivery || moved, weldSupplySearchComplete, power))
                { weldSupplyQuietAt = DateTime.MinValue; return; }
                if (weldSupplyQuietAt == DateTime.MinValue)
                { weldSupplyQuietAt = DateTime.UtcNow; return; }
                if (DateTime.UtcNow - weldSupplyQuietAt < TimeSpan.FromSeconds(3)) return;
                foreach (IMyBatteryBlock battery in batteries)
                    FlightActuation.Set(battery, "ChargeMode", ChargeMode.Auto, v => battery.ChargeMode = v);
                foreach (IMyGasTank tank in tanks)
                    FlightActuation.Set(tank, "Stockpile", false, v => tank.Stockpile = v);
                // The command is copied before the cleanup calls so the restart uses the command
                // that was active during resupply.
                AutopilotCommand resume = command;
                CleanupWeldSupply();
                CleanupWelding();
                Start(resume, true);
            }
            catch (Exception ex) { Stop("Пополнение сварщика остановлено: " + ex.Message, false); }
        }
    }
}
