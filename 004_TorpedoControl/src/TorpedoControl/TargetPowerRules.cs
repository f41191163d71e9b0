/*
 * Decides whether a command is a standalone power request, and gives the user-facing failure text
 * for a power action. The text is empty when the action can proceed.
 */
namespace TorpedoControl;

public static class TargetPowerRules
{
    public static bool IsIsolated(Command command) =>
        !command.Stop && !command.LaunchAll && !command.Automatic && command.RemoteId == 0 &&
        command.MergeId == 0;

    /// <summary>
    /// Only Off and On are known actions; a target of 0 means no ship is selected.
    /// </summary>
    public static string Failure(TargetPowerAction action, long target, bool hasSources) =>
        action is TargetPowerAction.Off or TargetPowerAction.On
            ? target == 0 ? "Выберите корабль" : hasSources ? ""
                : "На выбранном гриде нет источников питания"
            : "Неизвестная команда питания";
}
