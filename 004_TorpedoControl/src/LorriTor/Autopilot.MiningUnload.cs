/*
 * Services a mining ship while it is docked to a static base: it keeps batteries recharging and
 * tanks stockpiling, moves ore to the base, and then either ends the job or resumes mining. Each
 * call first checks that control is valid and that the same base connector is still attached. It
 * then runs at most once per second, sends at most one ore transfer request, and recounts the ore
 * on board. Progress is tracked across calls in nextService, serviceUnloadCursor,
 * servicePreviousOre, serviceUnloadProgress and serviceReadySince. Once readiness has held for two
 * seconds, the power modes are reverted and Start relaunches the saved command.
 */
namespace LorriTor;

using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game.ModAPI;

internal sealed partial class Autopilot
{
    void MiningServiceUpdate()
    {
        try
        {
            // Both guards call Stop and return before the throttle, so a lost connection ends
            // service on the very next call.
            if (!ControlIsValid()) { Stop("Обслуживание остановлено: ручное управление или потеря доступа к кораблю", false); return; }
            if (serviceConnector == null || serviceConnector.Closed || serviceConnector.Status != Sandbox.ModAPI.Ingame.MyShipConnectorStatus.Connected || serviceConnector.OtherConnector?.EntityId != serviceBaseConnector)
            { Stop("Обслуживание остановлено: стыковка с базой потеряна", false); return; }
            if (DateTime.UtcNow < nextService) return;
            // The next slot is booked before any work, so a call that throws still waits a second.
            nextService = DateTime.UtcNow.AddSeconds(1);
            IMyBatteryBlock[] batteries = grid.GetFatBlocks().OfType<IMyBatteryBlock>().ToArray();
            IMyGasTank[] tanks = grid.GetFatBlocks().OfType<IMyGasTank>().ToArray();
            // This exception, like every other one here, reaches the catch at the end and ends
            // service through Stop.
            if (batteries.Any(b => !b.HasPlayerAccess(MySession.Static.LocalPlayerId)) || tanks.Any(t => !t.HasPlayerAccess(MySession.Static.LocalPlayerId))) throw new Exception("Нет доступа к батареям или бакам корабля");
            foreach (var battery in batteries) { FlightActuation.Set(battery, nameof(IMyFunctionalBlock.Enabled), true, v => battery.Enabled = v); FlightActuation.Set(battery, nameof(IMyBatteryBlock.ChargeMode), Sandbox.ModAPI.Ingame.ChargeMode.Recharge, v => battery.ChargeMode = v); }
            foreach (var tank in tanks) { FlightActuation.Set(tank, nameof(IMyFunctionalBlock.Enabled), true, v => tank.Enabled = v); FlightActuation.Set(tank, nameof(IMyGasTank.Stockpile), true, v => tank.Stockpile = v); }
            MyCubeGrid targetGrid = serviceConnector.OtherConnector.CubeGrid as MyCubeGrid;
            // A moving grid on the other connector is refused.
            if (targetGrid == null || !targetGrid.IsStatic) throw new Exception("Для обслуживания нужна стационарная база");
            // Only the first inventory of accessible base cargo containers, refineries and
            // connectors is used as a destination.
            IMyInventory[] destinations = targetGrid.GetFatBlocks().OfType<IMyTerminalBlock>()
                .Where(b => b.HasInventory && b.HasPlayerAccess(MySession.Static.LocalPlayerId) && (b is IMyCargoContainer || b is IMyRefinery || b is IMyShipConnector))
                .Select(b => b.GetInventory(0)).ToArray();
            int batches = 0; bool movedOre = false;
            var oreStacks = new List<(IMyInventory inventory, VRage.Game.ModAPI.Ingame.MyInventoryItem item)>();
            foreach (var b in grid.GetFatBlocks().OfType<IMyTerminalBlock>().Where(b => b.HasInventory))
            {
                if (!b.HasPlayerAccess(MySession.Static.LocalPlayerId)) throw new Exception($"Нет доступа к инвентарю «{b.CustomName}»");
                for (int i = 0; i < b.InventoryCount; i++)
                {
                    var inventory = b.GetInventory(i);
                    var items = new List<VRage.Game.ModAPI.Ingame.MyInventoryItem>(); inventory.GetItems(items);
                    for (int j = items.Count - 1; j >= 0; j--) if (items[j].Type.TypeId == "MyObjectBuilder_Ore") oreStacks.Add((inventory, items[j]));
                }
            }
            if (oreStacks.Count > 0)
            {
                // The cursor persists between calls and takes the stacks in turn, so one stack
                // that cannot be placed does not block the others. For example, cursor 5 with 3
                // stacks gives index 2, and the cursor then becomes 0.
                int index = serviceUnloadCursor % oreStacks.Count;
                var selected = oreStacks[index];
                foreach (var destination in destinations)
                {
                    // At most 64 destinations are tried for the selected stack in one call.
                    if (++batches > 64) break;
                    if (selected.inventory is not MyInventory source || destination is not MyInventory destinationInventory || !selected.inventory.CanTransferItemTo(destination, selected.item.Type)) continue;
                    // The stack is fetched again by ID, and if it is gone no destination is tried.
                    var current = source.GetItemByID(selected.item.ItemId);
                    if (current == null) break;
                    VRage.Game.MyDefinitionId oreId = current.Value.Content.GetObjectId();
                    if (!destinationInventory.CheckConstraint(oreId)) continue;
                    // For example, with 500 of ore and room for 120, the request is for 120.
                    var amount = VRage.MyFixedPoint.Min(current.Value.Amount, destinationInventory.ComputeAmountThatFits(oreId));
                    if (amount <= 0) continue;
                    MyInventory.TransferByUser(source, destinationInventory, current.Value.ItemId, -1, amount);
                    movedOre = true;
                    // Only one transfer request is sent per call.
                    break;
                }
                // The cursor advances whether or not anything moved.
                serviceUnloadCursor = (index + 1) % oreStacks.Count;
            }
            double cargoOre = grid.GetFatBlocks().OfType<IMyTerminalBlock>().Where(b => b.HasInventory).SelectMany(b => Enumerable.Range(0, b.InventoryCount).Select(i => { var items = new List<VRage.Game.ModAPI.Ingame.MyInventoryItem>(); b.GetInventory(i).GetItems(items); return items; })).SelectMany(items => items).Where(item => item.Type.TypeId == "MyObjectBuilder_Ore").Sum(item => (double)item.Amount);
            // This is called before the readiness check reads the Status battery and hydrogen
            // fields.
            CaptureResources(grid);
            // Real unloading is detected only by the ore total falling; the first call (NaN) also
            // counts. This timestamp drives the 10-second "not confirmed" message.
            if (double.IsNaN(servicePreviousOre) || cargoOre < servicePreviousOre - 1e-6) serviceUnloadProgress = DateTime.UtcNow;
            servicePreviousOre = cargoOre;
            Status.Speed = pilot.GetShipVelocities().LinearVelocity.Length(); Status.Distance = Status.PlannedSpeed = 0;
            bool ready = NavigationRules.MiningServiceReady(cargoOre, Status.Batteries, Status.BatteryPercent, command.MinimumBatteryPercent, Status.HydrogenTanks, Status.HydrogenPercent, command.MinimumHydrogenPercent);
            Status.State = $"Обслуживание базы • руда на корабле: {cargoOre:N1} кг • батареи {Status.BatteryPercent:N1} / {command.MinimumBatteryPercent:N1}% • H₂ {Status.HydrogenPercent:N1} / {command.MinimumHydrogenPercent:N1}%" + (cargoOre > 0 ? (movedOre ? (DateTime.UtcNow - serviceUnloadProgress > TimeSpan.FromSeconds(10) ? " • сервер не подтвердил выгрузку; проверьте доступ к инвентарям" : " • запрос выгрузки отправлен, ожидается подтверждение сервера") : " • ожидается место или доступный конвейер базы") : " • руда выгружена");
            // Resetting here means readiness must hold on consecutive calls.
            if (!ready) { serviceReadySince = DateTime.MinValue; return; }
            if (!miningServiceResume) { Stop("Добыча завершена: руда выгружена, батареи и баки пополнены; корабль на базе", false); return; }
            // The first ready call only records the time; departure needs two seconds of
            // continuous readiness.
            if (serviceReadySince == DateTime.MinValue) { serviceReadySince = DateTime.UtcNow; return; }
            if (DateTime.UtcNow - serviceReadySince < TimeSpan.FromSeconds(2)) return;
            foreach (var battery in batteries) FlightActuation.Set(battery, nameof(IMyBatteryBlock.ChargeMode), Sandbox.ModAPI.Ingame.ChargeMode.Auto, v => battery.ChargeMode = v);
            foreach (var tank in tanks) FlightActuation.Set(tank, nameof(IMyGasTank.Stockpile), false, v => tank.Stockpile = v);
            // The pass count carries into the new cycle, and clearing the service flags and
            // connector precedes the restart.
            miningCyclePasses = Status.MiningPasses; miningServiceActive = miningResumeAfterDock = false; serviceConnector = null;
            Start(command, true);
        }
        catch (Exception e) { Stop($"Обслуживание остановлено: {e.Message}", false); }
    }
}
