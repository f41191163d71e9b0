/*
 * Starts the autopilot for one command: it checks the command, controller, grid, connector, access
 * and thrusters, then sends control down exactly one mode branch. The branches cover fleet modes,
 * dock release, dock service for mining or welding, sun alignment, leaving a dock, return-to-base
 * docking, flying to coordinates, planetary landing or an asteroid route. Every branch shares the
 * instance fields pilot, grid, command, thrusters, route, destination and Status, which Start
 * fills in before it hands off. NextAsteroid and Fly continue a flight leg, and
 * AvailableAcceleration estimates how fast the ship can accelerate from the thrusters collected in
 * Start.
 */
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using VRageMath;
using MyShipConnectorStatus = Sandbox.ModAPI.Ingame.MyShipConnectorStatus;

namespace LorriTor
{
    internal sealed partial class Autopilot : IDisposable
    {
        /// <summary>
        /// Any failed check throws an Exception that carries a user-facing message. When
        /// resourcesChecked is true, Start skips recording the dock, the connected-dock mining and
        /// welding service branches, and CheckDepartureResources.
        /// </summary>
        void Start(AutopilotCommand c, bool resourcesChecked = false)
        {
            if (!NavigationRules.Valid(c)) throw new Exception("Некорректные параметры");
            // Formation and GroupJump return here, before a controller or grid is resolved, so
            // none of the checks below apply to them.
            if (c.Mode == AutopilotMode.Formation || c.Mode == AutopilotMode.GroupJump) { StartFleet(c); return; }
            pilot = ResolveController(c.RemoteControllerId);
            selectedRemoteId = c.RemoteControllerId;
            if (pilot == null) throw new Exception("Выберите блок удалённого управления или сядьте в кабину корабля");
            // A controller that is not a MyShipController gives a null grid and lands in the same
            // "movable ship" error as a static grid.
            grid = (pilot as MyShipController)?.CubeGrid;
            if (grid == null || grid.IsStatic) throw new Exception("Нужен подвижный корабль");
            // A ShipConnectorId of zero or less means no connector was chosen; a positive id must
            // belong to a connector on this grid.
            if (c.ShipConnectorId > 0L && !grid.GetFatBlocks(). OfType<IMyShipConnector>().Any(connector => connector.EntityId == c.ShipConnectorId)) throw new Exception("Выбранный коннектор отсутствует на текущем корабле");
            command = c;
            if (!ControlIsValid()) throw new Exception("Корабль занят ручным управлением или недоступен");
            if (grid.GetFatBlocks().OfType<IMyRemoteControl>().Any(r => r.IsAutoPilotEnabled)) throw new Exception("Сначала отключите другой автопилот");
            // The thruster list is rebuilt on every start, so blocks added or removed since the
            // last run are taken into account.
            thrusters.Clear(); thrusters.AddRange(grid.GetFatBlocks().OfType<IMyThrust>());
            // The controller and every single thruster must grant access to the local player; one
            // denied thruster stops the whole start.
            if (!pilot.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership) ||
                thrusters.Any(t => !t.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.NoOwnership))) throw new Exception("Нет доступа к управлению кораблём или двигателям");
            // The flag is raised before the first actuator write, because every path below has
            // already changed dampeners or overrides.
            modifiedThrust = true;
            FlightActuation.Set(pilot, "DampenersOverride", true, value => pilot.DampenersOverride = value);
            // Overrides are zeroed before any branch, so each mode starts from neutral thrust;
            // closed thrusters are skipped.
            foreach (var thruster in thrusters.Where(t => !t.Closed)) FlightActuation.Set(thruster, "ThrustOverridePercentage", 0, value => thruster.ThrustOverridePercentage = value);
            // When a magnetic dock release begins, it takes over the start and nothing below runs.
            if (BeginMagneticDockRelease(c)) return;
            // Mining or welding while any connector is connected records the dock, using the
            // chosen connector id, before the service branches below run.
            if (c.Mode == AutopilotMode.Mining || c.Mode == AutopilotMode.Welding)
                if (!resourcesChecked && grid.GetFatBlocks().OfType<IMyShipConnector>().Any(connector => connector.Status == MyShipConnectorStatus.Connected)) RecordDock(c.ShipConnectorId);
            if (c.Mode == AutopilotMode.Mining && !resourcesChecked && grid.GetFatBlocks().OfType<IMyShipConnector>().Any(connector => connector.Status == MyShipConnectorStatus.Connected))
            { command = c; BeginMiningService(true); return; }
            if (c.Mode == AutopilotMode.Welding && !resourcesChecked && grid.GetFatBlocks().OfType<IMyShipConnector>().Any(connector => connector.Status == MyShipConnectorStatus.Connected)) { BeginWeldSupply(true); return; }
            // Sun alignment never checks departure resources.
            if (c.Mode != AutopilotMode.Sun && !resourcesChecked) CheckDepartureResources(c);
            PrepareGyros();
            if (c.Mode == AutopilotMode.Sun)
            {
                // Sun mode refuses to run while docked and builds its own Status. It skips the
                // six-axis thrust check, so a ship with missing directions can still turn toward
                // the sun.
                if (HasDockAttachment()) throw new Exception("Перед разворотом отсоедините корабль от базы");
                command = c; descending = approachingGravity = false; route.Clear();
                Status = new AutopilotStatus { Session = session, Supported=true, MiningSupported=true, SunSupported=true, DockingSupported=true, CoordinatesSupported=true, Active = true, CommandId = c.Id, Ship = grid.DisplayName };
                started = DateTime.UtcNow; velocityAt = 0L; StartSunAlignment(); return;
            }
            // A thruster counts for an axis when its Backward vector is within about 8.1 degrees
            // of that axis (dot product above 0.99). The code treats a thruster's Backward vector
            // as the direction of its push. A disabled thruster counts only when UseAtmospheric is
            // set and the thruster is atmospheric.
            if (new Vector3D[]{grid.WorldMatrix.Right,grid.WorldMatrix.Left,grid.WorldMatrix.Up,grid.WorldMatrix.Down,grid.WorldMatrix.Forward,grid.WorldMatrix.Backward}
                .Any(axis=>!thrusters.Any(t=>t.IsFunctional&&(t.Enabled||c.UseAtmospheric&&IsAtmospheric(t))&&Vector3D.Dot(t.WorldMatrix.Backward,axis)>0.99)))
                throw new Exception("Самостоятельный полёт требует рабочей тяги во всех шести направлениях");
            // An atmospheric thruster passes only if its effective thrust exceeds max(1, 1% of
            // MaxThrust); for example, a MaxThrust of 500000 needs more than 5000.
            if (!thrusters.Any(t => t.IsWorking || c.UseAtmospheric && IsAtmospheric(t) && t.IsFunctional && t.MaxEffectiveThrust > Math.Max(1, t.MaxThrust * 0.01))) throw new Exception("Нет рабочих двигателей");
            command = c; descending = approachingGravity = false; route.Clear(); FlightActuation.Set(pilot, "DampenersOverride", false, value => pilot.DampenersOverride = value);
            touchdownSince = nextGearLock = DateTime.MinValue;
            Status = new AutopilotStatus { Session = session, Supported = true, MiningSupported = true, SunSupported = true, DockingSupported = true, CoordinatesSupported = true, Active = true, CommandId = c.Id, Ship = grid.DisplayName };
            RefreshAtmosphericThrusters();
            started = DateTime.UtcNow; velocityAt = 0L; Status.ReturnBaseSupported = Status.DepartureResourcesSupported = Status.AutomaticDockSaveSupported = Status.UncoveredMiningSupported = Status.MiningAirTravelSupported = true;
            // Every mode except ReturnBase first tries to resume an interrupted dock departure.
            if (c.Mode != AutopilotMode.ReturnBase && TryResumeDockDeparture()) return;
            if (c.Mode == AutopilotMode.Asteroid || c.Mode == AutopilotMode.Tour || c.Mode == AutopilotMode.Coordinates || c.Mode == AutopilotMode.Landing || c.Mode == AutopilotMode.Welding)
            {
                if (HasDockAttachment())
                {
                    // The route ids are used only for the loaded-asteroid check in Asteroid and
                    // Tour modes; Coordinates, Landing and Welding skip that check.
                    var ids = c.Mode == AutopilotMode.Asteroid ? new[] { c.AsteroidId } : c.Route.Distinct().ToArray();
                    if ((c.Mode == AutopilotMode.Asteroid || c.Mode == AutopilotMode.Tour) && (ids.Length == 0 || ids.Any(id => !MyEntities.GetEntities().OfType<MyVoxelMap>().Any(m => m.EntityId == id && !m.Closed && m.RootVoxel == m)))) throw new Exception("Астероид или маршрут недоступен");
                    var connectors = grid.GetFatBlocks().OfType<IMyShipConnector>().Where(connector => connector.Status == MyShipConnectorStatus.Connected).ToArray();
                    // Departure needs exactly one connected connector, which is then handed to
                    // BeginMiningDeparture.
                    if (connectors.Length != 1) throw new Exception("Для вылета отсоедините шасси и лишние соединения корабля");
                    BeginMiningDeparture(LoadMiningDock(), connectors[0], false); return;
                }
            }
            if (c.Mode == AutopilotMode.ReturnBase)
            {
                // ReturnBase does not undock the ship itself; a connected ship must be released by
                // hand first.
                if (grid.GetFatBlocks().OfType<IMyShipConnector>().Any(connector => connector.Status == MyShipConnectorStatus.Connected)) throw new Exception("Корабль уже пристыкован. Перед полётом отстыкуйтесь вручную.");
                Status.Total = 1;
                BeginDocking();
                return;
            }
            // TerrainClear gets the same point as both arguments. The label shows each coordinate
            // with one decimal place.
            if (c.Mode == AutopilotMode.Coordinates) { Status.CoordinatesEtaSupported = true; destination = new Vector3D(c.X, c.Y, c.Z); if (!TerrainClear(destination, destination)) throw new Exception("Точка слишком близко к поверхности планеты. Для посадки выберите режим посадки."); Status.Target = $"Координаты {c.X:N1}; {c.Y:N1}; {c.Z:N1}"; Status.Total = 1; Fly(destination, "Полёт к координатам"); return; }
            if (c.Mode == AutopilotMode.Mining) { StartMining(); return; }
            if (c.Mode == AutopilotMode.Welding) { StartWelding(); return; }
            if (c.Mode == AutopilotMode.Landing)
            {
                landingPoint = new Vector3D(c.X, c.Y, c.Z);
                // The chosen planet is the one whose centre is closest to the GPS point, not the
                // closest surface.
                planet = MyEntities.GetEntities().OfType<MyPlanet>().OrderBy(p => Vector3D.DistanceSquared(p.PositionComp.GetPosition(), landingPoint)).FirstOrDefault();
                if (planet == null) throw new Exception("Планета не загружена");
                var surface = planet.GetClosestSurfacePointGlobal(ref landingPoint);
                // The GPS point must lie within 100 m of the surface, and it is then snapped onto
                // that surface.
                if (Vector3D.Distance(surface, landingPoint) > 100.0) throw new Exception("GPS должен находиться на поверхности планеты (±100 м)");
                landingPoint = surface;
                landingGravity = planet.Components.Get<MyGravityProviderComponent>();
                if (landingGravity == null || landingGravity.GetWorldGravity(surface).Length() < 0.1) throw new Exception("У выбранной планеты нет доступной гравитации для посадки");
                Vector3D up = Vector3D.Normalize(surface - planet.PositionComp.GetPosition());
                // The approach point is raised along the local up by max(300, 4 × ship radius); a
                // 50 m ship gets 300 m, a 100 m ship gets 400 m.
                landingApproach = surface + up * Math.Max(300.0, grid.PositionComp.WorldVolume.Radius * 4.0);
                // Below 0.1 m/s² of gravity at the ship, the first leg goes only to the gravity
                // entry point, on the line from the planet centre through the ship.
                approachingGravity = landingGravity.GetWorldGravity(pilot.GetPosition()).Length() < 0.1;
                if (approachingGravity)
                {
                    Vector3D center = planet.PositionComp.GetPosition();
                    double entryDistance = NavigationRules.GravityEntryRadius(landingGravity.GravityLimit, planet.MaximumRadius + Math.Max(1000.0, grid.PositionComp.WorldVolume.Radius * 4.0));
                    destination = center + Vector3D.Normalize(pilot.GetPosition() - center) * entryDistance;
                }
                else destination = landingApproach;
                Status.Target = "GPS посадки";
                Status.Total = 1;
                Fly(destination, approachingGravity ? "Посадка: перелёт к гравитации планеты" : "Посадка: подход над GPS");
                return;
            }
            // Asteroid mode uses one id. Other modes keep the first 100 distinct route ids, in the
            // order they first appear.
            var targets = c.Mode == AutopilotMode.Asteroid ? new[] { c.AsteroidId } : c.Route.Distinct().Take(100).ToArray();
            if (targets.Length == 0) throw new Exception("Маршрут пуст");
            foreach (var id in targets) route.Enqueue(id);
            // Total is set before NextAsteroid dequeues, so it counts every stop.
            Status.Total = route.Count;
            NextAsteroid();
        }
        void NextAsteroid()
        {
            // The route must not be empty here; Start has just filled it on the first call.
            long id = route.Dequeue();
            // Only unclosed root voxel maps count, so a child voxel with the same id is never
            // chosen.
            var asteroid = MyEntities.GetEntities().OfType<MyVoxelMap>().FirstOrDefault(m => m.EntityId == id && !m.Closed && m.RootVoxel == m);
            if (asteroid == null) throw new Exception("Астероид выгружен; маршрут остановлен");
            var center = asteroid.PositionComp.WorldAABB.Center;
            Vector3D direction = pilot.GetPosition() - center;
            // A ship within 1 m of the box centre has no usable approach direction to normalize.
            if (direction.LengthSquared() < 1) throw new Exception("Корабль внутри границ астероида");
            direction.Normalize();
            // The stop point lies on the line from the asteroid centre toward the ship. Its
            // distance is the box half-diagonal plus the ship radius plus StandOff. For half
            // extents (300, 400, 0), a radius of 20 and a StandOff of 50, that is 500 + 20 + 50 =
            // 570 m from the centre.
            destination = center + direction * (asteroid.PositionComp.WorldAABB.HalfExtents.Length() + grid.PositionComp.WorldVolume.Radius + command.StandOff);
            Status.Target = asteroid.StorageName ?? id.ToString(); Fly(destination, "Перелёт к астероиду");
        }
        void Fly(Vector3D point, string state)
        {
            modifiedThrust = true; FlightActuation.Set(pilot, "DampenersOverride", false, value => pilot.DampenersOverride = value);
            BuildDirectRoute(pilot.GetPosition(), point);
            // Resetting bestDistance and lastProgress starts progress tracking anew for this leg.
            Status.State = state; bestDistance = double.MaxValue; lastProgress = DateTime.UtcNow;
        }
        /// <summary>
        /// For each grid axis with a real component along the direction, the sign of the dot
        /// product picks which side must push. The method sums each working, enabled thruster's
        /// effective thrust, weighted by its alignment to that side (negative alignment counts as
        /// zero). It divides by mass, adds gravity along that side, and divides by the component's
        /// size. The result is the smallest value over the axes, floored at 0, or 0 if every axis
        /// was skipped. Example: pushing straight up with 200000 N on 10000 kg under 9.81 m/s² of
        /// gravity gives 20 − 9.81 = 10.19.
        /// </summary>
        double AvailableAcceleration(Vector3D direction, double mass, Vector3D? gravityOverride = null)
        {
            var availableAxes = new[] { grid.WorldMatrix.Right, grid.WorldMatrix.Up, grid.WorldMatrix.Backward };
            Vector3D gravity = gravityOverride ?? pilot.GetTotalGravity();
            double best = double.MaxValue;
            foreach (var axis in availableAxes)
            {
                double along = Vector3D.Dot(direction, axis);
                if (Math.Abs(along) < 1e-3) continue;
                Vector3D forceDirection = axis * Math.Sign(along);
                double thrust = thrusters.Where(t => !t.Closed && t.IsWorking && t.Enabled).Sum(t => t.MaxEffectiveThrust * Math.Max(0.0, Vector3D.Dot(t.WorldMatrix.Backward, forceDirection)));
                double acceleration = thrust / mass + Vector3D.Dot(gravity, forceDirection);
                best = Math.Min(best, acceleration / Math.Abs(along));
            }
            return best == double.MaxValue ? 0.0 : Math.Max(0.0, best);
        }
    }
}
