/*
 * Runs the welding mode of the autopilot. A throttled summary lists nearby projectors that have a
 * loaded projection. StartWelding checks the chosen projector and the ship's forward-facing
 * welders and records the geometry that welding uses. ScanWeldTargets sorts projected blocks into
 * finished and pending work and queues a batch of pending blocks with approach directions, using
 * WeldActual to find the built block behind each projected one. StartWelding must run before
 * WeldActual and ScanWeldTargets, which read the projector, projection and tool fields it sets.
 */
using HarmonyLib;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.GameSystems;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Weapons;
using Sandbox.Game.Lights;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Sandbox.ModAPI.Ingame;
using Sandbox.ModAPI.Interfaces;
using SpaceEngineers.Game.Entities.Blocks;
using System;
using System.Collections.Generic;
using System.Linq;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.Entity.UseObject;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRageMath;

namespace OreScope;

internal sealed partial class Autopilot : IDisposable
{
    private void UpdateWeldingSummary()
    {
        Status.WeldingSupported = true;
        Status.WeldingSupplySupported = true;
        // The projector list is rebuilt at most once every two seconds; between rebuilds the
        // cached list is published again at the end.
        if (DateTime.UtcNow >= nextWeldSummary)
        {
            nextWeldSummary = DateTime.UtcNow.AddSeconds(2);
            var origin = MySession.Static?.LocalCharacter?.PositionComp.GetPosition();
            // The squared limit 25,000,000 means grids whose bounding-box centre is within 5000 m
            // of the local character; with no character the list is empty.
            weldingProjectors = origin is null ? [] : MyEntities.GetEntities().OfType<MyCubeGrid>()
                .Where(g => !g.Closed && g.Physics != null && Vector3D.DistanceSquared(g.PositionComp.WorldAABB.Center, origin.Value) < 25_000_000)
                .SelectMany(g => g.GetFatBlocks().OfType<MyProjectorBase>())
                .Where(p => p.ProjectedGrid != null && p.HasPlayerAccess(MySession.Static.LocalPlayerId))
                .Select(p => new WeldingProjectorInfo { Id = p.EntityId, Name = p.CubeGrid.DisplayName + " / " + p.CustomName, Total = ((Sandbox.ModAPI.Ingame.IMyProjector)p).TotalBlocks, Remaining = ((Sandbox.ModAPI.Ingame.IMyProjector)p).RemainingBlocks })
                .OrderBy(p => p.Name).ToList();
        }
        Status.WeldingProjectors = weldingProjectors;
    }

    private void StartWelding()
    {
        weldProjector = MyEntities.GetEntities().OfType<MyCubeGrid>().SelectMany(g => g.GetFatBlocks().OfType<MyProjectorBase>()).FirstOrDefault(p => p.EntityId == command.WeldProjectorId);
        // Any failed check throws before welding state is touched.
        if (weldProjector == null || !weldProjector.IsWorking || !weldProjector.HasPlayerAccess(MySession.Static.LocalPlayerId) || weldProjector.ProjectedGrid == null)
            throw new Exception("Выберите работающий проектор с загруженным чертежом");
        // The welding ship must be a separate grid with no physical link to the projector's grid.
        if (weldProjector.CubeGrid == grid || grid.IsConnectedTo(weldProjector.CubeGrid, GridLinkTypeEnum.Physical))
            throw new Exception("Сварщик должен быть отдельным от проекции кораблём");
        if (HasDockAttachment()) throw new Exception("Перед автосваркой освободите коннектор и шасси");
        var body = new List<MyCubeGrid>();
        grid.GetConnectedGrids(GridLinkTypeEnum.Mechanical, body);
        // Only a mechanically connected grid other than the ship's own triggers the rejection.
        if (body.Any(g => g != grid)) throw new Exception("Автосварка пока требует сварщиков на основном гриде без роторов и поршней");

        weldTools.Clear();
        // A dot product above .999 keeps only welders pointing within about 2.6 degrees of the
        // cockpit's forward axis.
        foreach (var tool in grid.GetFatBlocks().OfType<MyShipWelder>().Where(t => t.IsFunctional && Vector3D.Dot(t.WorldMatrix.Forward, pilot.WorldMatrix.Forward) > .999))
        {
            if (!tool.HasPlayerAccess(MySession.Static.LocalPlayerId)) throw new Exception("Нет доступа к сварщикам");
            // Each welder's own conveyor setting is kept beside it before the welder is switched
            // off and its conveyor use is forced on.
            weldTools.Add((tool, ((Sandbox.ModAPI.Ingame.IMyShipToolBase)tool).UseConveyorSystem));
            tool.Enabled = false;
            ((Sandbox.ModAPI.Ingame.IMyShipToolBase)tool).UseConveyorSystem = true;
        }
        if (weldTools.Count == 0) throw new Exception("Нужны исправные сварщики вперёд относительно кабины");
        // The detector sphere of the welder nearest the cockpit stands for the working zone of all
        // the welders.
        var detector = weldTools.OrderBy(t => Vector3D.DistanceSquared(t.Welder.PositionComp.GetPosition(), pilot.GetPosition())).First().Welder.DetectorSphere;
        var center = Vector3D.Transform((Vector3D)detector.Center, grid.WorldMatrix) - pilot.GetPosition();
        // The sphere centre is grid-local, so it is moved to world space and split into cockpit
        // right, up and forward parts; a centre 5 m straight ahead gives (0, 0, 5).
        weldTool = new(Vector3D.Dot(center, pilot.WorldMatrix.Right), Vector3D.Dot(center, pilot.WorldMatrix.Up), Vector3D.Dot(center, pilot.WorldMatrix.Forward));
        weldRadius = detector.Radius;
        if (weldRadius <= .1) throw new Exception("Не удалось прочитать рабочую зону сварщика");
        weldProjection = weldProjector.ProjectedGrid;
        // The projector's KeepProjection value is saved before it is forced on.
        weldKeepProjection = weldProjector.GetValueBool("KeepProjection");
        weldProjectionOwned = true;
        weldProjector.SetValueBool("KeepProjection", true);
        weldAnchor = weldProjector.CubeGrid.PositionComp.GetPosition();
        weldBaseForward = weldProjector.CubeGrid.WorldMatrix.Forward;
        weldProjectionAnchor = weldProjection.PositionComp.GetPosition();
        weldProjectionForward = weldProjection.WorldMatrix.Forward;
        Status.Target = weldProjector.CustomName.ToString();
        Status.WeldingTools = weldTools.Count;
        weldFailureReason = weldClearanceReason = "";
        weldLocalPath.Clear();
        weldStage = WeldStage.Select;
        weldAtSite = false;
        weldScanOffset = 0;
        weldStageAt = DateTime.UtcNow;
        weldCandidates.Clear();
    }

    private MySlimBlock? WeldActual(MySlimBlock ghost)
    {
        // The projected block's cell goes to world space and then to the projector grid's cell,
        // and it only counts as built if the block definitions match.
        var actual = weldProjector.CubeGrid.GetCubeBlock(weldProjector.CubeGrid.WorldToGridInteger(ghost.CubeGrid.GridIntegerToWorld(ghost.Position)));
        return actual?.BlockDefinition.Id == ghost.BlockDefinition.Id ? actual : null;
    }

    private bool ScanWeldTargets()
    {
        var blocks = weldProjection.GetBlocks().ToArray();
        if (blocks.Length > 20_000) throw new Exception("Проекция слишком велика для автосварки (более 20000 блоков)");
        var work = new List<MySlimBlock>();
        var complete = 0;
        foreach (var ghost in blocks)
        {
            var actual = WeldActual(ghost);
            // A block is pending if a matching block is damaged or unfinished, or if the projector
            // can still place it; other blocks still count in the total.
            if (actual != null && actual.IsFullIntegrity && !actual.HasDeformation) complete++;
            else if (actual != null || weldProjector.CanBuild(ghost, false) == BuildCheckResult.OK) work.Add(ghost);
        }
        Status.WeldingComplete = complete;
        Status.WeldingTotal = blocks.Length;
        Status.Visited = complete;
        Status.Total = blocks.Length;
        // Welding ends only for a non-empty projection whose every block is complete.
        if (blocks.Length > 0 && complete == blocks.Length) { Stop("Автосварка завершена: все блоки проекции сварены полностью"); return false; }
        weldCandidates.Clear();
        var projectionMatrix = weldProjection.WorldMatrix;
        var normals = new[] { projectionMatrix.Forward, projectionMatrix.Backward, projectionMatrix.Right, projectionMatrix.Left, projectionMatrix.Up, projectionMatrix.Down };
        // Pending blocks are taken in windows of 32, nearest first, and the window wraps to the
        // start; with 70 pending blocks the offsets run 0, 32, 64, then back to 0.
        if (weldScanOffset >= work.Count) weldScanOffset = 0;
        foreach (var ghost in work.OrderBy(b => Vector3D.DistanceSquared(b.CubeGrid.GridIntegerToWorld(b.Position), pilot.GetPosition())).Skip(weldScanOffset).Take(32))
            foreach (var normal in normals.OrderByDescending(d => Vector3D.Dot(d, pilot.WorldMatrix.Forward)))
                weldCandidates.Enqueue((ghost, normal));
        weldScanOffset += 32;
        return true;
    }
}
