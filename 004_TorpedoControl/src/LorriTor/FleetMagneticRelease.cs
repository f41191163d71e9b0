/*
 * Releases the selected ships from magnetic landing gear and waits until they are physically free.
 * Include gathers each ship's gears and records their AutoLock setting, Begin starts a detach gate
 * and sends the first unlock, and Tick repeats the unlock and counts ships still held. Dispose
 * puts back each recorded AutoLock value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.ModAPI;
using SpaceEngineers.Game.ModAPI;
using VRage.Game.ModAPI;
using VRage.Game.Entity;
using VRage.ModAPI;

namespace LorriTor;

sealed class FleetMagneticRelease : IDisposable
{
    readonly long user;
    /// <summary>
    /// Keyed by gear entity id; the AutoLock value is the one seen when the gear was first
    /// included, which Dispose restores.
    /// </summary>
    readonly Dictionary<long, (IMyLandingGear Gear, bool AutoLock)> gears=new();
    readonly Dictionary<long, IMyRemoteControl> ships=new();
    FleetDetachGate gate;
    /// <summary>
    /// retry is when Request next runs; inspectAt throttles Tick to one check every 100 ms.
    /// </summary>
    DateTime retry, inspectAt;
    public int Waiting { get; private set; }
    public FleetMagneticRelease(long user)=>this.user=user;
    /// <summary>
    /// The grid's mechanical group, with the grid itself always added and closed grids dropped.
    /// </summary>
    static MyCubeGrid[] Parts(MyCubeGrid grid)
    {
        List<MyCubeGrid> parts=new(); grid.GetConnectedGrids(GridLinkTypeEnum.Mechanical,parts);
        if(!parts.Contains(grid)) parts.Add(grid); return parts.Where(g=>!g.Closed).ToArray();
    }
    /// <summary>
    /// Yields every open gear on the ship's own mechanical group, locked or not, plus locked gears
    /// on other physically connected grids whose attached entity's topmost parent is one of the
    /// ship's own grids.
    /// </summary>
    static IEnumerable<IMyLandingGear> Find(IMyRemoteControl remote)
    {
        if(remote.CubeGrid is not MyCubeGrid grid) yield break;
        var own=Parts(grid); var ownIds=own.Select(g=>g.EntityId).ToHashSet();
        foreach(var gear in own.SelectMany(g=>g.GetFatBlocks()).OfType<IMyLandingGear>())
            if(!gear.Closed) yield return gear;
        var attached=new List<MyCubeGrid>(); grid.GetConnectedGrids(GridLinkTypeEnum.Physical,attached);
        foreach(var gear in attached.Where(g=>!g.Closed && !ownIds.Contains(g.EntityId)).SelectMany(g=>g.GetFatBlocks()).OfType<IMyLandingGear>())
        {
            if(gear.Closed || !gear.IsLocked) continue;
            var peer=gear.GetAttachedEntity();
            if(peer is not null && ownIds.Contains(peer.GetTopMostParent()?.EntityId ?? 0)) yield return gear;
        }
    }
    public static bool CanPrepare(IMyRemoteControl remote,long user)
    {
        try { return Find(remote).All(g=>TorpedoControl.ControlAccess.Allowed(g,user)); }
        catch { return false; }
    }
    public void Include(IEnumerable<IMyRemoteControl> remotes)
    {
        var selected=remotes.ToArray();
        // Ships sharing one mechanical group yield the same gears, so duplicates are dropped by
        // entity id.
        var found=selected.SelectMany(Find).GroupBy(g=>g.EntityId).Select(g=>g.First()).ToArray();
        // Access is checked for every gear before any state changes, so a refusal leaves ships and
        // gears as they were.
        foreach(var gear in found) if(!TorpedoControl.ControlAccess.Allowed(gear,user)) throw new Exception("Нет доступа к магнитной пластине «"+gear.CustomName+"»");
        foreach(var remote in selected) ships[remote.EntityId]=remote;
        // The ContainsKey guard keeps the first AutoLock seen, since a later Include after Request
        // would record false.
        foreach(var gear in found) if(!gears.ContainsKey(gear.EntityId)) gears[gear.EntityId]=(gear,gear.AutoLock);
    }
    public void Begin()
    {
        gate=new(DateTime.UtcNow);
        // MinValue lets the first Tick check at once.
        retry=inspectAt=DateTime.MinValue; Request();
    }
    void Request()
    {
        retry=DateTime.UtcNow.AddMilliseconds(250);
        foreach(var (gear,_) in gears.Values)
        {
            if(gear.Closed) continue;
            if(!TorpedoControl.ControlAccess.Allowed(gear,user)) throw new Exception("Потерян доступ к магнитной пластине «"+gear.CustomName+"»");
            // AutoLock is turned off before unlocking so the gear does not lock again.
            if(gear.AutoLock) FlightActuation.Set(gear,nameof(IMyLandingGear.AutoLock),false,v=>gear.AutoLock=v);
            if(gear.IsLocked) FlightActuation.Action(gear,"Unlock",()=>gear.Unlock());
        }
    }
    public bool Tick()
    {
        // While throttled, Tick returns false without consulting the gate.
        if(DateTime.UtcNow<inspectAt) return false;
        inspectAt=DateTime.UtcNow.AddMilliseconds(100);
        if(DateTime.UtcNow>=retry) Request();
        Waiting=0;
        foreach(var remote in ships.Values)
        {
            if(remote.Closed || remote.CubeGrid is not MyCubeGrid grid || grid.Closed) throw new Exception("Потерян корабль при отделении");
            var own=Parts(grid).Select(g=>g.EntityId).ToHashSet();
            var attached=new List<MyCubeGrid>(); grid.GetConnectedGrids(GridLinkTypeEnum.Physical,attached);
            // A ship waits if any foreign grid is still physically connected or any of its gears
            // is locked; with three ships and one still docked, Waiting is 1.
            if(attached.Any(g=>!g.Closed && !own.Contains(g.EntityId)) || Find(remote).Any(g=>g.IsLocked)) Waiting++;
        }
        return gate.Observe(Waiting>0,DateTime.UtcNow);
    }
    public void Dispose()
    {
        // Each restore has its own try, so one failure does not skip the rest; closed or no longer
        // accessible gears keep their current state.
        foreach(var saved in gears.Values) try
        {
            if(!saved.Gear.Closed && TorpedoControl.ControlAccess.Allowed(saved.Gear,user))
                FlightActuation.Set(saved.Gear,nameof(IMyLandingGear.AutoLock),saved.AutoLock,v=>saved.Gear.AutoLock=v);
        }
        catch { }
        gears.Clear(); ships.Clear();
    }
}
