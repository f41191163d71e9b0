/*
 * Picks a grid's HUD marker. Only grids known to be powered and armed get one, enemies come first,
 * then own or allied ownership, and anything else is neutral.
 */
namespace TorpedoControl;

public static class RadarHudRules {
  public static bool HasEquipment(GridInfo? grid) =>
    grid?.HasPower == true && grid.HasWeapons == true;

  public static RadarHudKind Kind(GridInfo? grid) {
    if (!HasEquipment(grid)) return RadarHudKind.None;
    if (grid!.IsEnemy) return RadarHudKind.Enemy;
    return grid.Ownership is "Свой" or "Союзный" ? RadarHudKind.Own : RadarHudKind.Neutral;
  }
}
