/*
 * Paces automatic launches. After Start, each Next call returns at most one eligible candidate per
 * interval, preferring the remote whose last attempt is oldest. ResetSession wipes the per-remote
 * attempt times and disables launching when the session string changes.
 */
namespace TorpedoControl;

public sealed class LaunchScheduler {
  public bool Enabled { get; private set; }
  public DateTime NextAt { get; private set; }
  public double IntervalSeconds { get; set; } = 10;
  public double MaximumLaunchDistance { get; set; } = double.PositiveInfinity;
  public int AttemptedCount => attempts;
  /// <summary>
  /// The same session is a no-op, so calling this every tick keeps history. A new session needs a
  /// fresh Start.
  /// </summary>
  public void ResetSession(string value) {
    if (value == session) return;
    session = value;
    attempted.Clear();
    attempts = 0;
    Enabled = false;
  }
  public void Start(DateTime now) {
    Enabled = true;
    NextAt = now;
  }
  public void Stop() => Enabled = false;
  public LaunchCandidate? Next(Snapshot snapshot, long targetId, DateTime now) {
    // Rejects snapshots from another session, snapshots stamped 3 s or more from now, and targets
    // missing from Grids.
    if (!Enabled || now < NextAt || !snapshot.SupportsAutomaticLaunch ||
        snapshot.Session != session ||
        Math.Abs((now - snapshot.Utc).TotalSeconds) >= 3 ||
        !snapshot.Grids.Any(g => g.Id == targetId)) return null;
    var candidate = snapshot.Candidates
      .Where(c => c.Ready && c.Warheads > 0 && c.GridId != targetId &&
        !snapshot.ActiveRemoteIds.Contains(c.RemoteId) &&
        InRange(snapshot, c, targetId, MaximumLaunchDistance))
      .OrderBy(c => attempted.GetValueOrDefault(c.RemoteId, DateTime.MinValue))
      .ThenBy(c => c.RemoteId).FirstOrDefault();
    if (candidate == null) return null;
    attempted[candidate.RemoteId] = now;
    attempts++;
    // The interval is clamped to 0.5–3600 s. For example, an interval of 0 schedules the next
    // launch 0.5 s later.
    NextAt = now.AddSeconds(Math.Clamp(IntervalSeconds, .5, 3600));
    return candidate;
  }
  public static bool InRange(Snapshot snapshot, LaunchCandidate candidate, long targetId, double maximum) {
    // An infinite limit skips the check even without telemetry. Missing telemetry, a NaN or
    // negative limit, or an unknown grid rejects.
    if (double.IsPositiveInfinity(maximum)) return true;
    if (!snapshot.HasRadarTelemetry || !double.IsFinite(maximum) || maximum < 0) return false;
    var launch = snapshot.Grids.FirstOrDefault(g => g.Id == candidate.GridId);
    var target = snapshot.Grids.FirstOrDefault(g => g.Id == targetId);
    if (launch == null || target == null) return false;
    var dx = launch.X - target.X; var dy = launch.Y - target.Y; var dz = launch.Z - target.Z;
    var distanceSquared = dx*dx + dy*dy + dz*dz;
    return double.IsFinite(distanceSquared) && distanceSquared <= maximum * maximum;
  }

  private readonly Dictionary<long, DateTime> attempted = [];
  private string session = "";
  private int attempts;
}
