/*
 * Flies a tug along a saved axis so a fixed wall of welders builds a projected ship layer by
 * layer. It checks the hardware and the wall, publishes telemetry into Printer and Status, and
 * drives the tug by overriding its gyros and thrusters. A command is held in printerPending until
 * the projection inspection is ready; then PrinterExecute validates it and starts a stage.
 * PrinterUpdate runs every tick, rechecks the tug and wall, and advances stages once PrinterFly
 * reports the tug settled. Any exception in PrinterUpdate ends in Stop, and CleanupPrinter turns
 * off the wall it owns and restores saved gyro power.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using SpaceEngineers.Game.ModAPI;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.Game.ModAPI.Ingame;
using VRage.ModAPI;
using VRageMath;
namespace OreScope
{
sealed partial class Autopilot : IDisposable
{
 /// <summary>
 /// Throws on the first failed check and otherwise returns true. Printer.Mass is assigned before
 /// the mass is validated, so it can hold a bad value when this throws. Each of the six grid axes
 /// needs working thrust of at least 5% of the mass. For example, a 100000 kg ship needs 5000 N on
 /// every axis.
 /// </summary>
 bool PrinterHardware()
 {
  PrinterRequireUnoccupied(); if (!ControlIsValid()) throw new Exception("Ручное управление, потеря доступа или недоступен буксир");
  if (pilot.GetTotalGravity().Length()>0.05) throw new Exception("Печать буксиром настроена для невесомости");
  if (HasDockAttachment()) throw new Exception("Отсоедините буксир от базы, коннекторов и шасси");
  if (printerProjector==null||printerProjector.Closed||printerProjector.CubeGrid!=grid||!printerProjector.IsWorking||!printerProjector.HasPlayerAccess(MySession.Static.LocalPlayerId)) throw new Exception("Проектор недоступен или выключен");
  if (gyros.Count==0||gyros.Any(g => g.Closed||!g.IsWorking||!g.Enabled||g.CubeGrid!=grid||!g.HasPlayerAccess(MySession.Static.LocalPlayerId))) throw new Exception("Недоступен гироскоп буксира");
  var mass=pilot.CalculateShipMass().PhysicalMass; Printer.Mass=mass; if (!double.IsFinite(mass)||mass<=0) throw new Exception("Не удалось определить массу корабля");
  foreach(var axis in PrinterAxes()) if (PrinterCapacity(axis)<mass*.05) throw new Exception("Недостаточно рабочей тяги по одной из 6 осей с текущей массой");
  return true;
 }
 /// <summary>
 /// Fails if any ship controller on the tug's grid is under control, so manual input cannot fight
 /// the overrides.
 /// </summary>
 void PrinterRequireUnoccupied()
 {
  if (grid.GetFatBlocks().OfType<IMyShipController>().Any(c => c.IsUnderControl)) throw new Exception("Для работы принтера выйдите из кабины и отпустите ручное удалённое управление буксиром");
 }
 /// <summary>
 /// Six world directions taken from the grid matrix, as opposite pairs. PrinterApplyForce relies on
 /// each direction having its opposite in the set.
 /// </summary>
 IEnumerable<Vector3D> PrinterAxes()
 {
  var m=grid.WorldMatrix; return new[] {m.Right,m.Left,m.Up,m.Down,m.Forward,m.Backward};
 }
 /// <summary>
 /// Counts a thruster toward an axis only when its Backward vector lies within about 2.6 degrees of
 /// that axis (dot above .999). Only working, enabled, open thrusters add their MaxEffectiveThrust,
 /// so an axis with none returns 0.
 /// </summary>
 double PrinterCapacity(Vector3D axis)
 {
  return thrusters.Where(t => !t.Closed && t.IsWorking && t.Enabled && Vector3D.Dot(t.WorldMatrix.Backward,axis)>.999).Sum(t => t.MaxEffectiveThrust);
 }
 /// <summary>
 /// The reference block must sit on a static grid, and exactly 228 wall welders must be present,
 /// functional and accessible. The saved plan must still match PrinterPlan(). The wall frame may
 /// drift at most 0.1 m and 0.002 of frame error from the frame saved at alignment.
 /// </summary>
 void PrinterValidateWall()
 {
  if (printerReference==null||printerReference.Closed||!printerReference.CubeGrid.IsStatic||printerWall.Count!=228||printerWall.Any(w => w.Closed||!w.IsFunctional||!w.HasPlayerAccess(MySession.Static.LocalPlayerId))) throw new Exception("Стенка недоступна, повреждена или нет доступа");
  if (printerProfile!=null && printerProfile.Plan!=PrinterPlan()) throw new Exception("Смещение проектора изменено. Остановите принтер и заново выполните выравнивание");
  var wall=PrinterWallMatrix(printerReference);
  if (Vector3D.Distance(wall.Translation,printerWallFrame.Translation)>.1 || FrameError(wall,printerWallFrame)>.002) throw new Exception("Стенка сместилась. Заново выполните выравнивание");
  // Manually disabled welders are an error only while the wall is meant to be on.
  if (printerWallEnabled) { if (printerWall.Any(w => !w.Enabled)) throw new Exception("Сварщик стенки выключен вручную"); }
 }
 void PrinterSetWall(bool enabled)
 {
  // The timestamp gives PrinterUpdate a one-second grace for welders to start working after being
  // switched.
  printerWallEnabled=enabled; printerWallAt=DateTime.UtcNow;
  foreach(var w in printerWall){w.UseConveyorSystem=true;w.Enabled=enabled;}
 }
 void PrinterBeginStage(string stage)
 {
  printerStage=stage; Printer.Stage=stage;
  // HOME and ALIGN aim at the origin. Every other stage aims Layer*2.5 along the axis, so layer 3
  // targets 7.5 m, and a profile must already exist.
  printerTarget = printerOrigin + printerAxis*(stage=="HOME" || stage=="ALIGN" ? 0 : printerProfile.Layer*2.5);
  Printer.TargetGps=string.Format(CultureInfo.InvariantCulture,"GPS:Принтер цель:{0:R}:{1:R}:{2:R}:",printerTarget.X,printerTarget.Y,printerTarget.Z);
  // MinValue marks the settle timer as not started. The progress timers restart so the 30-second
  // stall check counts from here.
  printerSettled=DateTime.MinValue; printerMotionAt=printerProgressAt=DateTime.UtcNow;
  printerBest=Vector3D.Distance(printerProjector.PositionComp.GetPosition(),printerTarget);
  bool shouldWeld=stage=="MOVE" || stage=="PRINT";
  // The wall welds only in MOVE and PRINT, and it is switched only when its state actually
  // changes.
  if (printerWallEnabled!=shouldWeld) PrinterSetWall(shouldWeld);
 }
 void PrinterExecute(PrinterCommand c)
 {
  // Capture runs before the profile check, so Align, AlignNear and RecordZero can create the
  // profile the other commands need.
  var align=c.Action==PrinterAction.Align || c.Action==PrinterAction.AlignNear;
  if (align || c.Action==PrinterAction.RecordZero) PrinterCapture(c,align);
  if (printerProfile==null) throw new Exception("Сначала выполните «Выровнять» или «Запомнить ноль»");
  PrinterValidateWall();
  PrinterRequireUnoccupied();
  printerProfile.Feed=c.Feed; Printer.Feed=c.Feed;
  if (c.Action==PrinterAction.Start || c.Action==PrinterAction.Resume)
   if(!printerInspection.HasAttachment()) throw new Exception("Поставьте каркас первого блока корпуса проекции, соединённый с чёрной штангой буксира. Одна голограмма не создаёт связи; полная сварка первого блока не требуется");
  PrinterTakeControl();
  // Check and RecordZero stop right after taking control and saving, without starting any motion.
  if (c.Action==PrinterAction.Check || c.Action==PrinterAction.RecordZero)
  { SavePrinterProfile(); Stop("Проверка принтера пройдена. Можно запускать"); return; }
  // Axial is the projector's signed distance along the axis from the origin. Lateral is its
  // distance off that axis.
  var axial=Vector3D.Dot(printerProjector.PositionComp.GetPosition()-printerOrigin,printerAxis);
  var lateral=(printerProjector.PositionComp.GetPosition()-printerOrigin-printerAxis*axial).Length();
  // Alignment skips this corridor check because it exists to fix the offset.
  if (!align && (lateral>.15 || FrameError(pilot.WorldMatrix,printerHome)>.02)) throw new Exception("Буксир смещён с сохранённой оси. Выровняйте его перед продолжением");
  // Start resets the layer, and Skipped to -1, only when the tug is within 0.08 m of zero.
  if (c.Action==PrinterAction.Start) { if (Math.Abs(axial)>.08) throw new Exception("Начать печать можно только из нуля; для текущего слоя — «Продолжить»"); printerProfile.Layer=0; printerProfile.Skipped=-1; }
  if (c.Action==PrinterAction.Home && !printerInspection.Empty()) throw new Exception("Перед возвратом отсоедините напечатанный корабль от буксира");
  // Resume recovers when the tug is more than 0.08 m from its layer position. For example, layer 4
  // expects 10 m, so an axial of 9.9 m triggers RECOVER.
  bool recover = c.Action==PrinterAction.Resume && Math.Abs(axial-printerProfile.Layer*2.5)>.08;
  if (recover)
  {
   Vector3D start=printerProjector.PositionComp.GetPosition();
   Vector3D end=printerOrigin+printerAxis*(printerProfile.Layer*2.5);
   if (!PrinterSweepClear(start,end)) throw new Exception("Возврат к слою перекрыт: "+weldClearanceReason);
  }
  printerRunning=true; Printer.Active=true; Printer.Inspecting=false;
  Status.Active=true; Status.Ship=grid.DisplayName; Status.Target="3D-принтер";
  if (align) PrinterStartApproach(c.Action==PrinterAction.AlignNear); else PrinterBeginStage(c.Action==PrinterAction.Home?"HOME":recover?"RECOVER":"MOVE");
  // Alignment saves the profile when the ALIGN stage completes, in PrinterUpdate.
  if (!align) SavePrinterProfile();
 }
 void PrinterUpdate()
 {
  try {
  printerInspection.Step();
  if (printerPending!=null)
  {
   // A pending command waits up to 8 seconds from printerPendingAt for a ready inspection, then
   // fails with the last state text.
   if (!printerInspection.Ready) { Printer.State=printerInspection.Error==""?"Проверка проекции":printerInspection.Error; if (DateTime.UtcNow-printerPendingAt>TimeSpan.FromSeconds(8)) throw new Exception(Printer.State); return; }
   // The command is cleared before it runs, so an exception does not retry it on the next tick.
   var c=printerPending; printerPending=null; PrinterExecute(c); return;
  }
  if (!printerRunning) return;
  if (!printerInspection.Ready) throw new Exception(printerInspection.Error==""?"Нет свежей проверки проекции":printerInspection.Error);
  // These stages move the printed hull, so losing the attachment must stop the feed.
  if ((printerStage=="MOVE" || printerStage=="PRINT" || printerStage=="RECOVER") && !printerInspection.HasAttachment())
   throw new Exception("Потеря соединения с напечатанным корпусом; подача остановлена");
  PrinterHardware(); PrinterValidateWall();
  // Unpowered welders are tolerated only during the first second after PrinterSetWall. Dampeners
  // hold the tug then unless a program is flying.
  if (printerWallEnabled && printerWall.Any(w => !w.IsWorking))
  {
   if (DateTime.UtcNow-printerWallAt<TimeSpan.FromSeconds(1))
   { if (printerProgram == null) pilot.DampenersOverride=true; Printer.State="Включение сварочной стенки"; return; }
   throw new Exception("Нет питания одного из сварщиков стенки");
  }
  var rel=printerProjector.PositionComp.GetPosition()-printerOrigin; var axial=Vector3D.Dot(rel,printerAxis);
  Printer.Position=axial; Printer.Lateral=(rel-printerAxis*axial).Length();
  Printer.Angle=FrameError(pilot.WorldMatrix,printerHome)*180/Math.PI;
  Printer.Speed=pilot.GetShipVelocities().LinearVelocity.Length(); Printer.AngularSpeed=pilot.GetShipVelocities().AngularVelocity.Length()*180/Math.PI;
  Printer.Layer=printerProfile.Layer+1;
  // Turn stages report the total rotation angle rather than the frame error.
  if (printerStage.EndsWith("TURN"))
   Printer.Angle=PrinterGeometry.RotationAngle(pilot.WorldMatrix,printerHome)*180/Math.PI;
  // The corridor is 2.5 m and 12 degrees during ALIGN, and 0.5 m and 4.6 degrees otherwise. It is
  // not checked while approaching.
  if (!PrinterApproaching && (Printer.Lateral>(printerStage=="ALIGN"?2.5:.5)||Printer.Angle>(printerStage=="ALIGN"?12.0:4.6))) throw new Exception("Выход из коридора печати. Гасители включены");
  // The safety check runs only on ticks when a control update is due.
  if ((PrinterApproaching || printerStage=="ALIGN" || printerStage=="RECOVER") && DateTime.UtcNow>=printerControlAt) PrinterApproachSafety();
  var accepted=PrinterFly();
  if (printerStage=="PRINT")
  {
   var all=PrinterInspection.Rows;
   var ready=true;
   int done=0,rem=0;string missing="";
   // Done counts every welded row. Ready fails if any row required for the current layer is
   // unwelded. Rem counts unwelded rows at or below the current layer, and only the first two are
   // named in the state text.
   for(int i=0;i<all.Length;i++)
   {
    var row=all[i];
    char s=printerInspection.States[i];
    if(s=='1')done++;
    if(PrinterRules.Required(row.Layer,printerProfile.Layer,printerProfile.Skipped,printerProfile.Layer==45)&&s!='1') ready=false;
    if(row.Layer<=printerProfile.Layer && s!='1'){if(rem++ < 2) missing += "\n" + row.Type + " " + row.Cell;}
   }
   Printer.Complete=done;
   Printer.Remaining=rem;
   Printer.State="Слой "+Printer.Layer+" / 46 • не доварено "+rem+missing;
   if (accepted && ready)
   {
    // Accepted and ready must both hold continuously for more than two seconds; any lapse resets
    // the timer.
    if (printerSettled==DateTime.MinValue) printerSettled=DateTime.UtcNow;
    if (DateTime.UtcNow-printerSettled>TimeSpan.FromSeconds(2))
    {
     // Layer 45 is the last, shown as 46 because the display adds one.
     if (printerProfile.Layer==45) { Stop("Печать завершена: все 4084 блока корабля полностью сварены"); Printer.Stage="DONE"; return; }
     // The new layer is saved before MOVE, so a later Resume targets it.
     printerProfile.Layer++; SavePrinterProfile(); PrinterBeginStage("MOVE");
    }
   }
   else printerSettled=DateTime.MinValue;
  }
  else
  {
   var approachDistance=Vector3D.Distance(printerProjector.PositionComp.GetPosition(),printerTarget);
   Printer.ToPoint = approachDistance;
   // In turn stages each remaining degree adds 0.1 to the distance. Progress counts only when this
   // beats the best value by 0.015, so from a best of 2.0 it must drop below 1.985.
   double progress=approachDistance + (printerStage.EndsWith("TURN") ? Printer.Angle*.1 : 0);
   if (progress < printerBest-.015) { printerBest=progress; printerProgressAt=DateTime.UtcNow; }
   // Thirty seconds without such progress aborts the stage.
   if (DateTime.UtcNow - printerProgressAt > TimeSpan.FromSeconds(30))
    throw new Exception(printerStage.EndsWith("TURN") ? "Нет разворота: осталось "+Printer.Angle.ToString("N1")+"°, вращение "+Printer.AngularSpeed.ToString("N2")+"°/с. Гасители включены" : "Нет продвижения: до выбранной точки "+approachDistance.ToString("N1")+" м. Гасители включены");
   Printer.State=PrinterApproaching ? (printerStage.StartsWith("LOCAL_") ? "Местное выравнивание без вылета" : printerStage=="APPROACH_TURN" ? "Автоподлёт: разворот в свободной зоне" : printerStage=="APPROACH_ENTER" ? "Автоподлёт: вход в коридор печати" : "Автоподлёт: обход базы / промежуточная точка")+" • до точки "+approachDistance.ToString("N1")+" м"
    : printerStage=="ALIGN" ? "Выравнивание пустого буксира" : printerStage=="HOME" ? "Возврат пустого буксира в ноль" : "Подача к слою "+Printer.Layer;
   if (printerStage.EndsWith("TURN"))
    Printer.State="Разворот буксира • осталось "+Printer.Angle.ToString("N1")+"° • вращение "+Printer.AngularSpeed.ToString("N2")+"°/с";
   if (printerStage=="RECOVER") Printer.State="Возврат к сохранённому слою "+Printer.Layer+" • до точки "+approachDistance.ToString("N2")+" м";
   if (accepted)
   {
    if (printerSettled==DateTime.MinValue) printerSettled=DateTime.UtcNow;
    // Non-print stages need one second of continuous acceptance to complete.
    if (DateTime.UtcNow-printerSettled>TimeSpan.FromSeconds(1))
    {
     // Approach waypoints advance without stopping. ALIGN and HOME end the run, and any other
     // stage moves on to PRINT.
     if (PrinterApproaching) { PrinterAdvanceApproach(); return; }
     if (printerStage=="ALIGN") { Printer.Calibrated=true; SavePrinterProfile(); Stop("Буксир выровнен. Ноль сохранён. Можно запускать печать"); return; }
     // Returning home resets the layer and Skipped so the next Start begins at zero.
     if (printerStage=="HOME") { printerProfile.Layer=0; printerProfile.Skipped=-1; SavePrinterProfile(); Stop("Пустой буксир вернулся в ноль"); return; }
     PrinterBeginStage("PRINT");
    }
   }
   else printerSettled=DateTime.MinValue;
  }
  Status.State=Printer.State; Status.Speed=Printer.Speed; Status.Distance=Vector3D.Distance(printerProjector.PositionComp.GetPosition(),printerTarget);
  } catch (Exception x) { Stop("Принтер: "+x.Message); }
 }
 /// <summary>
 /// Returns true only when the projector is within 0.025 m of the target and moving under 0.025
 /// m/s, the angle is under 0.23 degrees, and angular speed is under 0.003 rad/s. Thrust and gyro
 /// outputs are recomputed at most every 33 ms, but the settled test runs every call.
 /// </summary>
 bool PrinterFly()
 {
  if (printerProgram!=null)
  {
   if (DateTime.UtcNow>=printerControlAt) printerControlAt=DateTime.UtcNow.AddMilliseconds(33);
   return PrinterProgramFly();
  }
  var velocities=pilot.GetShipVelocities();
  // The velocity at the projector is the linear velocity plus angular velocity crossed with its
  // offset from the center of mass.
  var velocity=velocities.LinearVelocity + Vector3D.Cross(velocities.AngularVelocity,printerProjector.PositionComp.GetPosition()-pilot.CenterOfMass);
  var relative=printerTarget-printerProjector.PositionComp.GetPosition();
  if (DateTime.UtcNow>=printerControlAt)
  {
   printerControlAt=DateTime.UtcNow.AddMilliseconds(33);
   var rate=DirectNavigation.FrameTurnRate(pilot.WorldMatrix.Forward,pilot.WorldMatrix.Up,printerHome.Forward,printerHome.Up);
   if (printerStage=="LOCAL_TURN") rate=PrinterGeometry.LocalTurnRate(pilot.WorldMatrix,printerHome);
   foreach(var gyro in gyros)
   {
    var value=-Vector3D.TransformNormal(rate,MatrixD.Transpose(gyro.WorldMatrix));
    var current=new Vector3D(gyro.Pitch,gyro.Yaw,gyro.Roll);
    // A gyro is rewritten only when the command changed, the override dropped, the gyro's value
    // drifted, or the last write is older than 0.1 s.
    if (!printerGyroCommands.TryGetValue(gyro.EntityId,out var old) || Vector3D.Distance(value,old.Value)>.0001 || !gyro.GyroOverride || Vector3D.Distance(value,current)>.0001 || DateTime.UtcNow-old.Time>TimeSpan.FromSeconds(.1))
    {
     PrinterWriteGyro(gyro,value); printerGyroCommands[gyro.EntityId]=(value,DateTime.UtcNow);
    }
   }
   var axialCommand=Vector3D.Dot(relative,printerAxis);
   // An axial error of zero counts as positive. This direction is used only to cap acceleration.
   var desired=-printerAxis*Math.Sign(axialCommand==0?1:axialCommand);
   double maxAcceleration=double.MaxValue;
   foreach(var axis in PrinterAxes())
   {
    var along=Vector3D.Dot(desired,axis);
    // Caps acceleration by every axis the desired direction loads. With along=1 the cap is that
    // axis's thrust divided by mass. The force computation below then uses only half of it.
    if (along>1e-6) maxAcceleration=Math.Min(maxAcceleration,PrinterCapacity(axis)/(Printer.Mass*along));
   }
   // Full feed is allowed only when lateral error is under 0.04 m, the angle is under 0.23
   // degrees, and the stage is not PRINT; otherwise the speed is 0.03.
   double speed=Printer.Lateral<.04 && Printer.Angle<.23 && printerStage!="PRINT" ? printerProfile.Feed : .03;
   if (printerStage=="ALIGN") speed=Math.Min(speed,.20);
   var force=PrinterGeometry.Acceleration(relative,printerAxis,velocity,speed,maxAcceleration*.5)*Printer.Mass;
   if (PrinterApproaching || printerStage=="RECOVER")
   {
    // The brake is half the acceleration of the weakest axis. The default speed limit is 0.15
    // times the distance, clamped to 0.15–2.0, so 5 m gives 0.75 m/s.
    double brake=PrinterAxes().Min(a => PrinterCapacity(a))/Printer.Mass*.50;
    double speedLimit=printerStage=="RECOVER" ? Math.Min(.20,printerProfile.Feed) : printerStage.StartsWith("LOCAL_") ? .20 : printerStage=="APPROACH_TURN" ? .20 : printerStage=="APPROACH_ENTER" ? 1.0 : Math.Min(2.0,Math.Max(.15,relative.Length()*.15));
    force=PrinterGeometry.TransitAcceleration(relative,velocity,speedLimit,brake)*Printer.Mass;
    // When the native brake takes over, this tick reports the tug as not settled.
    if (!printerStage.EndsWith("TURN") && PrinterNativeBrake(relative,velocity,brake,speedLimit))
     return false;
   }
   if (PrinterApproaching) PrinterTrace(relative,velocity,force);
   // Dampeners are switched off before applying the force, because they would fight the override
   // thrust.
   if (pilot.DampenersOverride) pilot.DampenersOverride=false;
   PrinterApplyForce(force);
  }
  if (relative.Length()<.025&&velocity.Length()<.025&&Printer.Angle<.23)
   return velocities.AngularVelocity.Length()<.003;
  return false;
 }
 /// <summary>
 /// Each axis receives only the positive share of the force, divided by its capacity and clamped to
 /// 0–1, so the opposite axis gets zero. For example, 2000 N against 8000 N of capacity gives 0.25.
 /// Thrusters that are not working get 0.
 /// </summary>
 void PrinterApplyForce(Vector3D force)
 {
  foreach(var axis in PrinterAxes())
  {
   double capacity=PrinterCapacity(axis), requested=Math.Max(0,Vector3D.Dot(force,axis));
   float value=(float)Math.Clamp(capacity>0?requested/capacity:0,0,1);
   foreach(var thruster in thrusters.Where(t => !t.Closed && Vector3D.Dot(t.WorldMatrix.Backward,axis)>.999))
   {
    float final=thruster.IsWorking&&thruster.Enabled?value:0;
    // A write is skipped when the thruster already holds the value and ShouldSendThrust declines a
    // refresh.
    if(printerThrottle.TryGetValue(thruster.EntityId,out var old) && Math.Abs(thruster.ThrustOverridePercentage-final)<=.0001 && !PrinterRules.ShouldSendThrust(old.Value,final,(DateTime.UtcNow-old.Time).TotalSeconds,thruster.MaxEffectiveThrust/Printer.Mass)) continue;
    thruster.ThrustOverridePercentage=final;printerThrottle[thruster.EntityId]=(final,DateTime.UtcNow);
   }
  }
 }
 void CleanupPrinter(string reason)
 {
  // Flagging modifiedThrust and controllingGyros hands the hardware a program held back to the
  // general cleanup.
  if (printerProgramOwnsHardware) { modifiedThrust=controllingGyros=true; printerProgramOwnsHardware=false; }
  PrinterStopProgram();
  bool was=printerRunning||printerPending!=null||printerWallOwned;
  printerRunning=false; printerPending=null; Printer.Active=Printer.Inspecting=false;
  printerApproachPath?.Clear();
  // The wall is disabled only if this printer owns it. Per-block failures are ignored so cleanup
  // always finishes.
  if(printerWallOwned) foreach(var w in printerWall) try{if(!w.Closed){w.Enabled=false;}}catch{}
  printerWallOwned=printerWallEnabled=false;
  if (printerGyroPower!=null) { foreach(var pair in printerGyroPower) try { if(!pair.Key.Closed) pair.Key.GyroPower=pair.Value; } catch {} printerGyroPower.Clear(); }
  // The state text is replaced only if something was active or the reason carries the printer
  // prefix.
  if(was||reason.StartsWith("Принтер")) Printer.State=reason;
 }
 /// <summary>
 /// Needs the concrete MyGyro type for direct torque. Each component is clamped to the game's
 /// maximum angular velocity for the grid size. The value is negated here, and PrinterFly negates
 /// it too when computing it.
 /// </summary>
 static void PrinterWriteGyro(IMyGyro gyro,Vector3D local)
 {
  var physical=gyro as MyGyro;
  if (physical==null) throw new Exception("Недоступен штатный интерфейс гироскопа «"+gyro.CustomName+"»");
  var max=gyro.CubeGrid.GridSizeEnum==MyCubeSize.Small ? MyGridPhysics.GetSmallShipMaxAngularVelocity() : MyGridPhysics.GetLargeShipMaxAngularVelocity();
  if (max<=0 && local.LengthSquared()>0) throw new Exception("Игровой предел угловой скорости равен нулю");
  local=new Vector3D(Math.Clamp(local.X,-max,max),Math.Clamp(local.Y,-max,max),Math.Clamp(local.Z,-max,max));
  gyro.GyroOverride=true; physical.SetGyroTorque((Vector3)(-local));
 }
}
}
