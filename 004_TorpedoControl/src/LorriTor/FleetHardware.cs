/*
 * Checks whether a remote-controlled grid can be put under fleet control and gathers the blocks
 * that belong to it. ControlIssue runs ordered checks and returns the first failure as a message
 * naming the grid, or an empty string when none applies. Ready resolves a remote control by entity
 * id, collects its section through Carrier and Section, and passes that section's thrusters and
 * working gyros to ControlIssue with magnetic release allowed. Section walks block adjacency plus
 * mechanical joints, and BodyBounds gives world bounds across mechanically linked grids.
 */
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using SpaceEngineers.Game.Entities.Blocks;
using SpaceEngineers.Game.ModAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using VRage.Game.ModAPI;
using VRageMath;

namespace LorriTor
{
    internal static class FleetHardware
    {
        /// <summary>
        /// An empty string means every check passed. Engines and gyros come from the caller, while
        /// controllers, autopilots, connectors and landing gear are read from the remote's own grid
        /// only.
        /// </summary>
        public static string ControlIssue(IMyRemoteControl pilot, IMyThrust[] engines, IMyGyro[] gyros, long user, bool allowMagneticRelease = false)
        {
            var carrier = pilot?.CubeGrid as MyCubeGrid;
            // When the grid is missing, the name part is empty but the message is still built.
            string locus = " «" + carrier?.DisplayName + "»";
            if (carrier == null || carrier.Closed || carrier.MarkedForClose || carrier.IsStatic ||
                carrier.Physics == null || pilot.Closed || !pilot.IsWorking)
                return "Недоступно рабочее удалённое управление" + locus;
            if (!TorpedoControl.ControlAccess.Allowed(pilot, user)) return "Нет доступа к удалённому управлению" + locus;
            // A seated pilot, a controller selected by its owner or the locally
            // controlled entity all count as manual control.
            var cockpits = carrier.GetFatBlocks().OfType<MyShipController>();
            foreach (var controller in cockpits)
            {
                bool occupied = controller is MyCockpit cockpit && cockpit.Pilot != null && !cockpit.Pilot.IsDead;
                bool selected = controller.ControllerInfo.Controller?.ControlledEntity == controller;
                bool equipped = MySession.Static?.ControlledEntity == controller;
                // A single controller judged manual rejects the whole grid.
                if (FleetPilotRules.Manual(occupied, selected, equipped))
                    return "Корабль управляется пилотом" + locus;
            }
            // Any remote on the grid with autopilot on counts, including pilot itself.
            if (carrier.GetFatBlocks().OfType<IMyRemoteControl>().Any(r => r.IsAutoPilotEnabled))
                return "Включён другой автопилот Remote Control на" + locus;
            if (carrier.GetFatBlocks().OfType<IMyShipConnector>()
                .Any(c => c.Status == Sandbox.ModAPI.Ingame.MyShipConnectorStatus.Connected))
                return "Для построения отключите коннектор" + locus;
            var plates = carrier.GetFatBlocks().OfType<IMyLandingGear>().Where(g => g.IsLocked).ToArray();
            if (plates.Length != 0 && !allowMagneticRelease)
                return "Магнитные пластины ещё удерживают" + locus;
            // Locked plates reach this check only when release is allowed; the user must have
            // access to each plate that would be released.
            if (plates.Any(g => !TorpedoControl.ControlAccess.Allowed(g, user)))
                return "Нет доступа к магнитным пластинам" + locus;
            // Gravity above 0.05 m/s² rejects the grid.
            if (pilot.GetTotalGravity().Length() > 0.05)
                return "Боевое построение рассчитано на космос вне гравитации";
            if (gyros.Length == 0 || gyros.Any(g => g.Closed || !g.Enabled || !g.IsWorking))
                return "Нет включённого рабочего гироскопа у" + locus;
            if (gyros.Any(g => !TorpedoControl.ControlAccess.Allowed(g, user))) return "Нет доступа к гироскопам" + locus;
            // A single closed or inaccessible engine rejects the grid even when others work.
            if (engines.Any(t => t.Closed || !TorpedoControl.ControlAccess.Allowed(t, user))) return "Нет доступа к двигателям" + locus;
            // At least one engine must be enabled, working and able to give thrust.
            if (!engines.Any(t => !t.Closed && t.Enabled && t.IsWorking && t.MaxEffectiveThrust > 0f))
                return "Нет включённого рабочего двигателя у" + locus;
            double mass = pilot.CalculateShipMass().PhysicalMass;
            if (mass <= 0 || !double.IsFinite(mass)) return "Некорректная масса у" + locus;
            return "";
        }

        public static bool Ready(long remoteId, long user)
        {
            try
            {
                MyEntities.TryGetEntityById(remoteId, out VRage.Game.Entity.MyEntity entity);
                if (!(entity is IMyRemoteControl pilot)) return false;
                var carrier = Carrier(pilot);
                // Gyros are filtered to enabled and working ones first, so disabled or broken
                // gyros elsewhere in the section do not block readiness, but at least one must
                // remain.
                return ControlIssue(pilot, carrier.OfType<IMyThrust>().ToArray(),
                    carrier.OfType<IMyGyro>().Where(g => g.Enabled && g.IsWorking).ToArray(), user, true).Length == 0 &&
                    FleetMagneticRelease.CanPrepare(pilot, user);
            }
            catch { return false; }
        }

        /// <summary>
        /// The remote must be a MyCubeBlock, or the cast throws.
        /// </summary>
        public static MyCubeBlock[] Carrier(IMyRemoteControl remote) => Section(((MyCubeBlock)remote).SlimBlock);

        public static BoundingBoxD BodyBounds(MyCubeGrid grid)
        {
            var result = grid.PositionComp.WorldAABB;
            var connected = new List<MyCubeGrid>();
            // The list can hold grid itself; including its box a second time changes nothing.
            grid.GetConnectedGrids(GridLinkTypeEnum.Mechanical, connected);
            foreach (MyCubeGrid actual in connected)
            {
                if (!actual.Closed) result.Include(actual.PositionComp.WorldAABB);
            }
            return result;
        }

        public static MyCubeBlock[] Section(MySlimBlock start)
        {
            // The walk starts with an empty visited set and is limited to 100000 blocks. The pair
            // test is true when b is the block joined to a's merge block.
            var found = TorpedoControl.Connectivity.Collect(start, Neighbours, (a, b) =>
            {
                var merge = a.FatBlock as MyShipMergeBlock;
                return merge != null && b.FatBlock == merge.Other;
            }, new HashSet<MySlimBlock>(), 100000);
            // Item2 flags that the limit was hit, so a partial section is never returned.
            if (found.Item2) throw new Exception("Слишком большая секция носителя для управления группой");
            // Only blocks that have a fat block are returned; plain slim blocks are skipped.
            return found.Item1.Where(b => b.FatBlock != null).Select(b => b.FatBlock).ToArray();
        }

        private static IEnumerable<MySlimBlock> Neighbours(MySlimBlock block)
        {
            foreach (var neighbour in block.Neighbours) yield return neighbour;
            // Stepping from a mechanical base to its top and from a top back to its base lets the
            // walk cross mechanical joints in both directions.
            if (block.FatBlock is IMyMechanicalConnectionBlock head && head.Top is MyCubeBlock top) yield return top.SlimBlock;
            if (block.FatBlock is IMyAttachableTopBlock attachable && attachable.Base is MyCubeBlock foundation) yield return foundation.SlimBlock;
        }
    }
}
