/*
 * Sets up automatic welding of a projector's blueprint by a separate welder ship, then picks the
 * next batch of blocks to weld and the directions to approach them from. StartWelding checks the
 * projector and the ship, collects the forward-facing welders, stores the nearest welder's work
 * sphere in cockpit axes, forces the projection to stay, and resets the weld state to the Select
 * stage. ScanWeldTargets runs after that setup. It uses WeldActual to match each projected block
 * with the real block in the same world cell. It stops the autopilot when every block is finished,
 * and otherwise queues up to 32 nearest unfinished blocks, each paired with the six projection
 * axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Engine.Physics;
using Sandbox.Game.Components;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.GameSystems;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Sandbox.ModAPI.Interfaces;
using SpaceEngineers.Game.Entities.Blocks;
using VRage.Game;
using VRage.Game.Components;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRageMath;

namespace LorriTor
{
    internal sealed partial class Autopilot : IDisposable
    {
        private void StartWelding()
        {
            // Looks through every block on every grid in the world for the projector whose entity
            // id matches the command.
            weldProjector = MyEntities.GetEntities().OfType<MyCubeGrid>()
                .SelectMany(g => g.GetFatBlocks().OfType<MyProjectorBase>())
                .FirstOrDefault(p => p.EntityId == command.WeldProjectorId);
            if (weldProjector == null || !weldProjector.IsWorking ||
                !weldProjector.HasPlayerAccess(MySession.Static.LocalPlayerId) || weldProjector.ProjectedGrid == null)
                throw new Exception("Выберите работающий проектор с загруженным чертежом");
            // Rejects a projector on this grid or on a grid physically linked to it.
            if (weldProjector.CubeGrid == grid || grid.IsConnectedTo(weldProjector.CubeGrid, GridLinkTypeEnum.Physical))
                throw new Exception("Сварщик должен быть отдельным от проекции кораблём");
            if (HasDockAttachment()) throw new Exception("Перед автосваркой освободите коннектор и шасси");
            var structure = new List<MyCubeGrid>(); grid.GetConnectedGrids(GridLinkTypeEnum.Mechanical, structure);
            // Any grid joined mechanically, such as through a rotor or piston, aborts the start.
            if (structure.Any(g => g != grid))
                throw new Exception("Автосварка пока требует сварщиков на основном гриде без роторов и поршней");

            weldTools.Clear();
            // Keeps functional welders whose forward axis is within about 2.6 degrees of the
            // cockpit's forward, because the dot product must exceed .999.
            foreach (var tool in grid.GetFatBlocks().OfType<MyShipWelder>().Where(t =>
                t.IsFunctional && Vector3D.Dot(t.WorldMatrix.Forward, pilot.WorldMatrix.Forward) > .999))
            {
                if (!tool.HasPlayerAccess(MySession.Static.LocalPlayerId))
                    throw new Exception("Нет доступа к сварщикам");
                // Saves each tool's UseConveyorSystem value before it is forced on below.
                weldTools.Add((tool, ((Sandbox.ModAPI.Ingame.IMyShipToolBase)tool).UseConveyorSystem));
                FlightActuation.Set(tool, "Enabled", false, value => tool.Enabled = value);
                // Сварка: штампы и железо берём ТОЛЬКО из общего хранилища сетки.
                FlightActuation.Set(tool, "UseConveyorSystem", true, value => ((Sandbox.ModAPI.Ingame.IMyShipToolBase)tool).UseConveyorSystem = value);
            }
            if (weldTools.Count == 0)
                throw new Exception("Нужны исправные сварщики вперёд относительно кабины");

            // The detector sphere centre is in grid-local space, so the grid's world matrix moves
            // it into world coordinates.
            var area = weldTools.OrderBy(t => Vector3D.DistanceSquared(t.Tool.PositionComp.GetPosition(), pilot.GetPosition())).First().Tool.DetectorSphere;
            var center = Vector3D.Transform(area.Center, grid.WorldMatrix) - pilot.GetPosition();
            // Projects the offset onto the cockpit axes as (right, up, forward). For example, a
            // centre 2 m ahead of the cockpit and 1 m below it gives (0, -1, 2).
            weldTool = new Vector3D(Vector3D.Dot(center, pilot.WorldMatrix.Right), Vector3D.Dot(center, pilot.WorldMatrix.Up), Vector3D.Dot(center, pilot.WorldMatrix.Forward));
            weldRadius = area.Radius;
            if (weldRadius <= .1) throw new Exception("Не удалось прочитать рабочую зону сварщика");
            weldProjection = weldProjector.ProjectedGrid;
            // Saves the projector's KeepProjection setting before it is overridden on the next
            // lines.
            weldKeepProjection = weldProjector.GetValueBool("KeepProjection");
            weldProjectionOwned = true;
            // Не даём проекции исчезнуть, пока сварщики ещё строят её остаток.
            weldProjector.SetValueBool("KeepProjection", true);
            weldAnchor = weldProjector.CubeGrid.PositionComp.GetPosition();
            weldBaseForward = weldProjector.CubeGrid.WorldMatrix.Forward;
            weldProjectionAnchor = weldProjection.PositionComp.GetPosition();
            weldProjectionForward = weldProjection.WorldMatrix.Forward;
            Status.Target = weldProjector.CustomName.ToString();
            Status.WeldingTools = weldTools.Count;
            // Clears what a previous run left behind so the Select stage starts fresh.
            weldFailureReason = weldClearanceReason = "";
            weldLocalPath.Clear();
            weldStage = WeldStage.Select;
            weldAtSite = false;
            weldScanOffset = 0;
            weldStageAt = DateTime.UtcNow;
            weldCandidates.Clear();
        }

        private MySlimBlock WeldActual(MySlimBlock ghost)
        {
            // Converts the ghost's grid cell to world space and back into a cell of the
            // projector's grid. A real block with a different definition id counts as absent.
            var cell = weldProjector.CubeGrid.GetCubeBlock(weldProjector.CubeGrid.WorldToGridInteger(
                ghost.CubeGrid.GridIntegerToWorld(ghost.Position)));
            return cell?.BlockDefinition.Id == ghost.BlockDefinition.Id ? cell : null;
        }

        private bool ScanWeldTargets()
        {
            var all = weldProjection.GetBlocks().ToArray();
            if (all.Length > 20000) throw new Exception("Проекция слишком велика для автосварки (более 20000 блоков)");
            var missing = new List<MySlimBlock>();
            int complete = 0;
            foreach (var ghost in all)
            {
                var cell = WeldActual(ghost);
                if (cell != null && cell.IsFullIntegrity && !cell.HasDeformation) { complete++; continue; }
                // A real block that is not yet finished always qualifies. A ghost with no real
                // block qualifies only if the projector can build it now; otherwise it waits for a
                // later scan.
                if (cell != null || weldProjector.CanBuild(ghost, false) == BuildCheckResult.OK) missing.Add(ghost);
            }
            Status.WeldingComplete = complete; Status.WeldingTotal = all.Length;
            Status.Visited = complete; Status.Total = all.Length;
            // An empty projection is never treated as finished.
            if (all.Length != 0 && complete == all.Length)
            {
                Stop("Автосварка завершена: все блоки проекции сварены полностью", false);
                return false;
            }
            weldCandidates.Clear();
            var m = weldProjection.WorldMatrix;
            var dirs = new[] { m.Forward, m.Backward, m.Right, m.Left, m.Up, m.Down };
            // Часть блоков физически недоступна из-за конструкции самого корабля: один не
            // сработавший раз блок не должен навсегда вывести из строя весь алгоритм. Окно
            // сдвигается по списку, покрывая чертёж проходами, пока есть изменения.
            if (weldScanOffset >= missing.Count) weldScanOffset = 0;
            // Takes a window of 32 blocks, sorted by distance to the cockpit. With 70 missing,
            // successive scans use offsets 0, 32 and 64, then wrap to 0 because 96 >= 70.
            foreach (var b in missing.OrderBy(b => Vector3D.DistanceSquared(b.CubeGrid.GridIntegerToWorld(b.Position), pilot.GetPosition()))
                                     .Skip(weldScanOffset).Take(32))
            foreach (var d in dirs.OrderByDescending(d => Vector3D.Dot(d, pilot.WorldMatrix.Forward)))
                weldCandidates.Enqueue((b, d));
            weldScanOffset += 32;
            return true;
        }
    }
}
