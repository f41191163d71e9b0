/*
 * Aggregates component counts from grids near the player, spreading the work over many frames.
 * Update rediscovers nearby grids every two seconds and keeps one Job per grid id. It then steps
 * the jobs in turn, one block per step, until every job is idle, 256 steps have run or the
 * millisecond budget is used up. A Job takes a snapshot of its block list, adds each block into
 * its Result, and after a finished pass waits five seconds before starting again. Snapshot copies
 * each live job's Result into a new ShipInfo, so readers may see a partial pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using VRageMath;

namespace OreScope;

/// <summary>Time-sliced, client-visible grid aggregation bounded by block and frame budgets.</summary>
internal sealed class ShipScanner
{
  /// <summary>
  /// One grid's scan state. Step returns false only while the grid is closing or the job is cooling
  /// down, which lets Update tell when all jobs are idle.
  /// </summary>
  private sealed class Job
  {
    public readonly MyCubeGrid Grid;
    MySlimBlock[] blocks;
    DateTime next;
    public ShipInfo Result = new();
    public Job(MyCubeGrid grid) => Grid = grid;
    static readonly string[] names = ["Tech2x", "Tech4x", "Tech8x"];
    public bool Step()
    {
      if (Grid.Closed || Grid.MarkedForClose) return false;
      if (blocks is null)
      {
        // A null block list means no pass is running. A new pass waits for the cooldown set when
        // the last one finished, and it replaces Result, so the previous totals are dropped.
        if (DateTime.UtcNow < next) return false;
        blocks = Grid.GetBlocks().ToArray();
        Result = new ShipInfo { BlocksTotal = blocks.Length, Utc = DateTime.UtcNow };
      }
      if (Result.BlocksRead < blocks.Length)
      {
        // The index advances before the block is read, so a block that throws is still counted and
        // cannot stall the pass.
        var block = blocks[Result.BlocksRead++];
        try
        {
          // Blocks removed since the snapshot are skipped but still count as read.
          if (!Grid.GetBlocks().Contains(block)) return true;
          var stack = block.ComponentStack;
          for (var i = 0; i < stack.GroupCount; i++)
          {
            var info = stack.GetGroupInfo(i);
            Result.Mounted.Add(info.Component.Id.SubtypeName, info.MountedCount);
          }
          foreach (var name in names)
            Result.Stockpile.Add(name, block.GetConstructionStockpileItemAmount(
              new VRage.Game.MyDefinitionId(typeof(VRage.Game.MyObjectBuilder_Component), name)));
          // Each inventory has its own guard, so one failing inventory adds one error without
          // losing the others on the same block.
          if (block.FatBlock is { } fat)
            for (var i = 0; i < fat.InventoryCount; i++)
              try
              {
                var inventory = fat.GetInventoryBase(i);
                if (inventory is null)
                {
                  Result.Errors++;
                  continue;
                }
                foreach (var item in inventory.GetItems())
                  if (item.Content is VRage.Game.MyObjectBuilder_Component)
                    Result.Inventory.Add(item.Content.SubtypeName, (double)item.Amount);
                Result.InventoriesRead++;
              }
              catch { Result.Errors++; }
        }
        catch { Result.Errors++; }
        Result.Utc = DateTime.UtcNow;
      }
      // An empty grid finishes on its first step, since zero blocks read already equals the total.
      if (Result.BlocksRead >= blocks.Length)
      {
        Result.Complete = true;
        blocks = null;
        next = DateTime.UtcNow.AddSeconds(5);
      }
      return true;
    }
  }

  readonly Dictionary<long, Job> jobs = [];
  Job[] schedule = [];
  int turn;
  readonly Stopwatch clock = Stopwatch.StartNew();
  long discoverAt;

  public void Clear() { jobs.Clear(); schedule = []; discoverAt = 0; }

  public void Update(Vector3D player, double radius, double budget)
  {
    if (clock.ElapsedMilliseconds >= discoverAt)
    {
      // Discovery runs at most every 2000 ms of the stopwatch; between runs the previous schedule
      // is reused.
      discoverAt = clock.ElapsedMilliseconds + 2000; var found = new HashSet<long>();
      foreach (var entity in MyEntities.GetEntities())
        if (entity is MyCubeGrid grid && !grid.Closed && !grid.MarkedForClose && !grid.IsPreview)
        {
          var box = grid.PositionComp.WorldAABB;
          // Clamping the player into the box gives the box's closest point, so the distance is
          // zero inside. For example, with the player at the origin and a box from (10,0,0) to
          // (20,5,5), the closest point is (10,0,0) and the squared distance is 100, so the grid
          // is kept for radius 12 (144).
          if (Vector3D.DistanceSquared(player, Vector3D.Clamp(player, box.Min, box.Max)) > radius * radius) continue;
          found.Add(grid.EntityId);
          // An existing job is kept only for the same grid object, so progress survives
          // rediscovery while a reused id gets a fresh job.
          if (!jobs.TryGetValue(grid.EntityId, out var job) || job.Grid != grid) jobs[grid.EntityId] = new(grid);
        }
      foreach (var id in jobs.Keys.Where(id => !found.Contains(id)).ToArray()) jobs.Remove(id);
      schedule = jobs.Values.ToArray();
    }
    var begin = Stopwatch.GetTimestamp();
    var completed = 0; var attempts = 0;
    // completed counts consecutive idle steps and resets on any work, so the loop ends once a full
    // round of the schedule is idle.
    while (schedule.Length != 0 && completed < schedule.Length && attempts++ < 256)
    {
      // Masking off the sign bit keeps the index non-negative after turn overflows.
      var job = schedule[(turn++ & int.MaxValue) % schedule.Length];
      if (job.Step()) completed = 0; else completed++;
      // The budget is checked after stepping, so at least one step runs even with a zero budget.
      if (Stopwatch.GetElapsedTime(begin).TotalMilliseconds >= budget) break;
    }
  }

  public List<ShipInfo> Snapshot(Vector3D player)
  {
    var output = new List<ShipInfo>();
    foreach (var job in jobs.Values)
    {
      if (job.Grid.Closed || job.Grid.MarkedForClose) continue;
      var position = job.Grid.PositionComp.GetPosition(); var r = job.Result;
      // The three count groups are copied into new objects, so the output does not share them with
      // the job's Result, which later steps keep changing.
      output.Add(new ShipInfo
      {
        Id = job.Grid.EntityId, Name = job.Grid.DisplayName, IsStation = job.Grid.IsStatic,
        X = position.X, Y = position.Y, Z = position.Z, DistanceMeters = Vector3D.Distance(player, position),
        Inventory = new() { Tech2x = r.Inventory.Tech2x, Tech4x = r.Inventory.Tech4x, Tech8x = r.Inventory.Tech8x },
        Mounted = new() { Tech2x = r.Mounted.Tech2x, Tech4x = r.Mounted.Tech4x, Tech8x = r.Mounted.Tech8x },
        Stockpile = new() { Tech2x = r.Stockpile.Tech2x, Tech4x = r.Stockpile.Tech4x, Tech8x = r.Stockpile.Tech8x },
        BlocksRead = r.BlocksRead, BlocksTotal = r.BlocksTotal, InventoriesRead = r.InventoriesRead,
        Errors = r.Errors, Utc = r.Utc, Complete = r.Complete,
        Status = (r.Complete ? "Обход завершён" : "Частичный обход") +
          "; только данные клиента; синхронизация инвентарей не подтверждена" + (r.Errors > 0 ? $"; ошибок: {r.Errors}" : "")
      });
    }
    return output;
  }
}
