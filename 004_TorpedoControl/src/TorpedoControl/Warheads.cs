using Sandbox.Game.Entities;

namespace TorpedoControl;

internal static class Warheads
{
    /// <summary>
    /// A block counts as a warhead by its definition id, as WarheadRules reads it.
    /// </summary>
    public static bool IsWarhead(MyCubeBlock block) =>
        WarheadRules.IsDefinition(block.BlockDefinition.Id.TypeId.ToString(), block.BlockDefinition.Id.SubtypeId.ToString());
}
