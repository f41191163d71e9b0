/*
 * Converts a world position into the player's frame. It takes the dot products of the offset from
 * the player with Right, Forward, and an Up axis built as their cross product, and also returns
 * the straight-line distance.
 */
namespace TorpedoControl;

public static class RadarMath {
  public static (double Right, double Forward, double Up, double Distance) Project(Snapshot s, GridInfo g) =>
    Project(s, g.X, g.Y, g.Z);
  public static (double Right, double Forward, double Up, double Distance) Project(Snapshot s, PlayerInfo p) =>
    Project(s, p.X, p.Y, p.Z);
  private static (double Right, double Forward, double Up, double Distance) Project(Snapshot s, double px, double py, double pz) {
    var dx = px - s.PlayerX; var dy = py - s.PlayerY; var dz = pz - s.PlayerZ;
    // Up is Right × Forward. For example, Right (1,0,0) and Forward (0,1,0) give Up (0,0,1).
    var upX = s.RightY * s.ForwardZ - s.RightZ * s.ForwardY;
    var upY = s.RightZ * s.ForwardX - s.RightX * s.ForwardZ;
    var upZ = s.RightX * s.ForwardY - s.RightY * s.ForwardX;
    return (dx * s.RightX + dy * s.RightY + dz * s.RightZ,
      dx * s.ForwardX + dy * s.ForwardY + dz * s.ForwardZ,
      dx * upX + dy * upY + dz * upZ,
      Math.Sqrt(dx * dx + dy * dy + dz * dz));
  }
}
