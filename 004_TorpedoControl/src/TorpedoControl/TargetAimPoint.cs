/*
 * Chooses the point on a target grid to aim at for a mode and sets Label to name the choice.
 * Resolve caches the chosen block and re-picks at most every half second of game time, or sooner
 * if that block leaves the grid. When nothing fits the mode, it uses the block nearest the grid's
 * box centre.
 */
using System;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox;
using HarmonyLib;
using VRage.ObjectBuilders;
using Sandbox.Definitions;
using Ingame = Sandbox.ModAPI.Ingame;
using ModAPI = Sandbox.ModAPI;
using VRage.Game.ModAPI.Ingame;
namespace TorpedoControl
{
    internal sealed class TargetAimPoint
    {
        private MySlimBlock cell;private MyCockpit cockpit;
        private double pickAt;
        public VRageMath.Vector3D Resolve(MyCubeGrid target,TargetAimMode mode,VRageMath.Vector3D from)
        {
            double now=Sandbox.MySandboxGame.TotalGamePlayTimeInMilliseconds/1000.0;
            // Re-picks when nothing is cached, when the cached block is no longer at its position
            // on this target, or when the 0.5 s hold has run out.
            if(cell==null||target.GetCubeBlock(cell.Position)!=cell||now>=pickAt)
            {
                pickAt=now+0.5;cockpit=null;
                var blocks=target.GetFatBlocks().Where(b=>!b.Closed&&b.IsFunctional).ToArray();
                if(mode==TargetAimMode.Character)
                {
                    cockpit=blocks.OfType<MyCockpit>().Where(c=>c.Pilot!=null&&!c.Pilot.IsDead)
                        .OrderBy(c=>VRageMath.Vector3D.DistanceSquared(c.Pilot.PositionComp.GetPosition(),from)).FirstOrDefault();
                    cell=cockpit?.SlimBlock;Label="Персонаж";
                }
                else if(mode==TargetAimMode.Weapons||mode==TargetAimMode.Power)
                {
                    var candidates=blocks.Where(b=>mode==TargetAimMode.Weapons
                        ?(b is ModAPI.IMyUserControllableGun||SubsystemRules.IsWeaponDefinition(b.BlockDefinition.Id.TypeId.ToString(),b.BlockDefinition.Id.SubtypeId.ToString()))
                        :b is ModAPI.IMyPowerProducer);
                    // A descending sort on a bool puts enabled, working blocks first, and ties go
                    // to the block nearest from.
                    cell=candidates.OrderByDescending(b=>b is ModAPI.IMyFunctionalBlock p&&p.Enabled&&p.IsWorking)
                        .ThenBy(b=>VRageMath.Vector3D.DistanceSquared(b.PositionComp.GetPosition(),from)).FirstOrDefault()?.SlimBlock;
                    Label=mode==TargetAimMode.Weapons?"Оружие":"Энергия";
                }
                else{cell=null;Label="Корпус";}
                if(cell==null)
                {
                    if(mode!=TargetAimMode.Hull)Label+=" не найдены — корпус";
                    var c=target.PositionComp.WorldAABB.Center;
                    cell=target.GetBlocks().OrderBy(b=>VRageMath.Vector3D.DistanceSquared(target.GridIntegerToWorld(b.Position),c)).FirstOrDefault();
                }
            }
            // Reached only when the target grid has no blocks left.
            if(cell==null)throw new InvalidOperationException("На цели не осталось блоков");
            // A living pilot is aimed at directly; a pilot who died after the pick falls back to
            // the block's world position.
            var pilot=cockpit?.Pilot;return pilot!=null&&!pilot.IsDead?pilot.PositionComp.GetPosition():target.GridIntegerToWorld(cell.Position);
        }
        public string Label{get;private set;}="Корпус";
    }
}
