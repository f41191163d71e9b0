/*
 * Renders a second scene view from a selected camera, then reads it back and saves it as a frame.
 * Construction installs Harmony patches. A postfix on the engine's camera setup captures the
 * game's own matrix, and a prefix before scene drawing calls `Render`. `Render` swaps in the
 * camera matrix, draws into a pooled texture with chosen render IDs hidden, and copies and scales
 * the pixels. It writes the frame on a background task and finally restores the captured matrix.
 * `Select` may be called from other code at any time and is read with volatile semantics.
 */
using System;using System.Collections.Generic;using System.Reflection;using System.Threading;using System.Threading.Tasks;using HarmonyLib;using VRageRender.Messages;using SharpDX.Direct3D11;using SharpDX.DXGI;
namespace TorpedoControl;
internal sealed class CameraRenderer
{static CameraRenderer? instance;
/// <summary>
/// Entries from engine effects overwrite binding entries that use the same key.
/// </summary>
public static Dictionary<string,string> Verify(){var values=new CameraRenderBindings().Describe();foreach(var item in CameraEngineEffects.Verify())values[item.Key]=item.Value;return values;}
 readonly Harmony harmony=new("vellania-asist.independent-camera");
 readonly CameraRenderBindings api=new();
 string failedId="";
 public string Message="Окно камеры выключено";
/// <summary>
/// The static hooks reach the object through `instance`, so only one renderer may exist at a time.
/// </summary>
public CameraRenderer()
{if(instance!=null)throw new InvalidOperationException("Рендер камеры уже подключён");instance=this;try
 {CameraEngineEffects.Install(harmony);
  harmony.Patch(api.Setup,postfix:new HarmonyMethod(typeof(CameraRenderer),nameof(CameraSet)));
  harmony.Patch(api.Draw,prefix:new HarmonyMethod(typeof(CameraRenderer),nameof(BeforeScene)));
 }
 catch{harmony.UnpatchAll(harmony.Id);instance=null;throw;}}
 /// <summary>
 /// Passing null stops rendering without removing the patches.
 /// </summary>
 public void Select(View? next){Volatile.Write(ref view,next);}
 /// <summary>
 /// Removes only this Harmony ID's patches and frees the slot for a new instance.
 /// </summary>
 public void Dispose(){Select(null);harmony.UnpatchAll(harmony.Id);instance=null;}
 /// <summary>
 /// `inside` marks our own setup and render calls, and `writing` is 1 while a frame is being saved.
 /// </summary>
 View? view;MyRenderMessageSetCameraViewMatrix? primary;bool inside;long nextFrame;int writing;
 /// <summary>
 /// Calls made from inside `Render` are ignored, so `primary` always holds the game's matrix and
 /// never ours.
 /// </summary>
 static void CameraSet(MyRenderMessageSetCameraViewMatrix __0){var self=instance;if(self==null||self.inside)return;self.primary=Clone(__0);}
/// <summary>
/// A copy is kept so that editing it for the camera view does not change the game's message.
/// </summary>
static MyRenderMessageSetCameraViewMatrix Clone(MyRenderMessageSetCameraViewMatrix m)=>new(){ViewMatrix=m.ViewMatrix,ProjectionMatrix=m.ProjectionMatrix,ProjectionFarMatrix=m.ProjectionFarMatrix,FOV=m.FOV,FOVForSkybox=m.FOVForSkybox,NearPlane=m.NearPlane,FarPlane=m.FarPlane,FarFarPlane=m.FarFarPlane,CameraPosition=m.CameraPosition,LastMomentUpdateIndex=m.LastMomentUpdateIndex,Smooth=m.Smooth,ProjectionOffsetX=m.ProjectionOffsetX,ProjectionOffsetY=m.ProjectionOffsetY,UpdateTime=m.UpdateTime};
static void BeforeScene()=>instance?.Render();
 /// <summary>
 /// Skips the frame when re-entered, with no view or baseline, after a failure for this request ID,
 /// while a save is running, before the interval elapses, or once the request has expired.
 /// </summary>
 void Render()
 {var current=Volatile.Read(ref view);var baseline=primary;if(inside||current==null||baseline==null||failedId==current.Request.Id||Volatile.Read(ref writing)!=0||Environment.TickCount64<nextFrame||!current.Request.IsLive(current.Request.Session,DateTime.UtcNow))return;nextFrame=Environment.TickCount64+current.Request.FrameIntervalMilliseconds;object? texture=null,borrow=null;CameraFrame frame;inside=true;try
 {var resolution=(VRageMath.Vector2I)api.Resolution.GetValue(null)!;if(resolution.X is<1 or>8192||resolution.Y is<1 or>8192)throw new InvalidOperationException("Неподдерживаемое разрешение игры");var cameraMatrix=Clone(baseline);cameraMatrix.ViewMatrix=current.ViewMatrix;cameraMatrix.CameraPosition=current.Position;cameraMatrix.FOV=cameraMatrix.FOVForSkybox=current.Fov;cameraMatrix.Smooth=false;cameraMatrix.ProjectionOffsetX=cameraMatrix.ProjectionOffsetY=0;cameraMatrix.ProjectionMatrix=VRageMath.Matrix.CreatePerspectiveFieldOfView(current.Fov,(float)resolution.X/resolution.Y,baseline.NearPlane,baseline.FarPlane);cameraMatrix.ProjectionFarMatrix=VRageMath.Matrix.CreatePerspectiveFieldOfView(current.Fov,(float)resolution.X/resolution.Y,baseline.NearPlane,baseline.FarFarPlane);
  // The out texture is read in `finally` so it can be released even if rendering throws. Both hide
  // scopes are disposed before control leaves the `using` blocks.
  borrow=api.Borrow.Invoke(api.Pool.GetValue(null),["VELLANIA independent camera",resolution.X,resolution.Y,Format.R8G8B8A8_UNorm_SRgb,1,0]);api.Setup.Invoke(null,[cameraMatrix]);object?[] arguments=[borrow,null];try{using(CameraEngineEffects.Hide(current.HiddenRenderIds))using(CameraGridVisibility.Hide(current.HiddenRenderIds))api.Render.Invoke(null,arguments);}finally{texture=arguments[1];}
  // `writing` is set before the task starts and cleared in its `finally`, so frames drawn while a
  // save is running are skipped.
  frame=ReadPixels(borrow,current);string cadence=current.Request.Fps==0?"без ограничения кадров":$"до {current.Request.Fps} кадр/с";Volatile.Write(ref Message,$"Камера · {frame.Width}×{frame.Height} · {cadence} · прототип");Interlocked.Exchange(ref writing,1);_=Task.Run(()=>{try{frame.Write(current.Folder);}catch(Exception e){Volatile.Write(ref Message,"Не удалось сохранить кадр: "+e.Message);}finally{Interlocked.Exchange(ref writing,0);}});
 }
 catch(Exception e){failedId=current.Request.Id;Volatile.Write(ref Message,"Видеопоток остановлен: "+(e.InnerException??e).Message+". Нажмите Стоп и Смотреть для повтора.");}
 finally{try{api.Setup.Invoke(null,[baseline]);}catch(Exception e){failedId=current.Request.Id;Volatile.Write(ref Message,"Не удалось восстановить матрицу рендера: "+e.GetBaseException().Message);}try{Release(texture);Release(borrow);}catch(Exception e){failedId=current.Request.Id;Volatile.Write(ref Message,"Ошибка освобождения кадра: "+e.GetBaseException().Message);}inside=false;}
 }
 /// <summary>
 /// The GPU texture is copied into a CPU-readable staging texture and mapped. Unmapping happens in
 /// `finally`.
 /// </summary>
 CameraFrame ReadPixels(object? texture,View current)
 {var resource=(Texture2D)api.Resource.GetValue(texture)!;var desc=resource.Description;var device=(SharpDX.Direct3D11.Device1)api.Device.GetValue(null)!;using var staging=new Texture2D(device,new(){Width=desc.Width,Height=desc.Height,MipLevels=1,ArraySize=1,Format=desc.Format,Usage=ResourceUsage.Staging,SampleDescription=new(1,0),BindFlags=BindFlags.None,CpuAccessFlags=CpuAccessFlags.Read,OptionFlags=ResourceOptionFlags.None});var context=device.ImmediateContext;context.CopyResource(resource,staging);var map=context.MapSubresource(staging,0,MapMode.Read,SharpDX.Direct3D11.MapFlags.None);try
 {double scale=Math.Min(1,Math.Min((double)CameraFrame.MaxWidth/desc.Width,(double)CameraFrame.MaxHeight/desc.Height));int outWidth=Math.Max(1,(int)(desc.Width*scale)),outHeight=Math.Max(1,(int)(desc.Height*scale));byte[] data=new byte[outWidth*outHeight*4],row=new byte[desc.Width*4];
  // Scaling never enlarges the image. Rows and columns are picked by nearest neighbour, for
  // example a height of 1080 scaled to 540 makes output row 3 read source row 6. Rows are read
  // with `RowPitch` because they can be padded. The first and third bytes are swapped and alpha is
  // set to 255.
  for(int y=0;y<outHeight;y++){int source=y*desc.Height/outHeight;System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(map.DataPointer,source*map.RowPitch),row,0,row.Length);for(int x=0;x<outWidth;x++){int s=x*desc.Width/outWidth*4,target=(y*outWidth+x)*4;data[target]=row[s+2];data[target+1]=row[s+1];data[target+2]=row[s];data[target+3]=255;}}
  return new(current.Request.Session,current.Request.Id,current.Request.CameraId,DateTime.UtcNow,outWidth,outHeight,data);
 }
 finally{context.UnmapSubresource(staging,0);}
 }
 /// <summary>
 /// Does nothing for null or for objects that have no `Release` method.
 /// </summary>
 static void Release(object? value){value?.GetType().GetMethod("Release",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)?.Invoke(value,null);}
internal sealed record View(CameraRequest Request,VRageMath.MatrixD ViewMatrix,VRageMath.Vector3D Position,float Fov,string Folder,uint[] HiddenRenderIds);
}
