/*
 * Records a ship's pose while it is docked by exactly one connector to a static base, saves it as
 * a per-ship profile file, and later reloads and rechecks that profile to start an automatic
 * return and dock. RecordDock writes the profile and caches it in rememberedDock.
 * UpdateDockSummary rereads the same file for the status panel when the grid changes or two
 * seconds pass. BeginDocking loads the profile through LoadMiningDock, then either goes straight
 * to the Connect stage or flies to the approach point. ResolveDockBase rechecks the base connector
 * and indexes nearby base blocks into 5-unit cells, which DockNearby then queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Sandbox;
using Sandbox.Common.ObjectBuilders;
using Sandbox.Definitions;
using Sandbox.Engine;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Gui;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.Screens;
using Sandbox.Game.Screens.Helpers;
using Sandbox.Game.Screens.Terminal.Controls;
using Sandbox.Game.SessionComponents;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using MyShipConnectorStatus = Sandbox.ModAPI.Ingame.MyShipConnectorStatus;
using VRage;
using VRage.Audio;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.Entity.UseObject;
using VRage.Game.ModAPI;
using VRage.Game.ModAPI.Interfaces;
using VRage.Game.ObjectBuilders.Definitions;
using VRage.Game.ObjectBuilders.Definitions.SessionComponents;
using VRage.Game.SessionComponents;
using VRage.GameServices;
using VRage.Input;
using VRage.ModAPI;
using VRage.Network;
using VRage.Sync;
using VRage.Utils;
using VRageMath;
using VRageRender;
using VRageRender.Messages;
using Path = System.IO.Path;

namespace OreScope
{
internal sealed partial class Autopilot:IDisposable
{
/// <summary>
/// A selectedConnectorId of 0 means no connector was chosen, which is accepted only when the ship
/// has a single connector. Every failed check throws with a message for the player, and nothing is
/// written in that case.
/// </summary>
void RecordDock(long selectedConnectorId = 0)
{
if(Status.Active)
    throw new Exception("Сначала остановите автопилот");

// A controller of any other type casts to null and is rejected by the check below.
var c=ResolveController(selectedRemoteId) as MyShipController;
var pilot=c as IMyShipController;

if(c==null||pilot==null||c.CubeGrid.IsStatic)
    throw new Exception("Сядьте в кабину пристыкованного корабля");

if(!pilot.HasPlayerAccess(MySession.Static.LocalPlayerId))
    throw new Exception("Нет доступа к кабине");

// Only connectors that are Connected and report a partner count here, so a ship with one docked
// and one free connector yields one entry.
var shipConnectors=c.CubeGrid
    .GetFatBlocks()
    .OfType<IMyShipConnector>()
    .Where(x=>x.Status==MyShipConnectorStatus.Connected&&x.OtherConnector!=null)
    .ToArray();

if(shipConnectors.Length!=1)
    throw new Exception("Для запоминания базы корабль должен быть пристыкован ровно одним коннектором");

var shipConnector=shipConnectors[0];
var baseConnector=shipConnector.OtherConnector;
var baseGrid=(baseConnector.CubeGrid) as MyCubeGrid;
if(selectedConnectorId!=0&&shipConnector.EntityId!=selectedConnectorId)
    throw new Exception("С базой соединён другой коннектор: подключите выбранный коннектор корабля");
// This counts all connectors, not only connected ones. A ship with two connectors and no selection
// throws even though only one is docked.
if(selectedConnectorId==0&&c.CubeGrid.GetFatBlocks().OfType<IMyShipConnector>().Count()>1)
    throw new Exception("Выберите коннектор корабля в настройках стыковки");

if(baseGrid==null||!baseGrid.IsStatic)
    throw new Exception("Поддерживается стыковка со стационарной базой");

if(!shipConnector.HasPlayerAccess(MySession.Static.LocalPlayerId)||
!baseConnector.HasPlayerAccess(MySession.Static.LocalPlayerId))
    throw new Exception("Нет доступа к одному из коннекторов");

var outward=DockingGeometry.DepartureDirection(
    shipConnector.WorldMatrix.Forward);

var shipEntity=c.CubeGrid;

// The grid's bounding-sphere radius plus the pilot's distance from the sphere centre bounds how
// far any part of the ship can reach from the pilot position. For example, radius 20 and pilot 6
// from the centre gives 26.
var shipOffset=
    shipEntity.PositionComp.WorldVolume.Radius
    +Vector3D.Distance(
        pilot.GetPosition(),
        shipEntity.PositionComp.WorldVolume.Center
    );

var approach=
    DockingGeometry.DepartureApproach(
        pilot.GetPosition(),
        outward,
        baseGrid.PositionComp.WorldAABB,
        shipOffset
    );

// The ids, block counts and base connector pose are stored so that LoadMiningDock and
// ResolveDockBase can later reject the profile if the ship or base has changed.
var p=new DockProfile
{
    Name=
        baseGrid.DisplayName+" / "+baseConnector.CustomName,

    World=
        MySession.Static.Name,

    ShipGridId=
        shipEntity.EntityId,

    CabinId=
        pilot.EntityId,

    ShipConnectorId=
        shipConnector.EntityId,

    BaseConnectorId=
        baseConnector.EntityId,

    ShipBlocks=
        shipEntity.GetBlocks().Count,

    BaseBlocks=
        baseGrid.GetBlocks().Count,

    PilotPosition=
        DockingGeometry.Array(
            pilot.GetPosition()),

    PilotForward=
        DockingGeometry.Array(
            pilot.WorldMatrix.Forward),

    PilotUp=
        DockingGeometry.Array(
            pilot.WorldMatrix.Up),

    Outward=
        DockingGeometry.Array(outward),

    Approach=
        DockingGeometry.Array(approach),

    BasePosition=
        DockingGeometry.Array(
            baseConnector.GetPosition()),

    BaseForward=
        DockingGeometry.Array(
            baseConnector.WorldMatrix.Forward),

    BaseUp=
        DockingGeometry.Array(
            baseConnector.WorldMatrix.Up)
};

if(!p.Valid())
    throw new Exception(
        "Не удалось проверить положение стыковки");

// The file is keyed by ship grid id, which is the same path UpdateDockSummary and LoadMiningDock
// read.
Files.Write(
    DockProfile.PathFor(
        shipEntity.EntityId),
    p);

// Setting the cache and pushing nextDockSummary two seconds ahead stops UpdateDockSummary from
// rereading the file it has just written.
rememberedDock=p;
dockSummaryGrid=shipEntity.EntityId;
nextDockSummary=
    DateTime.UtcNow.AddSeconds(2.0);

Status.DockSaved=true;
Status.DockRecordId=Status.CommandId;
Status.DockName=p.Name;
Status.State="База запомнена: "+p.Name;
}

/// <summary>
/// Refreshes the status fields for the UI on each call, but touches the disk only when the grid
/// changes or the two-second timer expires. A null controller yields an empty connector list and no
/// saved dock.
/// </summary>
void UpdateDockSummary(MyShipController controller)
{
Status.ConnectorSelectionSupported=true;
Status.ShipGridId=controller?.CubeGrid.EntityId??0;
Status.SavedShipConnectorId=0;
// Sorting by EntityId keeps the list order stable between refreshes.
Status.ShipConnectors=controller==null?
    new List<DockConnectorInfo>():
    controller.CubeGrid.GetFatBlocks()
        .OfType<IMyShipConnector>()
        .OrderBy(c=>c.EntityId)
        .Select(c=>new DockConnectorInfo
        {
            Id=c.EntityId,
            Name=c.CustomName,
            State=
                c.Status==MyShipConnectorStatus.Connected?
                    "соединён":
                c.Status==MyShipConnectorStatus.Connectable?
                    "готов":
                    "свободен"
        })
        .ToList();

Status.DockingSupported=true;

if(controller==null)
{
    Status.DockSaved=false;
    Status.DockName="";
    return;
}

// rememberedDock is cleared before the read, so a missing file, a read error or a mismatched
// profile all leave it null.
if(dockSummaryGrid!=controller.CubeGrid.EntityId||DateTime.UtcNow>=nextDockSummary)
{
    dockSummaryGrid=controller.CubeGrid.EntityId;
    nextDockSummary=DateTime.UtcNow.AddSeconds(2.0);
    rememberedDock=null;

    try
    {
        var path=DockProfile.PathFor(dockSummaryGrid);

        if(File.Exists(path))
        {
            var stored=Files.Read<DockProfile>(path);

            // A profile is shown only for the same world name and the same cabin it was recorded
            // from.
            if(stored.Valid()
                &&stored.World==MySession.Static.Name
                &&stored.CabinId==controller.EntityId)
            {
                rememberedDock=stored;
            }
        }
    }
    catch
    {
    }
}

Status.DockSaved=rememberedDock!=null;
Status.DockName=rememberedDock?.Name??"";
Status.SavedShipConnectorId=rememberedDock?.ShipConnectorId??0L;
}

/// <summary>
/// Reads the grid, pilot and command fields and throws on the first mismatch. The checks run from
/// connector selection, through world, ship and cabin identity, to ship structure.
/// </summary>
DockProfile LoadMiningDock()
{
var path=DockProfile.PathFor(grid.EntityId);

if(!File.Exists(path))
    throw new Exception("База не сохранена: пристыкуйтесь вручную и нажмите «Запомнить базу»");

var profile=Files.Read<DockProfile>(path);

// When command is null, both lifted comparisons evaluate to false, so both selection checks are
// skipped.
if(command?.ShipConnectorId==0&&grid.GetFatBlocks().OfType<IMyShipConnector>().Count()>1)
    throw new Exception("Выберите коннектор корабля в настройках стыковки");
if(command?.ShipConnectorId>0&&profile.ShipConnectorId!=command.ShipConnectorId)
    throw new Exception("Сохранённая база использует другой коннектор корабля: пристыкуйте выбранный и заново запомните базу");

if(!profile.Valid()||
profile.World!=MySession.Static.Name||
profile.ShipGridId!=grid.EntityId||
profile.CabinId!=pilot.EntityId)
    throw new Exception("Сохранённая база относится к другому миру, кораблю или кабине");

// A changed block count or a missing recorded connector both count as a rebuilt ship.
if(profile.ShipBlocks!=grid.GetBlocks().Count||!grid.GetFatBlocks().OfType<IMyShipConnector>().Any(c=>c.EntityId==profile.ShipConnectorId))
    throw new Exception("Конструкция корабля изменилась: заново запомните стыковку");

// Outward is replaced here by the normalised base-connector forward taken from the profile, not
// the value stored at record time.
profile.Outward=DockingGeometry.Array(
    Vector3D.Normalize(
        DockingGeometry.Vector(
            profile.BaseForward
        )
    )
);

// This searches every loaded grid. If the base is not loaded, the stored Approach is kept
// unchanged.
var other=
    MyEntities.GetEntities()
    .OfType<MyCubeGrid>()
    .FirstOrDefault(g=>
        g.GetFatBlocks()
         .OfType<IMyShipConnector>()
         .Any(c=>c.EntityId==profile.BaseConnectorId)
    );

if(other!=null)
{
    var shipEntity=grid;

    var shipOffset=
        shipEntity.PositionComp.WorldVolume.Radius
        +Vector3D.Distance(
            pilot.GetPosition(),
            shipEntity.PositionComp.WorldVolume.Center
        );

    // The approach is recomputed from the recorded pilot position, the base's current bounds and
    // the ship's current size.
    profile.Approach=
        DockingGeometry.Array(
            DockingGeometry.DepartureApproach(
                DockingGeometry.Vector(profile.PilotPosition),
                DockingGeometry.Vector(profile.Outward),
                other.PositionComp.WorldAABB,
                shipOffset
            )
        );
}

return profile;
}

/// <summary>
/// LoadMiningDock must succeed before any docking state is set, because a throw there leaves
/// dockingActive untouched.
/// </summary>
void BeginDocking()
{
dockPlan=LoadMiningDock();
dockingActive=true;
dockStage=DockStage.Transit;
dockPhaseAt=DateTime.UtcNow;
// DateTime.MinValue lies before any current time, so these deadlines count as already due.
nextDockCheck=nextConnectAttempt=DateTime.MinValue;
dockReadyWaitAt=DateTime.MinValue;
// Single cannot miss here, because LoadMiningDock already confirmed that this connector exists on
// the grid.
dockShipConnector=grid
    .GetFatBlocks()
    .OfType<IMyShipConnector>()
    .Single(c=>c.EntityId==dockPlan.ShipConnectorId);

if(!dockShipConnector.HasPlayerAccess(MySession.Static.LocalPlayerId)||!dockShipConnector.IsFunctional)
    throw new Exception("Коннектор корабля недоступен или повреждён");

dockShipConnector.Enabled=true;
dockShipConnector.ThrowOut=false;

// The ship counts as already in place within 0.5 units of the recorded pilot position and with
// both axes below 0.01 alignment error.
if(Vector3D.Distance(pilot.GetPosition(),
    DockingGeometry.Vector(dockPlan.PilotPosition))<0.5
&&DockingGeometry.AlignmentError(pilot.WorldMatrix.Forward,
    DockingGeometry.Vector(dockPlan.PilotForward))<0.01
&&DockingGeometry.AlignmentError(pilot.WorldMatrix.Up,
    DockingGeometry.Vector(dockPlan.PilotUp))<0.01)
{
    // ResolveDockBase runs only on this early path. It sets dockBaseConnector, which the next
    // condition reads.
    ResolveDockBase();

    // If either connector already reports Connectable, the flight is skipped and the target stays
    // at the recorded pose.
    if(dockShipConnector.Status==MyShipConnectorStatus.Connectable||dockBaseConnector.Status==MyShipConnectorStatus.Connectable)
    {
        dockStage=DockStage.Connect;
        destination=
            DockingGeometry.Vector(
                dockPlan.PilotPosition);
        Status.State="Стыковка: подтверждение готовых коннекторов";
        return;
    }
}

destination=
    DockingGeometry.Vector(
        dockPlan.Approach);

Status.Target=
    dockPlan.Name;

Fly(destination,
    "Возврат к базе для стыковки");
}

/// <summary>
/// Rechecks the base connector against the profile, then rebuilds the cell index used by
/// DockNearby. Both collections are cleared first, so the index always reflects only the latest
/// call.
/// </summary>
void ResolveDockBase()
{
dockBaseConnector=
MyEntities.GetEntities()
    .OfType<MyCubeGrid>()
    .SelectMany(g=>g.GetFatBlocks().OfType
    <IMyShipConnector>())
    .FirstOrDefault(c=>c.EntityId==dockPlan.BaseConnectorId);

if(dockBaseConnector==null)
    throw new Exception("Коннектор базы не загружен или удалён");

dockBaseGrid=dockBaseConnector.CubeGrid as MyCubeGrid;

if(dockBaseGrid==null||!dockBaseGrid.IsStatic
||!dockBaseConnector.IsWorking||
!dockBaseConnector.Enabled||
!dockBaseConnector.HasPlayerAccess(
    MySession.Static.LocalPlayerId))
{
    throw new Exception(
        "Коннектор стационарной базы выключен, повреждён или недоступен");
}

// A dot product of 0.99999 allows about 0.26 degrees of rotation, and the position may drift by at
// most 0.1.
if(Vector3D.Distance(
        dockBaseConnector.GetPosition(),
        DockingGeometry.Vector(dockPlan.BasePosition))>0.1
    ||Vector3D.Dot(
        dockBaseConnector.WorldMatrix.Forward,
        DockingGeometry.Vector(dockPlan.BaseForward))<0.99999
    ||Vector3D.Dot(
        dockBaseConnector.WorldMatrix.Up,
        DockingGeometry.Vector(dockPlan.BaseUp))<0.99999)
{
    throw new Exception(
        "Положение базы изменилось: заново запомните стыковку");
}

// In Welding mode the base block count may differ without failing this check.
if(command.Mode!=AutopilotMode.Welding&&dockBaseGrid.GetBlocks().Count!=dockPlan.BaseBlocks)
    throw new Exception(
        "Конструкция базы изменилась: заново запомните стыковку");
// The base connector being connected to this ship's own recorded connector is accepted.
if(dockBaseConnector.Status==MyShipConnectorStatus.Connected&&dockBaseConnector.OtherConnector?.EntityId!=dockPlan.ShipConnectorId)
    throw new Exception("Коннектор базы занят другим кораблём");

dockBaseBoxes.Clear();
dockBaseCells.Clear();

// The corridor is the box spanning the recorded pilot position and the approach point, widened by
// the ship radius plus 5 on each side.
var corridor=new BoundingBoxD(
    Vector3D.Min(
        DockingGeometry.Vector(
            dockPlan.PilotPosition),
        DockingGeometry.Vector(
            dockPlan.Approach)),
    Vector3D.Max(
        DockingGeometry.Vector(
            dockPlan.PilotPosition),
        DockingGeometry.Vector(
            dockPlan.Approach)));

corridor.Inflate(
    grid.PositionComp.WorldVolume.Radius+5);

foreach(var block
    in dockBaseGrid.GetBlocks())
{
    var baseBounds =
        DockBlockBox(
            block,
            dockBaseGrid);

    if(!baseBounds.Intersects(corridor)) continue;

    var index =
        dockBaseBoxes.Count;

    dockBaseBoxes.Add((
        block.FatBlock?.EntityId??0,
        baseBounds,
        DockBlockShape(
            block,
            dockBaseGrid,
            Vector3D.Zero),
        block.BlockDefinition.DisplayNameText??block.Position.ToString()));

    // Cells are 5 units wide. For example, a box whose x runs from -3 to 7 maps to cells -1
    // through 1.
    var min =
        Vector3I.Floor(
            baseBounds.Min/5.0);

    var max =
        Vector3I.Floor(
            baseBounds.Max/5.0);

    // The product is computed in long so that a huge box cannot overflow int before the
    // 100000-cell limit is checked.
    if((long)(max.X-min.X+1)*(max.Y-min.Y+1)*(max.Z-min.Z+1)>100000L)
        throw new Exception(
            "Слишком крупный блок в коридоре стыковки");

    for(int z=min.Z;z<=max.Z;z++)
    for(int y=min.Y;y<=max.Y;y++)
    for(int x=min.X;x<=max.X;x++)
    {
        var key =
            new Vector3I(x,y,z);

        if(!dockBaseCells.TryGetValue(
            key,
            out var values))
        {
            dockBaseCells[key]=
                values=new List<int>();
        }

        values.Add(index);
    }

    // This limit counts distinct cells across all blocks so far and is checked after each block is
    // added.
    if(dockBaseCells.Count>500000)
        throw new Exception(
            "Слишком сложный коридор для автостыковки");
}
}

/// <summary>
/// Returns a world-aligned box around the block. It expands the block's cell range by half a cell,
/// so Min 0 and Max 1 with grid size 2.5 span -1.25 to 3.75, then transforms all eight corners.
/// </summary>
static BoundingBoxD DockBlockBox(MySlimBlock block,MyCubeGrid owner)
{
var min=((Vector3D)block.Min-Vector3D.One*0.5)*owner.GridSize;
var max=((Vector3D)block.Max+Vector3D.One*0.5)*owner.GridSize;

var result=new BoundingBoxD(
    new Vector3D(double.PositiveInfinity),
    new Vector3D(double.NegativeInfinity));

for(int i=0;i<8;i++)
{
    // Bits 0, 1 and 2 of i choose min or max on X, Y and Z, so the loop visits every corner once.
    var local=new Vector3D(
        (i&1)==0?min.X:max.X,
        (i&2)==0?min.Y:max.Y,
        (i&4)==0?min.Z:max.Z);

    var p=Vector3D.Transform(local,owner.WorldMatrix);

    result.Min=Vector3D.Min(result.Min,p);
    result.Max=Vector3D.Max(result.Max,p);
}

return result;
}

/// <summary>
/// Builds the same half-cell-expanded local box as DockBlockBox and hands it, with the grid matrix
/// and shift, to DockingGeometry.SweptBlock.
/// </summary>
static MyOrientedBoundingBoxD DockBlockShape(MySlimBlock block,MyCubeGrid owner,Vector3D shift)
=>DockingGeometry.SweptBlock(
    new BoundingBoxD(
        ((Vector3D)block.Min-Vector3D.One*0.5)*owner.GridSize,
        ((Vector3D)block.Max+Vector3D.One*0.5)*owner.GridSize),
    owner.WorldMatrix,
    shift);

/// <summary>
/// Returns the base blocks indexed by ResolveDockBase whose cells overlap box, and yields each
/// block once even when it spans several cells. As an iterator it runs lazily, so the size
/// exception surfaces only when the caller begins enumerating.
/// </summary>
IEnumerable<(long id,BoundingBoxD box,MyOrientedBoundingBoxD shape,string name)>
DockNearby(
    BoundingBoxD box)
{
    var min =
        Vector3I.Floor(
            box.Min/5.0);

    var max =
        Vector3I.Floor(
            box.Max/5.0);

    if((long)(max.X-min.X+1)*(max.Y-min.Y+1)*(max.Z-min.Z+1)>100000L)
        throw new Exception(
            "Слишком крупный блок корабля для проверки стыковки");

    var visited =
        new HashSet<int>();

    for(int z=min.Z;z<=max.Z;z++)
    for(int y=min.Y;y<=max.Y;y++)
    for(int x=min.X;x<=max.X;x++)
    {
        if(!dockBaseCells.TryGetValue(
            new Vector3I(x,y,z),
            out var list))
        {
            continue;
        }

        foreach(var index in list)
        {
            if(!visited.Add(index))
                continue;

            yield return dockBaseBoxes[index];
        }
    }
}

}
}
