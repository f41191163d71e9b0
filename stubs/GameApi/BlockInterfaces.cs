// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// Terminal block interfaces of the modding API (in-game script and mod layers).
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.Game.ModAPI.Ingame;
using VRageMath;

namespace Sandbox.ModAPI.Ingame
{
    public enum MyShipConnectorStatus { Unconnected, Connectable, Connected }
    /// <summary>
    /// The game's ChargeMode also has Discharge, which this stub lacks.
    /// </summary>
    public enum ChargeMode { Auto, Recharge }

    /// <summary>
    /// Only PhysicalMass is carried here; the game's struct also reports base and total mass.
    /// </summary>
    public struct MyShipMass
    {
        internal MyShipMass(float physicalMass) { PhysicalMass = physicalMass; }
        public float PhysicalMass { get; }
    }

    public struct MyShipVelocities
    {
        internal MyShipVelocities(Vector3D linear, Vector3D angular) { LinearVelocity = linear; AngularVelocity = angular; }
        public Vector3D LinearVelocity { get; }
        public Vector3D AngularVelocity { get; }
    }

    public interface IMyTerminalBlock : VRage.Game.ModAPI.Ingame.IMyCubeBlock
    {
        string CustomName { get; }
        bool HasPlayerAccess(long playerId, MyRelationsBetweenPlayerAndBlock defaultNoUser = MyRelationsBetweenPlayerAndBlock.NoOwnership);
    }

    public interface IMyFunctionalBlock : IMyTerminalBlock
    {
        bool Enabled { get; set; }
    }

    public interface IMyGyro : IMyFunctionalBlock
    {
        float GyroPower { get; set; }
    }

    public interface IMyProductionBlock : IMyFunctionalBlock
    {
        bool CanUseBlueprint(MyDefinitionId blueprint);
    }

    public interface IMyProjector : IMyFunctionalBlock
    {
        Vector3I ProjectionOffset { get; }
        int TotalBlocks { get; }
        int RemainingBlocks { get; }
    }

    public interface IMyShipController : IMyTerminalBlock
    {
        bool IsUnderControl { get; }
        bool DampenersOverride { get; set; }
        Vector3D CenterOfMass { get; }
        MyShipMass CalculateShipMass();
        MyShipVelocities GetShipVelocities();
        double GetShipSpeed();
        Vector3D GetNaturalGravity();
        Vector3D GetTotalGravity();
    }

    public interface IMyRemoteControl : IMyShipController
    {
        bool IsAutoPilotEnabled { get; }
    }

    public interface IMyShipToolBase : IMyFunctionalBlock
    {
        bool UseConveyorSystem { get; set; }
    }

}

namespace Sandbox.ModAPI.Interfaces
{
    public interface ITerminalAction
    {
        void Apply(VRage.Game.ModAPI.Ingame.IMyCubeBlock block);
    }

    public static class TerminalPropertyExtensions
    {
        static Dictionary<string, object> Properties(Ingame.IMyTerminalBlock block) => ((Sandbox.Game.Entities.Cube.MyTerminalBlock)block).Properties;
        /// <summary>
        /// A property that was never set reads as false here, while the game reads the block's
        /// actual terminal value.
        /// </summary>
        public static bool GetValueBool(this Ingame.IMyTerminalBlock block, string propertyId) => Properties(block).TryGetValue(propertyId, out var v) && v is true;
        public static void SetValueBool(this Ingame.IMyTerminalBlock block, string propertyId, bool value) => Properties(block)[propertyId] = value;
    }
}

namespace Sandbox.ModAPI
{
    public enum BuildCheckResult { OK, NotConnected, IntersectedWithGrid, AlreadyBuilt }

    public static class TerminalBlockExtentions
    {
        public static void ApplyAction(this Ingame.IMyTerminalBlock block, string actionName) =>
            ((Sandbox.Game.Entities.Cube.MyTerminalBlock)block).GetActionWithName(actionName)?.Apply(block);
    }

    public interface IMyTerminalBlock : Ingame.IMyTerminalBlock, VRage.Game.ModAPI.IMyCubeBlock
    {
        bool HasInventory { get; }
        int InventoryCount { get; }
        bool IsSameConstructAs(Ingame.IMyTerminalBlock other);
        Interfaces.ITerminalAction? GetActionWithName(string name);
    }

    public interface IMyFunctionalBlock : IMyTerminalBlock, Ingame.IMyFunctionalBlock { }
    public interface IMyCargoContainer : IMyTerminalBlock { }
    public interface IMyPowerProducer : IMyFunctionalBlock { }
    public interface IMyReactor : IMyPowerProducer { }
    public interface IMyProductionBlock : IMyFunctionalBlock, Ingame.IMyProductionBlock { }
    public interface IMyAssembler : IMyProductionBlock { }
    public interface IMyRefinery : IMyProductionBlock { }
    public interface IMyGasGenerator : IMyFunctionalBlock { }
    public interface IMyLargeTurretBase : IMyUserControllableGun { }
    public interface IMyProjector : IMyFunctionalBlock, Ingame.IMyProjector { }
    public interface IMyShipToolBase : IMyFunctionalBlock, Ingame.IMyShipToolBase { }
    public interface IMyShipWelder : IMyShipToolBase { }
    public interface IMyUserControllableGun : IMyFunctionalBlock { }

    public interface IMyBatteryBlock : IMyPowerProducer
    {
        Ingame.ChargeMode ChargeMode { get; set; }
        float CurrentStoredPower { get; }
        float MaxStoredPower { get; }
    }

    public interface IMyGasTank : IMyFunctionalBlock
    {
        float Capacity { get; }
        double FilledRatio { get; }
        bool Stockpile { get; set; }
    }

    public interface IMyGyro : IMyFunctionalBlock, Ingame.IMyGyro
    {
        bool GyroOverride { get; set; }
        float Yaw { get; set; }
        float Pitch { get; set; }
        float Roll { get; set; }
        float GyroStrengthMultiplier { get; set; }
    }

    public interface IMyThrust : IMyFunctionalBlock
    {
        float ThrustOverride { get; set; }
        float ThrustOverridePercentage { get; set; }
        float MaxThrust { get; }
        float MaxEffectiveThrust { get; }
        float CurrentThrust { get; }
        float CurrentEffectiveThrust { get; }
    }

    public interface IMyShipConnector : IMyFunctionalBlock
    {
        Ingame.MyShipConnectorStatus Status { get; }
        IMyShipConnector? OtherConnector { get; }
        bool ThrowOut { get; set; }
        void Connect();
        void Disconnect();
    }

    public interface IMyShipController : IMyTerminalBlock, Ingame.IMyShipController { }

    public interface IMyRemoteControl : IMyShipController, Ingame.IMyRemoteControl { }

    public interface IMyShipDrill : IMyShipToolBase
    {
        bool TerrainClearingMode { get; set; }
    }

    public interface IMyWarhead : IMyTerminalBlock
    {
        bool IsArmed { get; set; }
        bool IsCountingDown { get; }
        void StopCountdown();
    }

    public interface IMyProgrammableBlock : IMyFunctionalBlock
    {
        string ProgramData { get; set; }
        string StorageData { get; }
        bool Run(string argument);
    }

    public interface IMyMechanicalConnectionBlock : IMyFunctionalBlock
    {
        IMyAttachableTopBlock? Top { get; }
    }

    public interface IMyAttachableTopBlock : IMyTerminalBlock
    {
        IMyMechanicalConnectionBlock? Base { get; }
    }

    public interface IMyMotorStator : IMyMechanicalConnectionBlock
    {
        float Angle { get; }
        float LowerLimitRad { get; }
        float UpperLimitRad { get; }
        float TargetVelocityRad { get; set; }
        bool RotorLock { get; set; }
    }

    public interface IMyTurretControlBlock : IMyFunctionalBlock
    {
        bool AIEnabled { get; set; }
        bool IsUnderControl { get; }
        IMyMotorStator? AzimuthRotor { get; }
        IMyMotorStator? ElevationRotor { get; }
    }
}

namespace SpaceEngineers.Game.ModAPI.Ingame
{
    public enum LandingGearMode { Unlocked, ReadyToLock, Locked }
}

namespace SpaceEngineers.Game.ModAPI
{
    public interface IMyLandingGear : Sandbox.ModAPI.IMyFunctionalBlock
    {
        bool AutoLock { get; set; }
        bool IsLocked { get; }
        Ingame.LandingGearMode LockMode { get; }
        void Unlock();
        VRage.ModAPI.IMyEntity? GetAttachedEntity();
    }
}
