using Sandbox.Definitions;
using Sandbox.Engine.Voxels;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Weapons;
using SpaceEngineers.Game.Entities.Blocks;
using VRage;
using VRage.Game;
using VRageMath;
using Dir = VRageMath.Base6Directions.Direction;

namespace GameHost;

/// <summary>
/// The world's base part: an asteroid with ore in its voxel storage, and a static base with cargo (ores, ingots,
/// Tech2x/4x/8x components, ammunition), a refinery, a projector with welders and a turret.
/// </summary>
public sealed partial class World
{
    public MyVoxelMap Asteroid = null!;
    public MyCubeGrid Base = null!;
    public MyCargoContainer Cargo = null!;
    public MyRefinery Refinery = null!;
    public MyProjectorBase Projector = null!;
    public MyLargeTurretBase BaseTurret = null!;

    public static readonly MyDefinitionId IronOre = Item("Ore", "Iron"), GoldOre = Item("Ore", "Gold"), StoneOre = Item("Ore", "Stone"),
        IronIngot = Item("Ingot", "Iron"), GoldIngot = Item("Ingot", "Gold"), SteelPlate = Item("Component", "SteelPlate"),
        Tech2x = Item("Component", "Tech2x"), Tech4x = Item("Component", "Tech4x"), Tech8x = Item("Component", "Tech8x"),
        Ammo = Item("AmmoMagazine", "NATO_25x184mm");

    public static readonly MyCubeBlockDefinition
        CargoBlock = Block(new MyCubeBlockDefinition(), "CargoContainer", "LargeBlockLargeContainer", 2500),
        RefineryBlock = Block(new MyRefineryDefinition(), "Refinery", "LargeRefinery", 10000),
        ProjectorBlock = Block(new MyCubeBlockDefinition(), "Projector", "LargeProjector", 500),
        WelderBlock = Block(new MyCubeBlockDefinition(), "ShipWelder", "LargeShipWelder", 1500);

    void BuildBase()
    {
        // Voxel materials by index: 0 stone, 1 iron, 2 gold.
        foreach (var (index, name, ore) in new[] { (0, "Stone_01", "Stone"), (1, "Iron_02", "Iron"), (2, "Gold_01", "Gold") })
            MyDefinitionManager.Static.Add(new MyVoxelMaterialDefinition { Id = Id("VoxelMaterialDefinition", name), Index = (byte)index, MinedOre = ore });
        var refining = new MyBlueprintClassDefinition { Id = Id("BlueprintClassDefinition", "Ingots") };
        foreach (var (ore, ingot, ratio) in new[] { (IronOre, IronIngot, 0.7), (GoldOre, GoldIngot, 0.01) })
            refining.Blueprints.Add(new MyBlueprintDefinitionBase { Id = Id("BlueprintDefinition", ore.SubtypeName + "OreToIngot"), BaseProductionTimeInSeconds = 1,
                Prerequisites = [new() { Id = ore, Amount = 1 }], Results = [new() { Id = ingot, Amount = (MyFixedPoint)ratio }] });
        ((MyRefineryDefinition)RefineryBlock).BlueprintClasses.Add(refining);

        // A 64 m asteroid: a stone ball with an iron core and a gold pocket.
        var storage = new MyOctreeStorage(new Vector3I(64));
        for (int x = 0; x < 64; x++) for (int y = 0; y < 64; y++) for (int z = 0; z < 64; z++)
        {
            var d = new Vector3D(x - 32, y - 32, z - 32).Length();
            if (d < 28) storage.SetVoxel(new Vector3I(x, y, z), 255, (byte)(d < 8 ? 1 : new Vector3D(x - 44, y - 32, z - 32).Length() < 4 ? 2 : 0));
        }
        Asteroid = new MyVoxelMap(storage, "Астероид") { DisplayName = "Астероид", WorldMatrix = MatrixD.CreateWorld(new Vector3D(-250, 0, -350), Vector3D.Forward, Vector3D.Up) };
        MyEntities.Add(Asteroid);

        Base = Grid("База", new Vector3D(-90, 0, 30), true);
        for (int x = -2; x <= 2; x++) for (int z = -2; z <= 2; z++) Armor(Base, x, 0, z, PlayerId);
        Charged(Place<MyBatteryBlock>(Base, Battery, -2, 1, 2, "Батарея базы", PlayerId));
        Cargo = Place<MyCargoContainer>(Base, CargoBlock, -2, 1, -2, "Склад", PlayerId);
        var cargo = Cargo.GetInventory()!;
        cargo.MaxVolume = 421;
        foreach (var (id, amount) in new[] { (IronOre, 5000), (GoldOre, 300), (StoneOre, 1200), (IronIngot, 2000), (GoldIngot, 40),
            (SteelPlate, 800), (Tech2x, 40), (Tech4x, 12), (Tech8x, 3), (Ammo, 20) })
            cargo.AddItems(amount, id);
        Refinery = Place<MyRefinery>(Base, RefineryBlock, -1, 1, -2, "Очистительный завод", PlayerId);
        Refinery.GetInventory(0)!.AddItems(500, IronOre);
        BaseTurret = Place<MyLargeTurretBase>(Base, Turret, 2, 1, -2, "Турель базы", PlayerId);
        BaseTurret.GunBase.AmmoMagazines.Add(Ammo);

        // The projector shows a torpedo beside the base, where two welders reach it.
        Projector = Place<MyProjectorBase>(Base, ProjectorBlock, 0, 1, 2, "Проектор", PlayerId);
        var projection = new MyCubeGrid(MyCubeSize.Large) { DisplayName = "Торпеда-1", IsPreview = true, WorldMatrix = MatrixD.CreateWorld(Base.GridIntegerToWorld(new Vector3I(0, 1, 0)), Vector3D.Forward, Vector3D.Up) };
        foreach (var (definition, z) in new[] { (Warhead, -1), (Remote, 0), (Battery, 1) })
            projection.AddBlock(definition, new Vector3I(0, 0, z), definition == Warhead ? new MyWarhead() : definition == Remote ? new MyRemoteControl() : new MyBatteryBlock(), new MyBlockOrientation(Dir.Forward, Dir.Up), PlayerId);
        Projector.ProjectedGrid = projection;
        Place<MyShipWelder>(Base, WelderBlock, -1, 1, 0, "Сварщик 1", PlayerId, Dir.Right);
        Place<MyShipWelder>(Base, WelderBlock, 1, 1, 0, "Сварщик 2", PlayerId, Dir.Left);
    }

    static MyDefinitionId Item(string type, string subtype)
    {
        var id = Id(type, subtype);
        MyDefinitionManager.Static.Add(type == "Component" ? new MyComponentDefinition { Id = id, DisplayNameText = subtype } : new MyPhysicalItemDefinition { Id = id, DisplayNameText = subtype, Volume = type == "Ore" ? 0.00037f : 0.001f });
        return id;
    }
}
