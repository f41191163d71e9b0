/*
 * Builds a launch candidate for every remote control on a grid that the player may use, walking
 * the blocks connected to it, with merge-block links treated specially, to find its part. Parts
 * without warheads are dropped. Every other part is listed with either a ready flag or a single
 * reason. The carrier type is classified from the whole grid, or from the section across the
 * merge. When the remote sits apart from that carrier section, the carrier is recorded for
 * departure reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.ModAPI;

namespace TorpedoControl;

internal static class CandidateScanner
{
    public static List<LaunchCandidate> Scan(MyCubeGrid grid, long player,
        HashSet<long> activeRemotes)
    {
        var result = new List<LaunchCandidate>();
        // This set is shared by every walk and checked before each remote, so a remote that an
        // earlier walk placed in it is skipped.
        var processed = new HashSet<MySlimBlock>();
        foreach (var remoteBlock in grid.GetFatBlocks().OfType<MyRemoteControl>())
        {
            var remote = (IMyRemoteControl)remoteBlock;
            if (processed.Contains(remoteBlock.SlimBlock)) continue;
            if (!ControlAccess.Allowed(remote, player)) continue;
            // The second predicate matches a merge block and its partner block. The limit of
            // 100000 goes to Collect, and walk.TooLarge becomes the first refusal reason.
            var walk = Connectivity.Collect(remoteBlock.SlimBlock, b => b.Neighbours,
                (a, b) => a.FatBlock is SpaceEngineers.Game.Entities.Blocks.MyShipMergeBlock m
                    && ReferenceEquals(b.FatBlock, m.Other), processed, 100000);
            var blocks = walk.Blocks.Where(b => b.FatBlock != null).Select(b => b.FatBlock).ToArray();
            var warheads = blocks.Count(Warheads.IsWarhead);
            // A part with no warhead yields no candidate at all, unlike the other failures below,
            // which still list a candidate marked not ready.
            if (warheads == 0) continue;
            var remotes = blocks.OfType<IMyRemoteControl>().ToArray();
            var merges = blocks.OfType<SpaceEngineers.Game.Entities.Blocks.MyShipMergeBlock>()
                .Where(m => m.Other != null).ToArray();
            // MergeId stays 0 unless there is exactly one attached merge. Detached holds only when
            // there are none.
            var candidate = new LaunchCandidate
            {
                GridId = grid.EntityId,
                RemoteId = remote.EntityId,
                Name = grid.DisplayName + " / " + ((IMyTerminalBlock)remote).CustomName,
                Warheads = warheads,
                MergeId = merges.Length == 1 ? merges[0].EntityId : 0,
                Detached = merges.Length == 0
            };
            candidate.CarrierKind = CarrierKind(grid, merges, out var carrierRemotes, out var carrierSection);
            candidate.CarrierRemoteIds = carrierRemotes;
            // A departure reference is stored only when there is one merge, its carrier section is
            // known, and this remote lies outside that section.
            if (merges.Length == 1 && carrierSection.Length > 0 &&
                !carrierSection.Any(b => b.EntityId == remoteBlock.EntityId))
            {
                CarrierDepartureReference.Remember(remoteBlock, carrierSection);
            }
            // The checks below stop at the first failure, so order decides the message. For
            // example, a part that has two remotes and is already under control reports the
            // several-remotes reason.
            var reason = "";
            var hardware = RocketHardware.Check(blocks, remote, player);
            if (walk.TooLarge) reason = "Слишком большая конструкция для определения частей";
            else if (remotes.Length != 1) reason = "Несколько Remote Control в одной части; требуется ручной запуск";
            else if (merges.Length > 1) reason = "Несколько merge-креплений; требуется ручная подготовка";
            else if (activeRemotes.Contains(remote.EntityId)) reason = "Уже находится под управлением";
            else if (grid.IsStatic && merges.Length == 0) reason = "Статичный грид";
            else if (blocks.OfType<IMyShipController>().Any(p => p.IsUnderControl)) reason = "Часть конструкции управляется игроком";
            else if (!remote.IsWorking || remote.IsUnderControl || remote.IsAutoPilotEnabled)
                reason = "Remote Control выключен, без питания или занят";
            else if (merges.Any(m => !m.IsWorking || !m.Enabled || !ControlAccess.Allowed(m, player)))
                reason = "Merge block недоступен";
            else if (hardware.Length > 0) reason = hardware;
            else if (blocks.OfType<IMyThrust>().Any(t => !ControlAccess.Allowed(t, player) || t.ThrustOverride > 0)
                || blocks.OfType<IMyGyro>().Any(g => g.GyroOverride)) reason = "Нет доступа или включены overrides";
            else if (!blocks.OfType<IMyThrust>()
                .Any(x => x.IsWorking && x.Enabled && x.MaxEffectiveThrust > 0)) reason = "Нет рабочих двигателей";
            else if (merges.Length == 0 && MyEntities.GetEntities().OfType<MyCubeGrid>()
                .Any(other => !ReferenceEquals(other, grid) && !other.Closed &&
                    grid.IsConnectedTo(other, VRage.Game.ModAPI.GridLinkTypeEnum.Physical)))
                reason = "Не отделена от других гридов";
            // An empty reason means every check passed, and the ready text replaces it.
            candidate.Ready = reason.Length == 0;
            candidate.Reason = candidate.Ready ? "Готова" : reason;
            result.Add(candidate);
        }
        return result;
    }

    /// <summary>
    /// Returns "ground", "detached", "air" or "unknown". With no merges it inspects the whole grid.
    /// With exactly one merge it inspects the partner's section, which is also returned with its
    /// remote IDs. Any other merge count, or a failure in Section, returns "unknown" with both
    /// outputs empty.
    /// </summary>
    static string CarrierKind(MyCubeGrid grid, SpaceEngineers.Game.Entities.Blocks.MyShipMergeBlock[] merges,
        out List<long> carrierRemotes, out MyCubeBlock[] carrierSection)
    {
        carrierRemotes = new List<long>();
        carrierSection = Array.Empty<MyCubeBlock>();
        var detached = merges.Length == 0;
        var section = grid.GetFatBlocks().ToArray();
        if (!detached)
        {
            if (merges.Length != 1 || merges[0].Other == null) return "unknown";
            try
            {
                section = LorriTor.FleetHardware.Section(merges[0].Other.SlimBlock);
            }
            catch
            {
                return "unknown";
            }
            carrierSection = section;
            carrierRemotes = section.OfType<IMyRemoteControl>().Select(r => r.EntityId).ToList();
        }
        // Ground is tested before detached, so a detached grid that has suspension or wheel blocks
        // reports "ground".
        if (section.Any(b => b.GetType().Name.Contains("Suspension", StringComparison.OrdinalIgnoreCase)
            || b.BlockDefinition.Id.TypeId.ToString().Contains("Wheel", StringComparison.OrdinalIgnoreCase)))
            return "ground";
        if (detached) return "detached";
        // Reached only with a merge. A carrier section containing any thruster, or any block whose
        // subtype contains "Wing", counts as "air".
        if (section.OfType<IMyThrust>().Any()
            || section.Any(b => b.BlockDefinition.Id.SubtypeId.ToString().Contains("Wing", StringComparison.OrdinalIgnoreCase)))
            return "air";
        return "unknown";
    }
}
