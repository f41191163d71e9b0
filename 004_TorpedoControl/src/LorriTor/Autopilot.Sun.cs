/*
 * Holds the autopilot's turn-to-sun manoeuvre and the status refreshes that support it. Each
 * SunUpdate call first aborts on timeout, motion, lost gyros or an obstacle found by
 * SunRotationClear. It then either finishes once both angles are small or drives the enabled,
 * working gyros toward a frame built from the sector's sun direction. ResolveController and
 * EnableEmergencyDampeners take a remote-control id, where zero means the controller the session
 * currently controls. The remote and projector summaries rescan grids near the local character at
 * most every 2 seconds and publish their lists through Status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using Sandbox.ModAPI;
using VRage.Input;
using VRage.ObjectBuilders;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Weapons;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using VRageMath;
namespace LorriTor;
sealed partial class Autopilot : IDisposable
{
 /// <summary>
 /// Returns false if anything could touch the ship while it turns in place. The sweep radius is the
 /// farthest reach of this grid or any physically connected grid from the centre of mass, plus 1 m.
 /// For example, a box centred 3 m away with half-extents of length 10 gives a radius of 14 m.
 /// </summary>
 bool SunRotationClear()
 {
  var origin=pilot.CenterOfMass; var own=grid.PositionComp.WorldAABB; double radius=Vector3D.Distance(origin,own.Center)+own.HalfExtents.Length()+1.0;
  var connected=new List<MyCubeGrid>(); grid.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Physical,connected);
  foreach(var g in connected) radius=Math.Max(radius,Vector3D.Distance(origin,g.PositionComp.WorldAABB.Center)+g.PositionComp.WorldAABB.HalfExtents.Length()+1.0);
  foreach(var entity in MyEntities.GetEntities())
  {
   if(entity.Closed||ReferenceEquals(entity,grid)) continue;
   if(entity is MyPlanet planet)
   {
    // Altitude is the origin's distance from the planet centre minus the closest surface point's
    // distance from it. At 12 m altitude, a 14 m radius fails the check.
    Vector3D position=origin; Vector3D surface=planet.GetClosestSurfacePointGlobal(ref position); Vector3D planetCenter=planet.PositionComp.GetPosition();
    if((origin-planetCenter).Length()-(surface-planetCenter).Length()<radius) return false; continue;
   }
   // Physically connected grids already count toward the radius, so they are not treated as
   // obstacles.
   if(entity is MyCubeGrid other&&grid.IsConnectedTo(other,VRage.Game.ModAPI.GridLinkTypeEnum.Physical)) continue;
   if(entity is MyCubeGrid||entity is MyVoxelMap)
   {
    // Only root voxel maps are tested; a map whose RootVoxel is another map is skipped.
    if(entity is MyVoxelMap map&&!ReferenceEquals(map.RootVoxel,map)) continue;
    var box=entity.PositionComp.WorldAABB;
    // Clamping the origin into the box gives the box's nearest point, so this tests whether the
    // sweep sphere reaches the bounding box without taking a square root.
    if(Vector3D.DistanceSquared(origin,Vector3D.Clamp(origin,box.Min,box.Max))<radius*radius) return false;
   }
  }
  return true;
 }
 void SunUpdate()
 {
  // The checks run in this order: elapsed time, speed above 1 m/s, no usable gyro, then obstacles.
  // The first one that fails stops the manoeuvre with its own message.
  if(DateTime.UtcNow-started>TimeSpan.FromMinutes(2.0)){Stop("Не удалось завершить разворот к Солнцу за 2 минуты",false);return;}
  if(pilot.GetShipSpeed()>1f){Stop("Корабль начал двигаться: разворот к Солнцу остановлен",false);return;}
  if(!gyros.Any(g=>!g.Closed&&g.Enabled&&g.IsWorking)){Stop("Потеря гироскопов",false);return;}
  if(!SunRotationClear()){Stop("Препятствие в области разворота корабля",false);return;}
  var frame=DirectNavigation.SunFrame(MySector.DirectionToSunNormalized,MySector.SunRotationAxis);
  // The dot product is clamped because rounding can push it just past ±1, and Acos would then
  // return NaN.
  double aim=Math.Acos(Math.Clamp(Vector3D.Dot(pilot.WorldMatrix.Forward,frame.Aim),-1,1));
  double roll=Math.Acos(Math.Clamp(Vector3D.Dot(pilot.WorldMatrix.Up,frame.RollReference),-1,1));
  Status.Distance=0;Status.PlannedSpeed=0;Status.SunAngleDegrees=aim*180.0/Math.PI;Status.SunRollDegrees=roll*180.0/Math.PI;
  FlightActuation.Set(pilot,"DampenersOverride",true,v=>pilot.DampenersOverride=v);
  // Both angles must be under 0.005 rad, about 0.29°.
  if(aim<0.005&&roll<0.005)
  {
   Status.Visited=1;
   Stop(MySession.Static.Settings.EnableSunRotation?"Корабль направлен на Солнце; его путь выровнен по горизонтали кабины":"Корабль направлен на Солнце; вращение Солнца выключено в настройках мира",false);
   return;
  }
  Vector3D desired=DirectNavigation.FrameTurnRate(pilot.WorldMatrix.Forward,pilot.WorldMatrix.Up,frame.Aim,frame.RollReference);
  controllingGyros=true;
  foreach(var gyro in gyros.Where(g=>!g.Closed&&g.IsWorking&&g.Enabled))
  {
   // The transpose of the gyro's orthonormal world rotation is its inverse, so the world turn rate
   // is expressed in gyro-local axes. Its X, Y and Z go, negated, to pitch, yaw and roll.
   Vector3D local=Vector3D.TransformNormal(desired,MatrixD.Transpose(gyro.WorldMatrix));
   FlightActuation.Set(gyro,"GyroOverride",true,v=>gyro.GyroOverride=v);
   FlightActuation.Set(gyro,"Pitch",(float)-local.X,v=>gyro.Pitch=v);
   FlightActuation.Set(gyro,"Yaw",(float)-local.Y,v=>gyro.Yaw=v);
   FlightActuation.Set(gyro,"Roll",(float)-local.Z,v=>gyro.Roll=v);
  }
  Status.State="Разворот к Солнцу • направление "+Status.SunAngleDegrees.ToString("N1")+"° • горизонт "+Status.SunRollDegrees.ToString("N1")+"°";
 }
 IMyShipController ResolveController(long remoteId)
 {
  // An id of zero returns the session's controlled entity, which is null when that entity is not a
  // ship controller.
  if(remoteId==0L) return MySession.Static?.ControlledEntity?.Entity as IMyShipController;
  MyEntities.TryGetEntityById(remoteId,out var entity);
  var remote=entity as IMyRemoteControl; var grid=remote?.CubeGrid as MyCubeGrid;
  // Any failure throws instead of returning null, so a nonzero id yields either a usable remote or
  // an exception.
  if(remote==null||remote.Closed||grid==null||grid.Closed||grid.MarkedForClose||grid.IsStatic||grid.Physics==null||!remote.IsWorking||!TorpedoControl.ControlAccess.Allowed(remote,MySession.Static.LocalPlayerId)) throw new Exception("Выбранный блок удалённого управления недоступен, выключен или выгружен");
  return remote;
 }
 void UpdateRemoteSummary()
 {
  Status.UnattendedSupported=true; Status.SelectedRemoteId=selectedRemoteId;Status.CurrentControlledGridId=((MySession.Static?.ControlledEntity?.Entity as MyShipController)?.CubeGrid?.EntityId)??0;
  // The ids are refreshed on every call, but the controller list is rebuilt at most every 2
  // seconds.
  if(DateTime.UtcNow<nextRemoteSummary) return; nextRemoteSummary=DateTime.UtcNow.AddSeconds(2);
  Vector3D? origin=MySession.Static?.LocalCharacter?.PositionComp.GetPosition();
  // A grid qualifies if it is this autopilot's grid while active, or lies within 5000 m of the
  // local character. With no character, only the active own grid remains. Results are sorted by
  // name and then by id, so the order stays stable.
  Status.RemoteControllers=MyEntities.GetEntities().OfType<MyCubeGrid>()
   .Where(g=>!g.Closed&&!g.MarkedForClose&&!g.IsStatic&&g.Physics!=null&&(ReferenceEquals(g,grid)&&Status.Active||origin.HasValue&&Vector3D.DistanceSquared(origin.Value,g.PositionComp.GetPosition())<=5000.0*5000.0))
   .SelectMany(g=>g.GetFatBlocks().OfType<IMyRemoteControl>().Where(r=>TorpedoControl.ControlAccess.Allowed(r,MySession.Static.LocalPlayerId)).Select(r=>new RemoteControllerInfo{Id=r.EntityId,GridId=g.EntityId,Name=g.DisplayName+" / "+r.CustomName,Available=r.IsWorking}))
   .OrderBy(r=>r.Name).ThenBy(r=>r.Id).ToList();
 }
 void EnableEmergencyDampeners(long remote)
 {
  // Only an entity that is a MyShipController provides a grid here; anything else throws.
  var controller=ResolveController(remote); var ship=(controller as MyShipController)?.CubeGrid; if(ship==null) throw new Exception("Корабль недоступен");
  var engines=ship.GetFatBlocks().OfType<IMyThrust>().ToArray();
  // Access is checked for every thruster before any of them is changed, so a denial leaves all
  // thrusters untouched.
  if(engines.Any(t=>!TorpedoControl.ControlAccess.Allowed(t,MySession.Static.LocalPlayerId))) throw new Exception("Нет доступа к двигателям");
  // Each open thruster's override is set to 0 before dampeners are switched on.
  foreach(var engine in engines.Where(t=>!t.Closed)) FlightActuation.Set(engine,"ThrustOverridePercentage",0,v=>engine.ThrustOverridePercentage=v);
  FlightActuation.Set(controller,"DampenersOverride",true,v=>controller.DampenersOverride=v);
  Status.Speed=controller.GetShipVelocities().LinearVelocity.Length();Status.State="Автопилот отключён; гасители включены";
 }
 bool ControlIsValid()
 {
  // Returns false when there is no local player, pilot or grid, when the grid or pilot is
  // unusable, or when any open thruster denies access.
  if(MySession.Static?.LocalHumanPlayer==null||pilot==null||grid==null||grid.Closed||grid.MarkedForClose||grid.IsStatic||grid.Physics==null||pilot.Closed||!pilot.IsWorking||!TorpedoControl.ControlAccess.Allowed(pilot,MySession.Static.LocalPlayerId)||thrusters.Any(t=>!t.Closed&&!TorpedoControl.ControlAccess.Allowed(t,MySession.Static.LocalPlayerId))) return false;
  var active=MySession.Static.ControlledEntity?.Entity as MyShipController;
  var input=MyAPIGateway.Input;
  bool pressed=input!=null&&(input.IsKeyPress(MyKeys.W)||input.IsKeyPress(MyKeys.A)||input.IsKeyPress(MyKeys.S)||input.IsKeyPress(MyKeys.D));
  bool others=grid.GetFatBlocks().OfType<IMyShipController>().Any(c=>c.IsUnderControl);
  // Any remote control on the grid that has its own autopilot enabled blocks this autopilot.
  if(grid.GetFatBlocks().OfType<IMyRemoteControl>().Any(r=>r.IsAutoPilotEnabled)) return false;
  // The final verdict comes from four flags: whether the command targets a remote, whether the
  // player controls this grid, whether any controller on it is in use, and whether W, A, S or D is
  // held.
  return NavigationRules.ControlAllowed(command?.RemoteControllerId>0L,active?.CubeGrid==grid,others,pressed);
 }
 void UpdateWeldingSummary()
 {
  Status.WeldingSupported=true;
  Status.WeldingSupplySupported=true;
  // Between scans, the cached list is republished unchanged.
  if(DateTime.UtcNow<nextWeldSummary) { Status.WeldingProjectors=weldingProjectors; return; }
  nextWeldSummary=DateTime.UtcNow.AddSeconds(2);
  Vector3D? origin=MySession.Static?.LocalCharacter?.PositionComp.GetPosition();
  // With no local character the list is empty. Otherwise it lists projectors within 5000 m that
  // have a projected grid and grant access to the player.
  weldingProjectors=origin.HasValue?MyEntities.GetEntities().OfType<MyCubeGrid>()
   .Where(g=>!g.Closed&&g.Physics!=null&&Vector3D.DistanceSquared(g.PositionComp.WorldAABB.Center,origin.Value)<5000.0*5000.0)
   .SelectMany(g=>g.GetFatBlocks().OfType<MyProjectorBase>())
   .Where(p=>p.ProjectedGrid!=null&&p.HasPlayerAccess(MySession.Static.LocalPlayerId,VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership))
   .Select(p=>new WeldingProjectorInfo{Id=p.EntityId,Name=p.CubeGrid.DisplayName+" / "+p.CustomName,Total=((Sandbox.ModAPI.Ingame.IMyProjector)p).TotalBlocks,Remaining=((Sandbox.ModAPI.Ingame.IMyProjector)p).RemainingBlocks})
   .OrderBy(p=>p.Name).ToList():new List<WeldingProjectorInfo>();
  Status.WeldingProjectors=weldingProjectors;
 }
}
