/*
 * Runs one torpedo launch in Space Engineers, from a remote control block to a chosen target grid.
 * Start checks the command and finds the blocks among loaded grids. It then disarms the torpedo
 * section's warheads and either prepares flight at once or disables the merge block. Each Tick
 * runs Fly, which waits for grid separation and holds the launch attitude during a timed
 * full-thrust departure. Fly then restores warhead arming and steers with intercept planning,
 * optionally spiralled, until the impact fuse detonates or Stop releases every override. Any
 * exception during flight ends in Stop with its message.
 */
using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.Linq; using Sandbox; using Sandbox.Game.Entities; using Sandbox.Game.Entities.Cube; using Sandbox.ModAPI; using SpaceEngineers.Game.Entities.Blocks; using VRageMath;
namespace TorpedoControl{
sealed class Flight{
 /// <summary>
 /// protectedWarheads holds each warhead's armed state as found at Start, so it can be put back
 /// after departure. A NaN departureStarted means the departure timer has not begun yet.
 /// </summary>
 IMyRemoteControl remote;MyShipMergeBlock merge,partner;string state="";MyCubeGrid target;MyCubeGrid flightGrid;TargetAimMode aimMode;readonly TargetAimPoint targetAim=new TargetAimPoint();FlightMode flightMode;DepartureDirection departureDirection;bool departureComplete;double departureStarted=double.NaN;MatrixD departureFrame;Vector3D departureWorldDirection;bool centerDepartureOnCarrier;readonly HashSet<IMyThrust>departureEngines=new HashSet<IMyThrust>();readonly Dictionary<IMyWarhead,bool>protectedWarheads=new Dictionary<IMyWarhead,bool>();readonly SpiralNavigation spiral=new SpiralNavigation();double flightStarted;
 public string LaunchId{get;}=Guid.NewGuid().ToString("N");
 bool active;bool flying;bool touched;bool oldDampeners;double distance;double speed;double initialDistance;DateTime began;readonly List<IMyThrust>thrusters=new List<IMyThrust>();readonly List<IMyGyro>gyros=new List<IMyGyro>();readonly SeparationReadiness separation=new SeparationReadiness();DateTime separatedAt;readonly LaunchMotionWatch motion=new LaunchMotionWatch();double impactAcceleration;readonly ImpactFuse impactFuse=new ImpactFuse();
 Sandbox.Game.World.MySession world=>Sandbox.Game.World.MySession.Static;
 /// <summary>
 /// Yields 0 unless the flight phase has begun and the remote still sits on the grid captured by
 /// PrepareFlight.
 /// </summary>
 public long CameraGridId=>active&&flying&&Live(flightGrid)&&ReferenceEquals(Grid(remote),flightGrid)?flightGrid.EntityId:0;
 /// <summary>
 /// Ticks of the UTC time at the last successful Start; stays 0 before any start.
 /// </summary>
 public long LaunchOrder=>began.Ticks;
 public FlightInfo Presentation=>new FlightInfo{RemoteId=RemoteId,GridId=CameraGridId,FlightId=LaunchId,LaunchOrder=LaunchOrder,Name=flightGrid?.DisplayName??"Ракета",InitialDistance=initialDistance,Distance=distance};
 long Player=>Sandbox.Game.World.MySession.Static?.LocalPlayerId??0;
 public bool Active=>active;public long RemoteId=>remote?.EntityId??0;public string State=>state;public double Distance=>distance;public double Speed=>speed;
 /// <summary>
 /// Returns null for any remote that is not a MyRemoteControl, which Live then treats as not live.
 /// </summary>
 static MyCubeGrid Grid(IMyRemoteControl r){return r is MyRemoteControl b?b.CubeGrid:null;}
 /// <summary>
 /// Previews and grids without physics count as not live, so they are never picked as torpedo,
 /// target or carrier.
 /// </summary>
 static bool Live(MyCubeGrid g){return g!=null&&!g.Closed&&!g.MarkedForClose&&!g.IsPreview&&g.Physics!=null;}
 /// <summary>
 /// Unlike the remote overload below, this one also requires the block to be enabled, and it has no
 /// null check.
 /// </summary>
 bool Allowed(IMyFunctionalBlock b){return!b.Closed&&b.IsWorking&&b.Enabled&&ControlAccess.Allowed(b,Player);}
 bool Allowed(IMyRemoteControl b){return b!=null&&!b.Closed&&b.IsWorking&&ControlAccess.Allowed(b,Player);}
 static MyCubeGrid[] Loaded(){return Sandbox.Game.Entities.MyEntities.GetEntities().OfType<MyCubeGrid>().Where(Live).ToArray();}
 /// <summary>
 /// Exceptions thrown inside Fly, including those from PrepareFlight once separation is confirmed,
 /// end the flight with that message.
 /// </summary>
 public void Tick(){if(!active)return;try{Fly();}catch(Exception e){Stop("Ошибка полёта: "+e.Message);}}
 /// <summary>
 /// Every failed check throws InvalidOperationException. The flight only becomes active after all
 /// checks pass, though remote, merge, target and the modes are assigned earlier.
 /// </summary>
 public void Start(Command c){
  if(world?.LocalCharacter==null||Player==0)throw new InvalidOperationException("Нет активного персонажа");
  // The speed must be finite and within 5 to 1000, and the departure direction must be a defined
  // enum value.
  if(!double.IsFinite(c.Speed)||c.Speed<5||c.Speed>1000)throw new InvalidOperationException("Некорректная скорость");if(!Enum.IsDefined(typeof(DepartureDirection),c.DepartureDirection))throw new InvalidOperationException("Некорректное направление отлёта");departureDirection=c.DepartureDirection;
  // Blocks and the target are matched by entity id among live grids. Undefined aim or flight modes
  // fall back to their defaults instead of throwing.
  var grids=Loaded();remote=grids.SelectMany(g=>g.GetFatBlocks().OfType<IMyRemoteControl>()).FirstOrDefault(r=>r.EntityId==c.RemoteId);merge=grids.SelectMany(g=>g.GetFatBlocks().OfType<MyShipMergeBlock>()).FirstOrDefault(m=>m.EntityId==c.MergeId);target=grids.FirstOrDefault(g=>g.EntityId==c.TargetId);aimMode=Enum.IsDefined(typeof(TargetAimMode),c.AimMode)?c.AimMode:default(TargetAimMode);flightMode=Enum.IsDefined(typeof(FlightMode),c.FlightMode)?c.FlightMode:default(FlightMode);
  if(remote==null||!Allowed(remote)||remote.IsAutoPilotEnabled||remote.IsUnderControl)throw new InvalidOperationException("Remote Control недоступен или занят");
  var grid=Grid(remote);var part=RocketHardware.CheckPart((MyRemoteControl)remote,Player);if(part.Length>0)throw new InvalidOperationException(part);
  // Detached is written back into the command. It is true when no merge block on the remote's grid
  // is currently joined to a partner.
  c.Detached=!grid.GetFatBlocks().OfType<MyShipMergeBlock>().Any(m=>m.Other!=null);
  if(!c.Detached&&(merge==null||!Allowed(merge)||!ReferenceEquals(merge.CubeGrid,grid)||merge.Other==null))throw new InvalidOperationException("Выберите подключённый merge block торпеды на том же гриде, что Remote Control");
  // A detached torpedo must not be physically linked to any other loaded grid.
  if(c.Detached&&grids.Any(other=>!ReferenceEquals(other,grid)&&grid.IsConnectedTo(other,VRage.Game.ModAPI.GridLinkTypeEnum.Physical)))throw new InvalidOperationException("Торпеда соединена с другим гридом; сначала отделите крепления");
  if(!Live(target)||ReferenceEquals(target,grid)||grid.IsConnectedTo(target,VRage.Game.ModAPI.GridLinkTypeEnum.Physical))throw new InvalidOperationException("Цель недоступна или соединена с носителем");
  partner=c.Detached?null:merge.Other;
  // Collects the slim blocks reachable from the remote through neighbour links, using a predicate
  // that recognises the step from a merge block to its partner. The walk is capped at 100000
  // blocks, and failure aborts the launch.
  var (sec,failed)=Connectivity.Collect(((MyRemoteControl)remote).SlimBlock,b=>b.Neighbours,(a,b)=>a.FatBlock is MyShipMergeBlock m&&b.FatBlock==m.Other,new HashSet<MySlimBlock>(),100000);if(failed)throw new InvalidOperationException("Не удалось определить секцию торпеды");
  // When centring on the carrier, the reference frame comes from the carrier resolved through the
  // remote and partner; otherwise the remote's own world matrix is used.
  centerDepartureOnCarrier=c.CenterDepartureOnCarrier;var carrierFrame=centerDepartureOnCarrier?CarrierDepartureReference.Resolve((MyRemoteControl)remote,partner):(MatrixD?)null;var direction=LaunchClearance.ReferenceDirection(departureDirection,centerDepartureOnCarrier,FrameAxes(remote.WorldMatrix),carrierFrame.HasValue?FrameAxes(carrierFrame.Value):null);departureWorldDirection=new Vector3D(direction.X,direction.Y,direction.Z);var departure=departureWorldDirection;
  // At least one usable thruster in the section must have its exhaust (Backward) aligned so that
  // Throttle returns exactly 1 for the departure direction.
  if(!sec.Select(b=>b.FatBlock).OfType<IMyThrust>().Any(t=>Allowed(t)&&t.MaxEffectiveThrust>0&&LaunchClearance.Throttle(Vector3D.Dot(t.WorldMatrix.Backward,departure))==1))throw new InvalidOperationException("У торпеды нет рабочей тяги в выбранную сторону отлёта");
  // Only warheads the player may control are recorded; the armed flag saved here is restored when
  // departure ends.
  protectedWarheads.Clear();foreach(var w in sec.Select(b=>b.FatBlock).OfType<IMyWarhead>().Where(w=>!w.Closed&&ControlAccess.Allowed(w,Player)))protectedWarheads[w]=w.IsArmed;
  // Disarms the recorded warheads right away, before the merge block is released.
  departureComplete=false;departureStarted=double.NaN;impactFuse.Reset();MaintainLaunchSafety();
  distance=speed=initialDistance=0;began=DateTime.UtcNow;active=true;flying=touched=false;
  if(c.Detached){PrepareFlight();state="Автозапуск уже отделённой торпеды";return;}
  // Disabling the merge block starts separation, and Fly polls its result on each tick.
  merge.Enabled=false;state="Команда отделения отправлена; ожидается разделение гридов (до 8 с)";
 }
 /// <summary>
 /// Runs once, either from Start for a detached torpedo or when separation reports Ready. The
 /// blocks are checked on the grid as it is after separation.
 /// </summary>
 void PrepareFlight(){var g=Grid(remote);if(!Live(g)||g.IsStatic||g.GetFatBlocks().OfType<IMyShipController>().Any(p=>p.IsUnderControl))throw new InvalidOperationException("Торпеда неподвижна или управляется игроком");var hw=RocketHardware.Check(g.GetFatBlocks(),remote,Player);if(hw.Length>0)throw new InvalidOperationException(hw);if(g.GetFatBlocks().OfType<IMyRemoteControl>().Any(r=>r.IsAutoPilotEnabled))throw new InvalidOperationException("На торпеде работает другой автопилот");
  // Every thruster on the grid is taken, but only working, enabled gyros are kept.
  thrusters.Clear();gyros.Clear();thrusters.AddRange(g.GetFatBlocks().OfType<IMyThrust>());gyros.AddRange(g.GetFatBlocks().OfType<IMyGyro>().Where(x=>x.IsWorking&&x.Enabled));if(thrusters.Count==0||gyros.Count==0||thrusters.Any(t=>!ControlAccess.Allowed(t,Player))||gyros.Any(x=>!Allowed(x)))throw new InvalidOperationException("Нет тяги, гироскопов или доступа к блокам");
  if(thrusters.Any(t=>t.ThrustOverride>0)||gyros.Any(x=>x.GyroOverride))throw new InvalidOperationException("Сначала сбросьте ручные overrides на торпеде");
  if(!thrusters.Any(t=>Allowed(t)&&t.MaxEffectiveThrust>0))throw new InvalidOperationException("Нет рабочих двигателей");
  if(remote.CalculateShipMass().PhysicalMass<=0)throw new InvalidOperationException("Некорректная масса торпеды");
  // Saves the dampener setting for Stop and the attitude to hold during departure. With carrier
  // centring the direction from Start is kept; otherwise it is recomputed from the torpedo's frame
  // after separation. Only full-throttle engines for that direction fire during departure.
  oldDampeners=remote.DampenersOverride;departureFrame=remote.WorldMatrix;Vector3D basis=departureWorldDirection;if(!centerDepartureOnCarrier){var direction=LaunchClearance.ReferenceDirection(departureDirection,false,FrameAxes(departureFrame),null);basis=new Vector3D(direction.X,direction.Y,direction.Z);}departureEngines.Clear();foreach(var t in thrusters)if(Allowed(t)&&LaunchClearance.Throttle(Vector3D.Dot(t.WorldMatrix.Backward,basis))==1)departureEngines.Add(t);if(departureEngines.Count==0)throw new InvalidOperationException("После отделения нет тяги в выбранную сторону отлёта");
  flightGrid=g;
  flying=true;
  separatedAt=DateTime.UtcNow;
  // Game-time origin for the spiral; it is set again when departure ends.
  flightStarted=MySandboxGame.TotalGamePlayTimeInMilliseconds/1000.0;spiral.Reset();
 }
 /// <summary>
 /// The order is Right, Left, Up, Down, Forward, Backward, so indices 0/1, 2/3 and 4/5 are opposite
 /// sides; impactAcceleration depends on this pairing.
 /// </summary>
 static Vector3D[] Axes(MyCubeGrid g){return new[]{g.WorldMatrix.Right,g.WorldMatrix.Left,g.WorldMatrix.Up,g.WorldMatrix.Down,g.WorldMatrix.Forward,g.WorldMatrix.Backward};}
 void Fly(){
  if(remote==null||remote.Closed||!ControlAccess.Allowed(remote,Player)){Stop("Remote Control потерян или недоступен");return;}
  if(!Live(target)||!Sandbox.Game.Entities.MyEntities.GetEntities().Contains(target)){Stop("Цель уничтожена или выгружена");return;}
  // The 180 s limit is wall-clock time since Start, including the wait for separation.
  if((DateTime.UtcNow-began).TotalSeconds>180){Stop("Истекло время полёта (180 с)");return;}
  // Warheads are forced disarmed on every tick until departure completes, undoing any re-arming in
  // the meantime.
  if(!departureComplete)MaintainLaunchSafety();
  if(!flying){
   if(merge==null||partner==null||merge.Closed||partner.Closed){Stop("Merge block потерян до подтверждения отделения");return;}
   var grid=Grid(remote);
   // Separation needs the merge block disabled and unpaired, the remote still on the merge block's
   // grid, and no physical link to the partner's grid.
   bool separated=Live(grid)&&Sandbox.Game.Entities.MyEntities.GetEntities().Contains(grid)&&!merge.Enabled&&merge.Other==null&&ReferenceEquals(merge.CubeGrid,grid)&&!ReferenceEquals(partner.CubeGrid,grid)&&!grid.IsConnectedTo(partner.CubeGrid,VRage.Game.ModAPI.GridLinkTypeEnum.Physical);
   bool separationReady=separated&&Allowed(remote)&&remote.CalculateShipMass().PhysicalMass>0&&RocketHardware.Check(grid.GetFatBlocks(),remote,Player).Length==0;
   // The elapsed time since Start is passed in; the tracker decides whether it is still waiting,
   // ready or timed out.
   switch(separation.Update((DateTime.UtcNow-began).TotalSeconds,separated,separationReady)){
    case SeparationStatus.Ready:PrepareFlight();state="Отделение подтверждено; начинается отлёт на полной тяге";return;
    case SeparationStatus.TimedOut:Stop(separated?"После отделения не восстановилась готовность питания, RC, гироскопа или тяги (8 с)":"Отделение не подтверждено; тяга не включалась. Проверьте сервер и крепления");return;
    default:state=separated?"Отделение подтверждено; ожидается готовность питания и управления":"Ожидается разделение гридов; наведение включится автоматически (до 8 с)";return;
   }
  }
  if(!Allowed(remote)||!Live(Grid(remote))||!Sandbox.Game.Entities.MyEntities.GetEntities().Contains(Grid(remote))){Stop("Remote Control потерян, выгружен или недоступен");return;}
  var body=Grid(remote);
  // Aborts if the torpedo grid was replaced or became static, if anyone takes control or starts an
  // autopilot, or if it links back to the carrier or onto the target.
  if(!ReferenceEquals(body,flightGrid)||body.IsStatic||remote.IsUnderControl||remote.IsAutoPilotEnabled||body.GetFatBlocks().OfType<IMyShipController>().Any(p=>p.IsUnderControl)||(partner!=null&&!partner.Closed&&body.IsConnectedTo(partner.CubeGrid,VRage.Game.ModAPI.GridLinkTypeEnum.Physical))||ReferenceEquals(body,target)||body.IsConnectedTo(target,VRage.Game.ModAPI.GridLinkTypeEnum.Physical)){Stop("Изменилось соединение или управление торпедой");return;}
  Vector3D position=remote.CenterOfMass,velocity=remote.GetShipVelocities().LinearVelocity,gravity=remote.GetTotalGravity();
  double gameTime=MySandboxGame.TotalGamePlayTimeInMilliseconds/1000.0;
  if(!departureComplete){
   if(thrusters.Any(t=>t.Closed||!ReferenceEquals(t.CubeGrid,body)||!ControlAccess.Allowed(t,Player))||gyros.Any(g=>!Allowed(g)||!ReferenceEquals(g.CubeGrid,body))){Stop("Потеря блока или доступа");return;}
   if(double.IsNaN(departureStarted))departureStarted=gameTime;
   // The departure phase lasts as long as LaunchClearance.Active reports true for the time since
   // departure started.
   if(LaunchClearance.Active(gameTime-departureStarted)){
    touched=true;remote.DampenersOverride=false;
    // Departure engines run at 100%, and every other thruster is held at 0.
    foreach(var thruster in thrusters)thruster.ThrustOverridePercentage=departureEngines.Contains(thruster)&&Allowed(thruster)?1:0;
    var axis=LorriTor.DirectNavigation.FrameTurnRate(remote.WorldMatrix.Forward,remote.WorldMatrix.Up,departureFrame.Forward,departureFrame.Up);
    // The turn axis that restores departureFrame is moved into each gyro's local frame and
    // negated, and its components drive pitch, yaw and roll.
    foreach(var g in gyros){var local=-Vector3D.TransformNormal(axis,MatrixD.Transpose(g.WorldMatrix));g.GyroOverride=true;g.Pitch=(float)local.X;g.Yaw=(float)local.Y;g.Roll=(float)local.Z;}
    speed=velocity.Length();distance=Vector3D.Distance(position,target.PositionComp.WorldAABB.Center);if(initialDistance<=0)initialDistance=distance;state="Отлёт "+LaunchClearance.Label(departureDirection)+" ("+(centerDepartureOnCarrier?"носитель":"RC торпеды")+"): полная тяга · осталось "+Math.Max(0,1.5-(gameTime-departureStarted)).ToString("0.0")+" с";return;
   }
   // Restarting the spiral clock and the impact fuse here means guidance and impact detection both
   // begin at the end of departure.
   departureComplete=true;flightStarted=gameTime;spiral.Reset();impactFuse.Reset();
   // Original arming is restored only on warheads still on the torpedo grid and still
   // controllable.
   foreach(var warhead in protectedWarheads.Keys){if(!warhead.Closed&&ReferenceEquals(warhead.CubeGrid,body)&&ControlAccess.Allowed(warhead,Player))warhead.IsArmed=protectedWarheads[warhead];}
  }
  // The fuse uses impactAcceleration from the previous tick, which is 0 on the first guided tick.
  if(impactFuse.Update(gameTime,new NavVector(position.X,position.Y,position.Z),new NavVector(velocity.X,velocity.Y,velocity.Z),impactAcceleration,gravity.Length())){DetonateOnImpact(body);return;}
  if(thrusters.Any(t=>t.Closed||!ReferenceEquals(t.CubeGrid,body)||!ControlAccess.Allowed(t,Player))||gyros.Any(g=>!Allowed(g)||!ReferenceEquals(g.CubeGrid,body))){Stop("Потеря блока или доступа");return;}
  var aim=targetAim.Resolve(target,aimMode,position);var toTarget=aim-position;
  distance=toTarget.Length();speed=velocity.Length();if(initialDistance<=0)initialDistance=distance;
  // The velocity at the aim point includes the target's spin, ω × r, measured from its centre of
  // mass.
  var targetVelocity=target.Physics.LinearVelocity+Vector3D.Cross(target.Physics.AngularVelocity,(aim-target.Physics.CenterOfMassWorld));
  double worldLimit=MyGridPhysics.GetShipMaxLinearVelocity(body.GridSizeEnum);if(!double.IsFinite(worldLimit)||worldLimit<1){Stop("Некорректный предел скорости мира");return;}
  double mass=remote.CalculateShipMass().PhysicalMass;
  // Each axis gets the usable thrusters whose exhaust lies within about 8° of it (dot > 0.99).
  // Thrusters outside every cone are not updated by the allocation below.
  var axes=Axes(body).Select(a=>(a,thrusters.Where(t=>Vector3D.Dot(t.WorldMatrix.Backward,a)>0.99&&Allowed(t)).ToArray())).ToArray();
  var capacities=axes.Select(g=>g.Item2.Sum(t=>(double)t.MaxEffectiveThrust)).ToArray();
  if(!double.IsFinite(mass)||mass<=0||!capacities.Any(c=>c>0)){Stop("Нет доступной тяги или некорректная масса");return;}
  // Uses the weakest non-zero side. For example, sides of 120000 N and 60000 N on a 30000 kg ship
  // give 60000 / 30000 = 2 m/s²; the result never drops below 0.05.
  double maxControlAccel=Math.Max(0.05,capacities.Where(c=>c>0).Min()/mass);
  // Takes the stronger side of each opposite pair and combines them as a vector. Pair maxima of
  // 30000, 40000 and 0 N at 10000 kg give 50000 / 10000 = 5 m/s².
  impactAcceleration=Math.Sqrt(Math.Pow(Math.Max(capacities[0],capacities[1]),2)+Math.Pow(Math.Max(capacities[2],capacities[3]),2)+Math.Pow(Math.Max(capacities[4],capacities[5]),2))/mass;
  var requested=InterceptNavigation.Plan(new NavVector(toTarget.X,toTarget.Y,toTarget.Z),new NavVector(velocity.X,velocity.Y,velocity.Z),new NavVector(targetVelocity.X,targetVelocity.Y,targetVelocity.Z),worldLimit,maxControlAccel);
  if(flightMode==FlightMode.Spiral)requested=spiral.Apply(requested,new NavVector(toTarget.X,toTarget.Y,toTarget.Z),new NavVector(velocity.X,velocity.Y,velocity.Z),worldLimit,maxControlAccel,MySandboxGame.TotalGamePlayTimeInMilliseconds/1000.0-flightStarted);
  var plannedVelocity=new Vector3D(requested.Velocity.X,requested.Velocity.Y,requested.Velocity.Z);var heading=new Vector3D(requested.Heading.X,requested.Heading.Y,requested.Heading.Z);if(heading.LengthSquared()<0.01)heading=remote.WorldMatrix.Forward;
  // The force is 1.2 times the velocity error, with gravity cancelled by subtraction, scaled by
  // mass.
  var ideal=(plannedVelocity-velocity)*1.2-remote.GetTotalGravity();ideal*=mass;
  if(!double.IsFinite(ideal.X+ideal.Y+ideal.Z)){Stop("Некорректная телеметрия");return;}
  touched=true;remote.DampenersOverride=false;
  // Each side receives the projection of the ideal force on its own direction, so opposite sides
  // see values of opposite sign.
  foreach(var (axis,axisThrusters) in axes){var capacity=axisThrusters.Sum(t=>(double)t.MaxEffectiveThrust);var value=ThrustAllocation.Fraction(Vector3D.Dot(ideal,axis),capacity);foreach(var t in axisThrusters)t.ThrustOverridePercentage=value;}
  var forward=remote.WorldMatrix.Forward;var cross=Vector3D.Cross(forward,heading);double cos=Math.Clamp(Vector3D.Dot(forward,heading),-1,1);
  // Turns about forward × heading at 1.5 times the angle, capped at 0.6 rad/s. At 10° off this
  // gives 0.26, while 30° off gives 0.785, capped to 0.6. When exactly aligned the rate is zero;
  // when exactly reversed it turns about a perpendicular at 0.6.
  var turnRate=cross.LengthSquared()>1e-10?Vector3D.Normalize(cross)*Math.Min(0.6,Math.Atan2(cross.Length(),cos)*1.5):(cos>=0?Vector3D.Zero:Vector3D.CalculatePerpendicularVector(forward)*0.6);
  foreach(var g in gyros){var local=Vector3D.TransformNormal(turnRate,MatrixD.Transpose(g.WorldMatrix));g.GyroOverride=true;g.Pitch=(float)-local.X;g.Yaw=(float)-local.Y;g.Roll=(float)-local.Z;}
  state=(flightMode==FlightMode.Spiral?"Спираль · ":"Перехват · ")+targetAim.Label+": команды отправляются; попадание и серверное применение не подтверждены";
  // The motion watch is fed the seconds since separation and the current speed, after this tick's
  // commands are sent.
  if(motion.Failed((DateTime.UtcNow-separatedAt).TotalSeconds,speed)){Stop("Нет движения после запуска; проверьте сервер, питание и тягу");return;}
 }
 static DepartureAxes FrameAxes(MatrixD frame)=>new DepartureAxes(new NavVector(frame.Right.X,frame.Right.Y,frame.Right.Z),new NavVector(frame.Up.X,frame.Up.Y,frame.Up.Z),new NavVector(frame.Forward.X,frame.Forward.Y,frame.Forward.Z));
 /// <summary>
 /// Warheads that are closed or not controllable are skipped; the rest are disarmed and any
 /// countdown is stopped.
 /// </summary>
 void MaintainLaunchSafety(){foreach(var warhead in protectedWarheads.Keys){if(warhead.Closed||!ControlAccess.Allowed(warhead,Player))continue;if(warhead.IsArmed)warhead.IsArmed=false;if(warhead.IsCountingDown)warhead.StopCountdown();}}
 /// <summary>
 /// Ignores fuse triggers during departure. It arms every functional, controllable warhead on the
 /// torpedo grid, not only the recorded ones, then applies Detonate to each, counting successful
 /// sends and keeping the first error for the message.
 /// </summary>
 void DetonateOnImpact(MyCubeGrid body){
  if(!departureComplete)return;
  var warheads=body.GetFatBlocks().OfType<IMyWarhead>().Where(w=>!w.Closed&&w.IsFunctional&&ControlAccess.Allowed(w,Player)).ToArray();var errors=new List<string>();
  foreach(var w in warheads){try{w.IsArmed=true;}catch(Exception e){errors.Add(e.Message);}}
  int sent=0;foreach(var w in warheads){try{if(w.Closed)continue;var action=w.GetActionWithName("Detonate");if(action==null){errors.Add("нет действия Detonate");continue;}action.Apply(w);sent++;}catch(Exception e){errors.Add(e.Message);}}
  Stop(sent>0?$"Ударная перегрузка: команда подрыва отправлена ({sent}); взрыв не подтверждён":"Ударная перегрузка: команда подрыва не отправлена — "+(errors.Count>0?errors[0]:"нет доступных боеголовок с интерфейсом Warhead"));
 }
 /// <summary>
 /// Blocks are reset only if overrides were applied. Each block is wrapped separately, so one
 /// failure does not skip the rest, and the dampener setting saved in PrepareFlight is restored.
 /// The flags and block lists are always cleared afterwards.
 /// </summary>
 public void Stop(string reason){if(touched)try{foreach(var t in thrusters)try{if(!t.Closed)t.ThrustOverridePercentage=0;}catch{}foreach(var g in gyros)try{if(!g.Closed){g.Yaw=g.Roll=g.Pitch=0;g.GyroOverride=false;}}catch{}if(remote!=null&&!remote.Closed)remote.DampenersOverride=oldDampeners;}catch{}
 active=flying=touched=false;state=reason;thrusters.Clear();gyros.Clear();}}
}
