/*
 * Decides whether a structure can launch under a player's control and returns the Failure text
 * that LaunchHardware builds from five findings. CheckPart gathers the blocks connected to a
 * remote control, including across merge blocks, and passes their fat blocks to Check.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection;
using Sandbox.Game.Entities;using Sandbox.Game.Entities.Cube;
using VRage.ObjectBuilders;
using ModAPI = Sandbox.ModAPI;

namespace TorpedoControl
{
    internal static class RocketHardware
    {
        public static string Check(IEnumerable<MyCubeBlock> blocks, ModAPI.IMyRemoteControl remote, long player)
        {
            // Materialized once because the blocks are scanned several times below.
            var parts = blocks.ToArray();
            return new LaunchHardware(
                remote != null && !remote.Closed && remote.IsFunctional && remote.IsWorking && ControlAccess.Allowed(remote, player),
                parts.OfType<ModAPI.IMyThrust>().Any(t => LaunchHardware.ForwardEngine(!t.Closed && t.IsWorking && t.Enabled && ControlAccess.Allowed(t, player), t.MaxEffectiveThrust, VRageMath.Vector3D.Dot(t.WorldMatrix.Backward, remote.WorldMatrix.Forward))),
                parts.OfType<ModAPI.IMyGyro>().Any(g => !g.Closed && g.IsWorking && g.Enabled && ControlAccess.Allowed(g, player) && g.GyroPower > 0 && g.GyroStrengthMultiplier > 0),
                parts.OfType<ModAPI.IMyBatteryBlock>().Any(b => !b.Closed && LaunchHardware.BatteryReady(b.IsWorking, b.Enabled, ControlAccess.Allowed(b, player), b.CurrentStoredPower, b.ChargeMode != ModAPI.Ingame.ChargeMode.Recharge)),
                parts.Any(b => Warheads.IsWarhead(b) && b.IsFunctional && b is ModAPI.IMyTerminalBlock t && ControlAccess.Allowed(t, player))).Failure;
        }
        public static string CheckPart(MyRemoteControl remote, long player)
        {
            // Walks neighbours from the remote with a 100000-block limit and links a merge block
            // to the block its Other points to.
            var (blocks,tooLarge)=Connectivity.Collect(remote.SlimBlock,b=>b.Neighbours,(a,b)=>a.FatBlock is SpaceEngineers.Game.Entities.Blocks.MyShipMergeBlock merge && b.FatBlock==merge.Other,new HashSet<MySlimBlock>(),100000);
            return !tooLarge ? Check(blocks.Where(b=>b.FatBlock!=null).Select(b=>b.FatBlock), remote, player)
                : "Слишком большая конструкция для определения частей";
        }
    }
}
