/*
 * Surveys cube grids near the player and tallies three component subtypes (Tech2x, Tech4x, Tech8x)
 * on each: mounted on blocks, in construction stockpiles and in block inventories. Update
 * rediscovers grids at most every 2 seconds, keeping one Job per grid, then steps jobs round-robin
 * within a millisecond budget. Each Job step reads one block, so a large grid is spread over many
 * frames. After a full pass a Job waits 5 seconds before starting again. Snapshot copies the
 * current, possibly partial, results out for display.
 */
using System.Diagnostics;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using VRage.Game;
using VRage.Game.Entity;
using VRageMath;
namespace LorriTor;
sealed class ShipScanner{readonly Dictionary<long,Job> jobs=new();Job[] schedule=Array.Empty<Job>();int turn;long discoverAt;readonly Stopwatch clock=Stopwatch.StartNew();
 public void Clear(){jobs.Clear();schedule=Array.Empty<Job>();discoverAt=0;}
 public void Update(Vector3D player,double radius,double budget){
  // discoverAt starts at 0, so the first Update always runs discovery; Clear resets it to force
  // another.
  if(clock.ElapsedMilliseconds>=discoverAt){var found=new HashSet<long>();discoverAt=clock.ElapsedMilliseconds+2000;
   // Distance is measured to the nearest point of the grid's bounding box, so a large grid counts
   // once any part of its box is within radius. A reused id that now points to a different grid
   // object gets a fresh Job.
   foreach(var e in MyEntities.GetEntities()){if(e is not MyCubeGrid g||g.Closed||g.MarkedForClose||g.IsPreview)continue;var b=g.PositionComp.WorldAABB;if(Vector3D.DistanceSquared(player,Vector3D.Clamp(player,b.Min,b.Max))>radius*radius)continue;found.Add(g.EntityId);if(!jobs.TryGetValue(g.EntityId,out var j)||j.Grid!=g)jobs[g.EntityId]=new Job(g);}
   var stale=jobs.Keys.Where(id=>!found.Contains(id)).ToArray();foreach(var id in stale)jobs.Remove(id);schedule=jobs.Values.ToArray();}
  var started=Stopwatch.GetTimestamp();int idle=0,guard=0;
  // turn is masked to stay non-negative after overflow. The loop stops once every job in a row has
  // returned false, after 256 steps, or when the budget is spent. Because budget is checked after
  // a step, at least one step runs.
  while(schedule.Length>0 && idle<schedule.Length && guard++<256){if(schedule[(turn++&int.MaxValue)%schedule.Length].Step())idle=0;else idle++;if(Stopwatch.GetElapsedTime(started).TotalMilliseconds>=budget)break;}
 }
 public List<ShipInfo> Snapshot(Vector3D player)
 {
  var result=new List<ShipInfo>();
  // Closed grids are skipped here, but their jobs stay until the next discovery drops them.
  foreach(var j in jobs.Values)if(!j.Grid.Closed&&!j.Grid.MarkedForClose)
  {
   var pos=j.Grid.PositionComp.GetPosition();var r=j.Result;
   // Counts go into new TechCounts objects rather than handing out the job's own.
   result.Add(new ShipInfo{Id=j.Grid.EntityId,Name=j.Grid.DisplayName,IsStation=j.Grid.IsStatic,X=pos.X,Y=pos.Y,Z=pos.Z,DistanceMeters=Vector3D.Distance(player,pos),
    Inventory=new TechCounts{Tech2x=r.Inventory.Tech2x,Tech4x=r.Inventory.Tech4x,Tech8x=r.Inventory.Tech8x},
    Mounted=new TechCounts{Tech2x=r.Mounted.Tech2x,Tech4x=r.Mounted.Tech4x,Tech8x=r.Mounted.Tech8x},
    Stockpile=new TechCounts{Tech2x=r.Stockpile.Tech2x,Tech4x=r.Stockpile.Tech4x,Tech8x=r.Stockpile.Tech8x},
    BlocksRead=r.BlocksRead,BlocksTotal=r.BlocksTotal,InventoriesRead=r.InventoriesRead,Errors=r.Errors,Utc=r.Utc,Complete=r.Complete,
    Status=(r.Complete?"Обход завершён":"Частичный обход")+"; только данные клиента; синхронизация инвентарей не подтверждена"+(r.Errors>0?"; ошибок: "+r.Errors:"")});
  }
  return result;
 }
 sealed class Job{
  public readonly MyCubeGrid Grid;MySlimBlock[] blocks;
  public ShipInfo Result=new();DateTime next;static readonly string[] names={"Tech2x","Tech4x","Tech8x"};
  public Job(MyCubeGrid grid){Grid=grid;}
  public bool Step(){
   if(Grid.Closed||Grid.MarkedForClose)return false;
   // A new pass waits out the cooldown, snapshots the block list and replaces Result, so Snapshot
   // shows counts restarting from zero.
   if(blocks==null){if(DateTime.UtcNow<next)return false;blocks=Grid.GetBlocks().ToArray();Result=new ShipInfo{BlocksTotal=blocks.Length,Utc=DateTime.UtcNow};}
   if(Result.BlocksRead<blocks.Length){
    var b=blocks[Result.BlocksRead++];
    try{
     // A block removed since the snapshot still counts as read and as progress.
     if(!Grid.GetBlocks().Contains(b))return true;
     var s=b.ComponentStack;
     for(int i=0;i<s.GroupCount;i++){var info=s.GetGroupInfo(i);Result.Mounted.Add(info.Component.Id.SubtypeName,info.MountedCount);}
     foreach(var n in names)Result.Stockpile.Add(n,b.GetConstructionStockpileItemAmount(new MyDefinitionId(typeof(MyObjectBuilder_Component),n)));
     if(b.FatBlock is MyCubeBlock cube)for(int i=0;i<cube.InventoryCount;i++)
     {
      try
      {
       var inv=((MyEntity)cube).GetInventoryBase(i);
       if(inv==null){Result.Errors++;continue;}
       foreach(var item in inv.GetItems())if(item.Content is MyObjectBuilder_Component)Result.Inventory.Add(item.Content.SubtypeName,(double)item.Amount);
       Result.InventoriesRead++;
      }
      catch{Result.Errors++;}
     }
    }catch{Result.Errors++;}
    Result.Utc=DateTime.UtcNow;
   }
   // Completing the pass frees the snapshot and schedules the next one 5 seconds later.
   if(Result.BlocksRead>=blocks.Length){Result.Complete=true;blocks=null;next=DateTime.UtcNow.AddSeconds(5);}return true;
  }
 }
}
