/*
 * Scans grids near a position for terminal blocks that have inventories and records each
 * inventory's used and maximum volume, grouped by mechanically connected grid group. Update is
 * meant to be called repeatedly. When idle and past the cooldown, it queues one job per group,
 * then processes at most 16 blocks or about one millisecond of work per call, resuming from the
 * saved job and index. Finished groups collect in completed and are published to Results only when
 * the queue drains, followed by a five-second wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRageMath;

namespace LorriTor;

internal sealed class InventoryFillScanner {
    /// <summary>
    /// Each job pairs the group record with the block array captured when the job was queued, so
    /// blocks added afterwards are not seen until the next scan.
    /// </summary>
    private readonly Queue<(InventoryGroup Group, IMyTerminalBlock[] Blocks)> jobs = new();
    private readonly List<InventoryGroup> completed = new();
    private InventoryGroup? current;
    private IMyTerminalBlock[] blocks = Array.Empty<IMyTerminalBlock>();
    private int index;
    /// <summary>
    /// Earliest UTC time a new scan may start; MinValue lets the first scan, or the first after
    /// Clear, begin immediately.
    /// </summary>
    private DateTime next = DateTime.MinValue;
    public List<InventoryGroup> Results { get; private set; } = new();
    public string Status { get; private set; } = "Ожидание сканирования";

    public void Clear() {
        jobs.Clear();
        completed.Clear();
        current = null;
        Results = new();
        next = DateTime.MinValue;
    }

    /// <summary>
    /// Any exception escaping a step abandons the whole scan and schedules a retry in five seconds,
    /// while the previously published Results stay in place.
    /// </summary>
    public void Update(Vector3D position, double radius) {
        try {
            if (current == null && jobs.Count == 0) {
                if (DateTime.UtcNow < next) return;
                completed.Clear();
                var ids = new HashSet<long>();
                // Static grids come first, then grids by centre distance, so the grid that becomes
                // a group's root, and names it, is a station when the group has one.
                foreach (var root in MyEntities.GetEntities().OfType<MyCubeGrid>().Where(g => !g.Closed && g.Physics != null).OrderByDescending(g => g.IsStatic).ThenBy(g => Vector3D.DistanceSquared(g.PositionComp.GetPosition(), position))) {
                    // The distance check uses the point of the grid's world bounding box nearest
                    // to position, so a position inside the box gives zero. Grids already claimed
                    // by an earlier group are skipped.
                    if (ids.Contains(root.EntityId) || Vector3D.DistanceSquared(Vector3D.Clamp(position, root.PositionComp.WorldAABB.Min, root.PositionComp.WorldAABB.Max), position) > radius * radius) continue;
                    // The root is added explicitly in case the connected-grid list leaves it out.
                    var group = new List<MyCubeGrid>(); root.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Mechanical, group); if (!group.Contains(root)) group.Add(root);
                    foreach (var g in group) ids.Add(g.EntityId);
                    var cubeBlocks = group.Where(g => !g.Closed).SelectMany(g => g.GetFatBlocks()).OfType<IMyTerminalBlock>().Where(b => b.HasInventory).Distinct().ToArray();
                    if (cubeBlocks.Length == 0) continue;
                    jobs.Enqueue((new() { Id = root.EntityId, Name = root.DisplayName, IsStation = group.Any(g => g.IsStatic), DistanceMeters = Vector3D.Distance(position, root.PositionComp.GetPosition()) }, cubeBlocks));
                }
            }
            var sw = Stopwatch.StartNew(); var steps = 0;
            while (steps++ < 16 && sw.Elapsed.TotalMilliseconds < 1) {
                if (current == null) {
                    if (jobs.Count == 0) { Results = completed.ToList(); Status = Results.Count == 0 ? "Доступные инвентари в радиусе сканирования не найдены" : "Обновлено: " + Results.Count; next = DateTime.UtcNow.AddSeconds(5); return; }
                    var job = jobs.Dequeue(); current = job.Group; blocks = job.Blocks; index = 0;
                }
                if (index >= blocks.Length) {
                    // A group whose blocks all failed or had no inventories is dropped from the
                    // results, along with its error count.
                    current.Utc = DateTime.UtcNow; if (current.Inventories.Count > 0) completed.Add(current); current = null;
                    if (jobs.Count == 0) { Results = completed.ToList(); Status = Results.Count == 0 ? "Доступные инвентари в радиусе сканирования не найдены" : "Обновлено: " + Results.Count; next = DateTime.UtcNow.AddSeconds(5); return; }
                    continue;
                }
                var block = blocks[index++];
                try {
                    if (block.Closed || !block.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership)) { current.Errors++; continue; }
                    for (var i = 0; i < block.InventoryCount; i++) {
                        var inventory = block.GetInventory(i);
                        if (inventory == null) { current.Errors++; continue; }
                        // A production block's first two inventories are labelled as input and
                        // output; other multi-inventory blocks get a 1-based number, for example
                        // the third becomes " • 3", and single-inventory blocks get no suffix.
                        var suffix = block.InventoryCount <= 1 ? "" : block is IMyProductionBlock && i < 2 ? (i == 0 ? " • вход" : " • выход") : " • " + (i + 1);
                        current.Inventories.Add(new() { BlockId = block.EntityId, Index = i, Category = Category(block), Name = block.CustomName + suffix, GridName = block.CubeGrid.DisplayName, UsedM3 = (double)inventory.CurrentVolume, CapacityM3 = (double)inventory.MaxVolume });
                    }
                } catch { current.Errors++; }
                Status = $"Проверка «{current.Name}»: {index} / {blocks.Length}";
            }
        } catch (Exception ex) { current = null; jobs.Clear(); next = DateTime.UtcNow.AddSeconds(5); Status = "Инвентари: " + ex.Message; }
    }

    /// <summary>
    /// Types are tested in this order and the first match decides, so a block matching several
    /// interfaces takes the earliest one; anything unmatched is Other.
    /// </summary>
    internal static InventoryCategory Category(IMyTerminalBlock block) => block is IMyGasTank ? InventoryCategory.Tank : block is IMyReactor ? InventoryCategory.Reactor : block is IMyRefinery ? InventoryCategory.Refinery : block is IMyAssembler ? InventoryCategory.Assembler : block is IMyGasGenerator ? InventoryCategory.Generator : block is IMyCargoContainer ? InventoryCategory.Cargo : InventoryCategory.Other;
}
