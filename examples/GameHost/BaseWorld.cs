// Host example: stands in for the game that loads the plug-in (see README, "Run").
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
/// Tech2x/4x/8x components, ammunition), a refinery, a reactor, a projector with welders, a turret, a docking port
/// and a 19 × 12 welder wall for the 3D printer; an escort (formation member, printer tug with a projection,
/// railgun, jump drive, one damaged hull block) and a miner docked to the base (drills, welder); a jump drive on
/// the carrier; a planet far off; the character holds a welder and carries ammunition.
/// </summary>
public sealed partial class World
{
    public MyVoxelMap Asteroid = null!;
    public MyCubeGrid Base = null!;
    public MyCargoContainer Cargo = null!;
    public MyRefinery Refinery = null!;
    public MyProjectorBase Projector = null!;
    public MyLargeTurretBase BaseTurret = null!;
    public MyCubeGrid Escort = null!, Miner = null!;
    public MyProjectorBase EscortProjector = null!;
    public MyShipConnector MinerConnector = null!;
    public MyPlanet Planet = null!;

    public static readonly MyDefinitionId IronOre = Item("Ore", "Iron"), GoldOre = Item("Ore", "Gold"), StoneOre = Item("Ore", "Stone"),
        IronIngot = Item("Ingot", "Iron"), GoldIngot = Item("Ingot", "Gold"), SteelPlate = Item("Component", "SteelPlate"),
        Tech2x = Item("Component", "Tech2x"), Tech4x = Item("Component", "Tech4x"), Tech8x = Item("Component", "Tech8x"),
        Ammo = Item("AmmoMagazine", "NATO_25x184mm");

    public static readonly MyCubeBlockDefinition
        CargoBlock = Block(new MyCubeBlockDefinition(), "CargoContainer", "LargeBlockLargeContainer", 2500),
        RefineryBlock = Block(new MyRefineryDefinition(), "Refinery", "LargeRefinery", 10000),
        ProjectorBlock = Block(new MyCubeBlockDefinition(), "Projector", "LargeProjector", 500),
        WelderBlock = Block(new MyCubeBlockDefinition(), "ShipWelder", "LargeShipWelder", 1500);

    public static readonly MyDefinitionId RailgunAmmo = Item("AmmoMagazine", "LargeRailgunAmmo"), WelderItem = Item("PhysicalGunObject", "Welder2Item");
    public static readonly MyCubeBlockDefinition
        ReactorBlock = Block(new MyCubeBlockDefinition(), "Reactor", "LargeBlockSmallGenerator", 2500),
        JumpDriveBlock = Block(new MyCubeBlockDefinition(), "JumpDrive", "LargeJumpDrive", 22000),
        RailgunBlock = Block(new MyCubeBlockDefinition(), "SmallMissileLauncherReload", "LargeRailgun", 9000),
        DrillBlock = Block(new MyShipDrillDefinition { CutOutRadius = 1.9f, CutOutOffset = 1.5f }, "Drill", "LargeBlockDrill", 6000),
        HullBlock = Block(new MyCubeBlockDefinition { Components = [new() { Definition = (MyComponentDefinition)MyDefinitionManager.Static.GetPhysicalItemDefinition(SteelPlate)!, Count = 25 }] },
            "CubeBlock", "LargeHeavyBlockArmorBlock", 3300);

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

        Base = Grid("База", new Vector3D(-90, 0, 60), true);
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
        BuildShips();
    }

    /// <summary>Input for the ship autopilot, the printer and the scanners.</summary>
    void BuildShips()
    {
        Place<MyFunctionalBlock>(Base, ReactorBlock, 2, 1, 2, "Реактор", PlayerId);
        Place<MyShipConnector>(Base, Connector, 3, 0, 0, "Порт базы", PlayerId, Dir.Right);
        // The printer wall: 19 columns × 12 rows of welders facing -Z, 5 m apart; columns run to -X from the named one.
        for (int row = 0; row < 12; row++) for (int column = 0; column < 19; column++)
        {
            var welder = Place<MyShipWelder>(Base, WelderBlock, 20 - 2 * column, 2 + 2 * row, -8, row + column == 0 ? "[P3D] WELD 001" : $"[P3D] WELD {row * 19 + column + 1:000}", PlayerId);
            welder.Enabled = false;
        }
        Place<MyJumpDrive>(Carrier, JumpDriveBlock, 0, -1, -2, "Прыжковый двигатель носителя", PlayerId);

        // The escort beside the character: a formation member and the printer's tug, with a projected hull.
        Escort = Ship("Эскорт", new Vector3D(12, 5, 30));
        Place<MyJumpDrive>(Escort, JumpDriveBlock, -1, 0, 1, "Прыжковый двигатель эскорта", PlayerId);
        var railgun = Place<MySmallMissileLauncher>(Escort, RailgunBlock, 1, 0, 1, "Рельсотрон", PlayerId);
        railgun.GunBase.AmmoMagazines.Add(RailgunAmmo);
        railgun.GetInventory()!.AddItems(5, RailgunAmmo);
        EscortProjector = Place<MyProjectorBase>(Escort, ProjectorBlock, 0, 1, -2, "Проектор печати", PlayerId);
        var hull = new MyCubeGrid(MyCubeSize.Large) { DisplayName = "Корпус P3D", IsPreview = true, WorldMatrix = MatrixD.CreateWorld(EscortProjector.WorldMatrix.Translation + EscortProjector.WorldMatrix.Forward * 5, Vector3D.Forward, Vector3D.Up) };
        for (int z = 0; z < 3; z++) hull.AddBlock(HullBlock, new Vector3I(0, 0, -z), null, new MyBlockOrientation(Dir.Forward, Dir.Up), PlayerId);
        EscortProjector.ProjectedGrid = hull;
        // A damaged hull block within the held welder's reach.
        Escort.AddBlock(HullBlock, new Vector3I(-2, 0, 0), null, new MyBlockOrientation(Dir.Forward, Dir.Up), PlayerId).Integrity = HullBlock.MaxIntegrity * .3f;

        // The miner, docked to the base's port: drills, a welder behind them, a hold; its way out of the dock (+X) passes clear of the escort.
        Miner = Ship("Шахтёр", new Vector3D(-75, 0, 60));
        for (int x = -1; x <= 1; x++) Place<MyShipDrill>(Miner, DrillBlock, x, 0, -2, "Бур", PlayerId).Enabled = false;
        Place<MyShipWelder>(Miner, WelderBlock, 0, 1, -1, "Сварщик шахтёра", PlayerId).Enabled = false;
        Place<MyCargoContainer>(Miner, CargoBlock, 0, 1, 1, "Трюм", PlayerId);
        MinerConnector = Place<MyShipConnector>(Miner, Connector, -2, 0, 0, "Коннектор шахтёра", PlayerId, Dir.Left);
        MinerConnector.Connect();

        Planet = new MyPlanet(new MyOctreeStorage(new Vector3I(8)), "Планета", 60000, 1) { DisplayName = "Планета", WorldMatrix = MatrixD.CreateWorld(new Vector3D(0, -130000, 0), Vector3D.Forward, Vector3D.Up) };
        MyEntities.Add(Planet);

        // The player controls the character, which holds a welder whose hand item gives its reach and carries
        // ammunition for the turrets.
        Session.LocalHumanPlayer!.Controller.ControlledEntity = Character;
        MyDefinitionManager.Static.Add(new MyEngineerToolBaseDefinition { Id = Id("Welder", "Welder2"), PhysicalItemId = WelderItem, DistanceMultiplier = 2 });
        var backpack = Character.GetInventory()!;
        backpack.AddItems(20, Ammo);
        backpack.AddItems(1, WelderItem);
        Character.SwitchToWeapon(backpack.GetItems().Last().ItemId);
    }

    /// <summary>A ship around a three-block keel: remote, gyro, charged battery and a thruster pushing along each axis.</summary>
    MyCubeGrid Ship(string name, Vector3D position)
    {
        var ship = Grid(name, position);
        for (int z = -1; z <= 1; z++) Armor(ship, 0, 0, z, PlayerId);
        Place<MyRemoteControl>(ship, Remote, 0, 1, 0, "RC " + name, PlayerId);
        Place<MyGyro>(ship, Gyro, 1, 1, 0, "Гироскоп", PlayerId);
        Charged(Place<MyBatteryBlock>(ship, Battery, -1, 1, 0, "Батарея", PlayerId));
        foreach (var (x, y, z, flame) in new[] { (0, 0, 2, Dir.Backward), (1, 0, -1, Dir.Forward), (-1, 0, 0, Dir.Left), (1, 0, 0, Dir.Right), (0, -1, 0, Dir.Down), (0, 2, 0, Dir.Up) })
            Place<MyThrust>(ship, Thruster, x, y, z, "Двигатель", PlayerId, flame, flame is Dir.Up or Dir.Down ? Dir.Forward : Dir.Up);
        return ship;
    }

    static MyDefinitionId Item(string type, string subtype)
    {
        var id = Id(type, subtype);
        MyDefinitionManager.Static.Add(type == "Component" ? new MyComponentDefinition { Id = id, DisplayNameText = subtype } : new MyPhysicalItemDefinition { Id = id, DisplayNameText = subtype, Volume = type == "Ore" ? 0.00037f : 0.001f });
        return id;
    }
}
