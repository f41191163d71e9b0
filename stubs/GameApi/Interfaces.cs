// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// The entity, block, grid, player and inventory interfaces of the modding API.
using VRage.Game.Components;
using VRageMath;

namespace VRage.Game.ModAPI.Ingame
{
    public interface IMyEntity
    {
        /// <summary>
        /// Declares only four members, far fewer than the game's IMyEntity.
        /// </summary>
        long EntityId { get; }
        bool Closed { get; }
        MatrixD WorldMatrix { get; }
        Vector3D GetPosition();
    }

    public interface IMyCubeBlock : IMyEntity
    {
        bool IsWorking { get; }
        bool IsFunctional { get; }
        VRage.ObjectBuilders.SerializableDefinitionId BlockDefinition { get; }
    }

    public interface IMyInventory
    {
        MyFixedPoint CurrentVolume { get; }
        MyFixedPoint MaxVolume { get; }
        void GetItems(List<MyInventoryItem> items, Func<MyInventoryItem, bool>? filter = null);
        bool CanTransferItemTo(IMyInventory other, MyItemType type);
    }

    public struct MyItemType
    {
        internal MyItemType(string typeId, string subtypeId) { TypeId = typeId; SubtypeId = subtypeId; }
        public string TypeId { get; }
        public string SubtypeId { get; }
        public static implicit operator MyDefinitionId(MyItemType type) => new(new VRage.ObjectBuilders.MyObjectBuilderType(type.TypeId), type.SubtypeId);
        public override string ToString() => TypeId + "/" + SubtypeId;
    }

    public struct MyInventoryItem
    {
        internal MyInventoryItem(MyItemType type, uint itemId, MyFixedPoint amount) { Type = type; ItemId = itemId; Amount = amount; }
        public MyItemType Type { get; }
        public uint ItemId { get; }
        public MyFixedPoint Amount { get; }
    }
}

namespace VRage.ModAPI
{
    public interface IMyEntity : VRage.Game.ModAPI.Ingame.IMyEntity
    {
        IMyEntity GetTopMostParent(Type? type = null);
        VRage.Game.ModAPI.IMyInventory? GetInventory();
        VRage.Game.ModAPI.IMyInventory? GetInventory(int index);
    }

    public interface IMyCamera
    {
        MatrixD ViewMatrix { get; }
        MatrixD ProjectionMatrix { get; }
        Vector2 ViewportOffset { get; }
        Vector2 ViewportSize { get; }
    }

    public interface IMyInput
    {
        bool IsKeyPress(VRage.Input.MyKeys key);
    }
}

namespace VRage.Game.ModAPI
{
    public enum GridLinkTypeEnum { Logical, Physical, Mechanical, Electrical, NoContactDamage }

    public interface IMyCubeBlock : Ingame.IMyCubeBlock, VRage.ModAPI.IMyEntity
    {
        IMyCubeGrid CubeGrid { get; }
    }

    public interface IMyCubeGrid : VRage.ModAPI.IMyEntity
    {
        string? DisplayName { get; }
        MyCubeSize GridSizeEnum { get; }
        MyPhysicsComponentBase? Physics { get; }
    }

    public interface IMySlimBlock
    {
        IMyCubeBlock? FatBlock { get; }
    }

    public interface IMyCharacter : VRage.ModAPI.IMyEntity
    {
        bool IsDead { get; }
    }

    public interface IMyPlayer
    {
        long IdentityId { get; }
        string DisplayName { get; }
        IMyCharacter? Character { get; }
        Vector3D GetPosition();
    }

    public interface IMyPlayerCollection
    {
        void GetPlayers(List<IMyPlayer> players, Func<IMyPlayer, bool>? collect = null);
    }

    public interface IMyInventory : Ingame.IMyInventory { }

    public interface IMyGunObject<out T>
    {
        T GunBase { get; }
    }

    /// <summary>
    /// Declares only two members; the game's interface also carries the jump request and distance
    /// methods.
    /// </summary>
    public interface IMyGridJumpDriveSystem
    {
        bool Jumped { get; }
        Vector3D? FindSuitableJumpLocation(Vector3D target);
    }
}
