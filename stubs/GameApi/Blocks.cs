// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// Block classes: terminal properties and actions, enabled flags, overrides and the values a host sets.
using System.Runtime.CompilerServices;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Entities.Interfaces;
using Sandbox.Game.GameSystems;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Sandbox.ModAPI.Ingame;
using Sandbox.ModAPI.Interfaces;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRageMath;
using IMyFunctionalBlock = Sandbox.ModAPI.IMyFunctionalBlock;
using IMyTerminalBlock = Sandbox.ModAPI.IMyTerminalBlock;
using IMyShipController = Sandbox.ModAPI.IMyShipController;
using IMyRemoteControl = Sandbox.ModAPI.IMyRemoteControl;
using IMyGyro = Sandbox.ModAPI.IMyGyro;
using IMyProjector = Sandbox.ModAPI.IMyProjector;
using IMyProductionBlock = Sandbox.ModAPI.IMyProductionBlock;
using IMyShipToolBase = Sandbox.ModAPI.IMyShipToolBase;

namespace Sandbox.Game.Entities.Cube
{
    public class MyTerminalBlock : MyCubeBlock, IMyTerminalBlock
    {
        sealed class Action : ITerminalAction
        {
            readonly string name;
            public Action(string name) { this.name = name; }
            public void Apply(VRage.Game.ModAPI.Ingame.IMyCubeBlock block) => ((MyTerminalBlock)block).OnAction(name);
        }
        public string CustomName { get; set; } = "";
        public string CustomData { get; set; } = "";
        public Dictionary<string, object> Properties { get; } = new();
        public bool HasPlayerAccess(long identityId, MyRelationsBetweenPlayerAndBlock defaultNoUser = MyRelationsBetweenPlayerAndBlock.NoOwnership)
        {
            var relation = MyIDModule.GetRelationPlayerBlock(OwnerId, identityId, MyOwnershipShareModeEnum.Faction, noOwnershipResult: defaultNoUser);
            return relation is MyRelationsBetweenPlayerAndBlock.Owner or MyRelationsBetweenPlayerAndBlock.FactionShare or MyRelationsBetweenPlayerAndBlock.NoOwnership;
        }
        public bool IsSameConstructAs(Sandbox.ModAPI.Ingame.IMyTerminalBlock other) =>
            other is MyCubeBlock b && CubeGrid.IsConnectedTo(b.CubeGrid, GridLinkTypeEnum.Mechanical);
        protected virtual IEnumerable<string> ActionNames => Array.Empty<string>();
        protected virtual void OnAction(string name) { }
        public ITerminalAction? GetActionWithName(string name) => ActionNames.Contains(name) ? new Action(name) : null;
    }

    public class MyFunctionalBlock : MyTerminalBlock, IMyFunctionalBlock
    {
        public bool Enabled { get; set; } = true;
        public override bool IsWorking => IsFunctional && Enabled;
    }

    public class MyProductionBlock : MyFunctionalBlock, IMyProductionBlock
    {
        public MyProductionBlock() { Inventories.Add(new MyInventory(1)); Inventories.Add(new MyInventory(1)); }
        /// <summary>
        /// Answers true for any blueprint in this stub, whereas the game accepts only blueprints
        /// found in the block's blueprint classes.
        /// </summary>
        public bool CanUseBlueprint(MyDefinitionId blueprint) => true;
    }

    public class MyRefinery : MyProductionBlock, IMyRefinery
    {
        public Dictionary<string, float> UpgradeValues { get; } = new() { ["Productivity"] = 0, ["Effectiveness"] = 1, ["PowerEfficiency"] = 1 };
    }

    public class MyShipConnector : MyFunctionalBlock, IMyShipConnector
    {
        public MyShipConnector() { Inventories.Add(new MyInventory(1)); }
        public MyShipConnector? Other { get; private set; }
        /// <summary>
        /// Stored only; nothing is ever ejected in this stub, unlike the game, where a connector
        /// set to throw out ejects items from its inventory.
        /// </summary>
        public bool ThrowOut { get; set; }
        MyShipConnector? Candidate() => IsWorking && Other == null
            ? MyEntities.GetEntities().OfType<MyCubeGrid>().Where(g => g != CubeGrid && !g.Closed).SelectMany(g => g.GetFatBlocks().OfType<MyShipConnector>())
                .FirstOrDefault(c => c.IsWorking && c.Other == null && Vector3D.Distance(c.WorldMatrix.Translation, WorldMatrix.Translation) <= CubeGrid.GridSize * 1.2
                    && Vector3D.Dot(c.WorldMatrix.Forward, WorldMatrix.Forward) < -0.9)
            : null;
        public MyShipConnectorStatus Status => Other != null ? MyShipConnectorStatus.Connected : Candidate() != null ? MyShipConnectorStatus.Connectable : MyShipConnectorStatus.Unconnected;
        public void Connect() { var c = Candidate(); if (c != null) { Other = c; c.Other = this; } }
        public void Disconnect() { if (Other != null) { Other.Other = null; Other = null; } }
        internal override MyCubeGrid? LinkedGrid(GridLinkTypeEnum type) => type != GridLinkTypeEnum.Mechanical ? Other?.CubeGrid : null;
        IMyShipConnector? IMyShipConnector.OtherConnector => Other;
    }

}

namespace Sandbox.Game.Entities
{
    public class MyGyro : MyFunctionalBlock, IMyGyro
    {
        public bool GyroOverride { get; set; }
        public float GyroPower { get; set; } = 1;
        public float Yaw { get; set; }
        public float Pitch { get; set; }
        public float Roll { get; set; }
        public float GyroStrengthMultiplier { get; set; } = 1;
        public float MaxGyroForce { get; set; } = 3.36e7f;
        // Sets the override's turn rate in the gyro's own axes; Pitch, Yaw and Roll read it back negated.
        public void SetGyroTorque(Vector3 torque) { Pitch = -torque.X; Yaw = -torque.Y; Roll = -torque.Z; }
    }

    public class MyThrust : MyFunctionalBlock, IMyThrust
    {
        public new MyThrustDefinition BlockDefinition => (MyThrustDefinition)base.BlockDefinition;
        public float ThrustOverride { get; set; }
        public float ThrustOverridePercentage { get => MaxThrust > 0 ? ThrustOverride / MaxThrust : 0; set => ThrustOverride = value * MaxThrust; }
        public float MaxThrust => BlockDefinition.ForceMagnitude;
        public float MaxEffectiveThrust => MaxThrust * BlockDefinition.EffectivenessAtMinInfluence;
        /// <summary>
        /// Equals the override whenever the block works, so a working thruster with no override
        /// gives zero; the game also drives thrust from pilot input and dampeners and scales it by
        /// atmosphere.
        /// </summary>
        public float CurrentThrust => IsWorking ? ThrustOverride : 0;
        public float CurrentEffectiveThrust => CurrentThrust * BlockDefinition.EffectivenessAtMinInfluence;
    }

    public class MyBatteryBlock : MyFunctionalBlock, IMyBatteryBlock
    {
        public ChargeMode ChargeMode { get; set; }
        /// <summary>
        /// Changes only when a host sets it: nothing charges or drains the battery in this stub,
        /// unlike the game.
        /// </summary>
        public float CurrentStoredPower { get; set; }
        public float MaxStoredPower { get; set; }
    }

    public class MyCargoContainer : MyTerminalBlock, IMyCargoContainer
    {
        public MyCargoContainer() { Inventories.Add(new MyInventory(1)); }
    }

    public class MyJumpDrive : MyFunctionalBlock
    {
        public double MaxJumpDistance { get; set; } = 2000000;
        public bool CanJumpAndHasAccess(long userId) => IsWorking && HasPlayerAccess(userId);
    }

    public enum MyShootActionEnum { PrimaryAction, SecondaryAction, TertiaryAction }

    public class MyShipController : MyFunctionalBlock, IMyShipController, IMyControllableEntity, IMyShipControl
    {
        public MyControllerInfo ControllerInfo { get; } = new();
        public bool IsMainCockpit { get; set; }
        public bool EnableShipControl { get; set; } = true;
        public bool DampenersOverride { get; set; } = true;
        public MyCharacter? Pilot { get; set; }
        public ControllerPriority Priority => ControllerPriority.Primary;
        public bool IsUnderControl => ControllerInfo.Controller != null;
        MyCubeGrid[] Group() => CubeGrid.GetConnectedGrids(GridLinkTypeEnum.Physical).ToArray();
        public Vector3D CenterOfMass
        {
            get
            {
                double mass = 0; var sum = Vector3D.Zero;
                foreach (var b in Group().Where(g => !g.IsStatic).SelectMany(g => g.CubeBlocks)) { mass += b.BlockDefinition.Mass; sum += b.WorldPosition * b.BlockDefinition.Mass; }
                return mass > 0 ? sum / mass : CubeGrid.PositionComp.WorldAABB.Center;
            }
        }
        public MyShipMass CalculateShipMass()
        {
            var grids = Group().Where(g => !g.IsStatic).ToArray();
            float dry = grids.SelectMany(g => g.CubeBlocks).Sum(b => b.BlockDefinition.Mass);
            float cargo = (float)grids.SelectMany(g => g.GetFatBlocks()).SelectMany(b => b.Inventories).Sum(i => (double)i.CurrentMass);
            return new MyShipMass(dry + cargo);
        }
        public MyShipVelocities GetShipVelocities() => new(CubeGrid.Physics?.LinearVelocity ?? Vector3.Zero, CubeGrid.Physics?.AngularVelocity ?? Vector3.Zero);
        public double GetShipSpeed() => GetShipVelocities().LinearVelocity.Length();
        public Vector3D GetNaturalGravity() => MyGravityProviderSystem.CalculateNaturalGravityInPoint(WorldMatrix.Translation);
        /// <summary>
        /// Returns natural gravity alone in this stub, whereas the game adds artificial gravity
        /// from gravity generators.
        /// </summary>
        public Vector3D GetTotalGravity() => GetNaturalGravity();
        MyEntity IMyControllableEntity.Entity => this;
    }

    public class MyCockpit : MyShipController
    {
        public MyCockpit() { Inventories.Add(new MyInventory(1)); }
    }

    public class MyRemoteControl : MyShipController, IMyRemoteControl
    {
        public bool IsAutoPilotEnabled { get; set; }
        public IMyControllableEntity? PreviousControlledEntity { get; private set; }
        public bool CanControl(IMyControllableEntity? controller) => IsWorking && controller != null && HasPlayerAccess(MySession.Static.LocalPlayerId);
        public void RequestControl()
        {
            var controller = MySession.Static.LocalHumanPlayer?.Controller;
            if (controller == null || controller.ControlledEntity == this) return;
            PreviousControlledEntity = controller.ControlledEntity;
            controller.ControlledEntity = this;
        }
        public void Use()
        {
            var controller = MySession.Static.LocalHumanPlayer?.Controller;
            if (controller != null && controller.ControlledEntity == this) controller.ControlledEntity = PreviousControlledEntity;
            else RequestControl();
        }
    }

    public class MyCameraBlock : MyFunctionalBlock
    {
        public MatrixD GetViewMatrix() => MatrixD.Invert(WorldMatrix);
    }
}

namespace Sandbox.Game.Entities.Interfaces
{
    public enum ControllerPriority { AutoPilot, Primary, Secondary }

    public interface IMyShipControl
    {
        MyControllerInfo ControllerInfo { get; }
        MyCharacter? Pilot { get; }
    }
}

namespace Sandbox.Game.Entities.Blocks
{
    public class MyProgrammableBlock : MyFunctionalBlock, IMyProgrammableBlock
    {
        public string ProgramData { get; set; } = "";
        public string StorageData { get; set; } = "";
        public List<string> RunArguments { get; } = new();
        /// <summary>
        /// Only records the argument and reports success when the block works; no script runs here,
        /// unlike the game, which executes the stored program with the argument.
        /// </summary>
        public bool Run(string argument) { if (!IsWorking) return false; RunArguments.Add(argument); return true; }
    }

    public class MyProjectorBase : MyFunctionalBlock, IMyProjector
    {
        public MyCubeGrid? ProjectedGrid { get; set; }
        public Vector3I ProjectionOffset { get; set; }
        public int TotalBlocks => ProjectedGrid?.BlocksCount ?? 0;
        public int RemainingBlocks => ProjectedGrid?.CubeBlocks.Count(b => CanBuild(b, false) != BuildCheckResult.AlreadyBuilt) ?? 0;
        Vector3I Target(MySlimBlock projected) => CubeGrid.WorldToGridInteger(projected.CubeGrid.GridIntegerToWorld(projected.Position));
        /// <summary>
        /// The checkHavokIntersections argument is ignored in this stub; the game uses it to also
        /// test the projected block against physical objects in the way.
        /// </summary>
        public BuildCheckResult CanBuild(MySlimBlock projectedBlock, bool checkHavokIntersections)
        {
            var existing = CubeGrid.GetCubeBlock(Target(projectedBlock));
            if (existing != null) return existing.BlockDefinition.Id == projectedBlock.BlockDefinition.Id ? BuildCheckResult.AlreadyBuilt : BuildCheckResult.IntersectedWithGrid;
            var p = Target(projectedBlock);
            bool connected = new[] { new Vector3I(1, 0, 0), new Vector3I(-1, 0, 0), new Vector3I(0, 1, 0), new Vector3I(0, -1, 0), new Vector3I(0, 0, 1), new Vector3I(0, 0, -1) }
                .Any(d => CubeGrid.GetCubeBlock(p + d) != null);
            return connected ? BuildCheckResult.OK : BuildCheckResult.NotConnected;
        }
        public void Build(MySlimBlock cubeBlock, long owner, long builder, bool requestInstant = true, long builtBy = 0)
        {
            if (CanBuild(cubeBlock, true) != BuildCheckResult.OK) return;
            var fat = cubeBlock.FatBlock == null ? null : (MyCubeBlock)Activator.CreateInstance(cubeBlock.FatBlock.GetType());
            var slim = CubeGrid.AddBlock(cubeBlock.BlockDefinition, Target(cubeBlock), fat, cubeBlock.Orientation, owner);
            slim.Integrity = requestInstant ? slim.MaxIntegrity : 1;
        }
    }
}

namespace Sandbox.Game.Weapons
{
    public class MyGunBase
    {
        public MyAmmoDefinition? CurrentAmmoDefinition { get; set; }
        public DateTime LastShootTime { get; set; }
        public int ReloadTime { get; set; }
        public int ShootIntervalInMiliseconds { get; set; } = 100;
        public List<MyDefinitionId> AmmoMagazines { get; } = new();
        internal MyInventory? Inventory;
        public bool IsAmmoMagazineCompatible(MyDefinitionId id) => AmmoMagazines.Contains(id);
        public bool HasEnoughAmmunition() => Inventory == null || AmmoMagazines.Any(m => Inventory.GetItemAmount(m) > 0);
    }

    public class MyUserControllableGun : MyFunctionalBlock, IMyUserControllableGun, IMyGunObject<MyGunBase>
    {
        public MyUserControllableGun() { Inventories.Add(new MyInventory(1)); GunBase = new MyGunBase { Inventory = Inventories[0] }; }
        public MyGunBase GunBase { get; }
        public bool IsShooting { get; private set; }
        public float GetGunReloadFactor() => GunBase.ReloadTime <= 0 ? 1 : (float)Math.Min(1, (DateTime.UtcNow - GunBase.LastShootTime).TotalMilliseconds / GunBase.ReloadTime);
        protected override IEnumerable<string> ActionNames => new[] { "ShootOnce", "Shoot_On", "Shoot_Off" };
        /// <summary>
        /// ShootOnce only stamps LastShootTime when the gun works; no shot is fired and no
        /// ammunition is used, unlike the game.
        /// </summary>
        protected override void OnAction(string name)
        {
            IsShooting = name == "Shoot_On";
            if (name == "ShootOnce" && IsWorking) GunBase.LastShootTime = DateTime.UtcNow;
        }
    }

    public class MyLargeTurretBase : MyUserControllableGun, IMyLargeTurretBase
    {
        internal override MyObjectBuilder_CubeBlock CreateObjectBuilder() =>
            new Sandbox.Common.ObjectBuilders.MyObjectBuilder_LargeMissileTurret { SubtypeName = BlockDefinition.Id.SubtypeName, IsShooting = IsShooting };
    }

    public class MySmallMissileLauncher : MyUserControllableGun
    {
        public MyEntityCapacitorComponent? CapacitorComponent { get; set; }
    }

    public class MyWarhead : MyTerminalBlock, IMyWarhead
    {
        public bool IsArmed { get; set; }
        public bool IsCountingDown { get; set; }
        public void StopCountdown() => IsCountingDown = false;
        protected override IEnumerable<string> ActionNames => new[] { "Detonate", "StartCountdown", "StopCountdown" };
        /// <summary>
        /// StartCountdown only raises a flag, so no timer runs and nothing goes off by itself;
        /// Detonate on an armed warhead just removes the block, without the explosion and damage
        /// the game deals.
        /// </summary>
        protected override void OnAction(string name)
        {
            if (name == "StartCountdown") IsCountingDown = true;
            else if (name == "StopCountdown") StopCountdown();
            else if (name == "Detonate" && IsArmed) CubeGrid.RemoveBlock(SlimBlock);
        }
    }

    public class MyShipToolBase : MyFunctionalBlock, IMyShipToolBase
    {
        public MyShipToolBase() { Inventories.Add(new MyInventory(1)); }
        public bool UseConveyorSystem { get; set; } = true;
    }

    public class MyShipDrill : MyShipToolBase, IMyShipDrill
    {
        public new MyShipDrillDefinition BlockDefinition => (MyShipDrillDefinition)base.BlockDefinition;
        public bool TerrainClearingMode { get; set; }
    }

    public class MyEngineerToolBase
    {
        public const float DEFAULT_REACH_DISTANCE = 2f;
        public MyPhysicalItemDefinition PhysicalItemDefinition { get; set; } = new();
        public MySlimBlock? TargetBlock { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MySlimBlock? GetTargetBlock() => TargetBlock;
    }

    public class MyWelder : MyEngineerToolBase { }
}

namespace SpaceEngineers.Game.Entities.Blocks
{
    public class MyShipWelder : Sandbox.Game.Weapons.MyShipToolBase, IMyShipWelder
    {
        // In the grid's own coordinates, as the game keeps it: one cell ahead of the welder.
        public BoundingSphereD DetectorSphere => new(Vector3D.Transform(WorldMatrix.Translation + WorldMatrix.Forward * CubeGrid.GridSize, MatrixD.Invert(CubeGrid.WorldMatrix)), CubeGrid.GridSize * 1.5);
    }

    public class MyShipMergeBlock : MyFunctionalBlock
    {
        public MyShipMergeBlock? Other => IsWorking
            ? MyEntities.GetEntities().OfType<MyCubeGrid>().Where(g => g != CubeGrid && !g.Closed).SelectMany(g => g.GetFatBlocks().OfType<MyShipMergeBlock>())
                .FirstOrDefault(m => m.IsWorking && Vector3D.Distance(m.WorldMatrix.Translation, WorldMatrix.Translation) <= CubeGrid.GridSize * 1.05)
            : null;
        internal override MyCubeGrid? LinkedGrid(GridLinkTypeEnum type) => type != GridLinkTypeEnum.Mechanical ? Other?.CubeGrid : null;
    }
}
