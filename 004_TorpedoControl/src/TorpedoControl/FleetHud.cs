/*
 * Builds a fleet heads-up list with one row per member and paints it every frame. Update samples
 * at most every 250 ms. For each member it caches guns, projectors, welders and physically
 * connected grids for two seconds, then turns them into a row showing either gun reload readiness
 * or torpedo build progress. Torpedo build timing learned through BuildCycle marks the catalog
 * dirty, and Update then writes a detached copy on a background task, one write at a time. Draw
 * reads only the last rows array and pages through it when it is taller than the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VRageMath;
namespace TorpedoControl;
/// <summary>
/// hardware is keyed by member RemoteId and cycles by projector EntityId. rows is replaced as a
/// whole array, so Draw always reads a finished sample.
/// </summary>
internal sealed class FleetHud{readonly TorpedoBuildCatalog catalog;readonly Dictionary<long,Hardware> hardware=new();readonly Dictionary<long,BuildCycle> cycles=new();DateTime sampleAt;FleetHudRow[] rows=Array.Empty<FleetHudRow>();bool dirty;Task save;
 /// <summary>
 /// A failed catalog read falls back to an empty catalog, so build times are then learned from
 /// scratch.
 /// </summary>
 public FleetHud(){try{catalog=Files.Read<TorpedoBuildCatalog>("torpedo-build-times");}catch{catalog=new();}}public bool Due=>DateTime.UtcNow>=sampleAt;
 public void Update(LorriTor.FleetShipInfo[] members)
 {
  // sampleAt moves forward before any work, so calls within the next 250 ms return at once. The
  // live id set is used to drop cached hardware for members no longer reported.
  DateTime now=DateTime.UtcNow;if(now<sampleAt)return;sampleAt=now.AddMilliseconds(250);var next=new List<FleetHudRow>();var live=members.Select(s=>s.RemoteId).ToHashSet();
  foreach(var id in hardware.Keys.Where(id=>!live.Contains(id)).ToArray())hardware.Remove(id);
  foreach(var m in members)
  {
      try
      {
      if(!hardware.TryGetValue(m.RemoteId,out var item))hardware[m.RemoteId]=item=new Hardware();
      // Between refreshes the cached arrays are reused, so block lists lag changes by up to two
      // seconds.
      if(now>=item.Refresh)
      {
        item.Refresh=now.AddSeconds(2);
        VRage.Game.Entity.MyEntity entity;Sandbox.Game.Entities.MyEntities.TryGetEntityById(m.RemoteId,out entity,false);
        // If the id is not a remote control on a grid, continue skips the member, and it gets no
        // row in this sample.
        var remote=entity as Sandbox.ModAPI.IMyRemoteControl;var grid=remote?.CubeGrid as Sandbox.Game.Entities.MyCubeGrid;if(grid==null)continue;
        var carrier=LorriTor.FleetHardware.Carrier(remote);
        item.Guns=m.Railguns>0?LorriTor.RailgunWeapons.Guns(grid):carrier.OfType<Sandbox.ModAPI.IMyUserControllableGun>().ToArray();
        item.Projectors=carrier.OfType<Sandbox.Game.Entities.Blocks.MyProjectorBase>().ToArray();
        item.Welders=carrier.OfType<Sandbox.ModAPI.IMyShipWelder>().ToArray();
        // The member's own grid is added if missing, so projection matching below always checks
        // it.
        var grids=new List<Sandbox.Game.Entities.MyCubeGrid>();grid.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Physical,grids);if(!grids.Contains(grid))grids.Add(grid);item.Grids=grids.ToArray();
      }
      // A member with welders is shown as a builder even if it also has railguns.
      if(m.Welders>0)next.Add(Builder(m.Name,item,now));
      else if(m.Railguns>0)next.Add(GunReadiness(m.Name,item.Guns,now,"РЕЛЬСОТРОН"));
      else next.Add(GunReadiness(m.Name,item.Guns,now,"ОРУДИЯ"));
      }catch{next.Add(new FleetHudRow{Name=m.Name,Detail="Нет телеметрии орудий"});}
  }
  rows=next.ToArray();
  // A new save starts only after the previous one has finished. Reading Exception on a faulted
  // task marks its error as observed.
  if(dirty && (save==null || save.IsCompleted))
  {
      if(save?.IsFaulted==true) _=save.Exception;
      // The profiles are copied so the background write never sees the list that Remember and
      // Observe change. dirty is cleared first, so changes made during the write trigger another
      // save.
      var copy=new TorpedoBuildCatalog{Torpedoes=catalog.Torpedoes.Select(p=>new TorpedoBuildProfile{Name=p.Name,Seconds=p.Seconds,LearnedUtc=p.LearnedUtc}).ToList()};dirty=false;
      save=Task.Run(()=>Files.Write("torpedo-build-times",copy));
      save.ContinueWith(t=>_=t.Exception,TaskContinuationOptions.OnlyOnFaulted);
  }
 }
 static FleetHudRow GunReadiness(string name,Sandbox.ModAPI.IMyUserControllableGun[] guns,DateTime now,string label)
 {
    int ready=0;double sum=0;double slowest=0;bool any=false;bool blocked=false;
    foreach(var gun in guns.Where(g=>!g.Closed))
    {
        if(gun is not VRage.Game.ModAPI.IMyGunObject<Sandbox.Game.Weapons.MyGunBase> gunBase || gunBase.GunBase==null)continue;
        any=true;
        var mechanism=gunBase.GunBase;
        // For example, ReloadTime 4000 and a shot interval of 500 give 4 s. If the gun fired 1 s
        // ago, wait is 3.
        double interval=Math.Max(mechanism.ReloadTime,mechanism.ShootIntervalInMiliseconds)/1000d;
        double elapsed=Math.Max(0,(now-mechanism.LastShootTime).TotalSeconds);
        double reload=WeaponReadiness.Cooldown(elapsed,interval);
        double wait=Math.Max(0,interval-elapsed);
        // For missile launchers, the reload factor and capacitor charge can only lower readiness
        // and lengthen the wait. A capacitor storing 30 of 100 caps reload at 0.3.
        if(gun is Sandbox.Game.Weapons.MySmallMissileLauncher missile)
        {
            double factor=Math.Clamp(((Sandbox.Game.Weapons.MyUserControllableGun)missile).GetGunReloadFactor(),0f,1f);
            reload=Math.Min(reload,factor);
            wait=Math.Max(wait,interval*(1-factor));
            var capacitor=missile.CapacitorComponent;
            if(capacitor!=null)
            {
                reload=Math.Min(reload,capacitor.Capacity>0?Math.Clamp(capacitor.StoredPower/capacitor.Capacity,0,1):0);
                if(double.IsFinite(capacitor.TimeRemaining))wait=Math.Max(wait,capacitor.TimeRemaining);
            }
        }
        // A gun at full reload that is off, not working or out of ammo counts as blocked, not
        // ready.
        bool ok=gun.IsWorking && gun.Enabled && mechanism.HasEnoughAmmunition();
        if(reload>=.999 && ok)ready++;
        else if(reload>=.999)blocked=true;
        sum+=reload;slowest=Math.Max(slowest,wait);
    }
    // total counts every open gun, including ones skipped for lacking a gun base, and is floored
    // at 1. With no guns, ready 0 never equals 1, so the row is not ready.
    int total=Math.Max(1,guns.Count(g=>!g.Closed));
    return new FleetHudRow{Name=name,Fraction=sum/total,Ready=ready==total,
    Detail=!any?label+" · нет данных":ready==total? label+$" · готово {ready}/{total}":blocked?label+$" · {ready}/{total}, проверьте питание/снаряды":label+$" · {ready}/{total} · {slowest:0.0} с"};
 }
 FleetHudRow Builder(string name,Hardware item,DateTime now)
 {
  var candidates=new List<FleetHudRow>();
  // A single enabled, working welder makes every projection on the member weldable.
  bool welderReady=item.Welders.Any(w=>!w.Closed && w.Enabled && w.IsWorking);
  foreach(var project in item.Projectors.Where(p=>!p.Closed && p.ProjectedGrid!=null))
  {
      var projector=(Sandbox.ModAPI.IMyProjector)project;var grid=project.ProjectedGrid;if(grid==null||grid.BlocksCount==0)continue;
      // Projections without a block that Warheads.IsWarhead accepts are not torpedoes and are
      // skipped.
      var wh=grid.GetFatBlocks().FirstOrDefault(Warheads.IsWarhead);if(wh is null)continue;
      string type=TorpedoBuildCatalog.Clean(grid.DisplayName);dirty|=catalog.Remember(type);
      double built=0;bool complete=true;
      foreach(var block in grid.GetBlocks())
      {
          // Each projected block is matched to a real block with the same definition at the same
          // world position on any connected grid. Unmatched blocks count as 0.
          var world=grid.GridIntegerToWorld(block.Position);double progress=0;
          foreach(var realGrid in item.Grids.Where(g=>!g.Closed))
          {
              var actual=realGrid.GetCubeBlock(realGrid.WorldToGridInteger(world));
              if(actual!=null && actual.BlockDefinition.Id==block.BlockDefinition.Id && Vector3D.DistanceSquared(realGrid.GridIntegerToWorld(actual.Position),world)<.1)
              {
                  // The weaker of build level and integrity is taken. Build level 1 with half
                  // integrity gives 0.5.
                  progress=Math.Clamp(Math.Min(actual.BuildLevelRatio,actual.Integrity/actual.MaxIntegrity),0,1);break;
              }
          }
          built+=progress;if(progress<.99999)complete=false;
      }
      // Four blocks with two finished give 0.5. A cycle is kept per projector, not per torpedo
      // type.
      double fraction=built/grid.BlocksCount; if(!cycles.TryGetValue(project.EntityId,out var cycle))cycles[project.EntityId]=cycle=new BuildCycle();
      bool available=welderReady && projector.Enabled && projector.IsWorking;
      dirty|=cycle.Observe(type,fraction,available,now,catalog);
      double? expected=catalog.Find(type)?.Seconds>0?catalog.Find(type)!.Seconds:null;
      // A time estimate is passed on only while the cycle is running, so stalled welding falls
      // back to measured fraction.
      double elapsed=cycle.Elapsed;double? active=cycle.Running?expected:null;
      double progressNow=WeaponReadiness.BuildFraction(elapsed,active,fraction,complete);
      double remaining=Math.Max(0,(expected??0)-cycle.Elapsed);
      // Status is chosen in this order: complete, welding unavailable, not running, known time
      // left, then still measuring.
      string status=complete?"ГОТОВА":!available?"сварка приостановлена":!cycle.Running?fraction<=.001?"ожидание сварки":$"построено {fraction:P0}":expected!=null?$"~{remaining:0.0} с":$"замер · {fraction:P0}";
      candidates.Add(new FleetHudRow{Name=name,Detail=type+" · "+status,Fraction=progressNow,Ready=complete});
  }
  // Unfinished rows sort before finished ones, then by lowest fraction, so the member shows its
  // slowest projection.
  return candidates.OrderBy(r=>r.Ready).ThenBy(r=>r.Fraction).FirstOrDefault()??new FleetHudRow{Name=name,Detail="СТРОИТЕЛЬ · нет проекции торпеды"};
 }public void Draw(){try{if(rows.Length==0||Sandbox.Game.World.MySession.Static?.LocalCharacter==null||Sandbox.Game.World.MySector.MainCamera==null)return;var view=Sandbox.Game.World.MySector.MainCamera.Viewport;float s=Math.Clamp(view.Height/1080f,.65f,1.5f);float w=300*s,row=34*s;float x=view.OffsetX+12*s,y=view.OffsetY+view.Height*.05f;int capacity=Math.Max(1,(int)((view.Height*.9f-30*s)/row));int pages=(rows.Length+capacity-1)/capacity;int page=(int)(Environment.TickCount64/8000%pages);int first=page*capacity;int count=Math.Min(capacity,rows.Length-first);
 Fill(x,y,w,28*s+count*row,new Color(8,17,25,150));Text(x+9*s,y+5*s,"ОТРЯД · "+rows.Length+(pages>1?$" · {page+1}/{pages}":""),Color.Turquoise,.5f*s);
 for(int i=0;i<count;i++)
 {var r=rows[first+i];float rowY=y+28*s+i*row;string n=TorpedoBuildCatalog.Clean(r.Name);if(n.Length>32)n=n[..31]+"…";string d=r.Detail;if(d.Length>48)d=d[..47]+"…";
  // A grey full-width track is drawn first, then the filled part sized by Fraction clamped to 0–1.
  Text(x+9*s,rowY,n,Color.White,.48f*s);Text(x+9*s,rowY+13*s,d,r.Ready?Color.LightGreen:Color.LightSteelBlue,.37f*s);Fill(x+9*s,rowY+27*s,w-18*s,3*s,new Color(80,95,105,170));Fill(x+9*s,rowY+27*s,(w-18*s)*(float)Math.Clamp(r.Fraction,0,1),3*s,r.Ready?Color.LimeGreen:Color.Turquoise);}
 }catch{}}
 static void Text(float x,float y,string value,Color color,float scale)=>VRageRender.MyRenderProxy.DebugDrawText2D(new Vector2(x,y),value,color,scale,VRage.Utils.MyGuiDrawAlignEnum.TOP_LEFT,false);
 /// <summary>
 /// Widths of zero or less draw nothing, so an empty progress bar leaves only the track.
 /// </summary>
 static void Fill(float x,float y,float width,float height,Color color){if(width<=0)return;var rect=new RectangleF(x,y,width,height);VRageRender.MyRenderProxy.DrawSprite("Textures\\GUI\\Blank.dds",ref rect,null,color,0,false,true,null,null,0);}
 sealed class Hardware{public DateTime Refresh;public Sandbox.ModAPI.IMyUserControllableGun[] Guns=Array.Empty<Sandbox.ModAPI.IMyUserControllableGun>();public Sandbox.Game.Entities.Blocks.MyProjectorBase[] Projectors=Array.Empty<Sandbox.Game.Entities.Blocks.MyProjectorBase>();public Sandbox.ModAPI.IMyShipWelder[] Welders=Array.Empty<Sandbox.ModAPI.IMyShipWelder>();public Sandbox.Game.Entities.MyCubeGrid[] Grids=Array.Empty<Sandbox.Game.Entities.MyCubeGrid>();}
}
