// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// Entities, their position, physics and render parts, and the world's entity list.
using Sandbox.Game;
using VRage.Game.Components;
using VRageMath;

namespace VRage.Game.Entity
{
    public class MyEntity : VRage.ModAPI.IMyEntity
    {
        static long lastId = 1000;
        public MyEntity() { EntityId = Interlocked.Increment(ref lastId); PositionComp = new MyPositionComponentBase(this); }
        public long EntityId { get; }
        public string? DisplayName { get; set; }
        public bool Closed { get; private set; }
        public bool MarkedForClose { get; private set; }
        public MyPositionComponentBase PositionComp { get; }
        public MyPhysicsComponentBase? Physics { get; set; } = new();
        public MyRenderComponentBase Render { get; } = new();
        public MyEntityComponentContainer Components { get; } = new();
        public Dictionary<string, MyEntity> Subparts { get; } = new();
        internal List<MyInventory> Inventories { get; } = new();
        public int InventoryCount => Inventories.Count;
        public MatrixD WorldMatrix { get => PositionComp.WorldMatrix; set => PositionComp.WorldMatrix = value; }
        internal virtual MatrixD ComputeWorldMatrix(MatrixD local) => local;
        internal virtual BoundingBox ComputeLocalAABB(BoundingBox local) => local;
        public virtual MyEntity GetTopMostParent(Type? type = null) => this;
        public MyInventory? GetInventory(int index = 0) => index >= 0 && index < Inventories.Count ? Inventories[index] : null;
        public MyInventoryBase? GetInventoryBase(int index) => GetInventory(index);
        public Vector3D GetPosition() => PositionComp.GetPosition();
        /// <summary>
        /// Closes and unregisters the entity at once in this stub; the game only marks it for close
        /// and closes it later in the frame.
        /// </summary>
        public virtual void Close() { MarkedForClose = Closed = true; Sandbox.Game.Entities.MyEntities.Remove(this); }
        VRage.ModAPI.IMyEntity VRage.ModAPI.IMyEntity.GetTopMostParent(Type? type) => GetTopMostParent(type);
        VRage.Game.ModAPI.IMyInventory? VRage.ModAPI.IMyEntity.GetInventory() => GetInventory();
        VRage.Game.ModAPI.IMyInventory? VRage.ModAPI.IMyEntity.GetInventory(int index) => GetInventory(index);
        public override string ToString() => $"{GetType().Name} {DisplayName} {EntityId}";
    }

    public abstract class MyInventoryBase
    {
        public abstract List<MyPhysicalInventoryItem> GetItems();
    }

    public struct MyPhysicalInventoryItem
    {
        internal MyPhysicalInventoryItem(MyFixedPoint amount, VRage.Game.MyObjectBuilder_PhysicalObject content, uint itemId) { Amount = amount; Content = content; ItemId = itemId; }
        public MyFixedPoint Amount { get; set; }
        public VRage.Game.MyObjectBuilder_PhysicalObject Content { get; }
        public uint ItemId { get; }
    }

    public enum MyRelationsBetweenPlayers { Self, Allies, Neutral, Enemies }
}

namespace VRage.Game.Components
{
    using VRage.Game.Entity;

    public class MyPositionComponentBase
    {
        readonly MyEntity entity;
        MatrixD local = MatrixD.Identity;
        BoundingBox localBox = new(new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, .5f, .5f));
        internal MyPositionComponentBase(MyEntity entity) { this.entity = entity; }
        public MatrixD WorldMatrix { get => entity.ComputeWorldMatrix(local); set => local = value; }
        public BoundingBox LocalAABB { get => entity.ComputeLocalAABB(localBox); set => localBox = value; }
        public BoundingBoxD WorldAABB => new BoundingBoxD(LocalAABB.Min, LocalAABB.Max).TransformFast(WorldMatrix);
        public BoundingSphereD WorldVolume
        {
            get
            {
                var box = LocalAABB;
                return new BoundingSphereD(Vector3D.Transform(box.Center, WorldMatrix), ((Vector3D)box.HalfExtents).Length());
            }
        }
        public Vector3D GetPosition() => WorldMatrix.Translation;
    }

    public class MyPhysicsComponentBase
    {
        /// <summary>
        /// Velocities are only stored: no simulation steps them here, so an entity moves only when
        /// its WorldMatrix is set, unlike the game.
        /// </summary>
        public Vector3 LinearVelocity { get; set; }
        public Vector3 AngularVelocity { get; set; }
        public Vector3D CenterOfMassWorld { get; set; }
        public Vector3 GetVelocityAtPoint(Vector3D point) =>
            (Vector3)((Vector3D)LinearVelocity + Vector3D.Cross(AngularVelocity, point - CenterOfMassWorld));
    }

    public class MyRenderComponentBase
    {
        public uint[] RenderObjectIDs { get; set; } = { uint.MaxValue };
    }

    public class MyEntityComponentContainer
    {
        readonly List<object> items = new();
        internal void Add(object component) => items.Add(component);
        public T? Get<T>() where T : class => items.OfType<T>().FirstOrDefault();
    }
}

namespace Sandbox.Game.Entities
{
    using VRage.Game.Entity;

    public static class MyEntities
    {
        static readonly Dictionary<long, MyEntity> byId = new();
        static readonly HashSet<MyEntity> entities = new();
        public static void Add(MyEntity entity) { byId[entity.EntityId] = entity; entities.Add(entity); }
        internal static void Remove(MyEntity entity) { byId.Remove(entity.EntityId); entities.Remove(entity); }
        /// <summary>Closes every entity, as unloading a world does.</summary>
        public static void CloseAll() { foreach (var entity in entities.ToList()) entity.Close(); byId.Clear(); }
        public static HashSet<MyEntity> GetEntities() => entities;
        public static bool TryGetEntityById(long id, out MyEntity entity, bool allowClosed = false)
        {
            if (byId.TryGetValue(id, out entity!) && (allowClosed || !entity.Closed)) return true;
            foreach (var grid in entities.OfType<MyCubeGrid>())
                foreach (var block in grid.GetFatBlocks())
                    if (block.EntityId == id && (allowClosed || !block.Closed)) { entity = block; return true; }
            entity = null!;
            return false;
        }
    }
}
