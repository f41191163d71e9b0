/*
 * Picks, one per call, a ready rocket candidate carried by a builder, with a cooldown for each
 * builder. Stop blocks builders and Resume unblocks them and clears their cooldown. Next first
 * drops state for builders no longer active, and resets everything when the snapshot session
 * changes.
 */
namespace TorpedoControl;

/// <summary>Prevents a stale launch delay from deciding a target during ownership handoff.</summary>
public sealed class BuilderLaunchScheduler
{
    private string session="";
    private readonly Dictionary<long,DateTime> next=[];
    private readonly HashSet<long> blocked=[];
    public void Stop(IEnumerable<long> builders){foreach(var id in builders)blocked.Add(id);}
    public void Resume(IEnumerable<long> builders){foreach(var id in builders){blocked.Remove(id);next.Remove(id);}}

    /// <summary>Returns at most one fresh, usable builder candidate and schedules that builder again.</summary>
    public LaunchCandidate? Next(Snapshot snapshot,IEnumerable<long> builders,long targetId,
        double seconds,DateTime now)
    {
        // A new session clears cooldowns and blocks, so only current-session state applies.
        if(snapshot.Session!=session){session=snapshot.Session;next.Clear();blocked.Clear();}
        var active=builders.ToHashSet();
        blocked.RemoveWhere(id=>!active.Contains(id));
        foreach(var id in next.Keys.Where(id=>!active.Contains(id)).ToArray())next.Remove(id);
        // Gives nothing if the snapshot is 3 or more seconds off, automatic launch is unsupported,
        // or the target grid is absent.
        if(Math.Abs((now-snapshot.Utc).TotalSeconds)>=3||!snapshot.SupportsAutomaticLaunch||
            !snapshot.Grids.Any(g=>g.Id==targetId))return null;
        // Builders never scheduled have the default time, so they come first; ties go by id.
        foreach(var id in active.OrderBy(id=>next.GetValueOrDefault(id)).ThenBy(id=>id))
        {
            if(blocked.Contains(id)||now<next.GetValueOrDefault(id))continue;
            var candidate=snapshot.Candidates.FirstOrDefault(c=>c.Ready&&c.Warheads>0&&!c.Detached&&
                c.RemoteId!=id&&c.CarrierRemoteIds.Contains(id)&&!c.CarrierRemoteIds.Contains(c.RemoteId)&&
                c.GridId!=targetId&&!snapshot.ActiveRemoteIds.Contains(c.RemoteId));
            if(candidate is null)continue;
            // The delay is clamped to 0.5–3600 seconds, so 0 still waits half a second.
            next[id]=now.AddSeconds(Math.Clamp(seconds,.5,3600));
            return candidate;
        }
        return null;
    }
}
