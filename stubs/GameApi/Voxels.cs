// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// Voxel maps with dense content and material storage, planets and natural gravity.
using VRage.Game.Entity;
using VRage.Game.Voxels;
using VRage.Voxels;
using VRageMath;

namespace VRage.Voxels
{
    [Flags]
    public enum MyStorageDataTypeFlags : byte { None = 0, Content = 1, Material = 2, ContentAndMaterial = 3 }

    public class MyStorageData
    {
        byte[] content = Array.Empty<byte>(), material = Array.Empty<byte>();
        public MyStorageData(MyStorageDataTypeFlags typesToStore = MyStorageDataTypeFlags.ContentAndMaterial) { }
        public Vector3I Size3D { get; private set; }
        public int SizeLinear => content.Length;
        public void Resize(Vector3I size)
        {
            Size3D = size;
            int n = size.X * size.Y * size.Z;
            if (content.Length != n) { content = new byte[n]; material = new byte[n]; }
        }
        public void Resize(Vector3I start, Vector3I end) => Resize(end - start + Vector3I.One);
        public byte Content(int linearIndex) => content[linearIndex];
        public byte Material(int linearIndex) => material[linearIndex];
        public byte Content(ref Vector3I p) => content[p.X + Size3D.X * (p.Y + Size3D.Y * p.Z)];
        internal void Set(int linearIndex, byte c, byte m) { content[linearIndex] = c; material[linearIndex] = m; }
    }
}

namespace VRage.Game.Voxels
{
    public delegate void RangeChangedDelegate(Vector3I minChanged, Vector3I maxChanged, MyStorageDataTypeFlags changedData);

    public interface IMyStorage
    {
        Vector3I Size { get; }
        bool Closed { get; }
        bool MarkedForClose { get; }
        event RangeChangedDelegate RangeChanged;
        void PinAndExecute(Action action);
        void ReadRange(MyStorageData target, MyStorageDataTypeFlags dataToRead, int lodIndex, Vector3I lodVoxelRangeMin, Vector3I lodVoxelRangeMax);
    }
}

namespace Sandbox.Engine.Voxels
{
    public class MyOctreeStorage : IMyStorage
    {
        readonly byte[] content, material;
        public MyOctreeStorage(Vector3I size) { Size = size; content = new byte[size.X * size.Y * size.Z]; material = new byte[content.Length]; }
        public Vector3I Size { get; }
        /// <summary>
        /// Always false in this stub, where the game's storage reports closing once it is closed or
        /// queued for closing.
        /// </summary>
        public bool Closed => false;
        public bool MarkedForClose => false;
        public event RangeChangedDelegate? RangeChanged;
        int Index(Vector3I p) => p.X + Size.X * (p.Y + Size.Y * p.Z);
        bool Inside(Vector3I p) => p.X >= 0 && p.Y >= 0 && p.Z >= 0 && p.X < Size.X && p.Y < Size.Y && p.Z < Size.Z;
        public void SetVoxel(Vector3I position, byte voxelContent, byte voxelMaterial)
        {
            content[Index(position)] = voxelContent;
            material[Index(position)] = voxelMaterial;
            RangeChanged?.Invoke(position, position, MyStorageDataTypeFlags.ContentAndMaterial);
        }
        /// <summary>
        /// Runs the action at once and pins nothing, where the game holds the storage open while
        /// the action runs.
        /// </summary>
        public void PinAndExecute(Action action) => action();
        public void ReadRange(MyStorageData target, MyStorageDataTypeFlags dataToRead, int lodIndex, Vector3I min, Vector3I max)
        {
            target.Resize(min, max);
            int step = 1 << lodIndex, i = 0;
            for (int z = min.Z; z <= max.Z; z++)
                for (int y = min.Y; y <= max.Y; y++)
                    for (int x = min.X; x <= max.X; x++, i++)
                    {
                        int sum = 0, count = 0; byte mat = 0;
                        for (int dz = 0; dz < step; dz++)
                            for (int dy = 0; dy < step; dy++)
                                for (int dx = 0; dx < step; dx++)
                                {
                                    var p = new Vector3I(x * step + dx, y * step + dy, z * step + dz);
                                    count++;
                                    if (!Inside(p)) continue;
                                    int k = Index(p);
                                    sum += content[k];
                                    if (content[k] > 0 && mat == 0) mat = material[k];
                                }
                        target.Set(i, (byte)(sum / count), mat);
                    }
        }
    }
}

namespace Sandbox.Game.Entities
{
    public class MyVoxelBase : MyEntity
    {
        public MyVoxelBase(IMyStorage storage, string storageName)
        {
            Storage = storage;
            StorageName = storageName;
            var half = SizeInMetresHalf;
            PositionComp.LocalAABB = new BoundingBox(new Vector3(-half.X, -half.Y, -half.Z), half);
        }
        public IMyStorage Storage { get; }
        public string StorageName { get; }
        public MyVoxelBase RootVoxel => this;
        public Vector3I StorageMin => Vector3I.Zero;
        public Vector3I StorageMax => Storage.Size - Vector3I.One;
        public Vector3 SizeInMetresHalf => new(Storage.Size.X / 2f, Storage.Size.Y / 2f, Storage.Size.Z / 2f);
    }

    public class MyVoxelMap : MyVoxelBase
    {
        public MyVoxelMap(IMyStorage storage, string storageName) : base(storage, storageName) { }
    }

    public class MyVoxelMaps
    {
        public IEnumerable<MyVoxelBase> Instances => MyEntities.GetEntities().OfType<MyVoxelBase>();
    }

    public class MyGravityProviderComponent
    {
        readonly MyEntity planet;
        readonly double radius;
        readonly float surfaceGravity;
        internal MyGravityProviderComponent(MyEntity planet, double radius, float surfaceGravity) { this.planet = planet; this.radius = radius; this.surfaceGravity = surfaceGravity; }
        public float GravityLimit => (float)(radius * Math.Pow(surfaceGravity / 0.05, 1 / 7.0));
        public Vector3 GetWorldGravity(Vector3D position)
        {
            var toCenter = planet.PositionComp.GetPosition() - position;
            double d = toCenter.Length();
            if (d > GravityLimit || d < 1e-6) return Vector3.Zero;
            double g = surfaceGravity * 9.81 * (d > radius ? Math.Pow(radius / d, 7) : 1);
            return (Vector3)(toCenter / d * g);
        }
    }

    public class MyPlanet : MyVoxelBase
    {
        public MyPlanet(IMyStorage storage, string storageName, float radius, float surfaceGravity) : base(storage, storageName)
        {
            MaximumRadius = radius;
            PositionComp.LocalAABB = new BoundingBox(new Vector3(-radius, -radius, -radius), new Vector3(radius, radius, radius));
            Components.Add(new MyGravityProviderComponent(this, radius, surfaceGravity));
        }
        public float MaximumRadius { get; }
        /// <summary>
        /// Gives a point on a sphere of MaximumRadius, where the game's planet finds the point on
        /// its terrain, which can lie below that radius.
        /// </summary>
        public Vector3D GetClosestSurfacePointGlobal(ref Vector3D globalPosition)
        {
            var center = PositionComp.GetPosition();
            var dir = globalPosition - center;
            return center + (dir.LengthSquared() > 0 ? Vector3D.Normalize(dir) : Vector3D.Up) * MaximumRadius;
        }
    }
}

namespace Sandbox.Game.GameSystems
{
    using Sandbox.Game.Entities;

    public static class MyGravityProviderSystem
    {
        public static Vector3 CalculateNaturalGravityInPoint(Vector3D worldPoint)
        {
            var sum = Vector3D.Zero;
            foreach (var planet in MyEntities.GetEntities().OfType<MyPlanet>())
                sum += (Vector3D)planet.Components.Get<MyGravityProviderComponent>()!.GetWorldGravity(worldPoint);
            return (Vector3)sum;
        }
    }
}
