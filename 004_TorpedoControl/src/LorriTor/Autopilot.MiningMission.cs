/*
 * Runs a mining flight from start to finish: it backs the ship out of its base along a saved
 * docking corridor, then scans the asteroid's voxel storage chunk by chunk to find the next
 * target. From that target it sets the entry point for the next pass, and it can end the mission
 * or start base service. MiningDepartureUpdate runs once per tick with the ship's position and
 * velocity; when the corridor exit is reached it starts mining or restarts the current command.
 * During a mission the storage RangeChanged event raises a version counter and a timestamp, and
 * the scan restarts once changes have stopped for a second. Each later pass must lower the
 * remaining target volume, otherwise the mission ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Sandbox.Definitions;
using Sandbox.ModAPI;
using MyShipConnectorStatus = Sandbox.ModAPI.Ingame.MyShipConnectorStatus;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.GameSystems;
using Sandbox.Game.World;
using SpaceEngineers.Game.ModAPI;
using VRage.Game;
using VRage.Voxels;
using VRageMath;
using VRage.Game.ModAPI;
using VRage.Game.ModAPI.Ingame;

namespace LorriTor
{
	internal sealed partial class Autopilot : IDisposable
	{
		/// <summary>
		/// Works in two phases. Until departureReleased is set, it holds thrust at zero with
		/// dampeners on and waits for the ship to come free. After release it steers down the
		/// corridor, and any new attachment stops the autopilot.
		/// </summary>
		void MiningDepartureUpdate(Vector3D position, Vector3D velocity)
		{
			if (dockShipConnector == null || dockShipConnector.Closed || !dockShipConnector.IsFunctional || !dockShipConnector.HasPlayerAccess(MySession.Static.LocalPlayerId)) { Stop("Вылет отменён: коннектор корабля недоступен"); return; }
			// Compares the block count with the snapshot in the plan, so adding or removing any
			// block cancels departure.
			if (grid.GetBlocks().Count != dockPlan.ShipBlocks) { Stop("Вылет отменён: конструкция корабля изменилась"); return; }
			bool attached=HasDockAttachment();
			if(!departureReleased)
			{
				foreach(IMyThrust thruster in thrusters.Where(t=>!t.Closed)) FlightActuation.Set(thruster,"ThrustOverridePercentage",0,v=>thruster.ThrustOverridePercentage=v);
				modifiedThrust=true;FlightActuation.Set(pilot,"DampenersOverride",true,v=>pilot.DampenersOverride=v);
				if(attached)
				{
					departureClearSince=DateTime.MinValue;
					// Gives up if the ship is still attached 10 s after departureAt.
					if(DateTime.UtcNow-departureAt>TimeSpan.FromSeconds(10))Stop("Не удалось отсоединить корабль от базы: проверьте коннектор и шасси");
					return;
				}
				if(departureClearSince==DateTime.MinValue)departureClearSince=DateTime.UtcNow;
				if(DateTime.UtcNow-departureClearSince<TimeSpan.FromMilliseconds(500))return;
				// Setting nextDockCheck to MinValue forces a corridor check on the first released
				// tick.
				departureReleased=true;modifiedThrust=true;nextDockCheck=DateTime.MinValue;
			}
			else if(attached) { Stop("Вылет остановлен: корабль снова соединён с другим гридом"); return; }
			// This 5-minute limit counts from departureAt, so it also covers the time spent
			// waiting to detach.
			if(DateTime.UtcNow-departureAt>TimeSpan.FromMinutes(5)){Stop("Превышено время выхода из стыковочного коридора");return;}
			// The base connector must still be within 0.1 m of the position recorded in the plan.
			if(dockBaseConnector==null||dockBaseConnector.Closed||Vector3D.Distance(dockBaseConnector.GetPosition(),DockingGeometry.Vector(dockPlan.BasePosition))>0.1){Stop("База изменилась во время вылета");return;}
			if(DateTime.UtcNow>=nextDockCheck)
			{
				// Corridor and base-size checks run at most once every 200 ms.
				nextDockCheck=DateTime.UtcNow.AddMilliseconds(200);
				if(dockBaseGrid.GetBlocks().Count!=dockPlan.BaseBlocks||!DockCorridorClear(velocity)){Stop("Вылет остановлен: база изменилась или препятствие — "+dockObstacle);return;}
			}
			var forward=DockingGeometry.Vector(dockPlan.PilotForward);var up=DockingGeometry.Vector(dockPlan.PilotUp);
			// Takes the worse of the forward and up alignment errors; above 0.01, or with no
			// working gyro, departure stops.
			double error=Math.Max(DockingGeometry.AlignmentError(pilot.WorldMatrix.Forward,forward),DockingGeometry.AlignmentError(pilot.WorldMatrix.Up,up));
			if(error>.01||!gyros.Any(g=>!g.Closed&&g.IsWorking&&g.Enabled)){Stop("Ориентация потеряна при вылете с базы");return;}
			var turnRate=DirectNavigation.FrameTurnRate(Vector3D.Normalize(pilot.WorldMatrix.Forward),Vector3D.Normalize(pilot.WorldMatrix.Up),forward,up);controllingGyros=true;
			// Turns the world-space turn rate into each gyro's own axes with the transpose of its
			// world matrix, then writes the negated components as pitch, yaw and roll.
			foreach(IMyGyro g in gyros.Where(g=>!g.Closed&&g.IsWorking&&g.Enabled)){var local=Vector3D.TransformNormal(turnRate,MatrixD.Transpose(g.WorldMatrix));FlightActuation.Set(g,"GyroOverride",true,v=>g.GyroOverride=v);FlightActuation.Set(g,"Pitch",(float)-local.X,v=>g.Pitch=v);FlightActuation.Set(g,"Yaw",(float)-local.Y,v=>g.Yaw=v);FlightActuation.Set(g,"Roll",(float)-local.Z,v=>g.Roll=v);}
			// station is how far the ship has moved along the outward axis from the planned pilot
			// position, and transverse is its sideways offset. For example, relative (0.2, 0, 3)
			// with outward +Z gives station 3 and a transverse length of 0.2.
			var outward=DockingGeometry.Vector(dockPlan.Outward);var relative=position-DockingGeometry.Vector(dockPlan.PilotPosition);double station=Vector3D.Dot(relative,outward);var transverse=relative-outward*station;
			if(station<-.3||transverse.Length()>.5){Stop("Отклонение от коридора вылета");return;}
			double distance=Vector3D.Dot(destination-position,outward);double brake=AvailableAcceleration(-outward,pilot.CalculateShipMass().PhysicalMass);if(brake<.01){Stop("Недостаточно тормозной тяги при вылете");return;}
			// Cruise speed stays zero until alignment error is below 0.003 and the sideways offset
			// is below 0.1 m. After that it is the smallest of the departure profile, the
			// commanded speed and the grid's maximum speed.
			double cruise=error<.003&&transverse.Length()<.1?Math.Min(DockingGeometry.DepartureSpeed(station,distance,brake),Math.Min(command.Speed,MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum))):0;
			// Applies a proportional command of 1.5 × the along-axis speed error plus a sideways
			// correction. ApplyDirectForce can stop the autopilot, so Status.Active is checked
			// before the status is updated.
			double along=Vector3D.Dot(velocity,outward);ApplyDirectForce(outward*((cruise-along)*1.5)+DockingGeometry.AlignmentAcceleration(-transverse,velocity-outward*along));if(!Status.Active)return;
			Status.Distance=Math.Max(0,distance);Status.PlannedSpeed=cruise;Status.State="Выход из стыковочного коридора перед полётом";
			// Exit is complete within ±0.5 m of the destination along the axis, under 0.1 m
			// sideways and under 0.2 m/s. For other modes the command is copied before Stop and
			// restarted with Start(next,true).
			if(distance<.5&&distance>-.5&&transverse.Length()<.1&&velocity.Length()<.2){CleanupDocking();ReleaseGyros();if(command.Mode==AutopilotMode.Mining)StartMining();else{var next=command;Stop("Выход с базы завершён");Start(next,true);}}
		}

		/// <summary>
		/// Puts back the saved connector Enabled value only while departingBase is set, ignores any
		/// exception, and clears both departure flags.
		/// </summary>
		void CleanupMiningDeparture(){if(departingBase&&dockShipConnector!=null){try{if(!dockShipConnector.Closed)FlightActuation.Set(dockShipConnector,"Enabled",departureConnectorEnabled,v=>dockShipConnector.Enabled=v);}catch{}}departingBase=departureReleased=false;}
		/// <summary>
		/// Returns true if any connector is connected, any landing gear is locked, or a physically
		/// linked grid is static or not mechanically linked. Grids joined through mechanical links
		/// such as rotors count as part of the ship. A null grid also counts as attached.
		/// </summary>
		bool HasDockAttachment()
		{
			if(grid==null)return true;
			if(grid.GetFatBlocks().OfType<IMyShipConnector>().Any(c=>c.Status==MyShipConnectorStatus.Connected)||grid.GetFatBlocks().OfType<IMyLandingGear>().Any(g=>g.IsLocked))return true;
			List<MyCubeGrid>physical=new List<MyCubeGrid>();grid.GetConnectedGrids(GridLinkTypeEnum.Physical,physical);List<MyCubeGrid>mechanical=new List<MyCubeGrid>();grid.GetConnectedGrids(GridLinkTypeEnum.Mechanical,mechanical);
			return physical.Any(g=>g!=grid&&(g.IsStatic||!mechanical.Contains(g)));
		}
		void BeginMiningMission(IReadOnlyList<DrillCircle> circles)
		{
			// The aim circle is the one closest to the drill axis, with the smallest X²+Y².
			missionForward=miningDirection;missionUp=miningUp;missionRight=miningRight;missionAim=circles.OrderBy(c=>c.X*c.X+c.Y*c.Y).First();Array.Clear(missionMaterials,0,missionMaterials.Length);
			// The mask is indexed by voxel material index. WholeAsteroid marks every material;
			// otherwise each material's mined ore is matched against the filter, and a null filter
			// is treated as an empty string.
			foreach(MyVoxelMaterialDefinition m in MyDefinitionManager.Static.GetVoxelMaterialDefinitions())missionMaterials[(int)m.Index]=command.MiningTarget==MiningTargetMode.WholeAsteroid||OreRules.Matches(new OreInfo{Ore=m.MinedOre},command.MiningOreFilter??"");
			// Clamps the scan box to the storage; missionMax is inclusive.
			missionMin=Vector3I.Max(Vector3I.Zero,miningMap.StorageMin);missionMax=Vector3I.Min(miningMap.Storage.Size,miningMap.StorageMax)-Vector3I.One;Vector3I span=missionMax-missionMin+Vector3I.One;
			// Counts 16-voxel chunks per axis, rounded up: a 100×40×16 span gives 7×3×1 = 21
			// chunks. The long arithmetic keeps the product from overflowing before it is compared
			// with the 524288 limit.
			missionChunks=((span.X+15L)/16L)*((span.Y+15L)/16L)*((span.Z+15L)/16L);if(span.X<=0||span.Y<=0||span.Z<=0||missionChunks>524288)throw new Exception("Размер астероида превышает лимит точного сканирования добычи");
			// missionPreviousUnits = -1 means no pass has been measured yet.
			missionPreviousUnits=-1;missionVersion=0;missionDirtyTicks=0;miningMap.Storage.RangeChanged+=MiningMissionChanged;missionSubscribed=true;Status.MultiPassMiningSupported=true;Status.MiningPasses=miningCyclePasses;BeginMiningMissionScan();
		}
		/// <summary>
		/// Uses Interlocked so the scan step, which reads with Volatile and Interlocked, sees the
		/// updated version and timestamp.
		/// </summary>
		void MiningMissionChanged(Vector3I min,Vector3I max,MyStorageDataTypeFlags flags){Interlocked.Increment(ref missionVersion);Interlocked.Exchange(ref missionDirtyTicks,DateTime.UtcNow.Ticks);}
		void BeginMiningMissionScan()
		{
			// Records the version at scan start; a later mismatch means the storage changed during
			// the scan.
			miningStage=MiningStage.Scanning;miningNextPass=false;missionCursor=missionMin;missionDone=missionUnits=0;missionFound=false;missionBest=double.PositiveInfinity;missionScanVersion=Volatile.Read(ref missionVersion);
			missionScanOrigin=Vector3D.Transform(pilot.GetPosition(),MatrixD.Invert(miningMap.WorldMatrix))+miningMap.SizeInMetresHalf+miningMap.StorageMin;
			Status.MiningMissionState="Проверка оставшейся породы по LOD0";Status.PlannedSpeed=0;
		}
		void MiningMissionScanStep()
		{
			if(missionScanVersion!=Volatile.Read(ref missionVersion))
			{
				Status.State="Автобурение: ожидание обновления породы перед точным сканированием";DateTime now=DateTime.UtcNow;
				// Waits until no change has arrived for a full second, then rescans from
				// missionMin.
				if(now.Ticks-Interlocked.Read(ref missionDirtyTicks)<TimeSpan.FromSeconds(1).Ticks)return;
				BeginMiningMissionScan();
			}
			long start=Stopwatch.GetTimestamp();int slices=0;
			// Each call handles at most 64 chunks and stops after about 2 ms, spreading the scan
			// over ticks.
			while(missionDone<missionChunks&&slices++<64&&Stopwatch.GetElapsedTime(start).TotalMilliseconds<2)
			{
				Vector3I end=VoxelAnalysis.End(missionCursor,missionMax);Vector3I size=end-missionCursor+Vector3I.One;missionData.Resize(missionCursor,end);
				bool read=false;
				miningMap.Storage.PinAndExecute(()=>
				{
					miningMap.Storage.ReadRange(missionData,MyStorageDataTypeFlags.Content,0,missionCursor,end);
					bool hasMaterial=false;
					for(int linear=0;linear<missionData.SizeLinear;linear++)if(missionData.Content(linear)>0){hasMaterial=true;break;}
					// Material data is read only for vein mining, and only for chunks that hold
					// some content.
					if(hasMaterial&&command.MiningTarget==MiningTargetMode.Veins)miningMap.Storage.ReadRange(missionData,MyStorageDataTypeFlags.Material,0,missionCursor,end);
					read=true;
				});
				// If the pinned action did not run, the call returns and retries the same chunk
				// next time. missionFound ORs the result from every chunk, while units, best
				// distance and target voxel build up by ref.
				if(!read)return;missionFound|=VoxelAnalysis.SelectMiningTarget(missionData,size,missionCursor,missionScanOrigin,command.MiningTarget==MiningTargetMode.WholeAsteroid,missionMaterials,ref missionUnits,ref missionBest,ref missionTargetVoxel);missionDone++;missionCursor=VoxelAnalysis.Next(missionCursor,missionMin,missionMax);
			}
			// Content units are divided by 255 to report the remaining volume in cubic metres.
			Status.MiningRemainingVolume=missionUnits/255.0;Status.State="Автобурение: точный поиск "+(command.MiningTarget==MiningTargetMode.Veins?"жил":"породы")+" • "+(missionDone*100.0/missionChunks).ToString("N0")+"% • проходов: "+Status.MiningPasses;
			if(missionDone<missionChunks||missionScanVersion!=Volatile.Read(ref missionVersion))return;
			if(!missionFound){FinishMiningMission(command.MiningTarget==MiningTargetMode.Veins?"Выбранная руда в астероиде больше не обнаружена (LOD0)":"Астероид разобран: порода больше не обнаружена (LOD0)");return;}
			// Stops when a pass did not lower the unit count; the first pass skips this check
			// because of the -1.
			if(missionPreviousUnits>=0&&missionUnits>=missionPreviousUnits){FinishMiningMission("Работа остановлена: предыдущий проход не уменьшил объём выбранной породы; проверьте буры и доступность жилы");return;}
			missionPreviousUnits=missionUnits;
			// Adds 0.5 to reach the voxel centre, then maps it back to world space.
			missionTarget=Vector3D.Transform(missionTargetVoxel+Vector3D.One*.5-(Vector3D)miningMap.StorageMin-miningMap.SizeInMetresHalf,miningMap.WorldMatrix);miningDirection=missionForward;miningUp=missionUp;miningRight=missionRight;
			// The margin is the asteroid's half-diagonal plus the grid radius plus 60 m, and is
			// added along the mining direction from the asteroid centre, so the entry point lies
			// outside the asteroid.
			double radius=miningMap.PositionComp.WorldAABB.HalfExtents.Length()+grid.PositionComp.WorldVolume.Radius+60;Vector3D center=miningMap.PositionComp.WorldAABB.Center;double along=Vector3D.Dot(missionTarget-center,miningDirection)+radius;
			// Veins stop at far, past the target plus the rear offset and 10 m; other modes go at
			// least MiningDistance.
			miningEntry=MiningGeometry.PassEntry(missionTarget,miningDirection,miningRight,miningUp,missionAim,along);double far=along+Math.Abs(miningRear)+10;miningLimit=command.MiningTarget==MiningTargetMode.Veins?far:Math.Max(command.MiningDistance,far);
			miningStage=MiningStage.Approach;miningReturnReason="";miningClear=false;miningAirDistance=0;miningAlignmentReadyAt=miningBlockedAt=miningCargoAt=miningProbeAt=DateTime.MinValue;
			Status.MiningMissionState=(command.MiningTarget==MiningTargetMode.Veins?"Добыча жил":"Разбор астероида")+" • проход "+(Status.MiningPasses+1)+" • осталось "+Status.MiningRemainingVolume.ToString("N1")+" м³";Status.Total=Status.MiningPasses+1;Status.Visited=Status.MiningPasses;
			destination=miningEntry;Fly(destination,"Автобурение: подход к выбранной точке породы");
		}
		bool MiningMissionAimReady(Vector3D position,Vector3D forward,Vector3D up)
		{
			// Without an active mission target it returns true, so this check blocks nothing.
			// Otherwise the target must be ahead, and its offset from the aim circle must be under
			// half the circle's radius (r²×0.25).
			if(!missionSubscribed||!missionFound)return true;Vector3D right=Vector3D.Normalize(Vector3D.Cross(forward,up));Vector3D rel=missionTarget-position;
			double lateral=Vector3D.Dot(rel,right)-missionAim.X,vertical=Vector3D.Dot(rel,up)-missionAim.Y;
			return Vector3D.Dot(rel,forward)>0&&lateral*lateral+vertical*vertical<missionAim.Radius*missionAim.Radius*.25;
		}
		void FinishMiningMission(string reason)
		{
			miningResumeAfterDock=false;Status.MiningMissionState=reason;Status.Visited=Status.Total=Status.MiningPasses;
			if(command.DockAfterMining){CleanupMining();BeginDocking();Status.MiningMissionState=reason;}
			else Stop(reason);
		}
		void CleanupMiningMission()
		{
			if(missionSubscribed)try{if(miningMap?.Storage!=null)miningMap.Storage.RangeChanged-=MiningMissionChanged;}catch{}
			missionSubscribed=miningNextPass=false;
		}
		void BeginMiningService(bool resume)
		{
			// Single throws unless exactly one connector matches the saved id, and the next line
			// throws unless it is joined to the saved base connector, so service never starts on
			// the wrong base.
			DockProfile saved=LoadMiningDock();IMyShipConnector connector=grid.GetFatBlocks().OfType<IMyShipConnector>().Single(c=>c.EntityId==saved.ShipConnectorId);
			if(connector.Status!=MyShipConnectorStatus.Connected||connector.OtherConnector?.EntityId!=saved.BaseConnectorId)throw new Exception("Обслуживание требует соединения с сохранённой базой");
			CleanupMining();CleanupDocking();ReleaseGyros();foreach(IMyThrust thruster in thrusters.Where(t=>!t.Closed))FlightActuation.Set(thruster,"ThrustOverridePercentage",0,v=>thruster.ThrustOverridePercentage=v);
			modifiedThrust=true;FlightActuation.Set(pilot,"DampenersOverride",true,v=>pilot.DampenersOverride=v);
			serviceConnector=connector;serviceBaseConnector=saved.BaseConnectorId;miningServiceActive=true;miningServiceResume=resume;serviceUnloadCursor=0;nextService=serviceReadySince=DateTime.MinValue;servicePreviousOre=double.NaN;serviceUnloadProgress=DateTime.UtcNow;
			Status.Active=true;Status.Ship=grid.DisplayName;Status.Target=saved.Name;Status.PlannedSpeed=0;Status.State="База: зарядка, наполнение баков и выгрузка руды";
		}
	}
}
