/*
 * Publishes camera status for the game world and forwards a live camera request to the renderer.
 * `Tick` runs at most once every 250 ms. It rescans loaded grids for camera blocks at most every 2
 * s and pairs each camera with the newest flight on its grid. It writes a status with availability
 * and reasons, then reads "camera-request" and either hands `CameraRenderer` a `View` or clears
 * it. `CameraGridVisibility` gathers render IDs for a grid so the renderer can hide the camera's
 * own grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using VRage.Game.Entity;
using VRageMath;
namespace TorpedoControl{internal sealed class CameraFeed:IDisposable{CameraRenderer? renderer;string failure="",session="";MyCameraBlock[] cached=[];DateTime next,scanAt;
/// <summary>
/// A session change clears the selection, the recorded renderer failure and the cached cameras, and
/// forces an immediate rescan. Without a local character the cache is set to empty.
/// </summary>
public void Tick(string worldSession,IEnumerable<Flight> flights){if(DateTime.UtcNow<next)return;next=DateTime.UtcNow.AddMilliseconds(250);try{if(session!=worldSession){session=worldSession;renderer?.Select(null);failure="";cached=[];scanAt=DateTime.MinValue;}var player=MySession.Static;var status=new CameraStatus{Session=session,Utc=DateTime.UtcNow,Supported=true};if(DateTime.UtcNow>=scanAt){scanAt=DateTime.UtcNow.AddSeconds(2);cached=player?.LocalCharacter==null?[]:MyEntities.GetEntities().OfType<MyCubeGrid>().Where(g=>!g.Closed&&!g.MarkedForClose&&!g.IsPreview&&g.Physics!=null).SelectMany(g=>g.GetFatBlocks().OfType<MyCameraBlock>()).Where(c=>!c.Closed).ToArray();}
// Cached cameras can be closed between scans, so they are filtered again on every tick.
var cameras=player?.LocalCharacter==null?[]:cached.Where(c=>!c.Closed&&!c.MarkedForClose&&!c.CubeGrid.Closed).ToArray();
// Flights with `CameraGridId` 0 are dropped, and each grid keeps its highest `LaunchOrder`:
// flights 3 and 5 on one grid yield 5.
var flightsByGrid=flights.Where(f=>f.CameraGridId!=0).GroupBy(f=>f.CameraGridId).ToDictionary(g=>g.Key,g=>g.OrderByDescending(f=>f.LaunchOrder).First());
// The power/damage reason takes precedence over the access reason, and `Available` needs both
// checks to pass.
foreach(var c in cameras){flightsByGrid.TryGetValue(c.CubeGrid.EntityId,out var f);var working=c.IsWorking;var access=c.HasPlayerAccess(player!.LocalPlayerId);var available=working&&access;status.Cameras.Add(new CameraInfo{Id=c.EntityId,Name=c.CustomName.ToString(),Grid=c.CubeGrid.DisplayName,FlightId=f?.LaunchId??"",LaunchOrder=f?.LaunchOrder??0,Available=available,Reason=!working?"Нет питания или повреждена":!access?"Нет доступа":""});}
// A missing or unreadable request file is treated the same as no request.
CameraRequest? request=null;try{request=Files.Read<CameraRequest>("camera-request");}catch{}
var selected=request?.IsLive(session,DateTime.UtcNow)==true?cameras.FirstOrDefault(c=>c.EntityId==request.CameraId):null;
// The renderer is built at most once until a session change resets `failure`. A failed constructor
// records its message and never retries. Position is the translation of the inverted view matrix,
// which is the camera's world position, and 60° becomes about 1.047 radians.
if(selected!=null&&status.Cameras.Any(c=>c.Id==selected.EntityId&&c.Available&&c.FlightId==request!.FlightId)){if(renderer==null&&failure.Length==0){try{renderer=new();}catch(Exception e){failure=e.GetBaseException().Message;}}var view=selected.GetViewMatrix();renderer?.Select(new(request!,view,MatrixD.Invert(view).Translation,60f*(MathF.PI/180),Files.Folder,request!.HideOwnGrid?CameraGridVisibility.Collect(selected.CubeGrid):[]));status.Message=failure.Length>0?"Независимый рендер недоступен: "+failure:renderer!.Message;}
else{renderer?.Select(null);status.Message=request?.IsLive(session,DateTime.UtcNow)==true?"Камера недоступна: проверьте питание, доступ и загрузку грида":"Окно камеры выключено";}
// `Supported` reports false only when the renderer could not be constructed.
status.Supported=failure.Length==0;Files.Write("camera-status",status);}
catch(Exception e){renderer?.Select(null);try{Files.Write("camera-status",new CameraStatus{Session=session,Utc=DateTime.UtcNow,Message="Ошибка камеры: "+e.GetBaseException().Message});}catch{}}}
public void Dispose(){renderer?.Dispose();renderer=null;}}
/// <summary>
/// Render IDs equal to `uint.MaxValue` are skipped, and subparts are walked recursively, so nested
/// parts are included.
/// </summary>
internal static class CameraGridVisibility{static void Add(MyEntity entity,HashSet<uint> ids){if(entity.Render!=null)foreach(uint id in entity.Render.RenderObjectIDs)if(id!=uint.MaxValue)ids.Add(id);if(entity.Subparts!=null)foreach(var subpart in entity.Subparts.Values)Add(subpart,ids);}
public static uint[] Collect(MyCubeGrid grid){var ids=new HashSet<uint>();Add(grid,ids);foreach(MyCubeBlock block in grid.GetFatBlocks())Add(block,ids);return ids.ToArray();}
/// <summary>
/// Adding to the set before recursing stops shared or repeated actors from being visited twice.
/// </summary>
static void CollectActors(VRage.Render.Scene.MyActor actor,HashSet<VRage.Render.Scene.MyActor> actors){if(actor==null||actor.IsDestroyed||!actors.Add(actor))return;foreach(VRage.Render.Scene.IMyActor child in actor.Children)if(child is VRage.Render.Scene.MyActor nested)CollectActors(nested,actors);}
/// <summary>
/// IDs with no actor, or with a destroyed one, contribute nothing.
/// </summary>
public static IDisposable Hide(uint[] ids){var actors=new HashSet<VRage.Render.Scene.MyActor>();foreach(uint id in ids)CollectActors(VRage.Render.Scene.MyIDTracker<VRage.Render.Scene.MyActor>.FindByID(id),actors);return new VisibilityScope<VRage.Render.Scene.MyActor>(actors,a=>a.IsVisible,(a,visible)=>a.SetVisibility(visible));}}}
