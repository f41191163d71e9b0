/*
 * Finds and outlines chosen block types near the local player and restores ship control to the
 * cockpit the player sits in. BlockHighlights scans in two phases: Update gathers grids within 2
 * km and walks their blocks under a small per-call budget, filling a pending list, and only when
 * the walk ends does it publish the nearest matches to the list that Draw reads. Draw re-checks
 * each published block and projects it to a screen rectangle with a label. CockpitControlRecovery
 * keeps the seat, attempt count and retry time between calls, and re-adds the cockpit to the
 * leader grid's control system at most three times per seat.
 */
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Interfaces;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using VRage.ModAPI;
namespace LorriTor
{
    internal sealed partial class Autopilot : IDisposable
    {
        /// <summary>
        /// Stages of the docking sequence, nested in the partial Autopilot class.
        /// </summary>
        private enum DockStage
        {
            Transit,
            Align,
            Connect,
        }
        /// <summary>
        /// Stages of the welding sequence.
        /// </summary>
        private enum WeldStage
        {
            Select,
            LocalTransit,
            Turn,
            Approach,
            Work,
            Retreat,
        }
        /// <summary>
        /// Stages of the mining sequence.
        /// </summary>
        private enum MiningStage
        {
            Approach,
            Align,
            Cutting,
            Returning,
            Scanning,
        }
    }
    /// <summary>
    /// Hovering highlight of tagged blocks around the player. The scan works
    /// on the main thread, but only a small batch per frame, to not hammer the frame budget.
    /// </summary>
    internal static class BlockHighlights
    {
        /// <summary>
        /// Enumerator over the blocks of the grid being walked; null between grids, so a walk can
        /// resume across calls.
        /// </summary>
        private static System.Collections.Generic.IEnumerator<Sandbox.Game.Entities.Cube.MySlimBlock>? cursor;
        private static System.DateTime next;
        private static bool enabled;
        /// <summary>
        /// Mirrors the HighlightUnfinishedOnly setting so Draw can drop blocks that were completed
        /// after the scan.
        /// </summary>
        private static bool unfinished;
        public static string Status = "";
        /// <summary>
        /// Every block type id met while walking, offered as choices; Clear resets it to the single
        /// seeded entry.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> types=new System.Collections.Generic.HashSet<string>{"MyObjectBuilder_Reactor"};
        private static System.Collections.Generic.Queue<Sandbox.Game.Entities.MyCubeGrid> grids=new System.Collections.Generic.Queue<Sandbox.Game.Entities.MyCubeGrid>();
        /// <summary>
        /// Matches from the scan in progress; visible is replaced only when a full pass ends, so
        /// Draw never shows a half-built list.
        /// </summary>
        static System.Collections.Generic.List<System.ValueTuple<Sandbox.Game.Entities.Cube.MySlimBlock, VRageMath.Color>> pending = new System.Collections.Generic.List<System.ValueTuple<Sandbox.Game.Entities.Cube.MySlimBlock, VRageMath.Color>>();
        static System.Collections.Generic.List<System.ValueTuple<Sandbox.Game.Entities.Cube.MySlimBlock, VRageMath.Color>> visible = new System.Collections.Generic.List<System.ValueTuple<Sandbox.Game.Entities.Cube.MySlimBlock, VRageMath.Color>>();
        /// <summary>
        /// Joined settings values; any change throws away the current walk so no results mix old
        /// and new filters.
        /// </summary>
        private static string signature="";
        public static System.Collections.Generic.List<string> Types {
            get { return types.OrderBy(s=>s).ToList(); }
        }
        public static void Clear() {
            cursor?.Dispose();
            cursor=null;
            grids.Clear();
            pending.Clear();
            visible.Clear();
            types.Clear();types.Add("MyObjectBuilder_Reactor");
            next = System.DateTime.MinValue;
            signature="";
        }
        /// <summary>
        /// Must be called repeatedly, because each call walks only part of the grids before
        /// returning.
        /// </summary>
        public static void Update(Settings settings) {
            enabled = settings.HighlightBlocks;
unfinished = settings.HighlightUnfinishedOnly;
            var selected = new System.Collections.Generic.HashSet<string>(settings.HighlightTypes ?? new System.Collections.Generic.List<string>());
            string value=enabled+"|"+unfinished+"|"+settings.HighlightOwn+"|"+settings.HighlightEnemies+"|"+settings.HighlightNeutral+"|"+string.Join(",",selected.OrderBy(x=>x));
            // Resetting next to MinValue makes the new settings start a rescan at once instead of
            // waiting out the interval.
            if(value!=signature){cursor?.Dispose();cursor=null;grids.Clear();pending.Clear();visible.Clear();next=System.DateTime.MinValue;signature=value;}
            var character = Sandbox.Game.World.MySession.Static?.LocalCharacter;
            if (character == null) { Clear(); return; }
            VRageMath.Vector3D player = character.PositionComp.GetPosition();
            long me = Sandbox.Game.World.MySession.Static.LocalPlayerId;
            // Gather a queue of fresh grids once per rescan interval, then walk it against a frame budget.
            if (cursor == null && grids.Count == 0) { if (System.DateTime.UtcNow < next) return; pending.Clear(); grids = new System.Collections.Generic.Queue<Sandbox.Game.Entities.MyCubeGrid>(Sandbox.Game.Entities.MyEntities.GetEntities().OfType<Sandbox.Game.Entities.MyCubeGrid>().Where(g => !g.Closed && g.Physics != null && g.PositionComp.WorldAABB.DistanceSquared(player) < 2000.0 * 2000.0)); }
            // Stops after 2000 steps or 1 ms, whichever comes first, so each call costs little
            // time.
            var stopwatch=System.Diagnostics.Stopwatch.StartNew();int walked=0;
            while (walked++<2000 && stopwatch.Elapsed.TotalMilliseconds<1.0) {
                if (cursor == null) {
                    if (grids.Count==0) break;
                    var g=grids.Dequeue();
                    // Grids closed since they were queued are skipped.
                    if (g.Closed) continue;
                    cursor=g.GetBlocks().GetEnumerator();
                }
                Sandbox.Game.Entities.Cube.MySlimBlock b;
                // A grid's block collection can change while it is enumerated;
                // InvalidOperationException then abandons that grid for this pass rather than
                // stopping the scan.
                try { if (!cursor.MoveNext()) { cursor.Dispose();cursor=null;continue; } b = cursor.Current; }
                catch (System.InvalidOperationException) { cursor.Dispose();cursor=null;continue; }
                // Type ids are recorded before the enabled and selection checks, so the list fills
                // even while highlighting is off.
                string name=b.BlockDefinition.Id.TypeId.ToString();types.Add(name);
                if (!enabled||!selected.Contains(name)||b.CubeGrid.Closed) continue;
                if (unfinished && b.IsFullIntegrity) continue;
                // Blocks without their own owner fall back to the grid's first big owner, if any.
                long owner=b.OwnerId;if(owner==0&&b.CubeGrid.BigOwners.Count>0)owner=b.CubeGrid.BigOwners[0];
                                VRage.Game.MyRelationsBetweenPlayerAndBlock relationship=Sandbox.Game.Entities.MyIDModule.GetRelationPlayerBlock(owner,me);
                // Owner, FactionShare and Friends all count as own; Enemies is hostile; any other
                // relation is treated as neutral.
                bool own=relationship==VRage.Game.MyRelationsBetweenPlayerAndBlock.Owner||relationship==VRage.Game.MyRelationsBetweenPlayerAndBlock.FactionShare||relationship==VRage.Game.MyRelationsBetweenPlayerAndBlock.Friends;
                bool enemy=relationship==VRage.Game.MyRelationsBetweenPlayerAndBlock.Enemies;
                // Each block falls into exactly one of own, enemy or neutral, and is skipped if
                // that group's setting is off.
                if((own?!settings.HighlightOwn:enemy?!settings.HighlightEnemies:!settings.HighlightNeutral))continue;
                pending.Add((b,own?new VRageMath.Color(80,255,170):enemy?new VRageMath.Color(255,90,80):new VRageMath.Color(255,220,90)));
                // Caps memory while walking: when a 513th match arrives, the list is sorted by
                // distance to the player and cut to the nearest 256.
                if (pending.Count>512) pending=pending.OrderBy(x=>VRageMath.Vector3D.DistanceSquared(player,x.Item1.CubeGrid.GridIntegerToWorld(x.Item1.Position))).Take(256).ToList();
            }
            // Runs only after the queue and cursor are both empty: it publishes the nearest 128
            // and schedules the next pass 1 s later, or 5 s later while disabled.
            if (cursor == null && grids.Count == 0) { visible=pending.OrderBy(x=>VRageMath.Vector3D.DistanceSquared(player,x.Item1.CubeGrid.GridIntegerToWorld(x.Item1.Position))).Take(128).ToList();Status=enabled?"Подсветка: "+visible.Count+" ближайших блоков • радиус 2 км":"Подсветка выключена";next=System.DateTime.UtcNow.AddSeconds(1+(enabled?0:4));}
        }
        public static void Draw(VRage.ModAPI.IMyCamera camera) {
            // Draws from visible as published by Update; without a local character nothing is
            // drawn.
            if (!enabled || Sandbox.Game.World.MySession.Static?.LocalCharacter == null) return;
            VRageMath.Vector3D player = Sandbox.Game.World.MySession.Static.LocalCharacter.PositionComp.GetPosition();int labels=0;
            foreach(var tuple in visible){
                var block=tuple.Item1;var grid=block.CubeGrid;
                // The block may have been removed, replaced at its position or finished since the
                // scan, so each one is checked again every frame.
                if (grid.Closed || grid.Physics == null || grid.GetCubeBlock(block.Position) != block || (unfinished && block.IsFullIntegrity)) continue;
                // Player position is taken live here, so blocks that have moved past 2 km since
                // the scan are hidden.
                VRageMath.Vector3D world=grid.GridIntegerToWorld(block.Position);double distance=VRageMath.Vector3D.Distance(player,world);if(distance>2000)continue;
                VRageMath.Vector2 center;
                if(!Projection.TryScreen(world,camera.ViewMatrix,camera.ProjectionMatrix,camera.ViewportOffset,camera.ViewportSize,out center))continue;
                VRageMath.Vector2 minimum=new VRageMath.Vector2(float.MaxValue),maximum=new VRageMath.Vector2(float.MinValue);bool complete=true;float gridSize=grid.GridSize;
                // Bits 0, 1 and 2 of c pick the min or max side on X, Y and Z, half a cell out
                // from the block's cell range. For example, c=5 gives (Max.X+.5, Min.Y-.5,
                // Max.Z+.5). Each corner is scaled by grid size and moved to world space, and the
                // screen box grows to cover it.
                for(int c=0;c<8;c++){VRageMath.Vector2 corner;if(!Projection.TryScreen(VRageMath.Vector3D.Transform(new VRageMath.Vector3D((c&1)==0?block.Min.X-.5:block.Max.X+.5,(c&2)==0?block.Min.Y-.5:block.Max.Y+.5,(c&4)==0?block.Min.Z-.5:block.Max.Z+.5)*gridSize,grid.WorldMatrix),camera.ViewMatrix,camera.ProjectionMatrix,camera.ViewportOffset,camera.ViewportSize,out corner)){complete=false;break;}minimum=VRageMath.Vector2.Min(minimum,corner);maximum=VRageMath.Vector2.Max(maximum,corner);}
                // If any corner fails to project, a fixed 16-pixel square around the centre is
                // used instead.
                if(!complete){minimum=center-new VRageMath.Vector2(8);maximum=center+new VRageMath.Vector2(8);}
                // Clamps the box to the viewport so lines at the edges stay on screen.
                minimum=VRageMath.Vector2.Max(minimum,camera.ViewportOffset);maximum=VRageMath.Vector2.Min(maximum,camera.ViewportOffset+camera.ViewportSize);
                VRageMath.Vector2[] rectangle={minimum,new VRageMath.Vector2(maximum.X,minimum.Y),maximum,new VRageMath.Vector2(minimum.X,maximum.Y),minimum};
                // Black 4-wide lines under coloured 2-wide ones give each outline a dark border.
                for(int edge=0;edge<4;edge++){HudOverlay.DrawResourceLine(rectangle[edge],rectangle[edge+1],VRageMath.Color.Black,4);HudOverlay.DrawResourceLine(rectangle[edge],rectangle[edge+1],tuple.Item2,2);}
                // Only the first 32 boxes drawn get text. A terminal block's custom name is used
                // when available, otherwise the definition's display name.
                if(labels++<32){string label=(block.FatBlock as Sandbox.ModAPI.IMyTerminalBlock)?.CustomName ?? block.BlockDefinition.DisplayNameText;
                // Text is anchored 4 pixels above the box top, centred horizontally, and converted
                // to normalized GUI coordinates.
                string text=label+" • "+distance.ToString("N0")+" м\n"+grid.DisplayName;VRageMath.Vector2 anchor=Sandbox.Graphics.MyGuiManager.GetNormalizedCoordinateFromScreenCoordinate(new VRageMath.Vector2(center.X,minimum.Y-4));
                Sandbox.Graphics.MyGuiManager.DrawString("White",text,anchor,.5f,tuple.Item2,VRage.Utils.MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_BOTTOM);}
            }
        }
    }
    /// <summary>
    /// Loss recovery on the actual seat, independently of the leader controller.
    /// </summary>
    internal sealed class CockpitControlRecovery
    {
        public string State { get; private set; } = "";
        private long seat;
        private System.DateTime next;
        private int attempts;
        /// <summary>
        /// Call periodically with the grid that should be under the local player's control.
        /// </summary>
        public void Update(MyCubeGrid leader)
        {
            var session = MySession.Static;
            var controller = session?.LocalHumanPlayer?.Controller;
            var cockpit = session?.ControlledEntity as MyCockpit;
            // Any mismatch means the player is not flying this grid from this seat; everything
            // resets and no recovery is tried.
            if (cockpit == null || cockpit.CubeGrid != leader || cockpit.Pilot != session!.LocalCharacter || cockpit.ControllerInfo.Controller != controller) { seat = 0; attempts = 0; State = ""; return; }
            System.DateTime now = System.DateTime.UtcNow;
            // A new seat gets a 750 ms grace period before the first recovery attempt.
            if (seat != cockpit.EntityId) { seat = cockpit.EntityId; next = now.AddMilliseconds(750); attempts = 0; }
            var system = leader.GridSystems?.ControlSystem;
            if (system == null) return;
            // Control already belongs to the local controller, so the attempt count is cleared and
            // the grace period is pushed forward.
            if (system.GetController() == controller) { attempts = 0; next = now.AddMilliseconds(750); State = ""; return; }
            if (now < next) return;
            // After the first attempt, tries are at least one second apart.
            next = now.AddSeconds(1);
            var controls = system.GetControllers().ToArray();
            var main = system.GetShipController();
            // The main ship controller is added to the registered controllers, and duplicates are
            // removed.
            var owned = main == null ? controls : controls.Concat(new[] { main }).Distinct().ToArray();
            bool ambiguous = owned.Any(c => c != cockpit && Live(c));
            // A controller counts as autopilot if its priority's name is AutoPilot, or if it is a
            // remote control with autopilot enabled.
            bool autopilot = owned.Any(c => c.Priority.ToString() == "AutoPilot" || c is IMyRemoteControl remote && remote.IsAutoPilotEnabled);
            bool normal=CockpitRecoveryRules.CanRestore(cockpit.EnableShipControl,cockpit.IsWorking,cockpit.HasPlayerAccess(session.LocalPlayerId),!leader.HasMainCockpit()||cockpit.IsMainCockpit,ambiguous,autopilot);
            // The state text picks between a setup problem, three attempts that were not
            // confirmed, and a recovery in progress.
            string state = !normal?"Кабина: проверьте главную кабину, управление кораблём и другие контроллеры":attempts>=3?"Кабина: игра не подтвердила восстановление управления":"Кабина: восстановление управления после посадки";
            State=state;
            var diagnostic=new CockpitRecoveryDiagnostic{Utc=now,GridId=leader.EntityId,CockpitId=cockpit.EntityId,CurrentControllerId=(main as MyShipController)?.EntityId??0,ControllingPlayer=main?.ControllerInfo.Controller?.Player?.Identity?.IdentityId??0,Attempt=attempts,State=state};
            // Before the cockpit is re-added, other accessible controllers that are not live and
            // are not actually controlled are removed from the control system. The count stops at
            // 3, so later calls only report the state.
            if (normal && attempts < 3) { foreach (var c in owned) { if (c != cockpit && c is MyShipController ship && ship.HasPlayerAccess(session.LocalPlayerId) && !Live(c)) { var entity = c.ControllerInfo.Controller; if (entity == null || entity.ControlledEntity != c) system.RemoveControllerBlock(c); } } system.AddControllerBlock(cockpit); attempts++; diagnostic.Attempt=attempts; }
            // The diagnostic is written on every attempt, and file errors are ignored so they
            // never break the update.
            try{Files.Write(Files.CockpitRecoveryPath,diagnostic);}catch(System.IO.IOException){}catch(System.UnauthorizedAccessException){}
        }
        /// <summary>The queue still lists an unpiloted control without owning it; it is stale.</summary>
        internal static bool Live(IMyShipControl c)
        {
            // The last flag compares object references, checking that the controller's controlled
            // entity is this same control.
            return CockpitRecoveryRules.LiveOwner(c.Pilot != null, c.ControllerInfo.Controller != null, (object?)c.ControllerInfo.Controller?.ControlledEntity == c);
        }
    }
}
