// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// Grids of blocks: cells, fat blocks, links between grids, grid systems. No physics simulation.
using Sandbox.Definitions;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.GameSystems;
using VRage.Game;
using VRage.Game.Components;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRageMath;

namespace Sandbox.Game.Entities
{
    public class MyCubeGrid : MyEntity, IMyCubeGrid
    {
        readonly Dictionary<Vector3I, MySlimBlock> cells = new();
        readonly List<MyCubeBlock> fatBlocks = new();
        public MyCubeGrid(MyCubeSize size, bool isStatic = false)
        {
            GridSizeEnum = size;
            IsStatic = isStatic;
            base.Physics = new MyGridPhysics();
            GridSystems = new MyCubeGridSystems(this);
        }
        public MyCubeSize GridSizeEnum { get; }
        public float GridSize => GridSizeEnum == MyCubeSize.Large ? 2.5f : 0.5f;
        public bool IsStatic { get; set; }
        public bool IsPreview { get; set; }
        public new MyGridPhysics? Physics { get => base.Physics as MyGridPhysics; set => base.Physics = value; }
        public MyCubeGridSystems GridSystems { get; }
        public HashSet<MySlimBlock> CubeBlocks { get; } = new();
        public int BlocksCount => CubeBlocks.Count;
        public List<long> BigOwners
        {
            get
            {
                var counts = CubeBlocks.Where(b => b.OwnerId != 0).GroupBy(b => b.OwnerId).ToList();
                int most = counts.Count == 0 ? 0 : counts.Max(g => g.Count());
                return counts.Where(g => g.Count() == most).Select(g => g.Key).ToList();
            }
        }

        public MySlimBlock AddBlock(MyCubeBlockDefinition definition, Vector3I position, MyCubeBlock? fatBlock = null, MyBlockOrientation orientation = default, long ownerId = 0)
        {
            var slim = new MySlimBlock(this, definition, position, orientation, fatBlock) { OwnerId = ownerId };
            for (int x = slim.Min.X; x <= slim.Max.X; x++)
                for (int y = slim.Min.Y; y <= slim.Max.Y; y++)
                    for (int z = slim.Min.Z; z <= slim.Max.Z; z++)
                        cells[new Vector3I(x, y, z)] = slim;
            CubeBlocks.Add(slim);
            if (fatBlock != null) { fatBlock.SlimBlock = slim; fatBlocks.Add(fatBlock); }
            return slim;
        }

        public void RemoveBlock(MySlimBlock block)
        {
            foreach (var cell in cells.Where(c => c.Value == block).Select(c => c.Key).ToList()) cells.Remove(cell);
            CubeBlocks.Remove(block);
            if (block.FatBlock != null) { fatBlocks.Remove(block.FatBlock); block.FatBlock.Close(); }
        }

        public HashSet<MySlimBlock> GetBlocks() => CubeBlocks;
        public IReadOnlyList<MyCubeBlock> GetFatBlocks() => fatBlocks.ToArray();
        public MySlimBlock? GetCubeBlock(Vector3I position) => cells.TryGetValue(position, out var block) ? block : null;
        public Vector3D GridIntegerToWorld(Vector3D position) => Vector3D.Transform(position * GridSize, WorldMatrix);
        public Vector3I WorldToGridInteger(Vector3D position)
        {
            var local = Vector3D.Transform(position, MatrixD.Invert(WorldMatrix)) / GridSize;
            return new Vector3I((int)Math.Round(local.X), (int)Math.Round(local.Y), (int)Math.Round(local.Z));
        }
        public bool HasMainCockpit() => fatBlocks.OfType<MyShipController>().Any(c => c.IsMainCockpit);

        internal override BoundingBox ComputeLocalAABB(BoundingBox local)
        {
            if (CubeBlocks.Count == 0) return local;
            var min = new Vector3I(int.MaxValue);
            var max = new Vector3I(int.MinValue);
            foreach (var b in CubeBlocks) { min = Vector3I.Min(min, b.Min); max = Vector3I.Max(max, b.Max); }
            float h = GridSize / 2;
            return new BoundingBox(new Vector3(min.X * GridSize - h, min.Y * GridSize - h, min.Z * GridSize - h),
                new Vector3(max.X * GridSize + h, max.Y * GridSize + h, max.Z * GridSize + h));
        }

        IEnumerable<MyCubeGrid> Linked(GridLinkTypeEnum type) =>
            MyEntities.GetEntities().OfType<MyCubeGrid>().Where(g => g != this && !g.Closed && (Links(this, g, type) || Links(g, this, type)));

        static bool Links(MyCubeGrid a, MyCubeGrid b, GridLinkTypeEnum type) =>
            a.fatBlocks.Any(block => !block.Closed && block.LinkedGrid(type) == b);

        public List<MyCubeGrid> GetConnectedGrids(GridLinkTypeEnum type, List<MyCubeGrid>? output = null, bool clearOutput = true)
        {
            output ??= new List<MyCubeGrid>();
            if (clearOutput) output.Clear();
            var seen = new HashSet<MyCubeGrid> { this };
            var queue = new Queue<MyCubeGrid>(seen);
            while (queue.Count > 0)
                foreach (var next in queue.Dequeue().Linked(type))
                    if (seen.Add(next)) queue.Enqueue(next);
            output.AddRange(seen);
            return output;
        }

        public bool IsConnectedTo(MyCubeGrid other, GridLinkTypeEnum type) => other == this || GetConnectedGrids(type).Contains(other);

        /// <summary>
        /// The copy argument is ignored, and only the display name and the per-block builders are
        /// filled in, unlike the game's full grid builder.
        /// </summary>
        public MyObjectBuilder_CubeGrid GetObjectBuilder(bool copy = false) => new()
        {
            DisplayName = DisplayName,
            CubeBlocks = CubeBlocks.Select(b => b.GetObjectBuilder()).ToList()
        };

        public void SendAbortJump() => GridSystems.JumpSystem.AbortJump();

        string? IMyCubeGrid.DisplayName => DisplayName;
        MyPhysicsComponentBase? IMyCubeGrid.Physics => Physics;
    }

    public class MyCubeBlock : MyEntity, IMyCubeBlock
    {
        public MyCubeBlock() { Physics = null; }
        public MySlimBlock SlimBlock { get; internal set; } = null!;
        public MyCubeGrid CubeGrid => SlimBlock.CubeGrid;
        public MyCubeBlockDefinition BlockDefinition => SlimBlock.BlockDefinition;
        public Vector3I Position => SlimBlock.Position;
        public long OwnerId { get => SlimBlock.OwnerId; set => SlimBlock.OwnerId = value; }
        /// <summary>
        /// A block counts as functional here once integrity reaches a fixed half of its maximum,
        /// whereas the game compares against the critical integrity ratio set in each block's
        /// definition.
        /// </summary>
        public bool IsFunctional => !Closed && SlimBlock.Integrity >= SlimBlock.MaxIntegrity * 0.5f;
        public virtual bool IsWorking => IsFunctional;
        public bool HasInventory => InventoryCount > 0;
        public override MyEntity GetTopMostParent(Type? type = null) => CubeGrid;
        internal virtual MyCubeGrid? LinkedGrid(GridLinkTypeEnum type) => null;
        internal virtual MyObjectBuilder_CubeBlock CreateObjectBuilder() => new() { SubtypeName = BlockDefinition.Id.SubtypeName };
        internal override MatrixD ComputeWorldMatrix(MatrixD local)
        {
            SlimBlock.Orientation.GetMatrix(out var rotation);
            MatrixD m = rotation;
            m.Translation = (Vector3D)(SlimBlock.Min + SlimBlock.Max) * (CubeGrid.GridSize / 2);
            return m * CubeGrid.WorldMatrix;
        }
        internal override BoundingBox ComputeLocalAABB(BoundingBox local)
        {
            var s = (Vector3D)(SlimBlock.Max - SlimBlock.Min + Vector3I.One) * (CubeGrid.GridSize / 2);
            return new BoundingBox((Vector3)(-s), (Vector3)s);
        }
        IMyCubeGrid IMyCubeBlock.CubeGrid => CubeGrid;
        VRage.ObjectBuilders.SerializableDefinitionId VRage.Game.ModAPI.Ingame.IMyCubeBlock.BlockDefinition => BlockDefinition.Id;
    }
}

namespace Sandbox.Game.Entities.Cube
{
    using Sandbox.Game.Entities;

    public class MySlimBlock : IMySlimBlock
    {
        internal MySlimBlock(MyCubeGrid grid, MyCubeBlockDefinition definition, Vector3I position, MyBlockOrientation orientation, MyCubeBlock? fatBlock)
        {
            CubeGrid = grid; BlockDefinition = definition; Position = position; Orientation = orientation; FatBlock = fatBlock;
            Min = position;
            Max = position + definition.Size - Vector3I.One;
            Integrity = MaxIntegrity;
            ComponentStack = new MyComponentStack(this);
        }
        public MyCubeGrid CubeGrid { get; }
        public MyCubeBlockDefinition BlockDefinition { get; }
        public MyCubeBlock? FatBlock { get; }
        public Vector3I Position { get; }
        public Vector3I Min { get; }
        public Vector3I Max { get; }
        public MyBlockOrientation Orientation { get; }
        public long OwnerId { get; set; }
        public float Integrity { get; set; }
        public float MaxIntegrity => BlockDefinition.MaxIntegrity;
        public bool HasDeformation { get; set; }
        public bool IsFullIntegrity => Integrity >= MaxIntegrity;
        public float BuildLevelRatio => MaxIntegrity > 0 ? Integrity / MaxIntegrity : 1;
        public MyComponentStack ComponentStack { get; }
        public Vector3D WorldPosition => CubeGrid.GridIntegerToWorld((Vector3D)(Min + Max) / 2);
        /// <summary>
        /// Neighbours are found by box adjacency rather than by the mount points the game uses. A
        /// block qualifies when its cell range overlaps this one's on exactly two axes and touches
        /// or overlaps on the third, so face-adjacent blocks count but edge- or corner-touching
        /// ones do not.
        /// </summary>
        public List<MySlimBlock> Neighbours => CubeGrid.CubeBlocks.Where(b => b != this &&
            b.Min.X <= Max.X + 1 && b.Max.X >= Min.X - 1 && b.Min.Y <= Max.Y + 1 && b.Max.Y >= Min.Y - 1 && b.Min.Z <= Max.Z + 1 && b.Max.Z >= Min.Z - 1 &&
            (b.Min.X <= Max.X && b.Max.X >= Min.X ? 1 : 0) + (b.Min.Y <= Max.Y && b.Max.Y >= Min.Y ? 1 : 0) + (b.Min.Z <= Max.Z && b.Max.Z >= Min.Z ? 1 : 0) == 2).ToList();
        /// <summary>
        /// Always returns 0 in this stub, whereas the game returns the block's construction
        /// stockpile count for the given item.
        /// </summary>
        public int GetConstructionStockpileItemAmount(MyDefinitionId id) => 0;
        public void GetMissingComponents(Dictionary<string, int> addToDictionary)
        {
            for (int i = 0; i < ComponentStack.GroupCount; i++)
            {
                var group = ComponentStack.GetGroupInfo(i);
                int missing = group.TotalCount - group.MountedCount;
                if (missing <= 0) continue;
                var name = group.Component.Id.SubtypeName;
                addToDictionary[name] = addToDictionary.TryGetValue(name, out var old) ? old + missing : missing;
            }
        }
        internal MyObjectBuilder_CubeBlock GetObjectBuilder() => FatBlock?.CreateObjectBuilder() ?? new MyObjectBuilder_CubeBlock { SubtypeName = BlockDefinition.Id.SubtypeName };
        IMyCubeBlock? IMySlimBlock.FatBlock => FatBlock;
    }

    public class MyComponentStack
    {
        readonly MySlimBlock block;
        internal MyComponentStack(MySlimBlock block) { this.block = block; }
        public int GroupCount => block.BlockDefinition.Components.Length;
        public GroupInfo GetGroupInfo(int index)
        {
            var c = block.BlockDefinition.Components[index];
            // Mounted counts are derived from integrity rather than tracked as in the game. For
            // example, 10 components at a build ratio of 0.55 give ceil(5.5 - 1e-6) = 6 mounted
            // and 4 missing.
            return new GroupInfo { Component = c.Definition, TotalCount = c.Count, MountedCount = (int)Math.Ceiling(c.Count * block.BuildLevelRatio - 1e-6) };
        }
        public struct GroupInfo
        {
            public MyComponentDefinition Component;
            public int MountedCount, TotalCount;
        }
    }

    public class MyCubeGridSystems
    {
        internal MyCubeGridSystems(MyCubeGrid grid)
        {
            ControlSystem = new MyGridControlSystem();
            JumpSystem = new MyGridJumpDriveSystem(grid);
            ResourceDistributor = new EntityComponents.MyResourceDistributorComponent(grid);
        }
        public MyGridControlSystem ControlSystem { get; }
        public MyGridGyroSystem GyroSystem { get; } = new();
        public MyGridJumpDriveSystem JumpSystem { get; }
        public EntityComponents.MyResourceDistributorComponent ResourceDistributor { get; }
    }
}

namespace Sandbox.Game.Entities.Cube
{
    public class MyGridPhysics : MyPhysicsComponentBase
    {
        public static float GetShipMaxLinearVelocity(MyCubeSize size) => 100f;
        public static float GetLargeShipMaxAngularVelocity() => (float)Math.PI;
        public static float GetSmallShipMaxAngularVelocity() => (float)(2 * Math.PI);
    }
}

namespace Sandbox.Game.GameSystems
{
    using Sandbox.Game.Entities;
    using Sandbox.Game.World;

    public class MyGridControlSystem
    {
        readonly List<MyShipController> controllers = new();
        public void AddControllerBlock(MyShipController controller) { if (!controllers.Contains(controller)) controllers.Add(controller); }
        public void RemoveControllerBlock(MyShipController controller) => controllers.Remove(controller);
        public IReadOnlyList<MyShipController> GetControllers() => controllers;
        public MyShipController? GetShipController() => controllers.FirstOrDefault(c => c.ControllerInfo.Controller != null) ?? controllers.FirstOrDefault();
        public MyEntityController? GetController() => GetShipController()?.ControllerInfo.Controller;
    }

    public class MyGridGyroSystem
    {
        public bool AutopilotEnabled { get; set; }
    }

    public class MyGridJumpDriveSystem : IMyGridJumpDriveSystem
    {
        readonly MyCubeGrid grid;
        internal MyGridJumpDriveSystem(MyCubeGrid grid) { this.grid = grid; }
        DateTime? jumpAt;
        Vector3D jumpTo;
        bool jumped;
        /// <summary>The countdown between RequestJump and the jump; the game's is 10 s.</summary>
        public static TimeSpan Countdown { get; set; } = TimeSpan.FromSeconds(10);
        public bool IsJumping { get { Advance(); return jumpAt != null; } }
        public bool Jumped { get { Advance(); return jumped; } }
        public double GetMinJumpDistance(long userId) => 5000;
        public double GetMaxJumpDistance(long userId) => grid.GetFatBlocks().OfType<MyJumpDrive>().Where(d => d.IsWorking).Sum(d => d.MaxJumpDistance);
        /// <summary>
        /// Returns the target unchanged, whereas the game searches for a free spot near the target
        /// and can return null.
        /// </summary>
        public Vector3D? FindSuitableJumpLocation(Vector3D target) => target;
        /// <summary>
        /// The user, minimum distance and drive id are ignored, and no charged or working drive is
        /// needed, unlike the game. A request made during a countdown is dropped.
        /// </summary>
        public void RequestJump(Vector3D destination, long userId, float minimumDistance = 0, long? usedJumpDriveId = null)
        {
            if (jumpAt != null) return;
            jumpAt = DateTime.UtcNow + Countdown; jumpTo = destination; jumped = false;
        }
        // The jump happens when the countdown has run out, seen on the next read.
        void Advance()
        {
            if (jumpAt == null || DateTime.UtcNow < jumpAt) return;
            var offset = jumpTo - grid.WorldMatrix.Translation;
            foreach (var g in grid.GetConnectedGrids(GridLinkTypeEnum.Physical)) { var m = g.WorldMatrix; m.Translation += offset; g.WorldMatrix = m; }
            jumpAt = null; jumped = true;
        }
        internal void AbortJump() => jumpAt = null;
    }
}
