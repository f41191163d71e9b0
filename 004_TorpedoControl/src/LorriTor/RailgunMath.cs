/*
 * Picks an aim point for railgun fire on a target grid and gathers the shooter's railguns with
 * their ammo figures for the intercept solve in RailgunAimMath.Aim. RailgunTargetPoint keeps a
 * chosen block per instance and reselects it at most every half second, reading from a static
 * block cache shared by all instances. RailgunWeapons gets projectile speed, inherited speed and
 * range from each gun's current ammo, falling back to grid-size defaults.
 */
using Sandbox.Game.Entities;
using Sandbox.ModAPI;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TorpedoControl;
using VRage.Game.Entity;
using VRageMath;

namespace LorriTor;

internal sealed class RailgunTargetPoint
{
    /// <summary>
    /// Shared by all instances, so the cache is swept at most once every two seconds across all of
    /// them.
    /// </summary>
    private static DateTime pruneAt;
    private MyCubeGrid? target;
    private MyCubeBlock? selected;
    private TargetAimMode mode;
    /// <summary>
    /// Time after which the next Resolve reselects the block, even if nothing else changed.
    /// </summary>
    private DateTime selectAt;

    /// <summary>
    /// Returns the live fat blocks of the grid and every grid physically linked to it, rebuilt when
    /// the entry is missing, belongs to another grid object with the same EntityId, or is older
    /// than half a second.
    /// </summary>
    private static MyCubeBlock[] Blocks(MyCubeGrid grid, DateTime now)
    {
        if (now >= pruneAt)
        {
            pruneAt = now.AddSeconds(2);
            // Drops entries whose grid has closed or that no caller has used for over five
            // seconds.
            foreach (var key in blockCache.Where(p => p.Value.Grid.Closed || (now - p.Value.Touched).TotalSeconds > 5).Select(p => p.Key).ToArray()) blockCache.Remove(key);
        }
        if (!blockCache.TryGetValue(grid.EntityId, out var entry) || entry.Grid != grid || now >= entry.Expires)
        {
            var list = new System.Collections.Generic.List<MyCubeGrid>();
            grid.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Physical, list);
            // The grid itself is added if the connected list left it out, so its own blocks are
            // always scanned.
            if (!list.Contains(grid)) list.Add(grid);
            entry = new BlockCache { Grid = grid, Blocks = list.Where(g => !g.Closed).SelectMany(g => g.GetFatBlocks()).Where(b => !b.Closed).ToArray(), Expires = now.AddSeconds(.5) };
            blockCache[grid.EntityId] = entry;
        }
        entry.Touched = now;
        return entry.Blocks;
    }

    /// <summary>
    /// Character mode only needs a cockpit with a live pilot, and the functional check does not
    /// apply to it; Hull and any other mode match no block.
    /// </summary>
    private static bool Eligible(MyCubeBlock? block, TargetAimMode mode)
    {
        if (block is null || block.Closed || block.CubeGrid.Closed) return false;
        if (mode == TargetAimMode.Character) return block is MyCockpit { Pilot: { } p } && !p.IsDead;
        if (!block.IsFunctional) return false;
        if (mode == TargetAimMode.Power) return block is IMyPowerProducer;
        if (mode == TargetAimMode.Weapons) return block is IMyUserControllableGun || Warheads.IsWarhead(block) || SubsystemRules.IsWeaponDefinition(block.BlockDefinition.Id.TypeId.ToString(), block.BlockDefinition.Id.SubtypeId.ToString());
        return false;
    }

    /// <summary>
    /// Keeps the previous pick until the grid or mode changes, the half-second timer runs out, or
    /// the pick stops qualifying or is no longer physically linked to the grid.
    /// </summary>
    public RailgunAimTarget Resolve(MyCubeGrid grid, TargetAimMode requested, Vector3D from)
    {
        var now = DateTime.UtcNow;
        if (target != grid || mode != requested || now >= selectAt || (selected != null && (!Eligible(selected, requested) || (selected.CubeGrid != grid && !selected.CubeGrid.IsConnectedTo(grid, VRage.Game.ModAPI.GridLinkTypeEnum.Physical)))))
        {
            target = grid; mode = requested; selectAt = now.AddSeconds(.5); selected = null;
            // Enabled working blocks sort first, then the one nearest to from, with EntityId
            // breaking ties so the choice is stable.
            if (mode != TargetAimMode.Hull)
                selected = Blocks(grid, now).Where(b => Eligible(b, mode))
                    .OrderByDescending(b => b is IMyFunctionalBlock { Enabled: true } f && f.IsWorking).ThenBy(b => Vector3D.DistanceSquared(b.PositionComp.WorldAABB.Center, from)).ThenBy(b => b.EntityId).FirstOrDefault();
        }
        var label = mode == TargetAimMode.Weapons ? "Оружие" : mode == TargetAimMode.Power ? "Энергия" : mode == TargetAimMode.Character ? "Персонаж" : "Корпус";
        if (selected is null)
        {
            var point = grid.PositionComp.WorldAABB.Center;
            // With no matching block, aim at the hull centre. In any mode other than Hull the
            // label says none were found.
            Label = mode == TargetAimMode.Hull ? label : label + " не найдены — корпус";
            return new RailgunAimTarget(point, grid.Physics.GetVelocityAtPoint(point), grid.PositionComp.WorldVolume.Radius, false);
        }
        var position = selected.PositionComp.WorldAABB.Center;
        // Starting radius, replaced in both branches below.
        var radius = selected.CubeGrid.GridSize * .5;
        if (selected is MyCockpit { Pilot: { } pilot } && mode == TargetAimMode.Character)
        {
            position = pilot.PositionComp.WorldAABB.Center;
            radius = .3;
        }
        else
        {
            // Half the block's extent on each axis, e.g. a 1×1×3 block on a 2.5 m grid gives
            // (1.25, 1.25, 3.75), so the radius is 1.25, never below 0.1.
            var size = (selected.SlimBlock.Max - selected.SlimBlock.Min + Vector3I.One) * selected.CubeGrid.GridSize * .5;
            radius = Math.Max(.1, Math.Min(size.X, Math.Min(size.Y, size.Z)));
        }
        Label = label;
        // Velocity is taken at the aim point on the block's own grid, or from the target grid if
        // that grid has no physics.
        return new RailgunAimTarget(position, selected.CubeGrid.Physics?.GetVelocityAtPoint(position) ?? grid.Physics.GetVelocityAtPoint(position), radius, true);
    }

    public string Label { get; private set; } = "Корпус";
    private static readonly System.Collections.Generic.Dictionary<long, BlockCache> blockCache = new();

    private sealed class BlockCache { public MyCubeGrid Grid = null!; public MyCubeBlock[] Blocks = null!; public DateTime Expires, Touched; }
}

internal static class RailgunWeapons
{
    /// <summary>
    /// Railguns are any controllable guns on the linked grids whose subtype contains "Railgun", in
    /// any letter case.
    /// </summary>
    public static IMyUserControllableGun[] Guns(MyCubeGrid grid)
    {
        var grids = new System.Collections.Generic.List<MyCubeGrid>();
        grid.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Physical, grids);
        if (!grids.Contains(grid)) grids.Add(grid);
        return grids.Where(g => !g.Closed).SelectMany(g => g.GetFatBlocks()).OfType<IMyUserControllableGun>()
            .Where(b => b.BlockDefinition.Id.SubtypeId.ToString().Contains("Railgun", StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    public static (double speed, double inherited, double range) Ammo(IMyUserControllableGun gun)
    {
        var ammo = (gun as VRage.Game.ModAPI.IMyGunObject<Sandbox.Game.Weapons.MyGunBase>)?.GunBase?.CurrentAmmoDefinition;
        var large = gun.CubeGrid.GridSizeEnum == VRage.Game.MyCubeSize.Large;
        // Missile ammo uses its initial speed as launch speed, while inherited speed stays the
        // ammo's desired speed; without ammo, large grids default to 2000 speed and range and
        // small grids to 1000 speed and 1400 range.
        return (ammo is Sandbox.Definitions.MyMissileAmmoDefinition missile ? missile.MissileInitialSpeed : ammo?.DesiredSpeed ?? (large ? 2000 : 1000), ammo?.DesiredSpeed ?? (large ? 2000 : 1000), ammo?.MaxTrajectory ?? (large ? 2000 : 1400));
    }

    public static bool Aim(IMyUserControllableGun gun, RailgunAimTarget target, out Vector3D direction, out double time)
    {
        var ammo = Ammo(gun);
        return RailgunAimMath.Aim(gun.GetPosition(), gun.CubeGrid.Physics.LinearVelocity, target.Position, target.Velocity, ammo.speed, ammo.inherited, ammo.range, out direction, out time);
    }

    /// <summary>
    /// Aims at the grid's bounding-box centre using the grid's linear velocity rather than the
    /// velocity at that point.
    /// </summary>
    public static bool Aim(IMyUserControllableGun gun, MyCubeGrid target, out Vector3D direction, out double time)
    {
        var ammo = Ammo(gun);
        return RailgunAimMath.Aim(gun.GetPosition(), gun.CubeGrid.Physics.LinearVelocity, target.PositionComp.WorldAABB.Center, target.Physics.LinearVelocity, ammo.speed, ammo.inherited, ammo.range, out direction, out time);
    }
}
