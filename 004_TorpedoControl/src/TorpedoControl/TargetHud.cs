/*
 * Draws the locked-target marker: a red ring with four ticks, plus a panel giving name, speed,
 * distance from the local character and up to four pilot names. Select stores the grid, an expiry
 * and the pilot list. Draw runs each frame, shows a red edge indicator when the grid is
 * off-screen, and stops after expiry or once the grid closes. An exception in either method clears
 * the target until the next Select.
 */
using System; using System.Linq; using Sandbox.Game.Entities;
namespace TorpedoControl
{
    internal sealed class TargetHud
    {
        private MyCubeGrid target;private DateTime validUntil;string pilots="";
        public void Select(MyCubeGrid grid,DateTime expiry)
        {
            target=grid;validUntil=expiry;
            // Names prefer the identity's display name, lose control characters, are cut to 100
            // characters, drop duplicates and stop at four.
            try{pilots=grid==null?"":string.Join(", ",grid.GetFatBlocks().OfType<MyCockpit>().Where(c=>c.Pilot!=null&&!c.Pilot.IsDead)
                .Select(c=>Clean(c.Pilot.GetIdentity()?.DisplayName??c.Pilot.DisplayName)).Distinct().Take(4));}catch{target=null;pilots="";}
        }
        private static NavVector V(VRageMath.Vector3D v)=>new(v.X,v.Y,v.Z);
        private static string Clean(string value)=>new string((value ?? "").Where(c=>!char.IsControl(c)).Take(100).ToArray());
        public void Draw()
        {
            try{var grid=target;var cam=Sandbox.Game.World.MySector.MainCamera;
            if(DateTime.UtcNow>validUntil||grid==null||grid.Closed||grid.MarkedForClose||grid.Physics == null||cam==null||Sandbox.Game.World.MySession.Static?.LocalCharacter==null)return;
            var box=grid.PositionComp.WorldAABB;var rel=box.Center-cam.WorldMatrix.Translation;var m=cam.WorldMatrix;var v=cam.Viewport;
            var projected=TargetHudProjection.Project(V(rel),V(m.Right),V(m.Up),V(m.Forward),
                cam.ProjectionMatrix.M11,cam.ProjectionMatrix.M22,v.Width,v.Height,
                box.HalfExtents.Length());
            if(!projected.HasValue){var edge=TargetHudProjection.Edge(V(rel),V(m.Right),V(m.Up),V(m.Forward),cam.ProjectionMatrix.M11,cam.ProjectionMatrix.M22,v.Width,v.Height);
                if(edge.HasValue)HudEdgeIndicator.Draw(edge.Value,v.OffsetX,v.OffsetY,VRageMath.Color.Red);return;}
            var p=projected.Value;var center=new VRageMath.Vector2((float)p.X+v.OffsetX,(float)p.Y+v.OffsetY);var r=(float)p.Radius;
            // Seventy-two segments of 5 degrees each approximate the ring.
            for(int i=0;i<72;i++){double a=i*Math.PI*2/72,b=(i+1)*Math.PI*2/72;
                var one=center+new VRageMath.Vector2((float)Math.Cos(a),(float)Math.Sin(a))*r;
                var two=center+new VRageMath.Vector2((float)Math.Cos(b),(float)Math.Sin(b))*r;
                VRageRender.MyRenderProxy.DebugDrawLine2D(one,two,VRageMath.Color.Red,VRageMath.Color.Red);}
            // Each tick crosses the ring from 6 px inside to 9 px outside, at the four axis
            // points.
            foreach(var dir in new[]{VRageMath.Vector2.UnitX,VRageMath.Vector2.UnitY,-VRageMath.Vector2.UnitX,-VRageMath.Vector2.UnitY})
                VRageRender.MyRenderProxy.DebugDrawLine2D(center+dir*(r-6),center+dir*(r+9),VRageMath.Color.Red,VRageMath.Color.Red);
            double d=VRageMath.Vector3D.Distance(Sandbox.Game.World.MySession.Static.LocalCharacter.PositionComp.GetPosition(),box.Center);
            string text=$"ЗАХВАТ: {Clean(grid.DisplayName)}\nСкорость: {grid.Physics.LinearVelocity.Length():N1} м/с\nРасстояние: {d:N0} м";
            if(pilots.Length>0)text+="\nПилот: "+pilots;
            float tScale=0.8f*Math.Clamp(v.Height/1080f,.85f,1.5f);var lines=text.Split('\n');
            // Size is estimated at 10 px per character of the longest line and 26 px per line,
            // times scale; at 1080 px the scale is 0.8, so four lines give 4 × 26 × 0.8 + 8 = 91.2
            // px.
            float w=Math.Min(v.Width-16,Math.Max(300,lines.Max(s=>s.Length)*10*tScale)),h=lines.Length*26*tScale+8;
            float tx=center.X+r+14,ty=center.Y-35;
            // The panel starts 14 px right of the ring and 35 px above centre, moves to the left
            // side if it would cross the right edge, and is then clamped to an 8 px margin.
            if(tx+w>v.OffsetX+v.Width)tx=center.X-r-w-10;
            tx=Math.Clamp(tx,v.OffsetX+8,Math.Max(v.OffsetX+8,v.OffsetX+v.Width-w-8));ty=Math.Clamp(ty,v.OffsetY+8,Math.Max(v.OffsetY+8,v.OffsetY+v.Height-h-8));
            var pos=new VRageMath.Vector2(tx,ty);VRageRender.MyRenderProxy.DebugDrawText2D(pos+VRageMath.Vector2.One,text,VRageMath.Color.Black,tScale);
            VRageRender.MyRenderProxy.DebugDrawText2D(pos,text,VRageMath.Color.White,tScale);
            }catch{target=null;}
        }
    }
}
