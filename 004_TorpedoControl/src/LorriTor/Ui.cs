/*
 * Scans inventories near a position in small time slices, and draws HUD lines as rotated sprites.
 * InventoryFillScanner.Update is called repeatedly. When idle, it queues one job per mechanically
 * connected group of grids within the radius, static grids first and then nearer ones. It then
 * processes at most 16 steps or about 1 ms per call, recording each inventory's used and maximum
 * volume. When the queue empties, groups with at least one inventory are published in Results, and
 * the next scan waits five seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game.ModAPI;
using VRageMath;
using VRageRender;

namespace LorriTor;

internal sealed class InventoryFillScanner
{
    /// <summary>
    /// jobs holds grid groups waiting to be scanned. current, blocks and index describe the group
    /// in progress, and completed collects finished groups until the queue empties.
    /// </summary>
    readonly Queue<(InventoryGroup Group, IMyTerminalBlock[] Blocks)> jobs = new();
    readonly List<InventoryGroup> completed = new();
    InventoryGroup current;
    IMyTerminalBlock[] blocks = Array.Empty<IMyTerminalBlock>();
    int index;
    /// <summary>
    /// next is the earliest time a new scan may start; MinValue lets the first Update start at
    /// once.
    /// </summary>
    DateTime next = DateTime.MinValue;
    public List<InventoryGroup> Results { get; private set; } = new();
    public string Status { get; private set; } = "Ожидание сканирования";

    /// <summary>
    /// Drops queued work, the group in progress and the published results, and allows an immediate
    /// rescan; Status is left as it was.
    /// </summary>
    public void Clear()
    {
        jobs.Clear();
        completed.Clear();
        current = null;
        Results = new();
        next = DateTime.MinValue;
    }

    public void Update(Vector3D position, double radius)
    {
        try
        {
            // A new scan is built only when nothing is queued or in progress, so Update never
            // restarts a running scan.
            if (current == null && jobs.Count == 0)
            {
                if (DateTime.UtcNow < next) return;
                completed.Clear();
                var visitedGrids = new HashSet<long>();
                var source = MyEntities.GetEntities().OfType<MyCubeGrid>()
                    .Where(g => !g.Closed && g.Physics != null)
                    .OrderByDescending(g => g.IsStatic)
                    .ThenBy(g => Vector3D.DistanceSquared(g.PositionComp.GetPosition(), position));
                foreach (var grid in source)
                {
                    // Grids already covered by an earlier group are skipped, so each construct is
                    // scanned once, under whichever of its grids comes first in the ordering.
                    if (visitedGrids.Contains(grid.EntityId)) continue;
                    // Clamping the position into the grid's bounding box gives the box's nearest
                    // point, or the position itself when inside. Position (0,0,0) and a box from
                    // (3,0,0) to (5,2,2) give distance 3, which is kept for radius 3.
                    var distanceSquared = Vector3D.DistanceSquared(Vector3D.Clamp(position,
                        grid.PositionComp.WorldAABB.Min, grid.PositionComp.WorldAABB.Max), position);
                    if (distanceSquared > radius * radius) continue;
                    var connected = new List<MyCubeGrid>();
                    grid.GetConnectedGrids(GridLinkTypeEnum.Mechanical, connected);
                    if (!connected.Contains(grid)) connected.Add(grid);
                    foreach (var part in connected) visitedGrids.Add(part.EntityId);
                    var gridBlocks = connected.Where(g => !g.Closed)
                        .SelectMany(g => g.GetFatBlocks().OfType<IMyTerminalBlock>())
                        .Where(b => b.HasInventory).Distinct().ToArray();
                    if (gridBlocks.Length == 0) continue;
                    // The group takes the id and name of the grid that qualified. DistanceMeters
                    // is measured to that grid's position, not to its box.
                    jobs.Enqueue((new()
                    {
                        Id = grid.EntityId,
                        Name = grid.DisplayName,
                        IsStation = connected.Any(g => g.IsStatic),
                        DistanceMeters = Vector3D.Distance(position, grid.PositionComp.GetPosition())
                    }, gridBlocks));
                }
            }

            var watch = System.Diagnostics.Stopwatch.StartNew();
            int processedBlocks = 0;
            // Each call stops after 16 iterations or about 1 ms. Finishing a group also uses an
            // iteration, so large scans spread over many calls.
            while (processedBlocks++ < 16 && watch.Elapsed.TotalMilliseconds < 1)
            {
                if (current == null)
                {
                    if (jobs.Count == 0)
                    {
                        // Results is replaced with a fresh list only once every job is done, so it
                        // never holds a half-built scan.
                        Results = completed.ToList();
                        Status = Results.Count == 0 ? "Доступные инвентари в радиусе сканирования не найдены"
                            : "Обновлено: " + Results.Count;
                        next = DateTime.UtcNow.AddSeconds(5);
                        return;
                    }
                    (current, blocks) = jobs.Dequeue();
                    index = 0;
                }
                if (index >= blocks.Length)
                {
                    current.Utc = DateTime.UtcNow;
                    // A group with no readable inventory is left out of the results.
                    if (current.Inventories.Count > 0) completed.Add(current);
                    current = null;
                    continue;
                }
                var block = blocks[index++];
                try
                {
                    // Closed or inaccessible blocks count as errors for the group instead of
                    // stopping the scan.
                    if (block.Closed || !block.HasPlayerAccess(MySession.Static.LocalPlayerId))
                    {
                        current.Errors++;
                        continue;
                    }
                    for (int i = 0; i < block.InventoryCount; i++)
                    {
                        var inventory = block.GetInventory(i);
                        if (inventory == null) { current.Errors++; continue; }
                        // Production blocks with several inventories label the first two as input
                        // and output. Other multi-inventory blocks get a 1-based number, so the
                        // third becomes " • 3", and single-inventory blocks get no suffix.
                        string suffix = block.InventoryCount > 1
                            ? (block is IMyProductionBlock && i < 2
                                ? (i == 0 ? " • вход" : " • выход")
                                : " • " + (i + 1))
                            : "";
                        current.Inventories.Add(new()
                        {
                            BlockId = block.EntityId,
                            Index = i,
                            Category = Category(block),
                            Name = block.CustomName + suffix,
                            GridName = block.CubeGrid.DisplayName,
                            UsedM3 = (double)inventory.CurrentVolume,
                            CapacityM3 = (double)inventory.MaxVolume
                        });
                    }
                }
                catch { current.Errors++; }
                Status = "Проверка «" + current.Name + "»: "
                    + (index) + " / " + blocks.Length;
            }
        }
        catch (Exception ex)
        {
            // Any other failure abandons the scan, keeps the previous Results and retries after
            // five seconds.
            current = null; jobs.Clear(); next = DateTime.UtcNow.AddSeconds(5);
            Status = "Инвентари: " + ex.Message;
        }
    }

    /// <summary>
    /// The first matching case wins, so a block implementing several of these interfaces gets the
    /// earliest category listed.
    /// </summary>
    internal static InventoryCategory Category(IMyTerminalBlock block) => block switch
    {
        IMyGasTank => InventoryCategory.Tank,
        IMyReactor => InventoryCategory.Reactor,
        IMyRefinery => InventoryCategory.Refinery,
        IMyAssembler => InventoryCategory.Assembler,
        IMyGasGenerator => InventoryCategory.Generator,
        IMyCargoContainer => InventoryCategory.Cargo,
        _ => InventoryCategory.Other
    };
}

internal static class HudOverlay
{
    /// <summary>
    /// Draws a blank-texture rectangle of the given thickness, centred on the segment's midpoint
    /// and rotated by the segment's angle. The rectangle is one unit longer than the segment.
    /// Segments shorter than 0.01 or with a non-finite length draw nothing.
    /// </summary>
    internal static void DrawResourceLine(Vector2 from, Vector2 to, Color color,
        float thickness)
    {
        var direction = to - from;
        float length = direction.Length();
        if (!float.IsFinite(length) || length < 0.01f) return;
        var middle = (from + to) * 0.5f;
        var rectangle = new RectangleF(middle.X - length * 0.5f,
            middle.Y - thickness * 0.5f, length + 1, thickness);
        MyRenderProxy.DrawSprite("Textures\\GUI\\Blank.dds", ref rectangle, null, color,
            (float)Math.Atan2(direction.Y, direction.X), false, true);
    }
}
