/*
 * Moves needed components from accessible inventories on the station's mechanically linked grids
 * into the ship's own inventories, at most one transfer per call. Every matching source item is
 * paired with every ship inventory, and a persistent cursor walks these pairs up to 128 at a time,
 * so a long search spreads across calls. A transfer records the pending subtype, its earlier stock
 * count and the request time. An exhausted search is marked complete and may be retried after five
 * seconds. CleanupWeldSupply clears this shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI.Ingame;
using VRageMath;

namespace LorriTor
{
    internal sealed partial class Autopilot : IDisposable
    {
        private bool LoadWeldComponents(Sandbox.Game.Entities.MyCubeGrid station, Dictionary<string, double> deficits, Dictionary<string, double> stock)
        {
            // Unless this is the initial supply run, a delivery that ReceivedUseful rejects
            // narrows the deficits to critical subtypes only.
            if (!weldSupplyInitial && !WeldingSupplyRules.ReceivedUseful(weldSupplyCritical, weldSupplyBefore, stock))
            {
                deficits = deficits
                    .Where(p => weldSupplyCritical.ContainsKey(p.Key))
                    .ToDictionary(p => p.Key, p => p.Value);
            }
            List<VRage.Game.ModAPI.IMyInventory> inventories = WeldShipInventories(true);
            List<Sandbox.Game.Entities.MyCubeGrid> grids = new List<Sandbox.Game.Entities.MyCubeGrid>();
            station.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Mechanical, grids);
            // Adds the station itself if the connected-grid query left it out.
            if (!grids.Contains(station)) grids.Add(station);
            var items=new List<(VRage.Game.ModAPI.IMyInventory inventory,VRage.Game.ModAPI.Ingame.MyInventoryItem item)>();
            // Skips the ship's own grid and closed grids, and keeps only blocks that have
            // inventories and are accessible to the local player.
            foreach(var block in grids.Where(g=>g!=grid&&!g.Closed).SelectMany(g=>g.GetFatBlocks().OfType<Sandbox.ModAPI.IMyTerminalBlock>()).Where(b=>b.HasInventory&&b.HasPlayerAccess(MySession.Static.LocalPlayerId,VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)))
            {
                for(int index=0;index<block.InventoryCount;index++)
                {
                    VRage.Game.ModAPI.IMyInventory inventory=block.GetInventory(index);
                    var listed=new List<VRage.Game.ModAPI.Ingame.MyInventoryItem>();inventory.GetItems(listed,null);
                    foreach(var item in listed.Where(i=>i.Type.TypeId=="MyObjectBuilder_Component"&&deficits.ContainsKey(i.Type.SubtypeId)))items.Add((inventory,item));
                }
            }
            // Ordering by a boolean descending puts critical subtypes first.
            items=items.OrderByDescending(s=>weldSupplyCritical.ContainsKey(s.item.Type.SubtypeId)).ToList();
            // Each item is paired with each ship inventory, so 3 items and 2 inventories give 6
            // candidate pairs.
            int candidates=items.Count*inventories.Count;
            if(candidates==0){weldSupplySearchComplete=true;weldSupplySearchAgain=DateTime.UtcNow.AddSeconds(5);return false;}
            // A new search budget starts when the pair count changes or the last budget ran out.
            if(candidates!=weldSupplyPairs||weldSupplySearchRemaining<=0)
            {
                weldSupplyPairs=candidates;weldSupplySearchRemaining=candidates;weldSupplySearchComplete=false;
            }
            int attempts=Math.Min(128,weldSupplySearchRemaining);
            for(int attempt=0;attempt<attempts;attempt++)
            {
                weldSupplySearchRemaining--;
                // The unsigned modulo keeps the index non-negative after the cursor overflows.
                // With 6 pairs and 2 inventories, cursor 5 selects item 2 and destination 1.
                int cursor=(int)((uint)weldSupplyCursor++%(uint)candidates);
                var selected=items[cursor/inventories.Count];
                VRage.Game.ModAPI.IMyInventory destination=inventories[cursor%inventories.Count];
                if(!(selected.inventory is Sandbox.Game.MyInventory source)||!(destination is Sandbox.Game.MyInventory targetInventory)||!selected.inventory.CanTransferItemTo(destination,selected.item.Type))continue;
                var fixedItem=source.GetItemByID(selected.item.ItemId);
                if(!fixedItem.HasValue||!targetInventory.CheckConstraint(fixedItem.Value.Content.GetObjectId()))continue;
                string subtype=selected.item.Type.SubtypeId;
                double free=(double)targetInventory.ComputeAmountThatFits(fixedItem.Value.Content.GetObjectId());
                // Free space is shared evenly among deficit subtypes, with a minimum of 1. For
                // example, 100 free and 3 deficits give 33.
                double reserve=Math.Max(1,Math.Floor(free/Math.Max(1,deficits.Count)));
                double amount=WeldingSupplyRules.TransferAmount(Math.Min(deficits[subtype],reserve),(double)fixedItem.Value.Amount,free);
                if(amount<1)continue;
                Sandbox.Game.MyInventory.TransferByUser(source,targetInventory,fixedItem.Value.ItemId,-1,(VRage.MyFixedPoint)amount);
                // Zeroing the budget makes the next call start a fresh search.
                weldSupplySearchComplete=false;weldSupplySearchRemaining=0;
                weldPendingType=subtype;stock.TryGetValue(subtype,out weldPendingCount);
                weldSupplyRequestAt=DateTime.UtcNow;
                return true;
            }
            // Only an exhausted budget ends the search. Otherwise the next call resumes from the
            // cursor.
            if(weldSupplySearchRemaining==0){weldSupplySearchComplete=true;weldSupplySearchAgain=DateTime.UtcNow.AddSeconds(5);}
            return false;
        }
        private void CleanupWeldSupply()
        {
            weldSupplyReturning = weldSupplyRetreat = weldSupplyActive = weldSupplyInitial = false;
            weldSupplyConnector = null;
            weldPendingType = "";
            weldSupplyNeeds.Clear();
            weldSupplyCritical.Clear();
            weldSupplyBefore.Clear();
        }
    }
}
