/*
 * Tallies ore and ingots per base and the ore-to-ingot capacity of working refineries, spreading
 * the work over repeated Update calls. When idle and at least five seconds have passed, Update
 * gathers static grids whose bounding box reaches within radius of position. It merges each of
 * them with its mechanically connected grids into one queued job. Each call then takes at most 16
 * steps or about 2 ms, and ReadBlock fills the shared current and stock fields. Results is
 * replaced only when every job has finished, so readers see the previous pass in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game;
using VRage.ModAPI;
using VRage.ObjectBuilders;
using VRageMath;
using IMyInventory = VRage.Game.ModAPI.IMyInventory;

namespace LorriTor;

internal sealed class OreCalculatorScanner
{
    // Queued work: connected grids too large for one tick continue over
    // later updates.
    private readonly Queue<(BaseResources Base, IMyTerminalBlock[] Blocks)> jobs = new();
    /// <summary>
    /// Bases finished in the running pass, copied into Results when the pass ends.
    /// </summary>
    private readonly List<BaseResources> completed = new();
    private IMyTerminalBlock[] blocks = Array.Empty<IMyTerminalBlock>();
    /// <summary>
    /// Amounts for the base being read, keyed by definition id so repeated items merge.
    /// </summary>
    private readonly Dictionary<string, ResourceAmount> stock = new();
    public List<BaseResources> Results { get; private set; } = new();

    public string Status { get; private set; } = "Ожидание баз";
    private BaseResources? current;
    /// <summary>
    /// Cursor into blocks, reset to 0 whenever a job is dequeued.
    /// </summary>
    private int index;
    /// <summary>
    /// Earliest time a new pass may start; MinValue lets the first call begin at once.
    /// </summary>
    private DateTime next = DateTime.MinValue;
    public void Clear() { jobs.Clear(); completed.Clear(); current = null; Results = new(); next = DateTime.MinValue; }

    public void Update(Vector3D position, double radius)
    {
        try
        {
        if (current == null && jobs.Count == 0)
        {
            if (DateTime.UtcNow < next) return;
            // Results keeps the previous pass until the end of the pass swaps in the new one.
            completed.Clear();
            // A connected group is queued once, under its nearest in-range grid, even when several
            // of its grids are in range.
            var seen = new HashSet<long>();
            foreach (MyCubeGrid grid in MyEntities.GetEntities().OfType<MyCubeGrid>()
                         .Where(g => !g.Closed && g.IsStatic)
                         .OrderBy(g => Vector3D.DistanceSquared(g.PositionComp.GetPosition(), position)))
            {
                if (seen.Contains(grid.EntityId)) continue;
                // Clamping position into the box gives the box's nearest point. A grid therefore
                // counts when its box reaches the sphere, so with radius 100 a box starting 150
                // away is skipped.
                if (Vector3D.DistanceSquared(Vector3D.Clamp(position, grid.PositionComp.WorldAABB.Min, grid.PositionComp.WorldAABB.Max), position) > radius * radius) continue;
                var connected = new List<MyCubeGrid>();
                grid.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Mechanical, connected);
                if (!connected.Contains(grid)) connected.Add(grid);
                foreach (var candidate in connected) seen.Add(candidate.EntityId);
                // Name and distance come from the grid that opened the group, while the terminal
                // blocks of all its grids are pooled.
                jobs.Enqueue((new BaseResources { Id = grid.EntityId, Name = grid.DisplayName, Distance = Vector3D.Distance(position, grid.PositionComp.GetPosition()) }, connected.SelectMany(g => g.GetFatBlocks().OfType<IMyTerminalBlock>()).Distinct().ToArray()));
            }
            // Finding no base empties Results at once instead of keeping the old pass.
            if (jobs.Count == 0) { Results = new(); Status = "Загруженные базы в радиусе сканирования не найдены"; next = DateTime.UtcNow.AddSeconds(5); return; }
        }
        var time = Stopwatch.StartNew(); int blocksUsed = 0;
        // Each iteration either reads one block or closes one base, so closing a base uses up one
        // of the 16 steps.
        while (blocksUsed++ < 16 && time.Elapsed.TotalMilliseconds < 2)
        {
            if (current == null)
            {
                if (jobs.Count == 0) { Results = completed.ToList(); Status = "Обновлено баз: " + Results.Count; next = DateTime.UtcNow.AddSeconds(5); return; }
                var job = jobs.Dequeue(); current = job.Base; blocks = job.Blocks; index = 0; stock.Clear();
            }
            if (index >= blocks.Length)
            {
                current.Stock = stock.Values.OrderBy(s => s.Kind).ThenBy(s => s.Name).ToList(); current.Utc = DateTime.UtcNow; completed.Add(current); current = null;
                if (jobs.Count == 0) { Results = completed.ToList(); Status = "Обновлено баз: " + Results.Count; next = DateTime.UtcNow.AddSeconds(5); return; }
                continue;
            }
            var block = blocks[index++];
            // A failing block counts as an error and the pass goes on. An exception anywhere else
            // drops the current pass but leaves the previous Results.
            try { ReadBlock(block); } catch { current.Errors++; }
            Status = $"Проверка базы «{current.Name}»: {index} / {blocks.Length} блоков";
        }
        }
        catch (Exception e) { current = null; jobs.Clear(); next = DateTime.UtcNow.AddSeconds(5); Status = "Калькулятор: " + e.Message; }
    }
    /// <summary>
    /// Ore and ingot names come from the item definition, falling back to OreRules.Name. Any other
    /// type is tagged "Other" without a lookup, and ReadBlock and the recipe filter discard it.
    /// </summary>
    private static ResourceAmount Item(MyDefinitionId id, double amount)
    {
        string kind = id.TypeId.ToString() == "MyObjectBuilder_Ore" ? "Ore" : id.TypeId.ToString() == "MyObjectBuilder_Ingot" ? "Ingot" : "Other";
        if (kind == "Other") return new() { Id = id.ToString(), Name = id.SubtypeName, Kind = kind, Amount = amount };
        var d = MyDefinitionManager.Static.GetPhysicalItemDefinition(id);
        return new()
        { Id = id.ToString(), Name = d?.DisplayNameText ?? OreRules.Name(id.SubtypeName), Kind = kind, Amount = amount };
    }
    private void ReadBlock(IMyTerminalBlock block)
    {
        if (block.Closed) { current!.Errors++; return; }
        // Without access, only blocks that have inventories count as errors; inaccessible blocks
        // without storage are skipped silently.
        if (!block.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)) { if (block.HasInventory) current!.Errors++; return; }
        for (int i = 0; i < block.InventoryCount; i++)
        {
            IMyInventory inv = block.GetInventory(i);
            var items = new List<VRage.Game.ModAPI.Ingame.MyInventoryItem>();
            inv.GetItems(items);
            current!.Inventories++;
            foreach (var item in items)
            {
                var converted = Item(item.Type, (double)item.Amount);
                if (converted.Kind == "Other") continue;
                if (stock.TryGetValue(converted.Id, out var old)) old.Amount += converted.Amount;
                else stock[converted.Id] = converted;
            }
        }
        if (block is not MyRefinery refinery || refinery.BlockDefinition is not MyRefineryDefinition definition)
            return;
        // Refineries are counted whether or not they run, but only functional, enabled, working
        // ones add capacity.
        current!.Refineries++;
        if (!refinery.IsFunctional || !refinery.Enabled || !refinery.IsWorking) return;
        // Speed adds the productivity upgrade to the base refine speed before applying the session
        // multiplier, e.g. (1.3 + 0.5) × 3 = 5.4. Effectiveness multiplies material efficiency.
        var machine = new RefineryCapacity
        {
            Name = block.CustomName,
            Speed = (definition.RefineSpeed + refinery.UpgradeValues["Productivity"])
                    * MySession.Static.RefinerySpeedMultiplier,
            Efficiency = definition.MaterialEfficiency * refinery.UpgradeValues["Effectiveness"]
        };
        foreach (MyBlueprintClassDefinition list in definition.BlueprintClasses)
        foreach (var blueprint in list)
        {
            if (!((Sandbox.ModAPI.Ingame.IMyProductionBlock)refinery).CanUseBlueprint(blueprint.Id)) continue;
            var recipe = new RefiningRecipe
            {
                Id = blueprint.Id.ToString(),
                Name = blueprint.DisplayNameText,
                Seconds = blueprint.BaseProductionTimeInSeconds,
                Inputs = blueprint.Prerequisites.Select(
                    i => Item(i.Id, (double)i.Amount)).ToList(),
                Outputs = blueprint.Results.Select(
                    i => Item(i.Id, (double)i.Amount)).ToList(),
            };
            // Refinery can also own ordinary assembly blueprints.  Keep only
            // material-chain rules: raw ore -> ingot(s), never
            // ingot -> component or an ore recipe with non-ingot output.
            if (recipe.Inputs.Count == 0 || recipe.Inputs.Any(i => i.Kind != "Ore")) continue;
            if (recipe.Outputs.Count == 0 || recipe.Outputs.Any(i => i.Kind != "Ingot")) continue;
            // Recipe ids are kept once per machine, and the base keeps the first recipe seen for
            // each id across all its refineries.
            if (!machine.Recipes.Contains(recipe.Id)) machine.Recipes.Add(recipe.Id);
            if (!current.Recipes.Any(r => r.Id == recipe.Id)) current.Recipes.Add(recipe);
        }
        // A working refinery is added even if none of its blueprints qualified.
        current.Machines.Add(machine);
    }
}
