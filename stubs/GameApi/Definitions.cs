// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// Definition ids, object builders (XML-serializable) and the definitions a host registers.
using System.Collections;
using System.Xml.Serialization;
using VRage;
using VRage.Game;
using VRage.ObjectBuilders;
using VRageMath;

namespace VRage.ObjectBuilders
{
    public struct MyObjectBuilderType
    {
        readonly string? name;
        internal MyObjectBuilderType(string name) { this.name = name; }
        public static implicit operator MyObjectBuilderType(Type type) => new(type.Name);
        public static bool operator ==(MyObjectBuilderType a, MyObjectBuilderType b) => a.name == b.name;
        public static bool operator !=(MyObjectBuilderType a, MyObjectBuilderType b) => a.name != b.name;
        public override bool Equals(object? o) => o is MyObjectBuilderType t && t == this;
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name ?? "";
    }

    public struct SerializableDefinitionId
    {
        [XmlAttribute("Type")] public string TypeIdString;
        [XmlAttribute("Subtype")] public string SubtypeName;
        [XmlIgnore] public MyObjectBuilderType TypeId => new(TypeIdString);
        [XmlIgnore] public MyDefinitionId Id => this;
        public override string ToString() => TypeIdString + "/" + SubtypeName;
    }

    public abstract class MyObjectBuilder_Base
    {
        public string SubtypeName { get; set; } = "";
    }
}

namespace VRage.ObjectBuilders.Private
{
    public static class MyObjectBuilderSerializerKeen
    {
        public static T CreateNewObject<T>() where T : MyObjectBuilder_Base, new() => new();
        public static bool DeserializeXML<T>(string path, out T objectBuilder) where T : MyObjectBuilder_Base
        {
            try
            {
                using var stream = File.OpenRead(path);
                objectBuilder = (T)MyXmlSerializerManager.GetSerializer(typeof(T)).Deserialize(stream);
                return objectBuilder != null;
            }
            catch (InvalidOperationException) { objectBuilder = null!; return false; }
        }
    }
}

namespace VRage
{
    public static class MyXmlSerializerManager
    {
        public static XmlSerializer GetSerializer(Type type) => new(type);
    }
}

namespace VRage.Game
{
    public enum MyCubeSize : byte { Large, Small }
    public enum MyCubeTopology { Box, Slope, Corner, InvCorner, HalfTile, HalfStairs }
    public enum MyOnlineModeEnum { OFFLINE, PUBLIC, FRIENDS, PRIVATE }
    public enum MyOwnershipShareModeEnum { None, Faction, All }
    public enum MyRelationsBetweenFactions { Neutral, Enemies, Allies, Friends }
    public enum MyRelationsBetweenPlayerAndBlock { NoOwnership, Owner, FactionShare, Neutral, Enemies, Friends }

    public struct MyDefinitionId : IEquatable<MyDefinitionId>
    {
        public MyDefinitionId(MyObjectBuilderType type, string subtypeName) { TypeId = type; SubtypeName = subtypeName ?? ""; }
        public MyObjectBuilderType TypeId { get; }
        public string SubtypeName { get; }
        public string SubtypeId => SubtypeName;
        public static bool operator ==(MyDefinitionId a, MyDefinitionId b) => a.TypeId == b.TypeId && a.SubtypeName == b.SubtypeName;
        public static bool operator !=(MyDefinitionId a, MyDefinitionId b) => !(a == b);
        public static implicit operator SerializableDefinitionId(MyDefinitionId id) => new() { TypeIdString = id.TypeId.ToString(), SubtypeName = id.SubtypeName };
        public static implicit operator MyDefinitionId(SerializableDefinitionId id) => new(id.TypeId, id.SubtypeName);
        public bool Equals(MyDefinitionId other) => this == other;
        public override bool Equals(object? o) => o is MyDefinitionId id && id == this;
        public override int GetHashCode() => (TypeId, SubtypeName).GetHashCode();
        public override string ToString() => TypeId + "/" + SubtypeName;
    }

    public class MyObjectBuilder_PhysicalObject : MyObjectBuilder_Base
    {
        internal string? TypeIdString;
        public MyDefinitionId GetObjectId() => new(TypeIdString != null ? new MyObjectBuilderType(TypeIdString) : GetType(), SubtypeName);
    }
    public class MyObjectBuilder_Component : MyObjectBuilder_PhysicalObject { }
    public class MyObjectBuilder_Ore : MyObjectBuilder_PhysicalObject { }
    public class MyObjectBuilder_Ingot : MyObjectBuilder_PhysicalObject { }
    public class MyObjectBuilder_AmmoMagazine : MyObjectBuilder_PhysicalObject { }

    [XmlInclude(typeof(Sandbox.Common.ObjectBuilders.MyObjectBuilder_Cockpit)), XmlInclude(typeof(Sandbox.Common.ObjectBuilders.MyObjectBuilder_LargeMissileTurret))]
    public class MyObjectBuilder_CubeBlock : MyObjectBuilder_Base { }

    public class MyObjectBuilder_CubeGrid : MyObjectBuilder_Base
    {
        public string? DisplayName { get; set; }
        public List<MyObjectBuilder_CubeBlock> CubeBlocks { get; set; } = new();
        public Vector3 LinearVelocity { get; set; }
        public Vector3 AngularVelocity { get; set; }
        public float GridGeneralDamageModifier { get; set; } = 1;
        public bool Immune { get; set; }
    }

    public class MyObjectBuilder_ShipBlueprintDefinition : MyObjectBuilder_Base
    {
        public SerializableDefinitionId Id { get; set; }
        public string? DisplayName { get; set; }
        public MyObjectBuilder_CubeGrid[] CubeGrids { get; set; } = Array.Empty<MyObjectBuilder_CubeGrid>();
        public bool RespawnShip { get; set; }
        public ulong OwnerSteamId { get; set; }
        public string[]? DLCs { get; set; }
    }

    public class MyObjectBuilder_Definitions : MyObjectBuilder_Base
    {
        public MyObjectBuilder_ShipBlueprintDefinition[]? ShipBlueprints { get; set; }
    }

    public class MyObjectBuilder_SessionSettings
    {
        public MyOnlineModeEnum OnlineMode { get; set; }
        public bool EnableSunRotation { get; set; }
        public int WorldSizeKm { get; set; }
    }
}

namespace Sandbox.Common.ObjectBuilders
{
    public class MyObjectBuilder_Cockpit : MyObjectBuilder_CubeBlock
    {
        public string? Pilot { get; set; }
    }

    public class MyObjectBuilder_LargeMissileTurret : MyObjectBuilder_CubeBlock
    {
        public bool IsShooting { get; set; }
    }
}

namespace Sandbox.Definitions
{
    public class MyDefinitionBase
    {
        public MyDefinitionId Id { get; set; }
        public string? DisplayNameText { get; set; }
    }

    public class MyPhysicalItemDefinition : MyDefinitionBase
    {
        public float Volume { get; set; } = 0.001f;
        public float Mass { get; set; } = 1;
    }
    public class MyComponentDefinition : MyPhysicalItemDefinition { }
    public class MyHandItemDefinition : MyDefinitionBase
    {
        public MyDefinitionId PhysicalItemId { get; set; }
    }
    public class MyEngineerToolBaseDefinition : MyHandItemDefinition
    {
        public float DistanceMultiplier { get; set; } = 1;
    }

    public class MyAmmoDefinition : MyDefinitionBase
    {
        public float DesiredSpeed { get; set; }
        public float MaxTrajectory { get; set; }
    }

    public class MyMissileAmmoDefinition : MyAmmoDefinition
    {
        public float MissileInitialSpeed { get; set; }
    }

    public class MyCubeDefinition
    {
        public MyCubeTopology CubeTopology { get; set; }
    }

    public class MyCubeBlockDefinition : MyDefinitionBase
    {
        public const int PCU_CONSTRUCTION_STAGE_COST = 1;
        public Vector3I Size { get; set; } = Vector3I.One;
        public float MaxIntegrity { get; set; } = 100;
        public float Mass { get; set; } = 100;
        public int PCU { get; set; } = 1;
        public Component[] Components { get; set; } = Array.Empty<Component>();
        public MyCubeDefinition? CubeDefinition { get; set; }
        public string[]? DLCs { get; set; }
        public string GetLimitType() => Id.SubtypeName;
        public class Component
        {
            public MyComponentDefinition Definition { get; set; } = new();
            public int Count { get; set; }
        }
    }

    public class MyThrustDefinition : MyCubeBlockDefinition
    {
        public float ForceMagnitude { get; set; }
        public bool NeedsAtmosphereForInfluence { get; set; }
        public float EffectivenessAtMaxInfluence { get; set; } = 1;
        public float EffectivenessAtMinInfluence { get; set; } = 1;
    }

    public class MyGasTankDefinition : MyCubeBlockDefinition
    {
        public MyDefinitionId StoredGasId { get; set; }
    }

    public class MyShipDrillDefinition : MyCubeBlockDefinition
    {
        public float CutOutOffset { get; set; }
        public float CutOutRadius { get; set; }
    }

    public class MyRefineryDefinition : MyCubeBlockDefinition
    {
        public List<MyBlueprintClassDefinition> BlueprintClasses { get; } = new();
        public float RefineSpeed { get; set; } = 1;
        public float MaterialEfficiency { get; set; } = 1;
    }

    public class MyBlueprintClassDefinition : MyDefinitionBase, IEnumerable<MyBlueprintDefinitionBase>
    {
        public List<MyBlueprintDefinitionBase> Blueprints { get; } = new();
        public IEnumerator<MyBlueprintDefinitionBase> GetEnumerator() => Blueprints.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MyBlueprintDefinitionBase : MyDefinitionBase
    {
        public float BaseProductionTimeInSeconds { get; set; } = 1;
        public Item[] Prerequisites { get; set; } = Array.Empty<Item>();
        public Item[] Results { get; set; } = Array.Empty<Item>();
        public struct Item
        {
            public MyDefinitionId Id;
            public MyFixedPoint Amount;
        }
    }

    public class MyVoxelMaterialDefinition : MyDefinitionBase
    {
        public byte Index { get; set; }
        public string? MinedOre { get; set; }
    }

    public class MyDefinitionManager
    {
        readonly Dictionary<MyDefinitionId, MyDefinitionBase> definitions = new();
        public static MyDefinitionManager Static { get; } = new();
        public void Add(MyDefinitionBase definition) => definitions[definition.Id] = definition;
        T? Get<T>(MyDefinitionId id) where T : MyDefinitionBase => definitions.TryGetValue(id, out var d) ? d as T : null;
        /// <summary>
        /// Matches on subtype name alone and returns the first such definition, whereas the game
        /// looks the block up by its full id, type and subtype together.
        /// </summary>
        public MyCubeBlockDefinition? GetCubeBlockDefinition(MyObjectBuilder_CubeBlock builder) =>
            definitions.Values.OfType<MyCubeBlockDefinition>().FirstOrDefault(d => d.Id.SubtypeName == builder.SubtypeName);
        public MyPhysicalItemDefinition? GetPhysicalItemDefinition(MyDefinitionId id) => Get<MyPhysicalItemDefinition>(id);
        public MyHandItemDefinition? TryGetHandItemForPhysicalItem(MyDefinitionId id) =>
            definitions.Values.OfType<MyHandItemDefinition>().FirstOrDefault(d => d.PhysicalItemId == id);
        public IEnumerable<MyVoxelMaterialDefinition> GetVoxelMaterialDefinitions() => definitions.Values.OfType<MyVoxelMaterialDefinition>();
    }
}
