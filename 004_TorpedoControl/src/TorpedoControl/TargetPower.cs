using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.ModAPI;

namespace TorpedoControl;

/// <summary>
/// Switches the power sources of a chosen grid on or off for the control window.
/// </summary>
internal static class TargetPower
{
    public static IMyPowerProducer[] Sources(MyCubeGrid grid) =>
        grid == null ? [] : grid.GetFatBlocks().OfType<IMyPowerProducer>().Where(p => !p.Closed).ToArray();

    /// <summary>
    /// Control needs at least one source and access to every one of them.
    /// </summary>
    public static bool CanControl(IMyPowerProducer[] sources, long player) =>
        sources.Length > 0 && sources.All(p => ControlAccess.Allowed(p, player));

    public static (bool Accepted, string State) Set(MyCubeGrid target, long player, TargetPowerAction action)
    {
        var sources = Sources(target);
        string failure = TargetPowerRules.Failure(action, target?.EntityId ?? 0, sources.Length > 0);
        if (failure.Length > 0) return (false, failure);
        if (!CanControl(sources, player)) return (false, "Нет доступа к источникам питания");
        bool on = action == TargetPowerAction.On;
        foreach (var source in sources) source.Enabled = on;
        return (true, $"Питание {(on ? "включено" : "выключено")}: {target.DisplayName}, источников {sources.Length}");
    }
}
