/*
 * Decides whether grids and players appear on a radar map of a given radius. Telemetry must exist,
 * and both the reported Distance and the distance recomputed by RadarMath must be finite and
 * within the radius.
 */
namespace TorpedoControl;

public static class RadarVisibility {
  public static bool IsOnMap(Snapshot snapshot, GridInfo grid, double radius,
      EnemyContactFilters? filters = null) =>
    (filters?.Allows(grid) ?? grid.HasPower is not false) && IsWithinRange(snapshot, grid, radius);

  public static bool IsWithinRange(Snapshot snapshot, GridInfo grid, double radius) {
    // A zero, negative or NaN radius hides everything.
    if (!snapshot.HasRadarTelemetry || !double.IsFinite(radius) || radius <= 0 ||
        !double.IsFinite(grid.Distance) || grid.Distance > radius) return false;
    var projection = RadarMath.Project(snapshot, grid);
    return double.IsFinite(projection.Distance) && projection.Distance <= radius;
  }

  public static bool IsEnemyOnMap(Snapshot snapshot, GridInfo grid, double radius,
      EnemyContactFilters? filters = null) =>
    grid.IsEnemy && IsOnMap(snapshot, grid, radius, filters);

  public static bool IsPlayerOnMap(Snapshot snapshot, PlayerInfo player, double radius) {
    if (!snapshot.HasRadarTelemetry || !double.IsFinite(radius) || radius <= 0 ||
        !double.IsFinite(player.Distance) || player.Distance > radius) {
      return false;
    }
    var projection = RadarMath.Project(snapshot, player);
    return double.IsFinite(projection.Distance) && projection.Distance <= radius;
  }
}
