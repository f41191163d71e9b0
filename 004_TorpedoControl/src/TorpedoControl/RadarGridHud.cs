/*
 * Draws corner brackets and a name-and-distance label over grids other than the selected one.
 * Select snapshots live grids with a kind colour and a cleaned name. Draw, run each frame,
 * projects each grid onto the main camera, or draws an edge indicator when it is off-screen, and
 * stops once the expiry passes.
 */
using System; using System.Linq; using System.Collections.Generic;
using Sandbox.Game.Entities;

namespace TorpedoControl
{
    internal sealed class RadarGridHud
    {
        /// <summary>
        /// Select rebuilds this array and Draw only reads it, so an empty array draws nothing.
        /// </summary>
        private Contact[] contacts = Array.Empty<Contact>();
        private DateTime expires;long selected;
        private static NavVector V(VRageMath.Vector3D p)=>new(p.X,p.Y,p.Z);
        public void Select(IEnumerable<GridInfo> rows,long selectedId,DateTime expiry)
        {selected=selectedId;expires=expiry;var values=new List<Contact>();
            // Skips rows of kind None, the selected id, and ids that no longer resolve to an open
            // grid with physics.
            foreach(var row in rows){var kind=RadarHudRules.Kind(row);if(kind==RadarHudKind.None||row.Id==selectedId
                ||!Sandbox.Game.Entities.MyEntities.TryGetEntityById(row.Id,out var e,false)||e is not MyCubeGrid grid
                ||grid.Closed||grid.MarkedForClose||grid.Physics == null)continue;
                // Ally is DodgerBlue, Enemy is Orange and any other kind is Silver; the name loses
                // control characters and is cut to 48 characters.
                values.Add(new Contact(grid,kind==RadarHudKind.Ally?VRageMath.Color.DodgerBlue:kind==RadarHudKind.Enemy?VRageMath.Color.Orange:VRageMath.Color.Silver,new string((row.Name ?? string.Empty).Where(c=>!char.IsControl(c)).Take(48).ToArray())));}
            contacts=values.ToArray();}
        public void Draw()
        {var cam=Sandbox.Game.World.MySector.MainCamera;var local=Sandbox.Game.World.MySession.Static?.LocalCharacter;
            // Text scale follows viewport height within limits: 1440 px gives 0.5 × 1.333 ≈ 0.67,
            // and 720 px gives 0.5 × 0.85 = 0.425.
            if(DateTime.UtcNow>expires||cam==null||local==null)return;var world=cam.WorldMatrix;var v=cam.Viewport;float textScale=0.5f*Math.Clamp(v.Height/1080f,.85f,1.5f);
            // Each contact has its own empty catch, so one failure skips only that grid; the
            // checks repeat because grids can close after Select.
            foreach(var contact in contacts){try{var grid=contact.Grid;if(grid.EntityId==selected||grid.Closed||grid.MarkedForClose||grid.Physics == null)continue;
                var box=grid.PositionComp.WorldAABB;var projected=TargetHudProjection.Project(V(box.Center-world.Translation),V(world.Right),V(world.Up),V(world.Forward),
                    cam.ProjectionMatrix.M11,cam.ProjectionMatrix.M22,v.Width,v.Height,box.HalfExtents.Length());
                if(!projected.HasValue){var edge=TargetHudProjection.Edge(V(box.Center-world.Translation),V(world.Right),V(world.Up),V(world.Forward),
                    cam.ProjectionMatrix.M11,cam.ProjectionMatrix.M22,v.Width,v.Height);if(edge.HasValue)HudEdgeIndicator.Draw(edge.Value,v.OffsetX,v.OffsetY,contact.Color);continue;}
                VRageMath.Vector2 c=new((float)projected.Value.X+v.OffsetX,(float)projected.Value.Y+v.OffsetY),
                    half=new((float)projected.Value.Radius,(float)projected.Value.Radius),
                    tick=new(Math.Clamp((float)projected.Value.Radius*.30f,8,22),Math.Clamp((float)projected.Value.Radius*.30f,8,22));
                foreach(int sx in new[]{-1,1})foreach(int sy in new[]{-1,1}){var corner=c+new VRageMath.Vector2(sx*half.X,sy*half.Y);
                    VRageRender.MyRenderProxy.DebugDrawLine2D(corner,corner-new VRageMath.Vector2(sx*tick.X,0),contact.Color,contact.Color);
                    VRageRender.MyRenderProxy.DebugDrawLine2D(corner,corner-new VRageMath.Vector2(0,sy*tick.Y),contact.Color,contact.Color);}

                double distance=VRageMath.Vector3D.Distance(local.PositionComp.GetPosition(),box.Center);string text=$"{contact.Name} · {distance:N0} м";
                // Width allows 7 px per character times scale, at least 160 and at most viewport
                // width minus 16; Math.Max keeps each clamp's minimum no larger than its maximum,
                // since Math.Clamp throws otherwise.
                float width=Math.Min(v.Width-16,Math.Max(160f,text.Length*7*textScale)),x=Math.Clamp(c.X-half.X,v.OffsetX+8,Math.Max(v.OffsetX+8,v.OffsetX+v.Width-width-8)),
                    y=Math.Clamp(c.Y+half.Y+4,v.OffsetY+8,Math.Max(v.OffsetY+8,v.OffsetY+v.Height-20));
                // A black copy one pixel down-right is drawn first as a shadow.
                VRageRender.MyRenderProxy.DebugDrawText2D(new VRageMath.Vector2(x,y)+VRageMath.Vector2.One,text,VRageMath.Color.Black,textScale,VRage.Utils.MyGuiDrawAlignEnum.HORISONTAL_LEFT_AND_VERTICAL_TOP);
                VRageRender.MyRenderProxy.DebugDrawText2D(new VRageMath.Vector2(x,y),text,contact.Color,textScale,VRage.Utils.MyGuiDrawAlignEnum.HORISONTAL_LEFT_AND_VERTICAL_TOP);}catch{}}}
        private sealed record Contact(MyCubeGrid Grid,VRageMath.Color Color,string Name);
    }
}
