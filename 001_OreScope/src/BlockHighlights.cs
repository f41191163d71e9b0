/*
 * Finds blocks of the chosen types on grids around the local character and draws the nearest ones
 * as outlined boxes with labels. Update works through a queue of grids and resumes a block
 * enumerator on each call, with a limit of one millisecond or 2000 steps per call. Each block is
 * filtered by type, integrity and ownership relation, and the ones that pass are collected in
 * pending. When the queue and cursor are both empty, the 128 nearest become visible and the next
 * pass is scheduled. Draw reads only visible and checks each block again before projecting it.
 * Every block type seen is recorded so callers can offer it as a choice.
 */
using Sandbox.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using VRage.ModAPI;
using VRageMath;

namespace OreScope {
internal sealed partial class Autopilot : IDisposable {
    private enum DockStage { Transit, Align, Connect }
    private enum MiningStage { Approach, Align, Cutting, Returning, Scanning }
    private enum WeldStage { Select, LocalTransit, Turn, Approach, Work, Retreat }
}

internal static class BlockHighlights {
    /// <summary>
    /// Starts with the reactor type. It collects every type id met during scans, and Clear puts it
    /// back to that single entry.
    /// </summary>
    static readonly HashSet<string> types = new() { "MyObjectBuilder_Reactor" };
    static Queue<Sandbox.Game.Entities.MyCubeGrid> grids = new();
    /// <summary>
    /// Holds candidates for the pass in progress together with their color. Once it has more than
    /// 512 entries it is cut down to the 256 nearest.
    /// </summary>
    static List<(Sandbox.Game.Entities.Cube.MySlimBlock Block, VRageMath.Color Color)> pending = new();
    /// <summary>
    /// visible is the result of the last finished pass, used by Draw; cursor walks the current
    /// grid's blocks and is kept between calls so one pass can span many updates.
    /// </summary>
    static List<(Sandbox.Game.Entities.Cube.MySlimBlock Block, VRageMath.Color Color)> visible = new(); static IEnumerator<Sandbox.Game.Entities.Cube.MySlimBlock>? cursor;
    /// <summary>
    /// Earliest UTC time at which a new pass may start.
    /// </summary>
    static DateTime next;
    static string signature = "";
    static bool enabled, unfinished;
    public static string Status = "";
    public static List<string> Types => types.OrderBy(s => s).ToList();
    /// <summary>
    /// Setting next to MinValue lets the following Update start a pass at once.
    /// </summary>
    public static void Clear() { cursor?.Dispose(); cursor = null; grids.Clear(); pending.Clear(); visible.Clear(); types.Clear(); types.Add("MyObjectBuilder_Reactor"); next = DateTime.MinValue; signature = ""; }
    public static void Update(Settings settings) {
        enabled = settings.HighlightBlocks; unfinished = settings.HighlightUnfinishedOnly;
        var typesNow = new HashSet<string>(settings.HighlightTypes ?? new List<string>());
        // Sorting the types keeps the signature unchanged when the same types arrive in a
        // different order. The result looks like "True|False|True|True|False|A,B".
        string sig = enabled + "|" + unfinished + "|" + settings.HighlightOwn + "|" + settings.HighlightEnemies + "|" + settings.HighlightNeutral + "|" + string.Join(",", typesNow.OrderBy(x => x));
        // A changed setting drops the pass in progress and the shown boxes, so old filters never
        // stay on screen.
        if (sig != signature) { cursor?.Dispose(); cursor = null; grids.Clear(); pending.Clear(); visible.Clear(); next = DateTime.MinValue; signature = sig; }
        var player = Sandbox.Game.World.MySession.Static?.LocalCharacter; if (player == null) { Clear(); return; } var p = player.PositionComp.GetPosition();
        long me = Sandbox.Game.World.MySession.Static.LocalPlayerId;
        // A new pass starts only after the previous one has fully drained and the cooldown has
        // passed. Grids are kept if they are open, have physics and have a bounding box within 2
        // km, checked against 2e3 squared.
        if (cursor == null && grids.Count == 0) {
            if (DateTime.UtcNow < next) return;
            pending.Clear();
            grids = new Queue<Sandbox.Game.Entities.MyCubeGrid>(Sandbox.Game.Entities.MyEntities.GetEntities().OfType<Sandbox.Game.Entities.MyCubeGrid>().Where(g => !g.Closed && g.Physics != null && g.PositionComp.WorldAABB.DistanceSquared(p) < 2e3 * 2e3));
        } var stopwatch = Stopwatch.StartNew(); int visited = 0;
        // visited also counts grid switches and skipped blocks, so the 2000 cap limits all work in
        // one call, not just matches.
        while (visited++ < 2000 && stopwatch.Elapsed.TotalMilliseconds < 1) {
            if (cursor == null) { if (grids.Count == 0) break; var grid = grids.Dequeue(); if (grid.Closed) continue; cursor = grid.GetBlocks().GetEnumerator(); }
            Sandbox.Game.Entities.Cube.MySlimBlock block;
            // If enumeration throws InvalidOperationException, the rest of that grid is given up
            // for this pass.
            try { if (!cursor.MoveNext()) { cursor.Dispose(); cursor = null; continue; } block = cursor.Current; } catch (InvalidOperationException) { cursor.Dispose(); cursor = null; continue; }
            var typeId = block.BlockDefinition.Id.TypeId; string type = typeId.ToString();
            // The type is recorded before any filter runs, so the type list fills even while
            // highlighting is off.
            types.Add(type);
            if (!enabled || !typesNow.Contains(type) || block.CubeGrid.Closed || unfinished && block.IsFullIntegrity) continue;
            // Uses the block's owner; if it has none, the grid's first big owner; if there is
            // none, 0.
            long owner = block.OwnerId != 0 ? block.OwnerId : (block.CubeGrid.BigOwners.Count > 0 ? block.CubeGrid.BigOwners[0] : 0);
            var relation = Sandbox.Game.Entities.MyIDModule.GetRelationPlayerBlock(owner, me, VRage.Game.MyOwnershipShareModeEnum.Faction, VRage.Game.MyRelationsBetweenPlayerAndBlock.Enemies, VRage.Game.MyRelationsBetweenFactions.Enemies, VRage.Game.MyRelationsBetweenPlayerAndBlock.FactionShare, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership);
            // Owner, faction share and friends count as own, only Enemies counts as enemy, and
            // anything else is treated as neutral.
            bool own = relation is VRage.Game.MyRelationsBetweenPlayerAndBlock.Owner or VRage.Game.MyRelationsBetweenPlayerAndBlock.FactionShare or VRage.Game.MyRelationsBetweenPlayerAndBlock.Friends;
            bool enemy = relation == VRage.Game.MyRelationsBetweenPlayerAndBlock.Enemies;
            if (own ? !settings.HighlightOwn : enemy ? !settings.HighlightEnemies : !settings.HighlightNeutral) continue;
            // Own blocks get green, enemies red, neutral yellow.
            pending.Add((block, own ? new Color(80, 255, 170) : enemy ? new Color(255, 90, 80) : new Color(255, 220, 90)));
            // Cuts pending from 513 to 256 entries, ordered by distance from each block's grid
            // position to the character. This bounds memory and sorting cost on crowded grids.
            if (pending.Count > 512) pending = pending.OrderBy(x => Vector3D.DistanceSquared(p, x.Block.CubeGrid.GridIntegerToWorld(x.Block.Position))).Take(256).ToList();
        }
        // The pass is finished. visible is set to the 128 nearest, and the next pass is due in 1 s
        // when enabled or 5 s when not; when disabled, pending stays empty.
        if (cursor == null && grids.Count == 0) { visible = pending.OrderBy(x => Vector3D.DistanceSquared(p, x.Block.CubeGrid.GridIntegerToWorld(x.Block.Position))).Take(128).ToList(); Status = enabled ? "Подсветка: " + visible.Count + " ближайших блоков • радиус 2 км" : "Подсветка выключена"; next = DateTime.UtcNow.AddSeconds(enabled ? 1 : 5); }
    }
    public static void Draw(IMyCamera camera) {
        if (!enabled || Sandbox.Game.World.MySession.Static?.LocalCharacter == null) return;
        var p = Sandbox.Game.World.MySession.Static.LocalCharacter.PositionComp.GetPosition(); int drawn = 0;
        foreach (var entry in visible) {
            var slim = entry.Block; var grid = slim.CubeGrid;
            // Skips entries whose grid closed or lost physics, whose block was removed or replaced
            // at that position, or that were completed while unfinished-only is set.
            if (grid.Closed || grid.Physics == null || grid.GetCubeBlock(slim.Position) != slim || (unfinished && slim.IsFullIntegrity)) continue;
            var world = grid.GridIntegerToWorld(slim.Position);
            double distance = Vector3D.Distance(p, world);
            if (distance > 2000 || !Projection.TryScreen(world, camera.ViewMatrix, camera.ProjectionMatrix, camera.ViewportOffset, camera.ViewportSize, out var center)) continue;
            // Bounding boxes are more stable and readable than the isometric block
            // model. Project its eight corners instead of maintaining an unfinished
            // custom wireframe renderer by hand.
            Vector2 min = new(float.MaxValue), max = new(float.MinValue); bool projected = true;
            for (int i = 0; i < 8; i++) {
                // Bits 0–2 of i choose min or max on X, Y and Z. The ±0.5 moves from cell centers
                // out to the faces, and GridSize turns cells into meters. A one-cell block on a
                // 2.5 m grid gives corners at ±1.25.
                var local = new Vector3D((i & 1) == 0 ? slim.Min.X - .5 : slim.Max.X + .5, (i & 2) == 0 ? slim.Min.Y - .5 : slim.Max.Y + .5, (i & 4) == 0 ? slim.Min.Z - .5 : slim.Max.Z + .5) * grid.GridSize;
                var corner = Vector3D.Transform(local, grid.WorldMatrix);
                if (!Projection.TryScreen(corner, camera.ViewMatrix, camera.ProjectionMatrix, camera.ViewportOffset, camera.ViewportSize, out var point)) { projected = false; break; }
                min = Vector2.Min(min, point); max = Vector2.Max(max, point);
            }
            // Entire/partial grids are routinely larger than the visible viewport. If
            // any corner is behind/outside the camera projection, a screen AABB becomes
            // meaningless and can appear as a giant box over the player.
            if (!projected) { min = center - new Vector2(8); max = center + new Vector2(8); }
            // Clamps the box to the viewport so partly off-screen blocks draw their edges at the
            // screen border.
            min = Vector2.Max(min, camera.ViewportOffset); max = Vector2.Min(max, camera.ViewportOffset + camera.ViewportSize);
            var a = min; var b = new Vector2(max.X, min.Y); var c = max; var d = new Vector2(min.X, max.Y);
            // a is repeated at the end so the loop draws the closing fourth edge.
            var cornersOnScreen = new[] { a, b, c, d, a };
            // A 4 px black line under the 2 px colored line keeps the outline visible on any
            // background.
            for (int i = 0; i < 4; i++) { HudOverlay.DrawResourceLine(cornersOnScreen[i], cornersOnScreen[i + 1], Color.Black, 4); HudOverlay.DrawResourceLine(cornersOnScreen[i], cornersOnScreen[i + 1], entry.Color, 2); }
            // The post-increment gives labels to the first 32 boxes drawn; later boxes are still
            // outlined, just without text.
            if (drawn++ >= 32) continue;
            string label = (slim.FatBlock as Sandbox.ModAPI.Ingame.IMyTerminalBlock)?.CustomName ?? slim.BlockDefinition.DisplayNameText;
            string text = label + " • " + distance.ToString("N0") + " м\n" + grid.DisplayName;
            // The text sits 4 px above the box top, centered and aligned to its bottom edge, at
            // scale 0.5.
            MyGuiManager.DrawString("White", text, MyGuiManager.GetNormalizedCoordinateFromScreenCoordinate(new Vector2(center.X, min.Y - 4)), .5f, entry.Color, VRage.Utils.MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_BOTTOM);
        }
    }
}
}
