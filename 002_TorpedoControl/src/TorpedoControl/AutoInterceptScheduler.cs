/*
 * Picks one ready missile to launch against an incoming enemy threat, at most once per interval,
 * within one game session. ResetSession binds the scheduler to a session and clears its
 * assignments, Start enables it, and Next is polled with the latest snapshot and threats,
 * returning a launch or null. Each launch records a threat-to-missile assignment, and later calls
 * skip both that threat and that missile until the assignment is pruned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorpedoControl;

public sealed record InterceptLaunch(LaunchCandidate Missile, long TargetId);
public sealed class AutoInterceptScheduler
{
    /// <summary>
    /// Keyed by threat grid id; holds the reserved missile's remote id and when it was assigned.
    /// </summary>
    private readonly Dictionary<long, (long Missile, DateTime At)> assigned = new();
    private string session = "";
    public double IntervalSeconds { get; set; } = 10;
    public bool Enabled { get; private set; }
    public DateTime NextAt { get; private set; }
    public void ResetSession(string value)
    {
        if (value == session) return;
        Stop();
        assigned.Clear();
        session = value;
    }
    public void Start(DateTime now) { Enabled = true; NextAt = now; }
    public void Stop() => Enabled = false;
    public InterceptLaunch Next(Snapshot snapshot, IEnumerable<IncomingThreat> threats, DateTime now)
    {
        // Rejects stale snapshots, whose clock differs from now by 3 s or more, and any call
        // before NextAt.
        if (!Enabled || snapshot.Session != session || !snapshot.SupportsAutomaticLaunch || !snapshot.HasRadarTelemetry
            || Math.Abs((now - snapshot.Utc).TotalSeconds) >= 3 || now < NextAt) return null;
        // An assignment ends when its threat grid leaves the snapshot, or once it is over 10 s old
        // and its missile is not among the active remotes.
        foreach (var id in assigned.Keys.ToArray())
            if (!snapshot.Grids.Any(g => g.Id == id) || ((now - assigned[id].At).TotalSeconds > 10 && !snapshot.ActiveRemoteIds.Contains(assigned[id].Missile)))
                assigned.Remove(id);
        // Threats due within 30 s are ranked by time remaining after subtracting their age: one at
        // 12 s reported 2 s ago ranks as 10, ahead of a fresh one at 11.
        foreach (var threat in threats.Where(t => t.TimeToClosest > 0 && t.TimeToClosest <= 30 && Math.Abs((now - t.Utc).TotalSeconds) < 3).OrderBy(t => t.TimeToClosest - (now - t.Utc).TotalSeconds).ThenBy(t => t.Distance))
        {
            if (assigned.ContainsKey(threat.GridId) || !snapshot.Grids.Any(g => g.Id == threat.GridId && g.IsEnemy && !g.Static && g.WarheadCount > 0)) continue;
            var reserved = assigned.Values.Select(v => v.Missile).ToHashSet();
            // The nearest free, armed, ready missile is chosen, with remote id breaking ties; a
            // missile on the threat's own grid is excluded.
            var candidate = snapshot.Candidates.Where(c => c.Ready && c.Warheads > 0 && c.GridId != threat.GridId && !snapshot.ActiveRemoteIds.Contains(c.RemoteId) && !reserved.Contains(c.RemoteId))
                .OrderBy(c => snapshot.Grids.FirstOrDefault(g => g.Id == c.GridId)?.Distance ?? double.MaxValue).ThenBy(c => c.RemoteId).FirstOrDefault();
            // Having no free missile ends the whole pass, without trying later threats.
            if (candidate == null) return null;
            assigned[threat.GridId] = (candidate.RemoteId, now);
            // The interval is clamped to between 0.5 s and 3600 s.
            NextAt = now.AddSeconds(Math.Clamp(IntervalSeconds, .5, 3600));
            return new InterceptLaunch(candidate, threat.GridId);
        }
        return null;
    }
}
