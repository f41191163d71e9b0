/*
 * Picks one enemy grid from the contacts, excluding one id and any non-finite or negative
 * distance. Grids with a pilot rank first. Then either the largest block count or the nearest grid
 * wins, with distance and id as tie-breakers.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorpedoControl;

public static class Targeting
{
    public static GridInfo? Choose(IEnumerable<GridInfo> grids, bool mostDangerous,
        long excludedId, EnemyContactFilters? filters = null)
    {
        var candidates = grids.Where(g => g.IsEnemy &&
            (filters?.Allows(g) ?? g.HasPower != false) && g.Id != excludedId &&
            double.IsFinite(g.Distance) && g.Distance >= 0)
            .OrderByDescending(g => g.HasPilot);
        return mostDangerous
            ? candidates.ThenByDescending(g => g.BlockCount).ThenBy(g => g.Distance).ThenBy(g => g.Id).FirstOrDefault()
            : candidates.ThenBy(g => g.Distance).ThenBy(g => g.Id).FirstOrDefault();
    }
}
