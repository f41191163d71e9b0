/*
 * Classifies a block definition as a weapon when its "type/subtype" string contains any of a fixed
 * list of weapon tokens, ignoring case.
 */
using System;
using System.Linq;

namespace TorpedoControl;

public static class SubsystemRules
{
    public static bool IsWeaponDefinition(string type, string subtype)
    {
        var id = type + "/" + subtype;
        return new[] { "Turret", "Gatling", "MissileLauncher",
            "RocketLauncher", "Railgun", "Autocannon", "Artillery",
            "Cannon", "Weapon", "LaserGun" }
            .Any(token => id.Contains(token, StringComparison.OrdinalIgnoreCase));
    }
}
