/*
 * Decides whether a radar contact is shown. Each enabled flag hides enemies that lack that trait,
 * while non-enemy grids show unless they are known to be unpowered. Load falls back to defaults,
 * with only Energy on, when the saved settings cannot be read.
 */
namespace TorpedoControl
{
    /// <summary>Optional tactical narrowing. Only true clears one enemy category.</summary>
    public sealed class EnemyContactFilters
    {
        public bool Energy{get;set;}=true;
        public bool Weapons{get;set;}
        public bool Character{get;set;}
        public bool Allows(GridInfo grid)
        {
            if(grid.IsEnemy)
                return!(Energy&&grid.HasPower!=true||
                    Weapons&&grid.HasWeapons!=true||
                    Character&&!grid.HasPilot);
            return grid.HasPower!=false;
        }
        public static EnemyContactFilters Load()
        {
            try{return Files.Read<EnemyContactFilters>("radar-enemy-filters");}
            catch{return new();}
        }
    }
}
