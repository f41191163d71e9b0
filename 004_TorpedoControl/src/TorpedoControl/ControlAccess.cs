/*
 * Grants use of a block to players with access, treating unowned blocks as accessible, or to
 * anyone when ControlAccessRules.OfflineTraining accepts the current server and offline state.
 */
using VRage.Game;
using Sandbox.ModAPI;
using Sandbox.Game.World;
using Sandbox.Game.Multiplayer;

namespace TorpedoControl;

internal static class ControlAccess
{
    public static bool LocalTest => MySession.Static != null && ControlAccessRules.OfflineTraining(Sync.IsServer, MySession.Static.Settings.OnlineMode == MyOnlineModeEnum.OFFLINE);
    public static bool Allowed(IMyTerminalBlock block, long user) => block != null && (block.HasPlayerAccess(user, MyRelationsBetweenPlayerAndBlock.NoOwnership) || LocalTest);
}
