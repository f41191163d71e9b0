/*
 * Plans and checks an automated approach that brings the tug's projector onto the printer axis at
 * printerOrigin, running it as named stages. PrinterStartApproach picks a short local path (side
 * shift, turn in place, enter) or a long path through queued waypoints to a standoff point out
 * along the axis. PrinterAdvanceApproach moves to the next stage, and PrinterApproachSafety
 * re-checks each stage against other grids and asteroids. The sweep and turn checks share
 * weldClearanceReason, which they set to the first blocker found. printerApproachHome keeps the
 * target orientation, while printerHome holds the current orientation during translation.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using VRage.Game.Entity;
using VRage.Game;
using VRage.Game.ModAPI;
using VRageMath;
using VRage.ModAPI;
using VRage.Game.ModAPI.Ingame;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Common.ObjectBuilders.Definitions;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Entities.Debris;
using Sandbox.Game.EntityComponents;
using Sandbox.Game.World;
using Sandbox.Graphics.GUI;
using Sandbox.Common.ObjectBuilders;
using Sandbox.Definitions;
using Sandbox.ModAPI;
using Sandbox.ModAPI.Ingame;
using VRage;
using VRage.Game.Components;
using VRage.Game.Entity.UseObject;
using VRage.ObjectBuilders;

namespace OreScope
{
    internal sealed partial class Autopilot : IDisposable
    {
        /// <summary>
        /// Returns a block's bounds in grid-local metres, so callers can pair it with the grid's
        /// world matrix to get an oriented box.
        /// </summary>
        private static BoundingBoxD PrinterBlockBounds(MySlimBlock block,MyCubeGrid owner){
            // A single-cell half-stairs block gets a tighter half-cell box from its orientation
            // instead of the full cell.
            if(block.Min==block.Max&&block.BlockDefinition.CubeDefinition?.CubeTopology==VRage.Game.MyCubeTopology.HalfStairs){
                block.Orientation.GetMatrix(out var matrix);
                return PrinterGeometry.HalfCellBounds(block.Position,owner.GridSize,matrix);
            }
            // Cell indices are block centres, so half a cell is added on each side; a 1x1x1 block
            // at (0,0,0) on a 2.5 m grid spans -1.25 to 1.25.
            return new BoundingBoxD((block.Min-Vector3D.One*.5)*owner.GridSize,(block.Max+Vector3D.One*.5)*owner.GridSize);
        }
        /// <summary>
        /// Checks a straight move of the projector from 'from' to 'to'. live shifts the tug from
        /// where it is now to the start point, and each own block is swept along travel by
        /// DockingGeometry.SweptBlock. The broad-phase envelope is the shifted world AABB joined
        /// with its moved copy, inflated by 0.2 m.
        /// </summary>
        private bool PrinterSweepClear(Vector3D from,Vector3D to){weldClearanceReason="";var live=from-printerProjector.PositionComp.GetPosition();var travel=to-from;var own=grid.GetBlocks().Select(b=>DockingGeometry.SweptBlock(PrinterBlockBounds(b,grid),grid.WorldMatrix,travel)).ToArray();var rough=grid.PositionComp.WorldAABB;rough.Min+=live;rough.Max+=live;var envelope=new BoundingBoxD(Vector3D.Min(rough.Min,rough.Min+travel),Vector3D.Max(rough.Max,rough.Max+travel));envelope.Inflate(.2);
            foreach(var entity in MyEntities.GetEntities()){if(entity.Closed||entity==grid||entity is MyPlanet)continue;if(entity is MyCubeGrid other){
                // Grids without physics, grids physically linked to the tug, and grids outside the
                // envelope are skipped. Only blocks whose box meets the envelope are kept as
                // oriented boxes.
                if(other.Physics==null||grid.IsConnectedTo(other,GridLinkTypeEnum.Physical)||!envelope.Intersects(other.PositionComp.WorldAABB))continue;var blocks=other.GetBlocks().Where(b=>envelope.Intersects(DockBlockBox(b,other))).Select(b=>(B:b,O:new MyOrientedBoundingBoxD(PrinterBlockBounds(b,other),other.WorldMatrix))).ToArray();
                // Each swept box gets a 0.1 m margin. A bounding-sphere distance test rejects far
                // pairs cheaply before the oriented-box test, and the first hit returns false with
                // the grid, block and cell named.
                foreach(var moving in own){var box=moving;box.Center+=live;box.HalfExtent+=new Vector3D(.1);var sphere=new BoundingSphereD(box.Center,box.HalfExtent.Length());foreach(var block in blocks){var data=block.O;if(Vector3D.DistanceSquared(box.Center,data.Center)>Math.Pow(sphere.Radius+data.HalfExtent.Length(),2))continue;if(box.Intersects(ref data)){weldClearanceReason=other.DisplayName+" / "+block.B.BlockDefinition.DisplayNameText+" "+block.B.Position;return false;}}}
            }else if(entity is MyVoxelMap voxel&&voxel.RootVoxel==voxel&&envelope.Intersects(voxel.PositionComp.WorldAABB)){weldClearanceReason="астероид";return false;}}
            return true;
        }
        /// <summary>
        /// The radius is half the local AABB diagonal, plus the distance from that box's centre to
        /// the projector, plus 1 m. For half extents (3,4,0) and a projector 2 m off centre, that
        /// gives 5+2+1 = 8 m.
        /// </summary>
        private double PrinterRotationRadius(){var local=grid.PositionComp.LocalAABB;var live=Vector3D.Transform(printerProjector.PositionComp.GetPosition(),MatrixD.Invert(grid.WorldMatrix));return local.HalfExtents.Length()+Vector3D.Distance(local.Center,live)+1;}
        private bool PrinterTurnClear(Vector3D center){
            // The check is coarse: any block box of another grid touching this sphere blocks the
            // turn.
            var radius=PrinterRotationRadius();var envelope=new BoundingSphereD(center,radius);
            foreach(var entity in MyEntities.GetEntities()){if(entity.Closed||entity==grid||entity is MyPlanet)continue;if(entity is MyCubeGrid other){
                if(other.Physics==null||grid.IsConnectedTo(other,GridLinkTypeEnum.Physical)||!envelope.Intersects(other.PositionComp.WorldAABB))continue;foreach(var block in other.GetBlocks())if(envelope.Intersects(DockBlockBox(block,other))){weldClearanceReason=other.DisplayName+" / "+block.BlockDefinition.DisplayNameText;return false;}
            }else if(entity is MyVoxelMap voxel&&voxel.RootVoxel==voxel&&envelope.Intersects(voxel.PositionComp.WorldAABB)){weldClearanceReason="астероид";return false;}}
            return true;
        }
        private void PrinterStartApproach(bool localOnly){
            // Clears state from any earlier approach and keeps the target orientation in
            // printerApproachHome before printerHome is overwritten below.
            printerApproachPath.Clear();printerNativeBraking=false;printerBrakeResponseAt=DateTime.MinValue;printerApproachHome=printerHome;printerTraceRows=0;printerTraceAt=DateTime.MinValue;
            try{File.WriteAllText(Path.Combine(Files.Folder,"printer-flight-trace.jsonl"),"");}catch{}
            // Splits the projector offset into a distance along the axis and a sideways distance.
            // Starting points more than 5 km from the origin are refused.
            var projector=printerProjector.PositionComp.GetPosition();if(Vector3D.Distance(projector,printerOrigin)>5000)throw new Exception("Для автоподлёта подведите буксир ближе 5 км к стенке");var offset=projector-printerOrigin;var along=Vector3D.Dot(offset,printerAxis);var lateral=(offset-printerAxis*along).Length();
            if(PrinterRules.NearAlignment(along,lateral)){
                // The in-place turn is tried first; printerHome is set back to the target
                // orientation for the turn stage.
                if(PrinterLocalTurnClear(projector)){printerHome=printerApproachHome;PrinterApproachStage("LOCAL_TURN",projector);return;}
                // turnReason is saved because the sweep check below overwrites
                // weldClearanceReason. Negative axial offsets are clamped to the origin.
                var turnReason=weldClearanceReason;var aligned=printerOrigin+printerAxis*Math.Max(0,along);
                if(!PrinterSweepClear(projector,aligned))throw new Exception("Поворот на месте перекрыт: "+turnReason+"; боковое смещение тоже перекрыто: "+weldClearanceReason);
                // For the side shift, printerHome holds the current orientation so the tug
                // translates without turning; the turn is checked at the shifted point.
                if(!PrinterLocalTurnClear(aligned))throw new Exception("Поворот на месте перекрыт: "+weldClearanceReason);printerHome=pilot.WorldMatrix;PrinterApproachStage("LOCAL_SIDE",aligned);return;
            }
            // In local-only mode, a tug that is not near alignment is rejected instead of being
            // given the long approach.
            if(localOnly)throw new Exception("Для местного выравнивания: до 20 м по оси и до 2,5 м сбоку. Сейчас по оси "+along.ToString("N1")+" м, сбоку "+(offset-printerAxis*along).Length().ToString("N1")+" м. Дальний подлёт запускается отдельной кнопкой");
            var radius=PrinterRotationRadius();var outsideChosen=false;
            // Three standoff distances are tried, nearest first. For radius 8 they are
            // max(30,26)=30, max(60,34)=60 and max(120,42)=120 m. A standoff point is skipped when
            // the turn sphere there is blocked.
            foreach(var distance in new[]{Math.Max(30,radius*2+10),Math.Max(60,radius*3+10),Math.Max(120,radius*4+10)}){var outside=printerOrigin+printerAxis*distance;if(!PrinterTurnClear(outside))continue;
                // A route is accepted only if every leg, chained from the current position, sweeps
                // clear. The first clear route is queued.
                foreach(var route in PrinterGeometry.ApproachRoutes(projector,printerOrigin,printerAxis,outside)){var from=projector;var clear=true;foreach(var point in route){if(!PrinterSweepClear(from,point)){clear=false;break;}from=point;}
                    if(clear){foreach(var point in route)printerApproachPath.Enqueue(point);outsideChosen=true;break;}}
                if(outsideChosen)break;
            }
            if(!outsideChosen)throw new Exception("Нет свободного подлёта к выходной стороне стенки: "+weldClearanceReason);
            // The tug keeps its current orientation while flying the waypoints; the first waypoint
            // is taken at once.
            printerHome=pilot.WorldMatrix;PrinterApproachStage("APPROACH",printerApproachPath.Dequeue());
        }
        private void PrinterApproachStage(string stage,Vector3D target){
            // printerBest starts as the distance to the target, and the receding timer is reset.
            PrinterBeginStage(stage);printerTarget=target;printerBest=Vector3D.Distance(printerProjector.PositionComp.GetPosition(),target);printerRecedingAt=DateTime.MinValue;
            // Turn stages add the angular error as a scaled margin, with FrameError treated as
            // radians: a 30° error adds 3.
            if(stage.EndsWith("TURN"))printerBest+=FrameError(pilot.WorldMatrix,printerHome)*180/Math.PI*.1;
            // Invariant culture and "R" keep dots as decimal separators, so the colon-delimited
            // GPS string stays parseable.
            Printer.TargetGps=string.Format(System.Globalization.CultureInfo.InvariantCulture,"GPS:Принтер подлёт:{0:R}:{1:R}:{2:R}:",target.X,target.Y,target.Z);
        }
        private void PrinterApproachSafety(){
            var projector=printerProjector.PositionComp.GetPosition();var toTarget=Vector3D.Distance(projector,printerTarget);Printer.ToPoint=toTarget;
            // In translation stages, more than 4 m/s aborts. progress is the velocity component
            // pointing away from the target. More than 3 m beyond printerBest while receding
            // faster than 0.3 m/s for over 1.5 s aborts; otherwise the timer resets.
            if(PrinterApproaching&&!printerStage.EndsWith("TURN")){var velocities=pilot.GetShipVelocities();if(velocities.LinearVelocity.Length()>4)throw new Exception("Скорость автоподлёта превысила 4 м/с; торможение");var progress=toTarget>1e-6?Vector3D.Dot(velocities.LinearVelocity,projector-printerTarget)/toTarget:0;if(toTarget>printerBest+3&&progress>.3){if(printerRecedingAt==DateTime.MinValue)printerRecedingAt=DateTime.UtcNow;if(DateTime.UtcNow-printerRecedingAt>TimeSpan.FromSeconds(1.5))throw new Exception("Буксир удаляется от цели: до точки "+toTarget.ToString("N1")+" м; торможение");}else printerRecedingAt=DateTime.MinValue;}
            // Clearance is re-checked against the live position on every call, using the test that
            // matches the stage.
            if(printerStage=="LOCAL_TURN"){if(!PrinterLocalTurnClear(projector))throw new Exception("Местный поворот перекрыт: "+weldClearanceReason);}
            else if(printerStage=="APPROACH_TURN"){if(!PrinterTurnClear(projector))throw new Exception("Разворот буксира перекрыт: "+weldClearanceReason);}
            else if(!PrinterSweepClear(projector,printerTarget))throw new Exception("Подлёт перекрыт: "+weldClearanceReason);
        }
        private bool PrinterLocalTurnClear(Vector3D center){
            // Samples the turn from the current orientation to printerApproachHome around center
            // and tests each pose against nearby blocks.
            var angle=PrinterGeometry.RotationAngle(pilot.WorldMatrix,printerApproachHome);var radius=PrinterRotationRadius();
            var envelope=new BoundingSphereD(center,radius+.15);var local=Vector3D.Transform(printerProjector.PositionComp.GetPosition(),MatrixD.Invert(grid.WorldMatrix));
            // Steps keep the arc swept at the radius at 0.4 m or less per step. For π/2 at 8 m
            // that is ceil(12.57/0.4) = 32 steps, clamped to 1..256.
            var steps=(int)Math.Clamp(Math.Ceiling(angle*radius/.4),1,256);
            var poses=new MatrixD[steps+1];
            for(var i=0;i<=steps;i++)poses[i]=PrinterGeometry.TurnPose(grid.WorldMatrix,pilot.WorldMatrix,printerApproachHome,local,center,i/(double)steps);
            // RotationMargin, from the radius and half a step's angle, inflates each box so the
            // gaps between samples are covered.
            var margin=PrinterGeometry.RotationMargin(radius,angle/(2*steps));var own=grid.GetBlocks().Select(b=>PrinterBlockBounds(b,grid)).ToArray();
            foreach(var entity in MyEntities.GetEntities()){if(entity.Closed||entity==grid||entity is MyPlanet)continue;if(entity is MyCubeGrid other){
                if(other.Physics==null||grid.IsConnectedTo(other,GridLinkTypeEnum.Physical)||!envelope.Intersects(other.PositionComp.WorldAABB))continue;
                var blocks=other.GetBlocks().Select(b=>(B:b,Box:DockBlockBox(b,other))).Where(b=>envelope.Intersects(b.Box)).Select(b=>(b.B,b.Box,O:new MyOrientedBoundingBoxD(PrinterBlockBounds(b.B,other),other.WorldMatrix))).ToArray();
                // Each own block's local box is placed at every sampled pose. A sphere-versus-AABB
                // test comes before the oriented-box test.
                foreach(var pose in poses)foreach(var part in own){var moving=new MyOrientedBoundingBoxD(part,pose);moving.HalfExtent+=new Vector3D(margin);var mover=new BoundingSphereD(moving.Center,moving.HalfExtent.Length());foreach(var block in blocks){if(!mover.Intersects(block.Box))continue;var data=block.O;if(moving.Intersects(ref data)){weldClearanceReason=other.DisplayName+" / "+block.B.BlockDefinition.DisplayNameText+" "+block.B.Position+" (поворот "+(angle*180/Math.PI).ToString("N1")+"°)";return false;}}}
            }else if(entity is MyVoxelMap voxel&&voxel.RootVoxel==voxel&&envelope.Intersects(voxel.PositionComp.WorldAABB)){weldClearanceReason="астероид";return false;}}
            return true;
        }
        /// <summary>
        /// Braking engages above 0.08 m/s when the target lies inside the stopping distance, when
        /// speed exceeds the maximum by 0.15, or when velocity opposes the error.
        /// </summary>
        private bool PrinterNativeBrake(Vector3D error,Vector3D velocity,double braking,double maximum){
            var speed=velocity.Length();var distance=error.Length();var stopping=PrinterGeometry.BrakeDistance(speed,braking);
            if(!printerNativeBraking&&speed>.08&&(distance<stopping||speed>maximum+.15||Vector3D.Dot(error,velocity)<0)){printerNativeBraking=true;printerBrakeResponseAt=DateTime.UtcNow;printerBrakeBestSpeed=speed;}
            if(!printerNativeBraking)return false;
            // Only a speed drop of more than 0.005 m/s counts as a response and restarts the 1.5 s
            // timer. If speed stays above 0.05 m/s without such a drop, the approach aborts.
            if(speed<printerBrakeBestSpeed-.005){printerBrakeBestSpeed=speed;printerBrakeResponseAt=DateTime.UtcNow;}
            if(speed>.05&&DateTime.UtcNow-printerBrakeResponseAt>TimeSpan.FromSeconds(1.5))throw new Exception("Нет реакции на торможение: скорость "+speed.ToString("N2")+" м/с. Подлёт остановлен; проверьте управление кораблём");
            var brakeForce=PrinterGeometry.BrakeAcceleration(velocity,braking)*Printer.Mass;PrinterApplyForce(brakeForce);pilot.DampenersOverride=true;PrinterTrace(error,velocity,brakeForce);
            // Braking releases below 0.025 m/s. The method returns true only while braking stays
            // engaged.
            if(speed<.025){printerNativeBraking=false;return false;}
            return true;
        }
        private void PrinterTrace(Vector3D error,Vector3D velocity,Vector3D force){
            // Writes at most one row every 500 ms and 2000 rows per approach; the file was emptied
            // at start.
            if(DateTime.UtcNow<printerTraceAt||printerTraceRows>=2000)return;
            printerTraceAt=DateTime.UtcNow.AddMilliseconds(500);printerTraceRows++;
            static double[] Axes(Vector3D v)=>new[]{v.X,v.Y,v.Z};
            try{var row=new{Time=DateTime.UtcNow,Stage=printerStage,Target=Axes(printerTarget),Projector=Axes(printerProjector.PositionComp.GetPosition()),Error=Axes(error),Velocity=Axes(velocity),Spin=Axes(pilot.GetShipVelocities().AngularVelocity),Angle=Printer.Angle,Front=Axes(pilot.WorldMatrix.Forward),PlanetUp=Axes(pilot.WorldMatrix.Up),InitialFront=Axes(printerHome.Forward),InitialUp=Axes(printerHome.Up),Autopilot=grid.GridSystems.GyroSystem.AutopilotEnabled,
                Gyros=gyros.Select(g=>new{Id=g.EntityId,Override=g.GyroOverride,g.GyroPower,On=g.IsWorking,Set=new[]{g.Pitch,g.Yaw,g.Roll},Command=printerGyroCommands.TryGetValue(g.EntityId,out var saved)?Axes(saved.Direction):null,Newton=(g as MyGyro)?.MaxGyroForce??0}).ToArray(),
                Correction=Axes(force/Printer.Mass),Mass=Printer.Mass,Brake=printerNativeBraking,Dampeners=pilot.DampenersOverride,
                Thrust=thrusters.Select(t=>new{Id=t.EntityId,t.ThrustOverridePercentage,Force=t.CurrentThrust,t.MaxEffectiveThrust,On=t.IsWorking}).ToArray()};
                // Each row is a JSON line; write or serialization failures are swallowed so
                // tracing cannot stop the flight.
                File.AppendAllText(Path.Combine(Files.Folder,"printer-flight-trace.jsonl"),JsonSerializer.Serialize(row)+Environment.NewLine);
            }catch{}
        }
        /// <summary>
        /// Stage order: LOCAL_SIDE, LOCAL_TURN, LOCAL_ENTER, then ALIGN; or APPROACH (one stage per
        /// waypoint), APPROACH_TURN, APPROACH_ENTER, then ALIGN.
        /// </summary>
        private void PrinterAdvanceApproach(){
            if(printerStage=="LOCAL_SIDE"){printerHome=printerApproachHome;PrinterApproachStage("LOCAL_TURN",printerProjector.PositionComp.GetPosition());return;}
            // After the turn, the straight move to the origin is checked before it is committed.
            if(printerStage=="LOCAL_TURN"){if(!PrinterSweepClear(printerProjector.PositionComp.GetPosition(),printerOrigin))throw new Exception("Прямое выравнивание перекрыто: "+weldClearanceReason);PrinterApproachStage("LOCAL_ENTER",printerOrigin);return;}
            if(printerStage=="LOCAL_ENTER"){PrinterBeginStage("ALIGN");return;}
            // When the waypoints run out, the tug turns in place to the target orientation,
            // provided the turn sphere is clear.
            if(printerStage=="APPROACH"){if(printerApproachPath.Count>0){PrinterApproachStage("APPROACH",printerApproachPath.Dequeue());return;}if(!PrinterTurnClear(printerProjector.PositionComp.GetPosition()))throw new Exception("Нет места для разворота: "+weldClearanceReason);printerHome=printerApproachHome;PrinterApproachStage("APPROACH_TURN",printerProjector.PositionComp.GetPosition());return;}
            // The entry target is 10 m out along the axis, not the origin itself.
            if(printerStage=="APPROACH_TURN"){if(!PrinterSweepClear(printerProjector.PositionComp.GetPosition(),printerOrigin))throw new Exception("Вход в коридор перекрыт корпусом буксира: "+weldClearanceReason);PrinterApproachStage("APPROACH_ENTER",printerOrigin+printerAxis*10);return;}
            // Any other stage, APPROACH_ENTER included, goes to ALIGN.
            PrinterBeginStage("ALIGN");
        }
    }
}
