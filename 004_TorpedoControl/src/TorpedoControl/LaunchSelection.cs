/*
 * Filters candidates as LaunchScheduler.Next does, but without pacing or distance limits.
 * ChooseAll returns one entry per remote with the nearest launch grid first. Choose returns one
 * candidate and puts preferredId ahead of all others.
 */
namespace TorpedoControl;

public static class LaunchSelection {
  public static List<LaunchCandidate> ChooseAll(Snapshot snapshot, long targetId) =>
    snapshot.Candidates
      .Where(c => c.Ready && c.Warheads > 0 && c.GridId != targetId &&
        !snapshot.ActiveRemoteIds.Contains(c.RemoteId))
      .GroupBy(c => c.RemoteId).Select(g => g.First())
      .OrderBy(c => snapshot.Grids.FirstOrDefault(g => g.Id == c.GridId)?.Distance ?? double.MaxValue)
      .ThenBy(c => c.RemoteId).ToList();
  public static LaunchCandidate? Choose(Snapshot snapshot, long targetId, long preferredId) =>
    snapshot.Candidates
      .Where(c => c.Ready && c.Warheads > 0 && c.GridId != targetId &&
        !snapshot.ActiveRemoteIds.Contains(c.RemoteId))
      .OrderBy(c => c.RemoteId == preferredId ? 0 : 1)
      .ThenBy(c => snapshot.Grids.FirstOrDefault(g => g.Id == c.GridId)?.Distance ?? double.MaxValue)
      .ThenBy(c => c.RemoteId).FirstOrDefault();
}
