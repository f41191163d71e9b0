namespace TorpedoControl;

/// <summary>Pure classification rules for on-screen vehicle overlays.</summary>
public static class RadarHudRules
{
    /// <summary>
    /// A null grid or an unknown power or weapons state counts as not equipped.
    /// </summary>
    public static bool HasEquipment(GridInfo? grid)=>grid is { HasPower:true, HasWeapons:true };
    public static RadarHudKind Kind(GridInfo? grid)=>!HasEquipment(grid)?RadarHudKind.None:
        grid!.IsEnemy?RadarHudKind.Enemy:
        grid.Ownership is "Свой" or "Союзный" ?RadarHudKind.Ally:RadarHudKind.Neutral;
}

/// <summary>Controls equipped enemy hulls displayed in the radar table.</summary>
public sealed class EnemyContactFilters
{
    public bool Energy{get;set;}=true;
    public bool Weapons{get;set;}
    public bool Character{get;set;}

    /// <summary>Enemies must confirm each enabled requirement; other hulls stay visible unless known to be unpowered.</summary>
    public bool Allows(GridInfo grid)=>grid.IsEnemy?
        (!Energy||grid.HasPower==true)&&(!Weapons||grid.HasWeapons==true)&&(!Character||grid.HasPilot):
        grid.HasPower!=false;

    public static EnemyContactFilters Load()
    {
        // Any read failure falls back to the defaults: energy required, weapons and pilot not.
        try{return Files.Read<EnemyContactFilters>("radar-enemy-filters");}
        catch{return new();}
    }
}
