/*
 * Flies a tug along a fixed printing axis so that a projection is welded layer by layer, and also
 * handles ship weapon updates and a sun-facing turn. PrinterUpdate is the per-tick driver: it
 * waits for a fresh projection inspection, checks the corridor, wall and attachment, then calls
 * PrinterFly. PrinterFly either steers gyros and thrusters directly through PrinterApplyForce and
 * PrinterWriteGyro, or hands the goal to a programmable block through a lease-and-token text
 * protocol in PrinterProgramFly. Stage changes happen only after the tug has reported arrival for
 * a settle period, and any exception stops the run through CleanupPrinter-style teardown.
 */
using VRage.Game;
using VRage.Game.ModAPI;
using VRageMath;
using Sandbox;
using Sandbox.Common;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Sandbox.Game.Weapons;
using Sandbox.Game.Localization;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Collections.Concurrent;
using VRage;
namespace LorriTor {
internal sealed partial class Autopilot:IDisposable {
/// <summary>
/// Each call advances the inspection first, so the readiness checks below see this tick's result;
/// every failure is thrown and turned into one Stop in the catch at the end.
/// </summary>
void PrinterUpdate(){
try{
printerInspection.Step();
// A queued command runs only once the inspection is ready, with an 8 second limit counted from
// printerPendingAt; it is cleared before PrinterExecute so it cannot run twice.
if(printerPending!=null){
if(!printerInspection.Ready){
Printer.State=printerInspection.Error==""?"Проверка проекции":printerInspection.Error;
if(DateTime.UtcNow-printerPendingAt>TimeSpan.FromSeconds(8))throw new Exception(Printer.State);
return;}
var accepted=printerPending;
printerPending=null;
PrinterExecute(accepted);return;}
if(!printerRunning)return;
if(!printerInspection.Ready)throw new Exception(printerInspection.Error==""?"Нет свежей проверки проекции":printerInspection.Error);
// While the tug carries the printed hull, losing the attachment means the feed would push nothing,
// so these stages abort.
if(printerStage=="MOVE"||printerStage=="PRINT"||printerStage=="RECOVER")
if(!printerInspection.HasAttachment())throw new Exception("Потеря соединения с напечатанным корпусом; подача остановлена");
PrinterHardware();
PrinterValidateWall();
// Wall welders that are off get one second from printerWallAt to come up, holding dampeners on in
// direct mode, before the run fails.
if(printerWallEnabled){var wallOff=printerWall.Where(w=>!w.IsWorking).ToList();if(wallOff.Count>0){if(DateTime.UtcNow-printerWallAt<TimeSpan.FromSeconds(1)){if(printerProgram==null)pilot.DampenersOverride=true;Printer.State="Включение сварочной стенки";return;}throw new Exception("Нет питания одного из сварщиков стенки");}}
// The projector offset from printerOrigin is split into a signed distance along printerAxis and a
// perpendicular lateral error; for example relative (3,0.4,0) on axis (1,0,0) gives Position 3 and
// Lateral 0.4.
Vector3D relative=printerProjector.PositionComp.GetPosition()-printerOrigin;double along=Vector3D.Dot(relative,printerAxis);
Printer.Position=along;Printer.Lateral=(relative-printerAxis*along).Length();
Printer.Angle=FrameError(pilot.WorldMatrix,printerHome)*180/Math.PI;Printer.Speed=pilot.GetShipVelocities().LinearVelocity.Length();Printer.AngularSpeed=pilot.GetShipVelocities().AngularVelocity.Length()*180/Math.PI;Printer.Layer=printerProfile.Layer+1;
// Turn stages replace the frame error with the pure rotation angle, which is what the turn is
// closing.
if(printerStage.EndsWith("TURN"))Printer.Angle=PrinterGeometry.RotationAngle(pilot.WorldMatrix,printerHome)*180/Math.PI;
if(!PrinterApproaching&&(Printer.Lateral>(printerStage=="ALIGN"?2.5:.5)||Printer.Angle>(printerStage=="ALIGN"?12.0:4.6)))throw new Exception("Выход из коридора печати. Гасители включены");
if(PrinterApproaching||printerStage=="ALIGN"||printerStage=="RECOVER")
if(DateTime.UtcNow>=printerControlAt)PrinterApproachSafety();
bool moved=PrinterFly();
// A layer is done when every row required by PrinterRules for the current layer reads '1';
// Remaining counts unwelded rows at or below the layer, and only the first two are listed in the
// state text.
if(printerStage=="PRINT"){bool layerDone=true;int complete=0,missing=0;string detail="";for(int i=0;i<PrinterInspection.Rows.Length;i++){var row=PrinterInspection.Rows[i];char state=printerInspection.States[i];if(state=='1')complete++;if(PrinterRules.Required(row.Layer,printerProfile.Layer,printerProfile.Skipped,printerProfile.Layer==45)&&state!='1')layerDone=false;if(row.Layer<=printerProfile.Layer&&state!='1'){if(missing++<2)detail+="\n"+row.Type+" "+row.Cell;}}Printer.Complete=complete;Printer.Remaining=missing;Printer.State="Слой "+Printer.Layer+" / 46 • не доварено "+missing+detail;
// Arrival and a complete layer must both hold for 2 seconds; any lapse resets printerSettled.
// Layer 45 is the last, so finishing it stops the run; otherwise the next layer is saved before
// moving.
if(moved&&layerDone){if(printerSettled==DateTime.MinValue)printerSettled=DateTime.UtcNow;if(DateTime.UtcNow-printerSettled>TimeSpan.FromSeconds(2)){if(printerProfile.Layer==45){Stop("Печать завершена: все 4084 блока корабля полностью сварены",false);Printer.Stage="DONE";return;}printerProfile.Layer++;SavePrinterProfile();PrinterBeginStage("MOVE");}}else printerSettled=DateTime.MinValue;}
else{var distance=Vector3D.Distance(printerProjector.PositionComp.GetPosition(),printerTarget);Printer.ToPoint=distance;
// Progress means the error shrinking by more than 15 mm; in turn stages each degree adds 0.1 so
// rotation also counts, and 30 seconds without progress aborts.
var controlled=distance+(printerStage.EndsWith("TURN")?Printer.Angle*.1:0);if(controlled<printerBest-.015){printerBest=controlled;printerProgressAt=DateTime.UtcNow;}
if(DateTime.UtcNow-printerProgressAt>TimeSpan.FromSeconds(30))throw new Exception(printerStage.EndsWith("TURN")?"Нет разворота: осталось "+Printer.Angle.ToString("N1")+"°, вращение "+Printer.AngularSpeed.ToString("N2")+"°/с. Гасители включены":"Нет продвижения: до выбранной точки "+distance.ToString("N1")+" м. Гасители включены");
Printer.State=PrinterApproaching?(printerStage.StartsWith("LOCAL_")?"Местное выравнивание без вылета":printerStage=="APPROACH_TURN"?"Автоподлёт: разворот в свободной зоне":printerStage=="APPROACH_ENTER"?"Автоподлёт: вход в коридор печати":"Автоподлёт: обход базы / промежуточная точка")+" • до точки "+distance.ToString("N1")+" м":(printerStage=="ALIGN"?"Выравнивание пустого буксира":printerStage=="HOME"?"Возврат пустого буксира в ноль":"Подача к слою "+Printer.Layer);
if(printerStage.EndsWith("TURN"))Printer.State="Разворот буксира • осталось "+Printer.Angle.ToString("N1")+"° • вращение "+Printer.AngularSpeed.ToString("N2")+"°/с";
if(printerStage=="RECOVER")Printer.State="Возврат к сохранённому слою "+Printer.Layer+" • до точки "+distance.ToString("N2")+" м";
// A one second settle after arrival decides the next step: the next approach point, saving
// calibration after ALIGN, resetting layer and skip after HOME, or starting PRINT.
if(moved){if(printerSettled==DateTime.MinValue)printerSettled=DateTime.UtcNow;if(DateTime.UtcNow-printerSettled>TimeSpan.FromSeconds(1)){if(PrinterApproaching){PrinterAdvanceApproach();return;}if(printerStage=="ALIGN"){Printer.Calibrated=true;SavePrinterProfile();Stop("Буксир выровнен. Ноль сохранён. Можно запускать печать",false);return;}if(printerStage=="HOME"){printerProfile.Layer=0;printerProfile.Skipped=-1;SavePrinterProfile();Stop("Пустой буксир вернулся в ноль",false);return;}PrinterBeginStage("PRINT");}}else printerSettled=DateTime.MinValue;}
Status.State=Printer.State;Status.Speed=Printer.Speed;Status.Distance=Vector3D.Distance(printerProjector.PositionComp.GetPosition(),printerTarget);
}catch(Exception e){Stop("Принтер: "+e.Message,false);}
}
bool PrinterFly(){
// The programmable-block backend bypasses direct control; printerControlAt is still advanced so
// approach safety keeps its 33 ms cadence.
if(printerProgram!=null){if(DateTime.UtcNow>=printerControlAt)printerControlAt=DateTime.UtcNow.AddMilliseconds(33);return PrinterProgramFly();}
var velocities=pilot.GetShipVelocities();
// Velocity is taken at the projector rather than the centre of mass by adding the rotational term
// omega cross r, since the projector is what must reach the target.
var velocity=velocities.LinearVelocity+Vector3D.Cross(velocities.AngularVelocity,printerProjector.PositionComp.GetPosition()-pilot.CenterOfMass);
var positionError=printerTarget-printerProjector.PositionComp.GetPosition();
if(DateTime.UtcNow>=printerControlAt){printerControlAt=DateTime.UtcNow.AddMilliseconds(33);
var turn=DirectNavigation.FrameTurnRate(pilot.WorldMatrix.Forward,pilot.WorldMatrix.Up,printerHome.Forward,printerHome.Up);
if(printerStage=="LOCAL_TURN")turn=PrinterGeometry.LocalTurnRate(pilot.WorldMatrix,printerHome);
// A gyro is rewritten only if the command moved by more than 1e-4, override was dropped, the block
// holds other values, or 0.1 s passed, which limits writes while refreshing stale state.
foreach(var gyro in gyros){var gyroCommand=-Vector3D.TransformNormal(turn,MatrixD.Transpose(gyro.WorldMatrix));var old=new Vector3D(gyro.Pitch,gyro.Yaw,gyro.Roll);if(!printerGyroCommands.TryGetValue(gyro.EntityId,out var last)||Vector3D.Distance(gyroCommand,last.Value)>1E-4||!gyro.GyroOverride||Vector3D.Distance(gyroCommand,old)>1E-4||DateTime.UtcNow-last.At>TimeSpan.FromSeconds(.1)){PrinterWriteGyro(gyro,gyroCommand);printerGyroCommands[gyro.EntityId]=(gyroCommand,DateTime.UtcNow);}}
// Usable acceleration toward the target is the lowest, over axes with a positive share of the
// entry direction, of that axis's capacity divided by mass times share.
var along=Vector3D.Dot(positionError,printerAxis);var enterDirection=-printerAxis*Math.Sign(along==0?1:along);double capacity=double.MaxValue;foreach(var direction in PrinterAxes()){double share=Vector3D.Dot(enterDirection,direction);if(share>1E-6)capacity=Math.Min(capacity,PrinterCapacity(direction)/(Printer.Mass*share));}
// Full feed speed is allowed only when lateral error is under 4 cm and angle under 0.23 degrees
// outside PRINT; otherwise the tug creeps at 3 cm/s.
double target=Printer.Lateral<.04&&Printer.Angle<.23&&printerStage!="PRINT"?printerProfile.Feed:.03;
if(printerStage=="ALIGN")target=Math.Min(target,.2);
Vector3D requestedForce=PrinterGeometry.Acceleration(positionError,printerAxis,velocity,target,capacity*.5)*Printer.Mass;
// Approach and recovery use a transit profile at half the weakest axis acceleration; the slow
// radius grows with distance, e.g. 10 m gives 1.5 m, capped at 2 m and floored at 0.15 m. When the
// native brake takes over, the tick reports no arrival and no force is written.
if(PrinterApproaching||printerStage=="RECOVER"){double available=PrinterAxes().Min(direction=>PrinterCapacity(direction))/Printer.Mass*.5;double slowRadius=printerStage=="RECOVER"?Math.Min(.2,printerProfile.Feed):printerStage.StartsWith("LOCAL_")?.2:printerStage=="APPROACH_TURN"?.2:printerStage=="APPROACH_ENTER"?1:Math.Min(2,Math.Max(.15,positionError.Length()*.15));requestedForce=PrinterGeometry.TransitAcceleration(positionError,velocity,slowRadius,available)*Printer.Mass;}if((PrinterApproaching||printerStage=="RECOVER")&&!printerStage.EndsWith("TURN")){double brakeAvailable=PrinterAxes().Min(direction=>PrinterCapacity(direction))/Printer.Mass*.5;double brakeRadius=printerStage=="RECOVER"?Math.Min(.2,printerProfile.Feed):printerStage.StartsWith("LOCAL_")?.2:printerStage=="APPROACH_TURN"?.2:printerStage=="APPROACH_ENTER"?1:Math.Min(2,Math.Max(.15,positionError.Length()*.15));if(PrinterNativeBrake(positionError,velocity,brakeAvailable,brakeRadius))return false;}
if(PrinterApproaching)PrinterTrace(positionError,velocity,requestedForce);
// Dampeners are switched off so they do not fight the commanded thrust.
if(pilot.DampenersOverride)pilot.DampenersOverride=false;PrinterApplyForce(requestedForce);
}
// Arrival needs position and velocity under 25 mm and mm/s, angle under 0.23 degrees and spin
// under 0.003 rad/s.
if(positionError.Length()<.025&&velocity.Length()<.025&&Printer.Angle<.23)return velocities.AngularVelocity.Length()<.003;return false;}
void PrinterApplyForce(Vector3D force){
// Each axis takes only the positive part of the force along it, as a fraction of that axis's
// capacity clamped to 0..1; e.g. 250 N against 1000 N gives 0.25. Opposite axes cover the negative
// parts.
foreach(var direction in PrinterAxes()){double capacity=PrinterCapacity(direction);double demand=Math.Max(0,Vector3D.Dot(force,direction));float requested=(float)Math.Clamp(capacity>0?demand/capacity:0,0,1);
// Only thrusters whose Backward lies within about 2.6 degrees of the axis are driven on it.
foreach(var thruster in thrusters.Where(t=>!t.Closed&&Vector3D.Dot(t.WorldMatrix.Backward,direction)>.999)){
float value=thruster.IsWorking&&thruster.Enabled?requested:0;
// An override is skipped only when the block already holds the value and PrinterRules sees no need
// to resend for the elapsed time and thrust-to-mass ratio.
if(printerThrottle.TryGetValue(thruster.EntityId,out var last)&&Math.Abs(thruster.ThrustOverridePercentage-value)<1E-4&&!PrinterRules.ShouldSendThrust(last.Value,value,(DateTime.UtcNow-last.At).TotalSeconds,thruster.MaxEffectiveThrust/Printer.Mass))continue;
thruster.ThrustOverridePercentage=value;printerThrottle[thruster.EntityId]=(value,DateTime.UtcNow);}}
}
void CleanupPrinter(string reason){
// Handing back hardware the program used sets the flags that mark thrust and gyros as modified by
// this autopilot.
if(printerProgramOwnsHardware){modifiedThrust=controllingGyros=true;printerProgramOwnsHardware=false;}
PrinterStopProgram();
// Activity is sampled before the flags are cleared, so the reason overwrites the state only for a
// run that was live or for a printer-prefixed reason.
bool wasActive=printerRunning||printerPending!=null||printerWallOwned;
printerRunning=false;printerPending=null;Printer.Active=Printer.Inspecting=false;printerApproachPath?.Clear();
if(printerWallOwned)foreach(var welder in printerWall){try{if(!welder.Closed)welder.Enabled=false;}catch{}}
// Gyro power saved in printerGyroPower is restored per block, with per-block errors swallowed so
// one closed block does not stop the rest.
printerWallOwned=printerWallEnabled=false;if(printerGyroPower!=null){foreach(var kv in printerGyroPower){try{if(!kv.Key.Closed)kv.Key.GyroPower=kv.Value;}catch{}}printerGyroPower.Clear();}if(wasActive||reason.StartsWith("Принтер"))Printer.State=reason;}
/// <summary>
/// The native gyro type is required for direct torque; each axis is clamped to the game's
/// angular-velocity limit for the grid size, and the vector is negated again before SetGyroTorque.
/// </summary>
static void PrinterWriteGyro(IMyGyro gyro,Vector3D local){var native=gyro as MyGyro;if(native==null)throw new Exception("Недоступен штатный интерфейс гироскопа «"+gyro.CustomName+"»");var maximum=gyro.CubeGrid.GridSizeEnum==MyCubeSize.Small?Sandbox.Game.Entities.Cube.MyGridPhysics.GetSmallShipMaxAngularVelocity():Sandbox.Game.Entities.Cube.MyGridPhysics.GetLargeShipMaxAngularVelocity();if(maximum<=0&&local.LengthSquared()>0)throw new Exception("Игровой предел угловой скорости равен нулю");local=new Vector3D(Math.Clamp(local.X,-maximum,maximum),Math.Clamp(local.Y,-maximum,maximum),Math.Clamp(local.Z,-maximum,maximum));gyro.GyroOverride=true;native.SetGyroTorque((Vector3)(-local));}
/// <summary>
/// A programmable-block run gets a fresh random token, a tick-based lease and goal zero, so replies
/// from an earlier run cannot match.
/// </summary>
void PrinterResolveProgram(PrinterCommand c){Printer.Backend=c.Backend;Printer.ProgramId=c.ProgramId;if(c.Backend!=PrinterBackend.ProgrammableBlock)return;if(!MySession.Static.EnableIngameScripts)throw new Exception("На сервере отключены программируемые блоки");Sandbox.Game.Entities.MyEntities.TryGetEntityById(c.ProgramId,out var entity,false);var block=entity as Sandbox.Game.Entities.Blocks.MyProgrammableBlock;if(block==null||block.Closed||block.CubeGrid!=grid||!block.IsWorking||!block.HasPlayerAccess(MySession.Static.LocalPlayerId,VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership))throw new Exception("Выберите рабочий программный блок на буксире");printerProgram=block;printerProgramToken=Guid.NewGuid().ToString("N");printerProgramLease=DateTime.UtcNow.Ticks;printerProgramGoal=0;printerProgramKey=printerProgramSeen="";printerProgramSendAt=DateTime.MinValue;printerProgramStartedAt=DateTime.UtcNow;printerProgramReceivedAt=DateTime.MinValue;}
bool PrinterProgramFly(){
// Vectors use round-trip invariant formatting so the script parses exact values in any locale.
string V(Vector3D v){return string.Join(",",new[]{v.X,v.Y,v.Z}.Select(x=>x.ToString("R",System.Globalization.CultureInfo.InvariantCulture)));}
if(printerProgram.Closed||!printerProgram.IsWorking||printerProgram.CubeGrid!=grid||!printerProgram.HasPlayerAccess(MySession.Static.LocalPlayerId,VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership))throw new Exception("Программный блок буксира недоступен");
var target=V(printerTarget);var forward=V(printerHome.Forward);var up=V(printerHome.Up);
var key=printerStage+"|"+target+"|"+forward+"|"+up;
// A changed stage, target or orientation starts a new goal number and forces an immediate send.
if(key!=printerProgramKey){printerProgramKey=key;printerProgramGoal++;printerProgramSendAt=DateTime.MinValue;}
if(DateTime.UtcNow>=printerProgramSendAt){
// Cruise speed mirrors direct mode: 0.2 for recovery (or feed if lower), local moves, turns and
// ALIGN, 1 for other approach legs, and feed for printing.
double cruise=printerStage=="RECOVER"?Math.Min(.2,printerProfile.Feed):PrinterApproaching?printerStage.StartsWith("LOCAL_")||printerStage.EndsWith("TURN")?.2:1:printerStage=="ALIGN"?.2:printerProfile.Feed;
// The request is resent every 200 ms even without change, carrying lease, token, goal, controller
// and projector ids, the profile's engine and gyro lists, target, frame and cruise speed.
string request=string.Join("|",new string[]{"OSPR1","MOVE",printerProgramLease.ToString(System.Globalization.CultureInfo.InvariantCulture),printerProgramToken,printerProgramGoal.ToString(System.Globalization.CultureInfo.InvariantCulture),pilot.EntityId.ToString(System.Globalization.CultureInfo.InvariantCulture),printerProjector.EntityId.ToString(System.Globalization.CultureInfo.InvariantCulture),string.Join(",",printerProfile.Engines),string.Join(",",printerProfile.Gyros),target,forward,up,cruise.ToString("R",System.Globalization.CultureInfo.InvariantCulture)});
((IMyProgrammableBlock)printerProgram).Run(request);printerProgramSendAt=DateTime.UtcNow.AddMilliseconds(200);
}
// A reply in CustomData counts only with at least seven fields and a matching prefix, lease and
// token; field 3 is the goal, field 5 the status and field 6 the stop reason.
var seen=printerProgram.CustomData??"";var parts=seen.Split('|');bool valid=parts.Length>=7&&parts[0]=="OSPR1"&&parts[1]==printerProgramLease.ToString(System.Globalization.CultureInfo.InvariantCulture)&&parts[2]==printerProgramToken;
// Freshness is updated only when the text changes, so an unchanging reply ages into lost-feedback
// after 3 seconds.
if(valid&&seen!=printerProgramSeen){printerProgramSeen=seen;printerProgramReceivedAt=DateTime.UtcNow;}
if(valid&&parts[5]=="STOPPED")throw new Exception("Бортовой скрипт остановлен: "+parts[6]);
if(printerProgramReceivedAt==DateTime.MinValue){if(DateTime.UtcNow-printerProgramStartedAt>TimeSpan.FromSeconds(4))throw new Exception("Нет ответа OSPR1. Вставьте скрипт кнопкой «Скрипт» в выбранный программный блок и скомпилируйте");return false;}
if(DateTime.UtcNow-printerProgramReceivedAt>TimeSpan.FromSeconds(3))throw new Exception("Потеряна обратная связь программного блока");
// Arrival is accepted only for the current goal, so an ARRIVED left over from an earlier target is
// ignored.
return valid&&parts[3]==printerProgramGoal.ToString(System.Globalization.CultureInfo.InvariantCulture)&&parts[5]=="ARRIVED";
}
/// <summary>
/// The stop message carries the lease and token so the script can match it to this run; errors are
/// ignored and the reference is dropped either way.
/// </summary>
void PrinterStopProgram(){if(printerProgram!=null)try{if(!printerProgram.Closed)((IMyProgrammableBlock)printerProgram).Run("OSPR1|STOP|"+printerProgramLease.ToString(System.Globalization.CultureInfo.InvariantCulture)+"|"+printerProgramToken);}catch{}printerProgram=null;printerProgramToken="";}
void StopShipWeapons(string reason){shipWeapons?.Dispose();shipWeapons=null;Status.ShipWeaponsActive=false;Status.ShipWeaponsState=reason;}
void UpdateShipWeapons(){
Status.ShipWeaponsSupported=true;
// Mount descriptions refresh once a second, from the live controller if any, else from a static
// inspection; a failure shows an empty list.
if(DateTime.UtcNow>=shipWeaponsSummaryAt){shipWeaponsSummaryAt=DateTime.UtcNow.AddSeconds(1);try{Status.ShipWeaponsMounts=shipWeapons?.Descriptions??ShipWeaponsController.Inspect();}catch{Status.ShipWeaponsMounts=Array.Empty<string>();}}
if(shipWeapons==null){Status.ShipWeaponsShip=ShipWeaponsController.CurrentShipName;return;}
// The fleet target file is read every 200 ms and used only when fresh; read errors leave target 0
// and mode 0. Any controller failure stops the weapons with the message.
try{if(DateTime.UtcNow>=shipWeaponsTargetAt){shipWeaponsTargetAt=DateTime.UtcNow.AddMilliseconds(200);long id=0;int mode=0;try{var declaration=Files.Read<FleetAttackTarget>(Files.FleetAttackTargetPath);if(declaration!=null&&declaration.Fresh(session,DateTime.UtcNow)){id=declaration.TargetId;mode=declaration.AimMode;}}catch(IOException){}catch(InvalidOperationException){}shipWeapons.Target(id,mode);}shipWeapons.Update();Status.ShipWeaponsState=shipWeapons.State;Status.ShipWeaponsShip=shipWeapons.Ship;}catch(Exception e){StopShipWeapons("Вооружение остановлено: "+e.Message);}Status.ShipWeaponsActive=shipWeapons!=null;
}
/// <summary>
/// Sums effective force of thrusters within 60 degrees of the direction that pass the limit check.
/// </summary>
double MaxThrust(Vector3D direction)=>thrusters.Where(t=>Vector3D.Dot(t.WorldMatrix.Backward,direction)>.5).Where(GridThrustSystem.WithinLimit).Sum(GridThrustSystem.EffectiveForce);
void StartSunAlignment(){
if(pilot.GetShipSpeed()>.2)throw new Exception("Сначала остановите корабль для разворота к Солнцу");
// In gravity above 0.1, each of the six grid directions must give 1.2 times the weight; e.g. 10000
// kg at 9.81 needs 117720 N per direction.
var gravity=pilot.GetTotalGravity();if(gravity.Length()>.1){double weight=pilot.CalculateShipMass().PhysicalMass*gravity.Length()*1.2;if(new[]{grid.WorldMatrix.Right,grid.WorldMatrix.Left,grid.WorldMatrix.Up,grid.WorldMatrix.Down,grid.WorldMatrix.Forward,grid.WorldMatrix.Backward}.Any(d=>MaxThrust(d)<weight))throw new Exception("Для разворота в гравитации нужна тяга во всех направлениях с запасом 20% относительно веса");}
// The destination is set to the current position so the ship turns in place once the sun frame is
// set and clearance is confirmed.
DirectNavigation.SunFrame(MySector.DirectionToSunNormalized,MySector.SunRotationAxis);if(!SunRotationClear())throw new Exception("Недостаточно свободного места вокруг корабля для разворота");destination=pilot.GetPosition();Status.Target="Солнце";Status.Total=1;
FlightActuation.Set(pilot,"DampenersOverride",true,v=>pilot.DampenersOverride=v);Status.State="Разворот к Солнцу и выравнивание его пути по горизонтали";
}
}}
