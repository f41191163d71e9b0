// Host example: stands in for the game that loads the plug-in (see README, "Run").
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Weapons;
using Sandbox.Game.World;
using SpaceEngineers.Game.Entities.Blocks;
using VRage.Game;
using VRage.Game.Utils;
using VRage.ObjectBuilders;
using VRageMath;
using Dir = VRageMath.Base6Directions.Direction;

namespace GameHost;

/// <summary>
/// The small world the host builds in the stand-in: the local player and character, a carrier with a merged torpedo
/// (remote control, warheads, thruster, gyro, battery, camera), an enemy ship with power, weapons and a pilot;
/// BaseWorld.cs adds the base, asteroid, refinery, projector with welders and turret. All grids are large grid,
/// forward is -Z.
/// </summary>
public sealed partial class World
{
    /// <summary>
    /// PlayerId owns the player's grids and PirateId the raider; BuildPlayers puts them in factions
    /// 1 and 2 and makes those enemies.
    /// </summary>
    public const long PlayerId = 1001, PirateId = 2002;
    public MySession Session = null!;
    public MyCharacter Character = null!;
    public MyCubeGrid Carrier = null!, Torpedo = null!, Raider = null!;
    public MyRemoteControl CarrierRemote = null!, TorpedoRemote = null!;
    public MyShipMergeBlock CarrierMerge = null!, TorpedoMerge = null!;
    public MyCameraBlock TorpedoCamera = null!;
    public MyBatteryBlock[] RaiderBatteries = [];

    /// <summary>
    /// The order matters: BuildPlayers sets Session and the local player, which BuildRaider and
    /// BuildBase use, and BuildBase needs Carrier and Character to exist already.
    /// </summary>
    public static World Build(string name = "Полигон")
    {
        var world = new World();
        world.BuildPlayers(name);
        world.BuildCarrier();
        world.BuildRaider();
        world.BuildBase();
        return world;
    }

    void BuildPlayers(string name)
    {
        // Assigns the static session too, so code that reads MySession.Static finds this world.
        Session = MySession.Static = new MySession { Name = name };
        var me = new MyIdentity(PlayerId, "Капитан");
        Character = new MyCharacter(me) { WorldMatrix = MatrixD.CreateWorld(new Vector3D(0, 6, 30), Vector3D.Forward, Vector3D.Up) };
        MyEntities.Add(Character);
        var player = new MyPlayer(me);
        Session.Players.Add(player);
        Session.LocalHumanPlayer = player;
        Session.Factions.SetPlayerFaction(PlayerId, 1);
        Session.Factions.SetPlayerFaction(PirateId, 2);
        Session.Factions.SetRelation(1, 2, MyRelationsBetweenFactions.Enemies);
        // The camera sits 1.6 m above the character's position (y 7.6 against 6), facing the same
        // way.
        MySector.MainCamera = new MyCamera { WorldMatrix = MatrixD.CreateWorld(new Vector3D(0, 7.6, 30), Vector3D.Forward, Vector3D.Up) };
    }

    void BuildCarrier()
    {
        Carrier = Grid("Носитель", new Vector3D(0, 0, 0));
        // A 3 × 5 deck at cell y 0 (x -1..1, z -2..2); the blocks below sit on it at y 1.
        for (int x = -1; x <= 1; x++) for (int z = -2; z <= 2; z++) Armor(Carrier, x, 0, z, PlayerId);
        CarrierRemote = Place<MyRemoteControl>(Carrier, Remote, 0, 1, -2, "RC носителя", PlayerId);
        // Faces up (forward Up, up Backward), toward the torpedo's merge block, which faces down.
        CarrierMerge = Place<MyShipMergeBlock>(Carrier, Merge, 0, 1, 0, "Merge носителя", PlayerId, Dir.Up, Dir.Backward);
        Place<MyGyro>(Carrier, Gyro, -1, 1, 0, "Гироскоп 1", PlayerId);
        Place<MyGyro>(Carrier, Gyro, 1, 1, 0, "Гироскоп 2", PlayerId);
        Charged(Place<MyBatteryBlock>(Carrier, Battery, -1, 1, 2, "Батарея носителя", PlayerId));
        // One cell past the deck's rear edge at z 2, facing backward.
        Place<Sandbox.Game.Entities.Cube.MyShipConnector>(Carrier, Connector, 0, 0, 3, "Коннектор", PlayerId, Dir.Backward);
        Place<MyCameraBlock>(Carrier, Camera, 1, 1, -2, "Камера носителя", PlayerId);
        // Each thruster's block forward points where its flame goes; it pushes the other way.
        foreach (var (x, y, z, flame) in new[] { (-1, 0, 3, Dir.Backward), (1, 0, 3, Dir.Backward), (-1, 0, -3, Dir.Forward), (1, 0, -3, Dir.Forward),
            (0, -1, 0, Dir.Down), (0, 1, 1, Dir.Up), (-2, 0, 0, Dir.Left), (2, 0, 0, Dir.Right) })
            Place<MyThrust>(Carrier, Thruster, x, y, z, "Двигатель носителя", PlayerId, flame, flame is Dir.Up or Dir.Down ? Dir.Forward : Dir.Up);

        // The torpedo sits on the carrier's merge block: its own merge block is the cell above it.
        Torpedo = Grid("Торпеда-1", new Vector3D(0, 7.5, 0));
        // The torpedo is a line along z from -3 to 2, with warheads at the front, since forward is
        // -Z.
        Place<MyWarhead>(Torpedo, Warhead, 0, 0, -3, "Боеголовка 1", PlayerId);
        Place<MyWarhead>(Torpedo, Warhead, 0, 0, -2, "Боеголовка 2", PlayerId);
        TorpedoRemote = Place<MyRemoteControl>(Torpedo, Remote, 0, 0, -1, "RC торпеды", PlayerId);
        Place<MyGyro>(Torpedo, Gyro, 0, 0, 0, "Гироскоп торпеды", PlayerId);
        Charged(Place<MyBatteryBlock>(Torpedo, Battery, 0, 0, 1, "Батарея торпеды", PlayerId));
        // The flame points backward, so it pushes the torpedo forward.
        Place<MyThrust>(Torpedo, Thruster, 0, 0, 2, "Маршевый двигатель", PlayerId, Dir.Backward);
        // Faces down, opposite the carrier's merge block, which faces up.
        TorpedoMerge = Place<MyShipMergeBlock>(Torpedo, Merge, 0, -1, 0, "Merge торпеды", PlayerId, Dir.Down, Dir.Forward);
        TorpedoCamera = Place<MyCameraBlock>(Torpedo, Camera, 0, 1, -1, "Камера торпеды", PlayerId);
    }

    void BuildRaider()
    {
        // 700 m ahead of the carrier along -Z, and 60 m to the side.
        Raider = Grid("Рейдер", new Vector3D(60, 10, -700));
        for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++) Armor(Raider, x, 0, z, PirateId);
        var cockpit = Place<MyCockpit>(Raider, Cockpit, 0, 1, 0, "Кабина рейдера", PirateId);
        var pirate = new MyIdentity(PirateId, "Пират");
        // The pilot takes the cockpit's world matrix, so it sits at the seat.
        cockpit.Pilot = new MyCharacter(pirate) { WorldMatrix = cockpit.WorldMatrix };
        var player = new MyPlayer(pirate);
        Session.Players.Add(player);
        // The pirate player controls the cockpit, so the raider has an active controller.
        player.Controller.ControlledEntity = cockpit;
        // Both batteries are charged and kept in RaiderBatteries so the world's users can reach
        // them directly.
        RaiderBatteries = [Charged(Place<MyBatteryBlock>(Raider, Battery, -1, 1, 1, "Батарея рейдера 1", PirateId)),
            Charged(Place<MyBatteryBlock>(Raider, Battery, 1, 1, 1, "Батарея рейдера 2", PirateId))];
        Place<MyLargeTurretBase>(Raider, Turret, 0, 1, -1, "Турель рейдера", PirateId);
        Place<MyGyro>(Raider, Gyro, 1, 1, -1, "Гироскоп рейдера", PirateId);
        // The two thrusters point their flames opposite ways, one pushing forward and one back.
        Place<MyThrust>(Raider, Thruster, 0, 0, 2, "Двигатель рейдера", PirateId, Dir.Backward);
        Place<MyThrust>(Raider, Thruster, 0, 0, -2, "Двигатель рейдера", PirateId, Dir.Forward);
    }

    /// <summary>
    /// Each field registers its definition with MyDefinitionManager.Static while the type
    /// initializes, before Build runs.
    /// </summary>
    public static readonly MyCubeBlockDefinition
        ArmorBlock = Block(new MyCubeBlockDefinition(), "CubeBlock", "LargeBlockArmorBlock", 500),
        Remote = Block(new MyCubeBlockDefinition(), "RemoteControl", "LargeBlockRemoteControl", 300),
        Merge = Block(new MyCubeBlockDefinition(), "MergeBlock", "LargeShipMergeBlock", 1000),
        Gyro = Block(new MyCubeBlockDefinition(), "Gyro", "LargeBlockGyro", 500),
        Battery = Block(new MyCubeBlockDefinition(), "BatteryBlock", "LargeBlockBatteryBlock", 1500),
        Connector = Block(new MyCubeBlockDefinition(), "ShipConnector", "Connector", 800),
        Camera = Block(new MyCubeBlockDefinition(), "CameraBlock", "LargeCameraBlock", 50),
        Warhead = Block(new MyCubeBlockDefinition(), "Warhead", "LargeWarhead", 1000),
        Cockpit = Block(new MyCubeBlockDefinition(), "Cockpit", "LargeBlockCockpitSeat", 600),
        Turret = Block(new MyCubeBlockDefinition(), "LargeGatlingTurret", "LargeGatlingTurret", 1500),
        Thruster = Block(new MyThrustDefinition { ForceMagnitude = 345600 }, "Thrust", "LargeBlockSmallThrust", 700);

    /// <summary>
    /// The type gets the "MyObjectBuilder_" prefix: Id("Ore", "Iron") gives type
    /// "MyObjectBuilder_Ore" with subtype "Iron".
    /// </summary>
    public static MyDefinitionId Id(string type, string subtype) => new SerializableDefinitionId { TypeIdString = "MyObjectBuilder_" + type, SubtypeName = subtype };

    /// <summary>
    /// Fills in id, display name (the subtype) and mass, registers the definition and returns the
    /// same instance, so a derived definition can later be cast back, as RefineryBlock is.
    /// </summary>
    static MyCubeBlockDefinition Block(MyCubeBlockDefinition definition, string type, string subtype, float mass)
    {
        definition.Id = Id(type, subtype);
        definition.DisplayNameText = subtype;
        definition.Mass = mass;
        MyDefinitionManager.Static.Add(definition);
        return definition;
    }

    static MyCubeGrid Grid(string name, Vector3D position, bool isStatic = false)
    {
        // Forward is Vector3D.Forward (-Z) and up is +Y; static grids are used for the base.
        var grid = new MyCubeGrid(MyCubeSize.Large, isStatic) { DisplayName = name, WorldMatrix = MatrixD.CreateWorld(position, Vector3D.Forward, Vector3D.Up) };
        MyEntities.Add(grid);
        return grid;
    }

    static T Place<T>(MyCubeGrid grid, MyCubeBlockDefinition definition, int x, int y, int z, string name, long owner, Dir forward = Dir.Forward, Dir up = Dir.Up) where T : MyCubeBlock, new()
    {
        // Both DisplayName and, for terminal blocks, CustomName take the name, so it shows
        // wherever a block is looked up by either.
        var block = new T { DisplayName = name };
        if (block is Sandbox.Game.Entities.Cube.MyTerminalBlock terminal) terminal.CustomName = name;
        // The new block object is handed to the grid, so the caller can keep using the returned
        // reference after placement.
        grid.AddBlock(definition, new Vector3I(x, y, z), block, new MyBlockOrientation(forward, up), owner);
        return block;
    }

    /// <summary>
    /// Passes no block object, so armor cells are added without an instance the caller keeps.
    /// </summary>
    static void Armor(MyCubeGrid grid, int x, int y, int z, long owner) => grid.AddBlock(ArmorBlock, new Vector3I(x, y, z), null, new MyBlockOrientation(Dir.Forward, Dir.Up), owner);

    /// <summary>
    /// Sets stored and maximum power to 3, a full charge, and returns the battery so the call can
    /// be nested in Place.
    /// </summary>
    static MyBatteryBlock Charged(MyBatteryBlock battery) { battery.MaxStoredPower = battery.CurrentStoredPower = 3; return battery; }
}
