/*
 * Starts one autopilot run for a ship and, during a planetary landing, steers each descent step.
 * Start checks the command, controller, grid, connectors, thrusters and player access, clears
 * thrust overrides and then hands off to one mode: fleet start, dock release or service, sun
 * alignment, dock departure, return to base, a coordinate flight, mining, welding, landing or an
 * asteroid route. Flights go through Fly, which resets the progress tracking that later steps
 * read. Descend turns the gravity, braking capacity and height above ground into per-axis thrust
 * through AvailableAcceleration and AllocateThrust, stopping with a reason when landing cannot go
 * on.
 */
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using SpaceEngineers.Game.ModAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using VRage;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.Game.Entity.UseObject;
using VRage.Input;
using VRageMath;
namespace OreScope;

internal sealed partial class Autopilot : IDisposable
{
    /// <summary>
    /// Passing resourcesChecked as true skips the docked mining and welding service branches and
    /// the departure resources check, so a second call with the same command goes on toward flight.
    /// Every failed check throws, and the message is the text the player sees.
    /// </summary>
    private void Start(AutopilotCommand c, bool resourcesChecked = false)
    {
        if (!NavigationRules.Valid(c))
            throw new Exception("Некорректные параметры");
        // Formation and group jump modes go to StartFleet before any single-ship controller or
        // grid is resolved.
        if (c.Mode == AutopilotMode.Formation || c.Mode == AutopilotMode.GroupJump) { StartFleet(c); return; }
        pilot = ResolveController(c.RemoteControllerId);
        selectedRemoteId = c.RemoteControllerId;
        if (pilot==null) throw new Exception("Выберите блок удалённого управления или сядьте в кабину корабля");
        grid = (pilot as Sandbox.Game.Entities.MyShipController)?.CubeGrid;
        if (grid == null || grid.IsStatic) throw new Exception("Нужен подвижный корабль");
        if (c.ShipConnectorId>0 && !grid.GetFatBlocks().OfType<IMyShipConnector>().Any(connector=>connector.EntityId==c.ShipConnectorId))
            throw new Exception("Выбранный коннектор отсутствует на текущем корабле");
        // command is stored before ControlIsValid, so that check can read the new command.
        command = c;
        if (!ControlIsValid()) throw new Exception("Корабль занят ручным управлением или недоступен");
        if (grid.GetFatBlocks().OfType<IMyRemoteControl>().Any(r => r.IsAutoPilotEnabled))
            throw new Exception("Сначала отключите другой автопилот");
        thrusters.Clear();
        thrusters.AddRange(grid.GetFatBlocks().OfType<IMyThrust>());
        if (!pilot.HasPlayerAccess(MySession.Static.LocalPlayerId) || thrusters.Any(t=>!t.HasPlayerAccess(MySession.Static.LocalPlayerId)))
            throw new Exception("Нет доступа к управлению кораблём или двигателям");
        modifiedThrust = true;
        pilot.DampenersOverride = true;
        // Overrides are cleared before any branch can return, so each path below starts with zero
        // thrust override and dampeners on.
        foreach (var t in thrusters.Where(t=>!t.Closed)) t.ThrustOverridePercentage=0;
        // When the magnetic dock release reports true, it takes over the start and nothing below
        // runs.
        if (BeginMagneticDockRelease(c)) return;
        // While any connector is connected, a mining or welding start records the dock under the
        // chosen connector id before service begins.
        if ((c.Mode == AutopilotMode.Mining || c.Mode == AutopilotMode.Welding) && !resourcesChecked)
            if (grid.GetFatBlocks().OfType<IMyShipConnector>().Any(connector => connector.Status == MyShipConnectorStatus.Connected)) RecordDock(c.ShipConnectorId);
        if (c.Mode == AutopilotMode.Mining && !resourcesChecked)
            if (grid.GetFatBlocks().OfType<IMyShipConnector>().Any(connector => connector.Status == MyShipConnectorStatus.Connected))
            { command = c; BeginMiningService(true); return; }
        if (c.Mode == AutopilotMode.Welding && !resourcesChecked)
            if (grid.GetFatBlocks().OfType<IMyShipConnector>().Any(connector => connector.Status == MyShipConnectorStatus.Connected))
            { BeginWeldSupply(true); return; }
        // Sun alignment is the only mode that starts without the departure resources check.
        if (c.Mode != AutopilotMode.Sun && !resourcesChecked) CheckDepartureResources(c);
        PrepareGyros();
        // Sun mode returns before the six-direction and working-thruster checks, so it needs only
        // gyros and an undocked ship.
        if (c.Mode == AutopilotMode.Sun)
        {
            if (HasDockAttachment()) throw new Exception("Перед разворотом отсоедините корабль от базы");
            command = c; descending = approachingGravity = false; route.Clear(); Status = new AutopilotStatus { Session = session, Supported = true, MiningSupported = true, SunSupported = true, DockingSupported = true, CoordinatesSupported = true, Active = true, CommandId = c.Id, Ship = grid.DisplayName };
            started = DateTime.UtcNow; velocityAt = 0; StartSunAlignment(); return;
        }
        // Each of the six grid directions needs at least one functional thruster whose Backward
        // vector lies within about 8 degrees of it (dot above .99). When UseAtmospheric is set,
        // disabled atmospheric thrusters also count.
        foreach (Vector3D axis in new[] { grid.WorldMatrix.Right, grid.WorldMatrix.Left, grid.WorldMatrix.Up, grid.WorldMatrix.Down, grid.WorldMatrix.Forward, grid.WorldMatrix.Backward })
            if (!thrusters.Any(t => t.IsFunctional && (t.Enabled || (c.UseAtmospheric && IsAtmospheric(t))) && Vector3D.Dot(t.WorldMatrix.Backward, axis) > .99))
                throw new Exception("Самостоятельный полёт требует рабочей тяги во всех шести направлениях");
        // An atmospheric thruster counts only if its effective thrust is above the larger of 1 N
        // and 1% of its maximum. A 400000 N thruster, for example, must give more than 4000 N.
        if (!thrusters.Any(t => t.IsWorking || (c.UseAtmospheric && IsAtmospheric(t) && t.IsFunctional && t.MaxEffectiveThrust > Math.Max(1, t.MaxThrust * .01))))
            throw new Exception("Нет рабочих двигателей");
        command = c; descending = approachingGravity = false; route.Clear();
        pilot.DampenersOverride = false;
        // MinValue marks the touchdown timer as idle, and it lets the first Descend step lock the
        // gear at once.
        touchdownSince = nextGearLock = DateTime.MinValue;
        Status = new AutopilotStatus { Session = session, Supported = true, MiningSupported = true, SunSupported = true, DockingSupported = true, CoordinatesSupported = true, Active = true, CommandId = c.Id, Ship = grid.DisplayName };
        RefreshAtmosphericThrusters(); started = DateTime.UtcNow; velocityAt = 0;
        Status.ReturnBaseSupported = true; Status.DepartureResourcesSupported = true;
        Status.AutomaticDockSaveSupported = true;
        Status.UncoveredMiningSupported = true;
        Status.MiningAirTravelSupported = true;
        // ReturnBase never resumes an interrupted dock departure. Every other mode returns here
        // when TryResumeDockDeparture picks one up.
        if (c.Mode != AutopilotMode.ReturnBase && TryResumeDockDeparture()) return;
        if ((c.Mode == AutopilotMode.Asteroid || c.Mode == AutopilotMode.Tour || c.Mode == AutopilotMode.Coordinates || c.Mode == AutopilotMode.Landing || c.Mode == AutopilotMode.Welding)
            && HasDockAttachment())
        {
            // Only asteroid and tour ids are checked below. The coordinate, landing and welding
            // modes carry their route ids unchecked.
            long[] departureRoute = c.Mode == AutopilotMode.Asteroid ? new[] { c.AsteroidId } : c.Route.Distinct().ToArray();
            if (c.Mode == AutopilotMode.Asteroid || c.Mode == AutopilotMode.Tour)
            {
                // Each id must match a loaded voxel map that is not closed and is its own root
                // voxel.
                if (departureRoute.Length == 0 || departureRoute.Any(id => !MyEntities.GetEntities().OfType<MyVoxelMap>().Any(m => m.EntityId == id && !m.Closed && m.RootVoxel == m)))
                    throw new Exception("Астероид или маршрут недоступен");
            }
            var dockedConnectors = grid.GetFatBlocks().OfType<IMyShipConnector>().Where(connector => connector.Status == MyShipConnectorStatus.Connected).ToArray();
            // The departure needs exactly one connected connector. Zero or two or more both throw.
            if (dockedConnectors.Length != 1) throw new Exception("Для вылета отсоедините шасси и лишние соединения корабля");
            BeginMiningDeparture(LoadMiningDock(), dockedConnectors[0]);
            return;
        }
        if (c.Mode == AutopilotMode.ReturnBase)
        {
            // Return to base only starts from an undocked ship, and it counts as a single leg.
            if (grid.GetFatBlocks().OfType<IMyShipConnector>().Any(connector => connector.Status == MyShipConnectorStatus.Connected)) throw new Exception("Корабль уже пристыкован. Перед полётом отстыкуйтесь вручную.");
            Status.Total = 1; BeginDocking(); return;
        }
        if (c.Mode == AutopilotMode.Coordinates)
        {
            Status.CoordinatesEtaSupported = true;
            destination = new Vector3D(c.X, c.Y, c.Z);
            // The target is passed as both arguments, so only the point itself is checked against
            // the terrain.
            if (!TerrainClear(destination, destination))
                throw new Exception("Точка слишком близко к поверхности планеты. Для посадки выберите режим посадки.");
            Status.Target = "Координаты " + c.X.ToString("N1") + "; " + c.Y.ToString("N1") + "; " + c.Z.ToString("N1"); Status.Total = 1; Fly(destination, "Полёт к координатам"); return;
        }
        if (c.Mode == AutopilotMode.Mining) { StartMining(); return; }
        if (c.Mode == AutopilotMode.Welding) { StartWelding(); return; }
        if (c.Mode==AutopilotMode.Landing)
        {
            landingPoint = new Vector3D(c.X,c.Y,c.Z);
            // The planet whose center is nearest the GPS point is used, found by squared distance,
            // which gives the same order as plain distance.
            planet = MyEntities.GetEntities().OfType<MyPlanet>().OrderBy(p=>Vector3D.DistanceSquared(p.PositionComp.GetPosition(),landingPoint)).FirstOrDefault();
            if (planet==null) throw new Exception("Планета не загружена");
            Vector3D surface = planet.GetClosestSurfacePointGlobal(ref landingPoint);
            if (Vector3D.Distance(surface,landingPoint)>100) throw new Exception("GPS должен находиться на поверхности планеты (±100 м)");
            // From here on the landing point is the surface point itself, not the GPS that may be
            // up to 100 m off.
            landingPoint = surface;
            landingGravity = planet.Components.Get<MyGravityProviderComponent>();
            if (landingGravity==null || landingGravity.GetWorldGravity(surface).Length()<.1) throw new Exception("У выбранной планеты нет доступной гравитации для посадки");
            Vector3D up=Vector3D.Normalize(surface-planet.PositionComp.GetPosition());
            // The approach point lies straight above the surface at the larger of 300 m and four
            // grid radii. A 50 m radius gives 300 m, and a 100 m radius gives 400 m.
            landingApproach=surface+up*Math.Max(300,grid.PositionComp.WorldVolume.Radius*4);
            // A ship where gravity is below 0.1 first flies to the gravity edge, and only then to
            // the approach point.
            approachingGravity=landingGravity.GetWorldGravity(pilot.GetPosition()).Length()<.1;
            if (approachingGravity)
            {
                Vector3D planetCenter = planet.PositionComp.GetPosition();
                double entryDistance = NavigationRules.GravityEntryRadius(
                    landingGravity.GravityLimit,
                    planet.MaximumRadius + Math.Max(1000, grid.PositionComp.WorldVolume.Radius * 4));
                // The entry point lies on the line from the planet center toward the ship, at the
                // distance NavigationRules gives from the gravity limit and the planet's maximum
                // radius plus the larger of 1000 m and four grid radii.
                destination = planetCenter + Vector3D.Normalize(pilot.GetPosition() - planetCenter) * entryDistance;
            }
            else destination=landingApproach;
            Status.Target="GPS посадки"; Status.Total=1; Fly(destination,approachingGravity?"Посадка: перелёт к гравитации планеты":"Посадка: подход над GPS"); return;
        }
        // The route keeps each id once and at most 100 ids. A single asteroid run becomes a
        // one-element route.
        long[] ids = c.Mode == AutopilotMode.Asteroid ? new[] { c.AsteroidId } : c.Route.Distinct().Take(100).ToArray();
        if (ids.Length == 0) throw new Exception("Маршрут пуст");
        foreach (var id in ids) route.Enqueue(id);
        Status.Total = route.Count;
        NextAsteroid();
    }
    /// <summary>
    /// Needs at least one queued id, because Queue.Dequeue throws on an empty queue. The asteroid
    /// must still be loaded, or the route stops with an exception.
    /// </summary>
    private void NextAsteroid()
    {
        long id=route.Dequeue();
        MyVoxelMap asteroid = MyEntities.GetEntities().OfType<MyVoxelMap>().FirstOrDefault(m => m.EntityId==id && !m.Closed && m.RootVoxel==m);
        if (asteroid==null) throw new Exception("Астероид выгружен; маршрут остановлен");
        Vector3D center = asteroid.PositionComp.WorldAABB.Center;
        Vector3D direction = pilot.GetPosition()-center;
        // A ship within 1 m of the box center has no usable direction to normalize.
        if (direction.LengthSquared()<1) throw new Exception("Корабль внутри границ астероида");
        direction.Normalize();
        // The stand-off point sits on the center-to-ship line. Half-extents (300,400,0) give 500
        // m, and with a 20 m grid radius and a 50 m StandOff it lies 570 m from the center.
        destination = center+direction * (asteroid.PositionComp.WorldAABB.HalfExtents.Length()+ grid.PositionComp.WorldVolume.Radius + command.StandOff);
        Status.Target = asteroid.StorageName ?? id.ToString(); Fly(destination, "Перелёт к астероиду");
    }
    /// <summary>
    /// Every leg starts here. bestDistance and lastProgress are reset so progress tracking measures
    /// only the new leg.
    /// </summary>
    private void Fly(Vector3D point, string state)
    {
        modifiedThrust = true;
        pilot.DampenersOverride = false;
        BuildDirectRoute(pilot.GetPosition(), point);
        Status.State = state;
        bestDistance = double.MaxValue;
        lastProgress = DateTime.UtcNow;
    }
    /// <summary>
    /// Gives the acceleration the ship can hold along a direction, so it is limited by its weakest
    /// grid axis. Each axis's thrust toward the signed axis, divided by mass and with gravity along
    /// that axis added, is divided by the direction's share on that axis. For example, 200000 N on
    /// 10000 kg along Up gives 20 m/s², and 9.81 of gravity against it leaves 10.19.
    /// </summary>
    private double AvailableAcceleration(Vector3D direction, double mass, Vector3D? gravityOverride = null)
    {
        Vector3D[] axes = { grid.WorldMatrix.Right, grid.WorldMatrix.Up, grid.WorldMatrix.Backward };
        Vector3D gravity = gravityOverride ?? pilot.GetTotalGravity();
        double min = double.MaxValue;
        foreach (Vector3D axis in axes)
        {
            double amount = Vector3D.Dot(direction, axis);
            // Axes with almost no share are skipped. If all three are skipped, the minimum stays
            // at MaxValue and the result is 0, and a negative result is also clamped to 0.
            if (Math.Abs(amount) < .001) continue;
            Vector3D forceDirection = axis * Math.Sign(amount);
            double max = thrusters.Where(t=>!t.Closed && t.IsWorking && t.Enabled)
                .Sum(t=>t.MaxEffectiveThrust*Math.Max(0,Vector3D.Dot(t.WorldMatrix.Backward,forceDirection))) / mass + Vector3D.Dot(gravity, forceDirection);
            min = Math.Min(min, max/Math.Abs(amount));
        }
        return min==double.MaxValue ? 0 : Math.Max(0,min);
    }
    private void Descend(Vector3D position)
    {
        Vector3D gravityVector = pilot.GetNaturalGravity();
        if (gravityVector.Length() < .1) { Stop("Гравитация потеряна"); return; }
        Vector3D up = -Vector3D.Normalize(gravityVector);
        Vector3D horizontalError = landingPoint-position;
        Vector3D horizontalOffset = horizontalError - up*Vector3D.Dot(horizontalError,up);
        Vector3D surface = planet.GetClosestSurfacePointGlobal(ref position);
        BoundingBoxD box = grid.PositionComp.WorldAABB;
        // This is the distance along up from the lowest point of the grid's bounding box to the
        // ship position. Subtracting it below gives the gap between the box bottom and the ground.
        double grounded = Vector3D.Dot(position-box.Center,up)
            + Math.Abs(up.X)*box.HalfExtents.X + Math.Abs(up.Y)*box.HalfExtents.Y + Math.Abs(up.Z)*box.HalfExtents.Z;
        double height = Vector3D.Distance(position,surface) - grounded;
        double liftMass = pilot.CalculateShipMass().PhysicalMass;
        double available = thrusters.Where(t=>t.IsWorking && t.Enabled).Sum(t=>t.MaxEffectiveThrust*Math.Max(0,Vector3D.Dot(t.WorldMatrix.Backward,up)));
        // Upward thrust must reach 1.2 times the weight. For 50000 kg at 9.81 m/s², that is at
        // least 588600 N.
        if (liftMass <= 0 || available < liftMass * gravityVector.Length() * 1.2)
        { Stop("Недостаточно подъёмной тяги для посадки"); return; }
        double brake = AvailableAcceleration(up, liftMass);
        if (brake < gravityVector.Length() * .2)
        { Stop("Недостаточно тормозной тяги для спуска"); return; }
        Vector3D velocity = pilot.GetShipVelocities().LinearVelocity;
        // Positive speed means the ship is moving down.
        double speed = -Vector3D.Dot(velocity,up);
        Status.Height = height; Status.Gravity = gravityVector.Length(); Status.VerticalSpeed = speed; Status.BrakeAcceleration = brake;
        Status.ForwardAcceleration = AvailableAcceleration(-up, liftMass);
        // The estimate is v²/(2·0.7·brake) + 2.5v + 0.5g. With v 10, brake 5 and g 9.81, that is
        // about 14.3 + 25 + 4.9 = 44.2 m.
        Status.BrakingDistance = Math.Max(0,speed)*Math.Max(0,speed)/(2*brake*.7) + 2.5*Math.Max(0,speed) + .5*gravityVector.Length();
        var gears = grid.GetFatBlocks().OfType<IMyLandingGear>().ToArray();
        // Working gear is told to lock at most every 500 ms. Any locked gear ends the landing on
        // the next check.
        if (DateTime.UtcNow >= nextGearLock)
        {
            nextGearLock = DateTime.UtcNow.AddMilliseconds(500);
            foreach (var gear in gears.Where(gear => !gear.Closed && gear.IsWorking)) gear.Lock();
        }
        if (gears.Any(gear => gear.LockMode == LandingGearMode.Locked))
        { Status.Visited = 1; Stop("Посадка завершена: шасси заблокированы"); return; }
        if (height <= 2 && !gears.Any(gear => !gear.Closed && gear.IsWorking))
        { Stop("Зависание над поверхностью: завершите посадку вручную или используйте шасси"); return; }
        // Resting within 2 m vertically and horizontally at a reported speed below 0.15 for more
        // than 3 s ends the landing. Leaving that state resets the timer.
        if (height < 2 && horizontalOffset.Length() < 2 && Status.Speed < .15)
        {
            if (touchdownSince == DateTime.MinValue) touchdownSince = DateTime.UtcNow;
            if (DateTime.UtcNow - touchdownSince > TimeSpan.FromSeconds(3))
            { Stop("Касание поверхности; проверьте фиксацию шасси"); return; }
        }
        else touchdownSince = DateTime.MinValue;
        // The horizontal correction speed is 20% of the offset, capped at 3 m/s. A 25 m offset
        // gives 5, which is capped to 3.
        Vector3D horizontalTarget = horizontalOffset * .2;
        if (horizontalTarget.Length() > 3) horizontalTarget = Vector3D.Normalize(horizontalTarget) * 3;

        double speedLimit = command.FastTravel
            ? NavigationRules.FastDescentSpeed(height,brake,gravityVector.Length(),Math.Min(command.Speed,MyGridPhysics.GetShipMaxLinearVelocity(grid.GridSizeEnum)))
            : NavigationRules.DescentSpeed(height);
        // More than 10 m off to the side holds the vertical speed at zero until the ship is back
        // over the point.
        if (horizontalOffset.Length()>10) speedLimit=0;
        Status.PlannedSpeed=speedLimit; horizontalTarget -= up*speedLimit;
        Vector3D controlledAcceleration=(horizontalTarget-velocity)*.8;
        double neededLift = Vector3D.Dot(controlledAcceleration, up);
        // The vertical part of the demand is kept between 90% of the downward capacity and 90% of
        // the braking capacity, so the control never asks for more than the thrusters can give.
        double liftDemand = Math.Clamp(neededLift, -Math.Max(0,Status.ForwardAcceleration)*.9, brake*.9);
        // Subtracting gravity adds the force that holds the ship's weight, so a ship hovering with
        // zero error still gets lift equal to mass times g.
        Vector3D applied=(controlledAcceleration + up*(liftDemand-neededLift) - gravityVector)*liftMass;
        Vector3D[] axes = { grid.WorldMatrix.Right, grid.WorldMatrix.Left, grid.WorldMatrix.Up, grid.WorldMatrix.Down, grid.WorldMatrix.Forward, grid.WorldMatrix.Backward };
        foreach (var axis in axes)
        {
            // Thrusters within about 69 degrees of the axis (dot above .35) share that axis's
            // demand, so one thruster can serve two neighbouring axes.
            IMyThrust[] active = thrusters.Where(t =>!t.Closed && t.IsWorking && t.Enabled && Vector3D.Dot(t.WorldMatrix.Backward,axis)>.35).ToArray();
            double axisAvailable=active.Where(t=>!t.Closed && t.IsWorking && t.Enabled)
                .Sum(t=>t.MaxEffectiveThrust);
            double needed=Math.Max(0,Vector3D.Dot(applied,axis));
            // Landing stops only when an axis with no thrust is asked for more than 0.2 m/s² times
            // the mass. Smaller demands on an empty axis are ignored.
            if (axisAvailable <= 0 && needed > liftMass*.2) { Stop("Недостаточно тяги по одной из осей"); return; }
            AllocateThrust(active,needed);
        }
        Status.State=(speed>speedLimit+.5?"Торможение при посадке":command.FastTravel&&height>8?"Быстрый спуск":"Финальное снижение")+" • запас до поверхности "+height.ToString("N1")+" м";
    }
}
