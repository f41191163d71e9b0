/*
 * Plans a tug's approach to a projector's line (printerOrigin along printerAxis) and checks that
 * the flight and the turn stay clear of other grids and asteroids. Block boxes in grid coordinates
 * feed a swept-segment test and a rotation-sphere test; both write weldClearanceReason when
 * blocked. PrinterStartApproach uses these tests to choose between a turn in place, a side shift
 * onto the axis then a turn, or a queued route through one of three turn points.
 * PrinterApproachStage then sets the target, the best-distance baseline and a GPS string.
 */
namespace LorriTor;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using VRage.Game.Entity;
using VRage.Utils;
using VRageMath;

internal sealed partial class Autopilot
{
    bool PrinterApproaching => printerStage is "APPROACH" or "APPROACH_TURN" or "APPROACH_ENTER" or "LOCAL_SIDE" or "LOCAL_TURN" or "LOCAL_ENTER";

    /// <summary>
    /// Uses grid-local coordinates. A single-cell half-tile block gets a rotated half-cell box;
    /// other blocks span Min-0.5 to Max+0.5 cells. For example, Min=Max=(0,0,0) on a 2.5 m grid
    /// gives -1.25..1.25.
    /// </summary>
    static BoundingBoxD PrinterBlockBounds(MySlimBlock block, MyCubeGrid owner)
    {
        if (block.Min == block.Max && block.BlockDefinition.CubeDefinition?.CubeTopology == VRage.Game.MyCubeTopology.HalfTile)
        {
            block.Orientation.GetMatrix(out Matrix rotation);
            return PrinterGeometry.HalfCellBounds(block.Position, owner.GridSize, rotation);
        }
        return new BoundingBoxD(((Vector3D)block.Min - Vector3D.One * .5) * owner.GridSize,
            ((Vector3D)block.Max + Vector3D.One * .5) * owner.GridSize);
    }

    /// <summary>
    /// The ship is shifted by start as if its projector stood at from, and each own block box is
    /// swept along travel. The shifted ship AABB, stretched by travel and inflated 0.2 m, is a
    /// coarse filter before per-block tests.
    /// </summary>
    bool PrinterSweepClear(Vector3D from, Vector3D to)
    {
        // Cleared so a success leaves no stale reason.
        weldClearanceReason = "";
        Vector3D start = from - printerProjector.PositionComp.GetPosition(), travel = to - from;
        var ownBoxes = grid.GetBlocks().Select(b => DockingGeometry.SweptBlock(
            PrinterBlockBounds(b, grid), grid.WorldMatrix, travel)).ToArray();
        BoundingBoxD shipBounds = grid.PositionComp.WorldAABB; shipBounds.Min += start; shipBounds.Max += start;
        var envelope = new BoundingBoxD(Vector3D.Min(shipBounds.Min, shipBounds.Min + travel),
            Vector3D.Max(shipBounds.Max, shipBounds.Max + travel));
        envelope.Inflate(0.2);
        foreach (var entity in MyEntities.GetEntities())
        {
            if (entity.Closed || entity == grid || entity is MyPlanet) continue;
            if (entity is MyCubeGrid other)
            {
                // Grids without physics, grids physically linked to this ship, and grids whose
                // AABB misses the envelope are skipped.
                if (other.Physics == null || grid.IsConnectedTo(other, VRage.Game.ModAPI.GridLinkTypeEnum.Physical) || !envelope.Intersects(other.PositionComp.WorldAABB)) continue;
                var blocks = other.GetBlocks().Where(b => envelope.Intersects(DockBlockBox(b, other))).Select(b => (block: b, box: new MyOrientedBoundingBoxD(PrinterBlockBounds(b, other), other.WorldMatrix))).ToArray();
                foreach (var own in ownBoxes)
                {
                    var center = own.Center + start;
                    // Each own box gets a 0.1 m margin per half-extent.
                    var test = own; test.Center = center; test.HalfExtent += new Vector3D(0.1);
                    var testSphere = new BoundingSphereD(test.Center, test.HalfExtent.Length());
                    foreach (var item in blocks)
                    {
                        var target = item.box;
                        // A cheap bounding-sphere distance check runs before the oriented-box
                        // intersection.
                        if (Vector3D.DistanceSquared(test.Center, target.Center) <= Math.Pow(testSphere.Radius + target.HalfExtent.Length(), 2) && test.Intersects(ref target))
                        { weldClearanceReason = $"{other.DisplayName} / {item.block.BlockDefinition.DisplayNameText} {item.block.Position}"; return false; }
                    }
                }
                continue;
            }
            // For asteroids only the root map's world AABB is tested, so any overlap with the
            // envelope counts as blocked.
            if (entity is MyVoxelMap voxel && voxel.RootVoxel == voxel && envelope.Intersects(voxel.PositionComp.WorldAABB)) { weldClearanceReason = "астероид"; return false; }
        }
        return true;
    }

    /// <summary>
    /// Bounds the reach of any hull point when turning about the projector. For example,
    /// half-extents of length 13 with the projector 5 m from the box center give 13+5+1 = 19 m.
    /// </summary>
    double PrinterRotationRadius()
    {
        BoundingBox box = grid.PositionComp.LocalAABB;
        Vector3D projectorWorld = printerProjector.PositionComp.GetPosition();
        Vector3D projectorInGrid = Vector3D.Transform(projectorWorld, MatrixD.Invert(grid.WorldMatrix));
        return box.HalfExtents.Length() + Vector3D.Distance(box.Center, projectorInGrid) + 1;
    }

    bool PrinterTurnClear(Vector3D center)
    {
        double radius = PrinterRotationRadius();
        var sphere = new BoundingSphereD(center, radius);
        foreach (var entity in MyEntities.GetEntities())
        {
            if (entity.Closed || entity == grid || entity is MyPlanet) continue;
            if (entity is MyCubeGrid other)
            {
                if (other.Physics == null || grid.IsConnectedTo(other, VRage.Game.ModAPI.GridLinkTypeEnum.Physical) || !sphere.Intersects(other.PositionComp.WorldAABB)) continue;
                foreach (var block in other.GetBlocks())
                    if (sphere.Intersects(DockBlockBox(block, other)))
                    { weldClearanceReason = $"{other.DisplayName} / {block.BlockDefinition.DisplayNameText}"; return false; }
                continue;
            }
            if (entity is MyVoxelMap voxel && voxel.RootVoxel == voxel && sphere.Intersects(voxel.PositionComp.WorldAABB)) { weldClearanceReason = "астероид"; return false; }
        }
        return true;
    }
    void PrinterStartApproach(bool localOnly)
    {
        printerApproachPath.Clear();
        printerNativeBraking = false; printerBrakeResponseAt = DateTime.MinValue;
        printerApproachHome = printerHome; printerTraceRows = 0; printerTraceAt = DateTime.MinValue;
        // The trace file is emptied for a new approach, and any write failure is ignored.
        try { File.WriteAllText(Path.Combine(Files.Folder, "printer-flight-trace.jsonl"), ""); } catch { }
        var position = printerProjector.PositionComp.GetPosition();
        double distance = Vector3D.Distance(position, printerOrigin);
        if (distance > 5000) throw new Exception("Для автоподлёта подведите буксир ближе 5 км к стенке");
        Vector3D delta = position - printerOrigin;
        // For example, delta (3,4,10) on axis (0,0,1) gives along 10 and side 5.
        double along = Vector3D.Dot(delta, printerAxis);
        double side = (delta - printerAxis * along).Length();
        if (PrinterRules.NearAlignment(along, side))
        {
            // Уже стоящий перед линией буксир можно повернуть на месте. Если поворот
            // перекрыт, сначала смещаемся на ось, затем поворачиваем.
            if (PrinterLocalTurnClear(position)) { printerHome = printerApproachHome; PrinterApproachStage("LOCAL_TURN", position); return; }
            // Saved because PrinterSweepClear clears weldClearanceReason.
            string blocked = weldClearanceReason;
            // The shift point is clamped so it is never behind the origin along the axis.
            Vector3D shifted = printerOrigin + printerAxis * Math.Max(0, along);
            if (!PrinterSweepClear(position, shifted)) throw new Exception($"Поворот на месте перекрыт: {blocked}; боковое смещение тоже перекрыто: {weldClearanceReason}");
            if (!PrinterLocalTurnClear(shifted)) throw new Exception($"Поворот на месте перекрыт: {weldClearanceReason}");
            printerHome = pilot.WorldMatrix;
            PrinterApproachStage("LOCAL_SIDE", shifted);
            return;
        }
        if (localOnly) throw new Exception($"Для местного выравнивания: до 20 м по оси и до 2,5 м сбоку. Сейчас по оси {along:N1} м, сбоку {side:N1} м. Дальний подлёт запускается отдельной кнопкой");
        double rotationRadius = PrinterRotationRadius();
        bool turnClear = false;
        // Turn distances are tried nearest first. With a rotation radius of 19 they are 48, 67 and
        // 120 m.
        foreach (double turnDistance in new[] { Math.Max(30, rotationRadius * 2 + 10), Math.Max(60, rotationRadius * 3 + 10), Math.Max(120, rotationRadius * 4 + 10) })
        {
            Vector3D turn = printerOrigin + printerAxis * turnDistance;
            if (!PrinterTurnClear(turn)) continue;
            bool approachClear = false;
            // The first route whose every segment sweeps clear is queued; routes and turn points
            // that fail fall through to the next.
            foreach (Vector3D[] route in PrinterGeometry.ApproachRoutes(position, printerOrigin, printerAxis, turn))
            {
                Vector3D previous = position; bool routeClear = true;
                foreach (Vector3D waypoint in route) { if (!PrinterSweepClear(previous, waypoint)) { routeClear = false; break; } previous = waypoint; }
                if (!routeClear) continue;
                foreach (Vector3D waypoint in route) printerApproachPath.Enqueue(waypoint);
                approachClear = true;
                break;
            }
            if (!approachClear) continue;
            turnClear = true;
            break;
        }
        // The reason reported is from the last check that failed.
        if (!turnClear) throw new Exception($"Нет свободного подлёта к выходной стороне стенки: {weldClearanceReason}");
        printerHome = pilot.WorldMatrix;
        // The first waypoint becomes the target and the rest stay queued.
        PrinterApproachStage("APPROACH", printerApproachPath.Dequeue());
    }

    void PrinterApproachStage(string stage, Vector3D target)
    {
        PrinterBeginStage(stage);
        printerTarget = target;
        // Sets the baseline distance to the target; for TURN stages an error of π/18 adds 1 m to
        // it.
        printerBest = Vector3D.Distance(printerProjector.PositionComp.GetPosition(), target);
        printerRecedingAt = DateTime.MinValue;
        // В точке разворота ошибка направления переводится в метры.
        if (stage.EndsWith("TURN")) printerBest += FrameError(pilot.WorldMatrix, printerHome) * 180 / Math.PI * 0.1;
        // Invariant culture with round-trip format keeps full precision and uses a dot as the
        // decimal separator.
        Printer.TargetGps = string.Format(CultureInfo.InvariantCulture,
            "GPS:Принтер подлёт:{0:R}:{1:R}:{2:R}:", target.X, target.Y, target.Z);
    }
}
