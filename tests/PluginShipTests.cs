/*
 * Runs the torpedo plugin against a built game world and checks its answers. ShipWorld resets the
 * static entity list and session, places the player's character, and offers helpers that register
 * block definitions and build grids. Start initializes the plugin, and Run updates it about every
 * 16 ms, reading the snapshot file on every sixth update until a condition holds or 8 s pass.
 * Commands travel as files in the data folder, as the viewer sends them, and answers come back in
 * the snapshot's autopilot, printer and scanner sections, matched by the command's id. Fly does
 * the same for the host world's miner, and the rules class checks the static fleet, docking,
 * printer, supply and voxel functions on small numbers.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using LorriTor;
using Microsoft.CSharp;
using Sandbox.Definitions;
using Sandbox.Engine.Voxels;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.GameSystems;
using Sandbox.Game.Weapons;
using Sandbox.Game.World;
using SpaceEngineers.Game.Entities.Blocks;
using VRage.Game;
using VRage.ObjectBuilders;
using VRage.Voxels;
using VRageMath;
using Xunit;
using static Tests.ShipWorld;
using Dir = VRageMath.Base6Directions.Direction;
using Dock = LorriTor.DockingGeometry;
using Fleet = LorriTor.FleetGeometry;
using Supply = LorriTor.WeldingSupplyRules;
using Voxels = LorriTor.VoxelAnalysis;
using static LorriTor.AutopilotMode;
using static LorriTor.PrinterRules;

namespace Tests;

// A world in the game stand-in as a host builds it: a fresh session, the player on foot, data
// folders in a temp folder; TorpedoControl.Plugin updated at about 60 Hz.
sealed class ShipWorld : IDisposable
{
    /// <summary>
    /// Field initializers run in order before the constructor, so the data folder is redirected
    /// before the plugin on the next line is created.
    /// </summary>
    readonly DataFolder data = new();
    /// <summary>
    /// Created here, but initialized only by Start.
    /// </summary>
    public readonly TorpedoControl.Plugin Plugin = new();
    /// <summary>
    /// Identity 7 owns every block that Put places.
    /// </summary>
    public readonly MyIdentity Me = new(7, "Лорри");
    public readonly MyCharacter Character;
    /// <summary>
    /// Stays empty until Start copies the session from the first snapshot; Send stamps each command
    /// with it.
    /// </summary>
    public string Session = "";
    /// <summary>
    /// Forward and up are perpendicular, as a block orientation needs; Put falls back to it when no
    /// facing is given.
    /// </summary>
    public static readonly MyBlockOrientation Straight = new(Dir.Forward, Dir.Up);
    public ShipWorld()
    {
        // Entities and the session are static, so whatever an earlier test left behind is cleared
        // before the new session is set.
        MyEntities.CloseAll();
        var session = MySession.Static = new MySession { Name = "Мир" };
        var player = new MyPlayer(Me);
        session.Players.Add(player); session.LocalHumanPlayer = player;
        // The character becomes the controlled entity; the jump test later checks that control
        // comes back to it.
        MyEntities.Add(Character = new MyCharacter(Me)); player.Controller.ControlledEntity = Character;
    }
    public void Dispose()
    {
        // The plugin goes first, then the entities; the session, camera and jump countdown go back
        // to their starting values because tests change them; the data folder goes last and
        // restores the environment.
        Plugin.Dispose(); MyEntities.CloseAll();
        MySession.Static = null; MySector.MainCamera = null; MyGridJumpDriveSystem.Countdown = TimeSpan.FromSeconds(10);
        data.Dispose();
    }

    /// <summary>
    /// Prefixes the type, so "Thrust" becomes a MyObjectBuilder_Thrust id.
    /// </summary>
    public static MyDefinitionId Id(string type, string subtype) => new SerializableDefinitionId { TypeIdString = "MyObjectBuilder_" + type, SubtypeName = subtype };
    /// <summary>
    /// Registers the definition in the shared MyDefinitionManager and returns it for further setup,
    /// such as a force magnitude or components.
    /// </summary>
    public static T Def<T>(string type, string subtype, string? name = null) where T : MyDefinitionBase, new()
    {
        var definition = new T { Id = Id(type, subtype), DisplayNameText = name };
        MyDefinitionManager.Static.Add(definition);
        return definition;
    }
    public static MyCubeBlockDefinition Block(string type, string subtype = "Large") => Def<MyCubeBlockDefinition>(type, subtype);
    /// <summary>
    /// A large grid facing forward with up up; it is not added to MyEntities, so callers add it
    /// after placing blocks, as Ship does.
    /// </summary>
    public static MyCubeGrid Grid(string name, Vector3D at, bool station = false) =>
        new(MyCubeSize.Large, station) { DisplayName = name, WorldMatrix = MatrixD.CreateWorld(at, Vector3D.Forward, Vector3D.Up) };
    /// <summary>
    /// A null block places the definition without a fat block, as the armor cubes are placed.
    /// </summary>
    public MySlimBlock Put(MyCubeGrid grid, MyCubeBlockDefinition definition, Vector3I at, MyCubeBlock? block = null, MyBlockOrientation? facing = null) =>
        grid.AddBlock(definition, at, block, facing ?? Straight, Me.IdentityId);

    // A remote, a gyro, a battery, a thruster along each axis, then the extra blocks.
    public MyCubeGrid Ship(string name, Vector3D at, params (MyCubeBlockDefinition, MyCubeBlock)[] extra)
    {
        var grid = Grid(name, at);
        // All six thrusters share this definition with a force magnitude of 4e6.
        var thrust = Def<MyThrustDefinition>("Thrust", "LargeBlockLargeThrust"); thrust.ForceMagnitude = 4e6f;
        Put(grid, Block("RemoteControl"), new(0, 0, 0), new MyRemoteControl());
        Put(grid, Block("Gyro"), new(1, 0, 0), new MyGyro());
        Put(grid, Block("BatteryBlock"), new(-1, 0, 0), new MyBatteryBlock { CurrentStoredPower = 3, MaxStoredPower = 3 });
        var axes = new[] { Dir.Forward, Dir.Backward, Dir.Left, Dir.Right, Dir.Up, Dir.Down };
        // Thrusters stack at y = 1…6. The first four face the horizontal axes with up Up; the last
        // two face up and down, so they take Forward as their up, because an orientation's two
        // directions must differ.
        for (int i = 0; i < 6; i++) Put(grid, thrust, new(0, 1 + i, 0), new MyThrust(), new(axes[i], i < 4 ? Dir.Up : Dir.Forward));
        // Extra blocks line up at x = 2 and z = 0, −1, −2 and so on.
        for (int i = 0; i < extra.Length; i++) Put(grid, extra[i].Item1, new(2, 0, -i), extra[i].Item2);
        MyEntities.Add(grid);
        return grid;
    }
    /// <summary>
    /// Single throws unless the grid has exactly one remote control.
    /// </summary>
    public static MyRemoteControl Remote(MyCubeGrid grid) => All<MyRemoteControl>(grid).Single();
    static IEnumerable<T> All<T>(MyCubeGrid grid) => grid.GetFatBlocks().OfType<T>();
    /// <summary>
    /// Driven needs at least one thrust override and every gyro overridden; Released needs every
    /// override cleared, so a half-released ship is neither.
    /// </summary>
    public static bool Driven(MyCubeGrid grid) => All<MyThrust>(grid).Any(t => t.ThrustOverride > 0) && All<MyGyro>(grid).All(g => g.GyroOverride);
    public static bool Released(MyCubeGrid grid) => All<MyThrust>(grid).All(t => t.ThrustOverride == 0) && All<MyGyro>(grid).All(g => !g.GyroOverride);

    public Snapshot Start(Func<Snapshot, bool>? until = null, Action? frame = null)
    {
        // Init gets null; the run then waits for the first snapshot that has an autopilot session,
        // and for until if one is given.
        Plugin.Init(null!);
        var snapshot = Run(s => s.Autopilot.Session != "" && (until?.Invoke(s) ?? true), frame);
        Session = snapshot.Autopilot.Session;
        return snapshot;
    }

    public Snapshot Run(Func<Snapshot, bool> until, Action? frame = null)
    {
        // A fixed 8 s deadline. On timeout, the last snapshot read is returned, or an empty one,
        // and the caller's asserts fail.
        var end = DateTime.UtcNow.AddSeconds(8);
        Snapshot last = new();
        for (int n = 0; DateTime.UtcNow < end; n++)
        {
            Plugin.Update(); frame?.Invoke();
            Thread.Sleep(16);
            // The file is read only on every sixth update, about ten reads a second, starting with
            // update 0.
            if (n % 6 != 0) continue;
            // A read that throws either of these exceptions is skipped, and the loop goes on to
            // the next read.
            try { last = Files.Read<Snapshot>(Files.SnapshotPath); } catch (IOException) { continue; } catch (InvalidOperationException) { continue; }
            if (until(last)) break;
        }
        return last;
    }

    // Writes autopilot.xml as the viewer does and waits for the status that answers it.
    public AutopilotStatus Send(AutopilotCommand command, Func<Snapshot, bool>? until = null)
    {
        // The backend and session are always overwritten with the plugin backend and the current
        // session.
        command.Session = Session; command.Backend = FlightBackend.Plugin;
        Files.Write(Files.AutopilotPath, command);
        // Besides the echoed command id, the snapshot must be stamped more than 0.2 s after the
        // command, so a snapshot from the same moment is not taken as the answer.
        return Run(s => s.Autopilot.CommandId == command.Id && s.Utc > command.Utc.AddSeconds(.2) && (until?.Invoke(s) ?? true)).Autopilot;
    }
}

public class PluginShipJobTests
{
    [Fact]
    public void AutopilotFileFliesFormationAttacksSingleShipsJumpsAndStops()
    {
        using var w = new ShipWorld();
        // The leader sits at the origin and the wing 300 m along x, both with a jump drive.
        var lead = w.Ship("Ведущий", Vector3D.Zero, (Block("JumpDrive"), new MyJumpDrive()));
        var connector = new MyShipConnector();
        var wing = w.Ship("Ведомый", new(300, 0, 0), (Block("JumpDrive"), new MyJumpDrive()), (Block("ShipConnector"), connector));
        // The enemy is 3 km ahead, since the grids face −z.
        var enemy = w.Ship("Враг", new(0, 0, -3000));
        // The station stands 2.5 m ahead of the wing's connector, with its own connector turned
        // back toward it, so Connect can join the two later.
        var station = Grid("База", connector.WorldMatrix.Translation + new Vector3D(0, 0, -2.5), station: true);
        w.Put(station, Block("ShipConnector"), Vector3I.Zero, new MyShipConnector { CustomName = "Порт" }, new(Dir.Backward, Dir.Up));
        MyEntities.Add(station);
        w.Start();
        long leadRemote = Remote(lead).EntityId, wingRemote = Remote(wing).EntityId;

        // Formation comes first; the state reports 0 of 1 ships in place while the wing is under
        // override.
        var a = w.Send(new() { Mode = Formation, RemoteControllerId = leadRemote, FleetMembers = [wingRemote] }, x => x.Autopilot.State.StartsWith("Боевое построение"));
        Assert.Equal("FormationStarted", a.FleetActionKind);
        Assert.StartsWith("Боевое построение • Ведущий: Ведущий • В строю: 0 / 1", a.State);
        Assert.True(Driven(wing));
        // The viewer publishes the radar target too.
        Files.Write(Files.FleetAttackTargetPath, new FleetAttackTarget { Session = w.Session, TargetId = enemy.EntityId });
        // The attack names the wing and the enemy, and the status lists the wing as attacking and
        // the enemy as the fleet target.
        a = w.Send(new() { Mode = Formation, RemoteControllerId = leadRemote, FleetMembers = [wingRemote], AttackRemoteId = wingRemote, AttackTargetId = enemy.EntityId });
        Assert.Equal(("AttackOn", wingRemote, enemy.EntityId), (a.FleetActionKind, a.AttackingRemotes.Single(), a.FleetAttackTargetId));
        // Stop without a remote ends the formation and clears the wing's overrides.
        a = w.Send(new() { Mode = Stop });
        Assert.Equal(("Остановлен пользователем", false, true), (a.State, a.Active, Released(wing)));

        // A single-ship flight to (300, 500, 0); the target text uses comma decimals.
        a = w.Send(new() { Mode = Coordinates, RemoteControllerId = leadRemote, X = 300, Y = 500 });
        Assert.Equal((true, "Координаты 300,0; 500,0; 0,0"), (a.Active, a.Target));
        Assert.Contains(lead.GetFatBlocks().OfType<MyThrust>(), t => t.ThrustOverride > 0);
        // Stopping the leader leaves its dampeners on and every override cleared.
        a = w.Send(new() { Mode = Stop, RemoteControllerId = leadRemote });
        Assert.Equal(("Автопилот отключён; гасители включены", true, true), (a.State, Remote(lead).DampenersOverride, Released(lead)));
        connector.Connect();
        // With the wing's connector joined, recording a dock saves the station and connector names
        // as "grid / block".
        a = w.Send(new() { Mode = RecordDock, RemoteControllerId = wingRemote });
        Assert.Equal((true, "База / Порт"), (a.DockSaved, a.DockName));
        connector.Disconnect();

        // Each group takes its remote, counts down, jumps and gives control back.
        MyGridJumpDriveSystem.Countdown = TimeSpan.FromSeconds(.3);
        // The 0.3 s countdown keeps the wait short, and the wait ends when the autopilot turns
        // inactive.
        a = w.Send(new() { Mode = GroupJump, RemoteControllerId = leadRemote, FleetMembers = [wingRemote], X = 100000 }, x => !x.Autopilot.Active);
        Assert.Equal("Удалённый прыжок всей группы завершён", a.State);
        // Both grids move 100000 m along x, so the wing keeps its 300 m offset.
        Assert.Equal((100000d, 100300d), (lead.WorldMatrix.Translation.X, wing.WorldMatrix.Translation.X));
        Assert.Same(w.Character, MySession.Static!.ControlledEntity);
    }

    [Fact]
    public void PrinterCommandsAndTheSupplyCheckAnswerInThePrinterStatus()
    {
        using var w = new ShipWorld();
        var plate = Def<MyComponentDefinition>("Component", "SteelPlate", "Пластина");
        // Each armor block needs 25 plates.
        var armor = Block("CubeBlock"); armor.Components = [new() { Definition = plate, Count = 25 }];
        var projector = new MyProjectorBase { CustomName = "Проектор" };
        var tug = w.Ship("Буксир", new(0, 0, 200), (Block("Projector"), projector));
        // Four armor blocks in a row, 5 m ahead of the projector, need 4 × 25 = 100 plates, while
        // the cargo holds 40.
        var plan = Grid("Чертёж", projector.WorldMatrix.Translation + new Vector3D(0, 0, -5));
        for (int z = 0; z < 4; z++) plan.AddBlock(armor, new(0, 0, -z), null, Straight);
        projector.ProjectedGrid = plan;
        // The P3D wall: 19 × 12 welders 5 m apart, the named reference in a corner.
        var wall = Grid("Стенка", Vector3D.Zero, station: true);
        var welder = Block("ShipWelder");
        // Welders sit 2 cells apart; only row 0, column 0 gets the reference name, and 19 × 12
        // gives the 228 welders counted later.
        for (int row = 0; row < 12; row++) for (int column = 0; column < 19; column++)
            w.Put(wall, welder, new(-2 * column, 2 * row, 0), new MyShipWelder { CustomName = row + column == 0 ? "[P3D] WELD 001" : "" });
        var cargo = new MyCargoContainer();
        w.Put(wall, Block("CargoContainer"), new(0, -2, 0), cargo);
        cargo.GetInventory()!.AddItems(40, plate.Id);
        MyEntities.Add(wall);
        var s = w.Start(x => x.Printer.Walls.Count > 0);
        var reference = s.Printer.Walls.Single();
        // Names are reported as "grid / block".
        Assert.Equal(("Стенка / [P3D] WELD 001", "Буксир / Проектор"), (reference.Name, s.Printer.Projectors.Single().Name));

        // The supply request ties the projector to the wall, so the status can compare the 100
        // plates needed with the 40 in stock.
        Files.Write(Files.PrinterSupplyPath, new PrinterSupplyRequest { Session = w.Session, ProjectorId = projector.EntityId, WallId = reference.Id });
        // Each command gets a fresh id, and the wait needs the printer status to echo it.
        PrinterStatus Print(PrinterAction action, Func<Snapshot, bool> until)
        {
            var c = new PrinterCommand { Session = w.Session, Action = action, RemoteId = Remote(tug).EntityId, ProjectorId = projector.EntityId, WallId = reference.Id };
            Files.Write(Files.PrinterPath, c);
            return w.Run(x => x.Printer.CommandId == c.Id && until(x)).Printer;
        }
        // A check before any alignment is refused.
        var p = Print(PrinterAction.Check, x => x.Printer.State.Contains("Выровнять"));
        Assert.Equal("Принтер: Сначала выполните «Выровнять» или «Запомнить ноль»", p.State);
        // Align drives the tug toward the wall; the wait also needs the supply list to be filled.
        p = Print(PrinterAction.Align, x => x.Printer.Active && x.Printer.Supply.Components.Count > 0);
        Assert.Equal(("APPROACH", 228, true), (p.Stage, p.WallWelders, Driven(tug)));
        var stock = p.Supply.Components.Single();
        // 100 needed against 40 available, so components are short.
        Assert.Equal(("Компонентов не хватает", "Пластина", 100d, 40d), (p.Supply.State, stock.Name, stock.Needed, stock.Available));
        p = Print(PrinterAction.Stop, x => !x.Printer.Active);
        Assert.Equal(("Принтер остановлен пользователем", true), (p.State, Released(tug)));
        // The tug needs working thrust along each axis.
        tug.GetFatBlocks().OfType<MyThrust>().First().Enabled = false;
        // With one thruster off, one axis lacks thrust, so Align is refused and the printer stays
        // inactive.
        p = Print(PrinterAction.Align, x => !x.Printer.Inspecting);
        Assert.Equal(("Принтер: Недостаточно рабочей тяги по одной из 6 осей с текущей массой", false), (p.State, p.Active));
    }

    [Fact]
    public void ScannersFillTheSnapshotAndSettingsChangesTakeEffect()
    {
        using var w = new ShipWorld();
        var plate = Def<MyComponentDefinition>("Component", "SteelPlate", "Пластина");
        var armor = Block("CubeBlock"); armor.Components = [new() { Definition = plate, Count = 25 }];
        var station = Grid("База", new(0, 0, -20), station: true);
        var cargo = new MyCargoContainer { CustomName = "Склад" };
        w.Put(station, Block("CargoContainer"), Vector3I.Zero, cargo);
        var stock = cargo.GetInventory()!;
        // Components, ore and ingots share one cargo; the base stock later lists only the ore and
        // the ingot.
        stock.AddItems(40, Id("Component", "Tech2x")); stock.AddItems(30, plate.Id); stock.AddItems(1000, Id("Ore", "Iron")); stock.AddItems(500, Id("Ingot", "Iron"));
        // A damaged armor block for the hand welder to find.
        var damaged = w.Put(station, armor, new(0, 0, 5)); damaged.Integrity = 30;
        var turret = new MyLargeTurretBase { CustomName = "Турель" };
        w.Put(station, Block("LargeMissileTurret"), new(-1, 0, 0), turret);
        var missile = Id("AmmoMagazine", "Missile200mm");
        turret.GunBase.AmmoMagazines.Add(missile);
        MyEntities.Add(station);
        var backpack = w.Character.GetInventory()!; backpack.AddItems(20, missile);
        // The hand welder's definition doubles its reach.
        var hand = Def<MyEngineerToolBaseDefinition>("Welder", "Welder"); hand.PhysicalItemId = Id("PhysicalGunObject", "WelderItem"); hand.DistanceMultiplier = 2;
        w.Character.CurrentWeapon = new MyWelder { PhysicalItemDefinition = new() { Id = hand.PhysicalItemId } };
        Def<MyVoxelMaterialDefinition>("VoxelMaterialDefinition", "Stone").MinedOre = "Stone";
        var iron = Def<MyVoxelMaterialDefinition>("VoxelMaterialDefinition", "Iron_01"); iron.MinedOre = "Iron"; iron.Index = 1;
        var storage = new MyOctreeStorage(new(64, 64, 64));
        // A 32-voxel cube with full content, stone where x < 32 and iron above: the iron half is
        // 16 × 32 × 32 = 16384 voxels, the 16384 m³ expected later.
        for (int x = 16; x < 48; x++) for (int y = 16; y < 48; y++) for (int z = 16; z < 48; z++) storage.SetVoxel(new(x, y, z), 255, (byte)(x < 32 ? 0 : 1));
        // The asteroid stands 300 m up from the origin.
        MyEntities.Add(new MyVoxelMap(storage, "Астероид") { WorldMatrix = MatrixD.CreateWorld(new(0, 300, 0), Vector3D.Forward, Vector3D.Up) });
        MySector.MainCamera = new();
        // Turns on resource scans, highlighting of cargo containers, area welding with its
        // automatic and supply modes, and turret refills.
        Files.Write(Files.SettingsPath, new Settings { RadiusMeters = 1000, ScanLod = 0, ShowResources = true, HighlightBlocks = true, HighlightTypes = ["MyObjectBuilder_CargoContainer"],
            AreaWelding = true, AutoAreaWelding = true, AreaWeldSupply = true, RefillTurrets = true });
        // The HUD is drawn on every update through the frame action.
        var hud = new Sandbox.Game.Gui.MyGuiScreenHudSpace();
        // Waits for a complete ore scan, a base, inventory groups, a complete ship inventory, and
        // plates arriving in the backpack.
        var s = w.Start(x => x.Ores.Any(o => o.Complete) && x.Bases.Count > 0 && x.InventoryGroups.Count > 0 && x.Ships.Any(i => i.Complete) && backpack.GetItemAmount(plate.Id) > 0, () => hud.Draw());

        Assert.Equal(40, s.Ships.Single(x => x.Name == "База").Inventory.Tech2x);
        Assert.Equal(["Склад", "Турель"], s.InventoryGroups.Single().Inventories.Select(i => i.Name));
        Assert.Equal(["MyObjectBuilder_Ingot/Iron 500", "MyObjectBuilder_Ore/Iron 1000"], s.Bases.Single().Stock.Select(r => $"{r.Id} {r.Amount}"));
        // One loaded asteroid with iron as its only ore.
        Assert.Equal(("Iron", 16384d, 1), (s.Ores.Single().Ore, s.Ores.Single().VolumeM3, s.LoadedAsteroids));
        Assert.NotEmpty(s.ResourceMarkers);
        Assert.Equal(("Подсветка: 1 ближайших блоков • радиус 2 км", "ESP включён"), (s.BlockHighlightStatus, s.EspStatus));
        // The welder aims at the damaged block and fires; the 17 missing plates come to the backpack.
        Assert.StartsWith("Сварка по области: максимум 12,0 м • недоварено в радиусе: 1 • автосварка", s.AreaWeldingStatus);
        // The held welder targets the damaged block.
        Assert.Same(damaged, w.Character.CurrentWeapon.GetTargetBlock());
        Assert.Equal((true, 17), (w.Character.IsShooting(MyShootActionEnum.PrimaryAction), (int)backpack.GetItemAmount(plate.Id)));
        // At least 10 of the backpack's 20 missiles moved into the turret.
        Assert.True(turret.GetInventory()!.GetItemAmount(missile) >= 10);

        var changed = DateTime.UtcNow;
        // Every other setting falls back to its default, and at 100 m the asteroid 300 m away is
        // out of range.
        Files.Write(Files.SettingsPath, new Settings { RadiusMeters = 100 });
        s = w.Run(x => x.LoadedAsteroids == 0 && x.BlockHighlightStatus == "Подсветка выключена" && x.AreaWeldingStatus.StartsWith("Сварка по области выключена"), () => hud.Draw());
        Assert.Equal((0, "Подсветка выключена", false), (s.LoadedAsteroids, s.BlockHighlightStatus, w.Character.IsShooting(MyShootActionEnum.PrimaryAction)));
        // The new settings take effect within 4.5 s of the write.
        Assert.InRange((DateTime.UtcNow - changed).TotalSeconds, 0, 4.5);
    }

    [Fact]
    public void ThePrinterScriptTakesTheMovePacketThePluginSends()
    {
        using var w = new ShipWorld();
        var projector = new MyProjectorBase();
        var program = new MyProgrammableBlock();
        var tug = w.Ship("Буксир", new(0, 0, 200), (Block("Projector"), projector), (Block("MyProgrammableBlock"), program));
        projector.ProjectedGrid = Grid("Чертёж", projector.WorldMatrix.Translation + new Vector3D(0, 0, -5));
        projector.ProjectedGrid.AddBlock(Block("CubeBlock"), Vector3I.Zero, null, Straight);
        var wall = Grid("Стенка", Vector3D.Zero, station: true);
        for (int row = 0; row < 12; row++) for (int column = 0; column < 19; column++)
            w.Put(wall, Block("ShipWelder"), new(-2 * column, 2 * row, 0), new MyShipWelder { CustomName = row + column == 0 ? "[P3D] WELD 001" : "" });
        MyEntities.Add(wall);
        var s = w.Start(x => x.Printer.Walls.Count > 0);
        // With the programmable-block backend, moves go to the program as run arguments.
        Files.Write(Files.PrinterPath, new PrinterCommand { Session = w.Session, Action = PrinterAction.Align, Backend = PrinterBackend.ProgrammableBlock, ProgramId = program.EntityId,
            RemoteId = Remote(tug).EntityId, ProjectorId = projector.EntityId, WallId = s.Printer.Walls.Single().Id });
        w.Run(_ => program.RunArguments.Any(a => a.StartsWith("OSPR1|MOVE|")));
        var packet = program.RunArguments.First(a => a.StartsWith("OSPR1|MOVE|")).Split('|');
        // The script as the desktop's «Скрипт» button copies it: its MOVE branch needs and reads exactly the fields sent.
        using var text = new StreamReader(typeof(PrinterView).Assembly.GetManifestResourceStream("LorriTor.PrinterController.txt")!);
        // Captures the minimum field count and the body of the MOVE branch; [^}]* stops at the
        // first closing brace, so the branch body must contain no inner braces.
        var move = Regex.Match(text.ReadToEnd(), @"p\.Length >= (\d+) && p\[0\] == ""OSPR1"" && p\[1\] == ""MOVE""\)\s*\{([^}]*)\}");
        // The highest field index the branch reads.
        var read = Regex.Matches(move.Groups[2].Value, @"p\[(\d+)\]").Cast<Match>().Max(m => int.Parse(m.Groups[1].Value));
        // 13 fields are sent, the script requires at least 13 and reads up to p[12], so the packet
        // and the script agree.
        Assert.Equal((13, 13, 12), (packet.Length, int.Parse(move.Groups[1].Value), read));
    }

    [Fact]
    public void TheRailgunScriptLeadsTheShotAsTheBuiltInAimWithItsSpeedCap()
    {
        using var text = new StreamReader(typeof(RailgunAimMath).Assembly.GetManifestResourceStream("LorriTor.RailgunAim.txt")!);
        var script = text.ReadToEnd();
        // RailgunAimProgram sends the ammo's speed, speed cap and range as fields 11, 12 and 13.
        Assert.Contains("speed = N(p[11]); cap = N(p[12]); range = N(p[13]);", script);
        // Cuts the text from Lead up to Reply so that it compiles on its own.
        int from = script.IndexOf("bool Lead("), to = script.IndexOf("void Reply(");
        // The wrapping class supplies velocity (100, 0, 0) and 2000 for speed, cap and range, the
        // same values passed to RailgunAimMath.Aim below.
        var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(["System.dll", typeof(Vector3D).Assembly.Location]),
            "using System; using VRageMath; public class Aim { public Vector3D velocity = new Vector3D(100, 0, 0); public double speed = 2000, cap = 2000, range = 2000; public "
            + script.Substring(from, to - from) + "}");
        var aim = compiled.CompiledAssembly.CreateInstance("Aim")!;
        // Closing at 100 m/s on a target crossing at 100 m/s, a shot leaving at 2000 m/s relative to the ship would pass the 2000 m/s cap.
        object?[] lead = [Vector3D.Zero, new Vector3D(0, 0, -100), new Vector3D(0, 0, -1000), null];
        // Reflection writes Lead's out value back into lead[3].
        Assert.True((bool)aim.GetType().GetMethod("Lead")!.Invoke(aim, lead)!);
        Assert.True(RailgunAimMath.Aim(Vector3D.Zero, new(0, 0, -100), new(0, 0, -1000), new(100, 0, 0), 2000, 2000, 2000, out var direction, out _));
        // The two aim directions match to 9 decimal places.
        Assert.Equal(0, Vector3D.Distance(direction, (Vector3D)lead[3]!), 9);
    }

    [Fact]
    public void AFlightAroundAnObstacleGoesOnFromAWaypointDroppedShortOfIt()
    {
        using var w = new ShipWorld();
        // The ship starts at (26, 0, −23) and flies to (71, 0, 5).
        var ship = w.Ship("Корабль", new(26, 0, -23));
        // The route passes beside «А»; the leg on from that waypoint just clears «Б»'s box, the leg from 4 m short of it crosses it.
        foreach (var (name, at) in new[] { ("А", Vector3D.Zero), ("Б", new Vector3D(55, -8, -21)) })
        { var grid = Grid(name, at, station: true); w.Put(grid, Block("CubeBlock"), Vector3I.Zero); MyEntities.Add(grid); }
        w.Start();
        var command = new AutopilotCommand { Mode = Coordinates, Session = w.Session, Backend = FlightBackend.Plugin, RemoteControllerId = Remote(ship).EntityId, X = 71, Z = 5, Speed = 10 };
        Files.Write(Files.AutopilotPath, command);
        // Eight engine steps an update, so the flight takes an eighth of its time.
        var a = w.Run(x => x.Autopilot.CommandId == command.Id && x.Autopilot.State == "Маршрут завершён", () => { for (int i = 0; i < 8; i++) Sandbox.MySandboxGame.Step(1 / 60.0); }).Autopilot;
        // The flight must end within 1.5 m of the target.
        Assert.Equal(("Маршрут завершён", true), (a.State, Vector3D.Distance(Remote(ship).GetPosition(), new(71, 0, 5)) < 1.5));
    }

    [Fact]
    public void AFlightFromAPlanetsSurfaceClimbsOutAndCountsItsAtmosphericThrusterAsLift()
    {
        using var w = new ShipWorld();
        // The surface lies 10 m below the ship.
        MyEntities.Add(new MyPlanet(new MyOctreeStorage(new Vector3I(8)), "Планета", 60000, 1) { WorldMatrix = MatrixD.CreateWorld(new Vector3D(0, -60010, 0), Vector3D.Forward, Vector3D.Up) });
        var ship = w.Ship("Корабль", Vector3D.Zero);
        // Atmospheric thrusters share the thruster type; the subtype names them. This one pushes the nose on, up once the ship
        // has turned to climb, so it carries a good part of the weight.
        var atmospheric = Def<MyThrustDefinition>("Thrust", "LargeBlockLargeAtmosphericThrust"); atmospheric.ForceMagnitude = 4e6f;
        w.Put(ship, atmospheric, new(2, 0, 0), new MyThrust(), new(Dir.Backward, Dir.Up));
        w.Start();
        // The target lies 300 m along x and 200 m up.
        var command = new AutopilotCommand { Mode = Coordinates, Session = w.Session, Backend = FlightBackend.Plugin, RemoteControllerId = Remote(ship).EntityId, X = 300, Y = 200 };
        Files.Write(Files.AutopilotPath, command);
        // One engine step an update, as in the game, so the first in-flight terrain checks still find the ship at the surface.
        var a = w.Run(x => x.Autopilot.CommandId == command.Id && x.Autopilot.AtmosphericLift > x.Autopilot.Weight / 4 && ship.WorldMatrix.Translation.Y > 40, () => Sandbox.MySandboxGame.Step(1 / 60.0)).Autopilot;
        // The text before the first '•' is the flight state, and one atmospheric thruster is
        // counted.
        Assert.Equal((true, "Полёт к координатам", 1, true), (a.Active, a.State.Split('•')[0].Trim(), a.AtmosphericInstalled, a.AtmosphericLift > a.Weight / 4));
        Assert.True(ship.WorldMatrix.Translation.Y > 40);
    }

    // Sends a flight of the host world's miner and runs it, eight engine steps an update, until its status starts with state, for at most 30 s.
    // A snapshot may be written while a flight restarts, showing it stopped for a moment, so a stop does not end the wait.
    static AutopilotStatus Fly(PluginHost host, AutopilotCommand command, string state)
    {
        // Holds the last snapshot read; a failed read keeps the one before.
        Snapshot s = new();
        bool Read(Func<Snapshot, bool> until) { try { s = Files.Read<Snapshot>(Files.SnapshotPath); } catch (IOException) { } catch (InvalidOperationException) { } return until(s); }
        // First waits for a session to copy into the command.
        host.Run(() => Read(x => x.Autopilot.Session != ""));
        command.Session = s.Autopilot.Session; command.Backend = FlightBackend.Plugin;
        // The miner's only remote control; Single throws on any other count.
        command.RemoteControllerId = host.World.Miner.GetFatBlocks().OfType<MyRemoteControl>().Single().EntityId;
        Files.Write(Files.AutopilotPath, command);
        host.Run(() =>
        {
            // Seven engine steps on each call.
            for (int i = 0; i < 7; i++) Sandbox.MySandboxGame.Step(1 / 60.0);
            return Read(x => x.Autopilot.CommandId == command.Id && x.Autopilot.State.StartsWith(state));
        }, 30);
        return s.Autopilot;
    }

    [Fact]
    public void MiningLeavesTheHostWorldsBaseForTheAsteroid()
    {
        using var host = new PluginHost();
        // Out of the dock's corridor and on to the asteroid's ore.
        var a = Fly(host, new() { Mode = Mining, AsteroidId = host.World.Asteroid.EntityId, AllowUncoveredMining = true }, "Автобурение");
        // The state text before ':' must be the drilling state, and the autopilot stays active.
        Assert.Equal(("Автобурение", true), (a.State.Split(':')[0], a.Active));
    }

    [Fact]
    public void TheMinerFlownOutOfTheHostWorldsDockDocksAgainAtTheBase()
    {
        using var host = new PluginHost();
        // Recording the dock first gives the later return a base.
        Fly(host, new() { Mode = RecordDock }, "База запомнена");
        Assert.Equal("Маршрут завершён", Fly(host, new() { Mode = Coordinates, X = -20, Z = 120 }, "Маршрут завершён").State);
        // The return ends docked at the recorded base.
        Assert.Equal("Возврат завершён: корабль пристыкован к базе", Fly(host, new() { Mode = ReturnBase }, "Возврат завершён").State);
    }
}

public class PluginShipRulesTests
{
    [Fact]
    public void FleetSlotsAlternateSidesFarthestShipsTakeFarthestSlotsAndSeparationTakesTheShortWayOut()
    {
        // Line slots alternate sides at growing distance: −10, +10 and −20 for a spacing of 10.
        Assert.Equal([new(-10, 0, 0), new(10, 0, 0), new(-20, 0, 0)], Enumerable.Range(0, 3).Select(i => Fleet.Slot(i, 3, 10, FleetPattern.Line)));
        // Column slot 2 lies 30 m back on z; wedge slot 3 of 4 lies 20 m out and 20 m back.
        Assert.Equal((new Vector3D(0, 0, 30), new Vector3D(20, 0, 20)), (Fleet.Slot(2, 3, 10, FleetPattern.Column), Fleet.Slot(3, 4, 10, FleetPattern.Wedge)));
        // A ring of 4 at a 10 m spacing needs 40 m of circumference: radius 40/2π + 5.
        Assert.Equal(40 / (2 * Math.PI) + 5, Fleet.Slot(1, 4, 10, FleetPattern.Ring).Z, 9);
        // A slot index equal to the count throws.
        Assert.Throws<ArgumentException>(() => Fleet.Slot(3, 3, 10, FleetPattern.Line));
        // Offsets from a leader at x = 100: the farthest ship takes the far slot, the others the nearest.
        var leader = MatrixD.CreateWorld(new(100, 0, 0), Vector3D.Forward, Vector3D.Up);
        // Seen from the leader at x = 100, the ships sit at +9, −30 and −8; the farthest, at −30,
        // takes −20, and the others the nearest slots, +10 and −10.
        Assert.Equal([new(10, 0, 0), new(-20, 0, 0), new(-10, 0, 0)], Fleet.AssignSlots([new(109, 0, 0), new(70, 0, 0), new(92, 0, 0)], leader, 10, FleetPattern.Line));
        Assert.Empty(Fleet.AssignSlots([], leader, 10, FleetPattern.Ring));
        // The first two boxes overlap and merge; the third stays apart, giving 2 cells.
        var cells = Fleet.OccupiedCells([new(new(6, -2, 11), new(8, 0, 13)), new(new(5, -3, 10), new(7, -1, 12)), new(new(4, 4, 4), new(6, 6, 6))], 5);
        // The merged cell spans both boxes, from (5, −3, 10) to (8, 0, 13).
        Assert.Equal((2, new Vector3D(5, -3, 10), new Vector3D(8, 0, 13)), (cells.Count, cells[0].Min, cells[0].Max));
        var hull = new BoundingBoxD(new(-5, -5, -5), new(5, 5, 5));
        // A start outside the hull needs no exit.
        Assert.Null(Fleet.SeparationExit(new(20, 0, 0), new(100, 0, 0), [hull]));
        // From inside a 10 m hull, heading toward (100, 0, 0), the exit is at x = 5.5, half a
        // metre past the face at 5.
        var exit = Fleet.SeparationExit(Vector3D.Zero, new(100, 0, 0), [hull])!.Value;
        Assert.Equal((5.5, 0, 0), (Math.Round(exit.X, 4), Math.Round(exit.Y, 4), Math.Round(exit.Z, 4)));
        Assert.Equal(new Vector3D(5, 0, 0), Fleet.FollowVelocity(new(10, 0, 0), new(4, 0, 0), 5, 2));
    }

    [Fact]
    public void DockingSpeedsStayWithinBrakingAndTheCorridorRulesHoldTheirLimits()
    {
        // 10 gives 3 and 1 gives 0.3; a far distance stops at 5; zero distance, a zero second
        // argument or NaN give 0.
        Assert.Equal([3, .3, 5, 0, 0, 0], new[] { Dock.DockSpeed(10, 2), Dock.DockSpeed(1, 2), Dock.DockSpeed(1000, 100), Dock.DockSpeed(0, 2), Dock.DockSpeed(5, 0), Dock.DockSpeed(double.NaN, 2) }.Select(v => Math.Round(v, 9)));
        Assert.Equal((0d, 1.5), (Dock.DepartureSpeed(-.5, 10, 2), Dock.DepartureSpeed(4, 10, 2)));
        Assert.Equal((100d, 150d), (Dock.ExitDistance(Vector3D.Zero, new(1, 0, 0), new(new(-50, -50, -50), new(50, 50, 50))), Dock.ExitDistance(Vector3D.Zero, new(0, 0, -1), new(new(-1, -1, -120), new(1, 1, 1)))));
        Assert.Equal(new Vector3D(0, 0, 130), Dock.DepartureApproach(Vector3D.Zero, new(0, 0, 2), new(new(-1, -1, -1), new(1, 1, 1)), 19));
        // A lateral offset of 0.05 is ready for the corridor, while 0.2 is not.
        Assert.Equal((true, false), (Dock.ReadyForCorridor(new(1.5, .05, 0), new(1, 0, 0), new(.1, 0, 0)), Dock.ReadyForCorridor(new(1.5, .2, 0), new(1, 0, 0), Vector3D.Zero)));
        var block = new BoundingBoxD(Vector3D.Zero, new(1, 1, 1));
        // Boxes that only touch at x = 1 do not penetrate, but a 0.03 overlap does.
        Assert.Equal((false, true), (Dock.Penetrates(block, new(new(1, 0, 0), new(2, 1, 1))), Dock.Penetrates(block, new(new(.97, 0, 0), new(2, 1, 1)))));
    }

    [Fact]
    public void PrinterCommandsNeedTheirSessionAndIdsAndLayersWaitOnlyForTheirRows()
    {
        var now = DateTime.UtcNow;
        // A valid command has a matching session, the current time and all three ids set.
        PrinterCommand Command() => new() { Session = "s", Utc = now, RemoteId = 1, ProjectorId = 2, WallId = 3 };
        Assert.True(CommandValid(Command(), "s", now));
        // Each change makes it invalid: another session, a time 10 s old or 11 s ahead, no wall, a
        // feed of 5.1, the programmable-block backend without a program id, or an undefined
        // action.
        foreach (var bad in new Action<PrinterCommand>[] { c => c.Session = "t", c => c.Utc = now.AddSeconds(-10), c => c.Utc = now.AddSeconds(11), c => c.WallId = 0,
            c => c.Feed = 5.1, c => c.Backend = PrinterBackend.ProgrammableBlock, c => c.Action = (PrinterAction)99 })
        { var c = Command(); bad(c); Assert.False(CommandValid(c, "s", now)); }
        // 1 gives 1.5 and 0.1 gives 0.15; a 0.1 third argument caps 1 at √(2 × 0.1 × 0.985); 0.01,
        // a negative value and NaN give 0.
        Assert.Equal([1.5, .15, Math.Round(Math.Sqrt(2 * .1 * .985), 9), 0, 0, 0], new[] { ApproachSpeed(1, 5, 2), ApproachSpeed(.1, 5, 2), ApproachSpeed(1, 5, .1),
            ApproachSpeed(.01, 5, 2), ApproachSpeed(-1, 5, 2), ApproachSpeed(1, 5, double.NaN) }.Select(v => Math.Round(v, 9)));
        // Layer 5 after skipping 2 waits for rows 3, 4 and negative ones; the final pass for all.
        Assert.Equal([true, false, false, true, true, false, true], new[] { -1, 2, 5, 3, 4, 6 }.Select(row => Required(row, 5, 2, false)).Append(Required(9, 5, 2, true)));
        // Only rows 3 and 4 count: both at '1' is ready, while a '2' on row 4 is not.
        Assert.Equal((true, false), (LayersReady([(3, '1'), (4, '1'), (5, '0'), (2, '2')], 5, 2, false), LayersReady([(3, '1'), (4, '2')], 5, 2, false)));
        // A NaN first argument always sends.
        Assert.Equal([true, true, false, true], new[] { ShouldSendThrust(double.NaN, .5, 0, 1), ShouldSendThrust(.5, 0, 0, 1), ShouldSendThrust(.5, .6, 0, .001), ShouldSendThrust(.5, .503, 0, 1) });
    }

    [Fact]
    public void WeldingSupplyAsksOnlyForWholeShortfallsAndWaitsForAUsefulReceipt()
    {
        static Dictionary<string, double> Stock(params (string, double)[] items) => items.ToDictionary(i => i.Item1, i => i.Item2);
        // A lacks only 0.5, not a whole unit. B's −3 stock and E's infinite stock count as none,
        // so 10 and 3 are asked. The −1 need for C and the NaN need for D are dropped.
        var shortages = Supply.Shortages(Stock(("A", 5.5), ("B", 10), ("C", -1), ("D", double.NaN), ("E", 3)), Stock(("A", 5), ("B", -3), ("E", double.PositiveInfinity)));
        Assert.Equal(["B:10", "E:3"], shortages.Select(p => p.Key + ":" + p.Value).OrderBy(x => x));
        // Whole units only: the least of 7.9, 10 and 5.5 rounds down to 5, and a negative or NaN
        // input gives 0.
        Assert.Equal([5d, 0d, 0d], new[] { Supply.TransferAmount(7.9, 10, 5.5), Supply.TransferAmount(-2, 10, 5), Supply.TransferAmount(3, double.NaN, 5) });
        // B rising from 2 to 3 is a useful receipt; a rise from 2 to 2.5, even with 50 of an
        // unneeded X, is not.
        Assert.Equal((true, false), (Supply.ReceivedUseful(shortages, Stock(("B", 2)), Stock(("B", 3))), Supply.ReceivedUseful(shortages, Stock(("B", 2)), Stock(("B", 2.5), ("X", 50)))));
        Assert.Equal([false, false, true, false], new[] { Supply.Ready(true, true, true, true, true), Supply.Ready(true, true, false, false, true), Supply.Ready(true, true, false, true, true), Supply.Ready(false, false, false, false, false) });
    }

    [Fact]
    public void VoxelSumsCountFullVoxelsPerMaterialAndTheChunkWalkCoversTheStorageOnce()
    {
        var storage = new MyOctreeStorage(new(4, 4, 4));
        // Eight full voxels of material 2 fill a 2 × 2 × 2 corner.
        for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++) storage.SetVoxel(new(x, y, z), 255, 2);
        // Material 1 gets one half-full voxel (128) and one full voxel (255).
        storage.SetVoxel(new(3, 0, 0), 128, 1); storage.SetVoxel(new(3, 3, 3), 255, 1);
        var data = new MyStorageData();
        void Read(int lod, Vector3I max) => storage.ReadRange(data, MyStorageDataTypeFlags.ContentAndMaterial, lod, Vector3I.Zero, max);
        Read(0, new(3, 3, 3));
        // units starts at 99 everywhere, so the results show it is overwritten, with units[0]
        // ending at 0.
        double[] amounts = new double[256]; var units = Enumerable.Repeat(99, 256).ToArray();
        Voxels.SumMaterials(data, amounts, null, 0, units);
        // Amounts count full voxels: 8 for material 2 and (128 + 255) / 255 = 383 / 255 for
        // material 1; units holds raw content, 8 × 255.
        Assert.Equal((8, 0, 8 * 255, 0), (Math.Round(amounts[2], 9), Math.Round(amounts[1] - 383 / 255d, 9), units[2], units[0]));
        var include = new bool[256]; include[2] = true;
        // With only material 2 included, material 1's amount stays 0.
        Voxels.SumMaterials(data, amounts, include);
        Assert.Equal((8, 0, true), (Math.Round(amounts[2], 9), amounts[1], Voxels.HasInterestingMaterial(data, include)));
        long found = 0; var best = double.MaxValue; var target = Vector3I.Zero;
        // The storage offset by x = 10 puts the material-2 voxels at x = 10…11; the one nearest
        // (14, 3.5, 3.5) is (11, 1, 1), and found adds up all 8 × 255.
        Assert.True(Voxels.SelectMiningTarget(data, new(4, 4, 4), new(10, 0, 0), new(14, 3.5, 3.5), false, include, ref found, ref best, ref target));
        Assert.Equal((8L * 255, new Vector3I(11, 1, 1)), (found, target));
        // At LOD 1 one full cell stands for 8 voxels.
        Read(1, Vector3I.Zero);
        // One full cell at LOD 1 counts as 8 voxels.
        Voxels.SumMaterials(data, amounts, include, 1);
        Assert.Equal(8, amounts[2], 9);
        // 40 × 21 × 6 voxels make 3 × 2 × 1 chunks.
        var last = new Vector3I(39, 20, 5); var cursor = Vector3I.Zero; var ends = new List<Vector3I>();
        while (cursor.Z <= last.Z) { ends.Add(Voxels.End(cursor, last)); cursor = Voxels.Next(cursor, Vector3I.Zero, last); }
        // Chunks end every 16 voxels, x first: x ends at 15, 31 and 39, y at 15 and 20, and z at
        // 5.
        Assert.Equal([new(15, 15, 5), new(31, 15, 5), new(39, 15, 5), new(15, 20, 5), new(31, 20, 5), new(39, 20, 5)], ends);
        // Voxel 0 of a 32-wide storage centred at x = 1000 lies 16 below the centre on each axis.
        Assert.Equal(new Vector3D(984, -16, -16), Voxels.WorldPoint(Vector3I.Zero, new(15, 15, 15), Vector3I.Zero, new(32, 32, 32), MatrixD.CreateWorld(new(1000, 0, 0), Vector3D.Forward, Vector3D.Up), 1));
    }
}
