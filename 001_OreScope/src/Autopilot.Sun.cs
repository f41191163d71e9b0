/*
 * Drives a ship through three jobs: handing printer moves to an in-game programmable block over a
 * pipe-separated text protocol, turning a stopped ship to face the sun, and choosing and checking
 * ship controllers. PrinterResolveProgram validates the block and seeds the session fields (token,
 * lease, goal counter, timers). PrinterProgramFly is then called repeatedly, sending MOVE messages
 * and reading replies back from the block's CustomData, until PrinterStopProgram sends STOP and
 * clears the session. StartSunAlignment checks the preconditions once, then SunUpdate runs each
 * tick, overriding gyros until both angles fall within tolerance. The remaining methods resolve
 * remote controls, list them, force dampeners on and decide whether automatic control may
 * continue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.Input;
using VRage.Library.Collections;
using VRageMath;

namespace OreScope
{
    sealed partial class Autopilot : IDisposable
    {
        /// <summary>
        /// Only the programmable-block backend continues past the early return. The session reset
        /// matters: a fresh token and a lease taken from the current ticks identify this session's
        /// replies, SendAt at MinValue makes the first fly call send at once, StartedAt starts the
        /// 4-second no-reply timeout, and ReceivedAt at MinValue means no reply has been seen yet.
        /// </summary>
        void PrinterResolveProgram(PrinterCommand c)
        {
            Printer.Backend = c.Backend;
            Printer.ProgramId = c.ProgramId;
            if (c.Backend != PrinterBackend.ProgrammableBlock) return;
            if (!MySession.Static.EnableIngameScripts) throw new Exception("На сервере отключены программируемые блоки");
            // If the lookup fails, e stays null and fails the type pattern on the next line, which
            // throws.
            MyEntities.TryGetEntityById(c.ProgramId, out MyEntity e, false);
            if (!(e is MyProgrammableBlock p) || p.Closed || p.CubeGrid != grid || !p.IsWorking || !p.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership))
                throw new Exception("Выберите рабочий программный блок на буксире");
            printerProgram = p;
            printerProgramToken = Guid.NewGuid().ToString("N");
            printerProgramLease = DateTime.UtcNow.Ticks;
            printerProgramGoal = 0;
            printerProgramKey = printerProgramSeen = "";
            printerProgramSendAt = DateTime.MinValue;
            printerProgramStartedAt = DateTime.UtcNow;
            printerProgramReceivedAt = DateTime.MinValue;
        }

        bool PrinterProgramFly()
        {
            if (printerProgram.Closed || !printerProgram.IsWorking || printerProgram.CubeGrid != grid ||
                !printerProgram.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership))
                throw new Exception("Программный блок буксира недоступен");

            // Formatting with "R" and the invariant culture keeps each component round-trippable
            // with '.' decimals, so the comma-joined vector never adds extra separators to the '|'
            // message.
            string V(Vector3D v) => string.Join(",", new[] { v.X, v.Y, v.Z }
                .Select(x => x.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
            string goal = V(printerTarget), forward = V(printerHome.Forward), up = V(printerHome.Up);
            // Any change of stage, target or home orientation changes this key, bumps the goal
            // counter and forces an immediate resend. For example, a stage change moves the goal
            // from 3 to 4, and an ARRIVED reply still tagged 3 is then ignored.
            string key = printerStage + "|" + goal + "|" + forward + "|" + up;
            if (key != printerProgramKey)
            {
                printerProgramKey = key;
                printerProgramGoal++;
                printerProgramSendAt = DateTime.MinValue;
            }
            if (DateTime.UtcNow >= printerProgramSendAt)
            {
                // Feed choice: RECOVER is capped at min(0.2, profile feed), so a profile feed of
                // 0.5 gives 0.2 and 0.1 stays 0.1. While approaching, stages starting with LOCAL_
                // or ending with TURN use 0.2 and the others use 1. ALIGN uses 0.2, and every
                // other stage uses the profile feed.
                double feed = printerStage == "RECOVER" ? Math.Min(0.2, printerProfile.Feed) :
                    PrinterApproaching ? (printerStage.StartsWith("LOCAL_") || printerStage.EndsWith("TURN") ? 0.2 : 1) :
                    printerStage == "ALIGN" ? 0.2 : printerProfile.Feed;
                // Field order: tag, MOVE, lease, token, goal counter, pilot id, projector id,
                // engine list, gyro list, target, forward, up, feed.
                string m = string.Join("|", [
                    "OSPR1", "MOVE",
                    printerProgramLease.ToString(System.Globalization.CultureInfo.InvariantCulture), printerProgramToken,
                    printerProgramGoal.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    pilot.EntityId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    printerProjector.EntityId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    string.Join(",", printerProfile.Engines),
                    string.Join(",", printerProfile.Gyros), goal, forward, up,
                    feed.ToString("R", System.Globalization.CultureInfo.InvariantCulture)]);
                ((IMyProgrammableBlock)printerProgram).Run(m);
                // While the key stays the same, the command is resent at most every 200 ms.
                printerProgramSendAt = DateTime.UtcNow.AddMilliseconds(200);
            }
            // A reply belongs to this session only when field 0 is the tag and fields 1 and 2 echo
            // the lease and token. Field 3 carries the goal counter, 5 the status and 6 the
            // reason, which is why at least 7 fields are required.
            var response = printerProgram.CustomData ?? "";
            string[] parts = response.Split('|');
            bool mine = parts.Length >= 7 && parts[0] == "OSPR1" &&
                parts[1] == printerProgramLease.ToString(System.Globalization.CultureInfo.InvariantCulture) && parts[2] == printerProgramToken;
            // The receipt time moves only when the reply text changes. A script that stops
            // rewriting CustomData therefore trips the 3-second loss check, even though its old
            // text is still there.
            if (mine && response != printerProgramSeen) { printerProgramSeen = response; printerProgramReceivedAt = DateTime.UtcNow; }
            if (mine && parts[5] == "STOPPED") throw new Exception("Бортовой скрипт остановлен: " + parts[6]);
            // Before the first reply there is a 4-second grace from the session start; until then
            // the method just reports not arrived.
            if (printerProgramReceivedAt == DateTime.MinValue)
            {
                if (DateTime.UtcNow - printerProgramStartedAt > TimeSpan.FromSeconds(4))
                    throw new Exception("Нет ответа OSPR1. Вставьте скрипт кнопкой «Скрипт» в выбранный программный блок и скомпилируйте");
                return false;
            }
            if (DateTime.UtcNow - printerProgramReceivedAt > TimeSpan.FromSeconds(3))
                throw new Exception("Потеряна обратная связь программного блока");
            // Arrival counts only when the reply echoes the current goal counter, so an ARRIVED
            // for an earlier target is ignored.
            return mine && parts[3] == printerProgramGoal.ToString(System.Globalization.CultureInfo.InvariantCulture) && parts[5] == "ARRIVED";
        }

        /// <summary>
        /// Any exception from sending STOP is swallowed, so the reference and token are always
        /// cleared. With no program set, the method only clears the fields.
        /// </summary>
        void PrinterStopProgram()
        {
            if (printerProgram != null)
            {
                try
                {
                    if (!printerProgram.Closed)
                        ((IMyProgrammableBlock)printerProgram).Run("OSPR1|STOP|" + printerProgramLease.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + printerProgramToken);
                }
                catch { }
            }
            printerProgram = null;
            printerProgramToken = "";
        }

        /// <summary>
        /// The ship must be below 0.2 m/s. In gravity above 0.1, each of the six grid directions
        /// needs at least 1.2 times the weight in thrust. For example, 10000 kg under 9.81 m/s²
        /// needs 117720 N on every axis.
        /// </summary>
        void StartSunAlignment()
        {
            if (pilot.GetShipSpeed() > 0.2)
                throw new Exception("Сначала остановите корабль для разворота к Солнцу");
            Vector3D gravity = pilot.GetTotalGravity();
            if (gravity.Length() > 0.1)
            {
                double weight = pilot.CalculateShipMass().PhysicalMass * gravity.Length() * 1.2;
                if (new[] { grid.WorldMatrix.Right, grid.WorldMatrix.Left, grid.WorldMatrix.Up,
                    grid.WorldMatrix.Down, grid.WorldMatrix.Forward, grid.WorldMatrix.Backward }
                    .Any(axis => MyCubeGrid.MaxThrustInDirection(grid, axis, true) < weight))
                    throw new Exception("Для разворота в гравитации нужна тяга во всех направлениях с запасом 20% относительно веса");
            }
            DirectNavigation.SunFrame(MySector.DirectionToSunNormalized, MySector.SunRotationAxis);
            if (!SunRotationClear())
                throw new Exception("Недостаточно свободного места вокруг корабля для разворота");
            // Total is 1 so that SunUpdate can report completion by setting Visited to 1.
            destination = pilot.GetPosition();
            Status.Target = "Солнце";
            Status.Total = 1;
            pilot.DampenersOverride = true;
            Status.State = "Разворот к Солнцу и выравнивание его пути по горизонтали";
        }

        /// <summary>
        /// The clearance radius is the distance from the centre of mass to the grid's box centre,
        /// plus the box half-diagonal, plus 1 m. It is widened for each physically connected grid.
        /// For example, a centre of mass 2 m off-centre with a half-diagonal of 10 gives 13 m.
        /// </summary>
        bool SunRotationClear()
        {
            Vector3D center = pilot.CenterOfMass;
            BoundingBoxD shipBounds = grid.PositionComp.WorldAABB;
            double radius = Vector3D.Distance(center, shipBounds.Center) + shipBounds.HalfExtents.Length() + 1;
            var connectedGrids = new List<MyCubeGrid>();
            grid.GetConnectedGrids(GridLinkTypeEnum.Physical, connectedGrids);
            foreach (MyCubeGrid connected in connectedGrids)
                radius = Math.Max(radius, Vector3D.Distance(center, connected.PositionComp.WorldAABB.Center) +
                    connected.PositionComp.WorldAABB.HalfExtents.Length() + 1);
            foreach (var entity in MyEntities.GetEntities())
            {
                // Only this grid is skipped by identity; grids connected to it are skipped by the
                // connection test further down.
                if (entity.Closed || entity == grid) continue;
                if (entity is MyPlanet planet)
                {
                    Vector3D probe = center;
                    Vector3D point = planet.GetClosestSurfacePointGlobal(ref probe);
                    Vector3D planetCenter = planet.PositionComp.GetPosition();
                    // Altitude is the distance from the planet centre to the ship minus the
                    // distance from the planet centre to the nearest surface point. Anything below
                    // the radius blocks the turn.
                    if ((center - planetCenter).Length() - (point - planetCenter).Length() < radius) return false;
                    continue;
                }
                if (entity is not MyCubeGrid otherGrid || !grid.IsConnectedTo(otherGrid, GridLinkTypeEnum.Physical))
                {
                    // Only unconnected grids and root voxel maps are tested; child voxel maps are
                    // left out by the RootVoxel check.
                    if ((entity is MyCubeGrid || entity is MyVoxelMap) &&
                        (!(entity is MyVoxelMap voxel) || voxel.RootVoxel == voxel))
                    {
                        BoundingBoxD box = entity.PositionComp.WorldAABB;
                        // Clamping the centre into the box gives the box's nearest point. If the
                        // centre lies inside the box, the distance is zero and the turn is
                        // blocked.
                        if (Vector3D.DistanceSquared(center, Vector3D.Clamp(center, box.Min, box.Max)) < radius * radius)
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The speed abort here is 1 m/s, looser than the 0.2 m/s needed to start. The acos inputs
        /// are clamped because rounding can push a dot product past ±1, which would give NaN.
        /// </summary>
        void SunUpdate()
        {
            if (DateTime.UtcNow - started > TimeSpan.FromMinutes(2))
            {
                Stop("Не удалось завершить разворот к Солнцу за 2 минуты");
                return;
            }
            if (pilot.GetShipSpeed() > 1)
            {
                Stop("Корабль начал двигаться: разворот к Солнцу остановлен");
                return;
            }
            if (!gyros.Any(g => !g.Closed && g.Enabled && g.IsWorking))
            {
                Stop("Потеря гироскопов");
                return;
            }
            if (!SunRotationClear())
            {
                Stop("Препятствие в области разворота корабля");
                return;
            }
            var sun = DirectNavigation.SunFrame(MySector.DirectionToSunNormalized, MySector.SunRotationAxis);
            double angle = Math.Acos(Math.Clamp(Vector3D.Dot(pilot.WorldMatrix.Forward, sun.Forward), -1, 1));
            double roll = Math.Acos(Math.Clamp(Vector3D.Dot(pilot.WorldMatrix.Up, sun.Up), -1, 1));
            Status.Distance = 0;
            Status.PlannedSpeed = 0;
            Status.SunAngleDegrees = angle * 180 / Math.PI;
            Status.SunRollDegrees = roll * 180 / Math.PI;
            pilot.DampenersOverride = true;
            // Alignment finishes only when both the pointing and the roll angle are under 0.005
            // rad, about 0.29°.
            if (angle < 0.005 && roll < 0.005)
            {
                Status.Visited = 1;
                Stop(MySession.Static.Settings.EnableSunRotation
                    ? "Корабль направлен на Солнце; его путь выровнен по горизонтали кабины"
                    : "Корабль направлен на Солнце; вращение Солнца выключено в настройках мира");
                return;
            }
            // The turn rate is in world space. Each gyro maps it into its own frame with the
            // transposed world matrix, which is the inverse of an orthonormal rotation. Each axis
            // is then applied negated to that gyro's pitch, yaw and roll.
            Vector3D turn = DirectNavigation.FrameTurnRate(pilot.WorldMatrix.Forward, pilot.WorldMatrix.Up, sun.Forward, sun.Up);
            controllingGyros = true;
            foreach (var gyro in gyros.Where(g => !g.Closed && g.IsWorking && g.Enabled))
            {
                Vector3D local = Vector3D.TransformNormal(turn, MatrixD.Transpose(gyro.WorldMatrix));
                gyro.GyroOverride = true;
                gyro.Pitch = (float)-local.X;
                gyro.Yaw = (float)-local.Y;
                gyro.Roll = (float)-local.Z;
            }
            Status.State = "Разворот к Солнцу • направление " + Status.SunAngleDegrees.ToString("N1") +
                "° • горизонт " + Status.SunRollDegrees.ToString("N1") + "°";
        }

        /// <summary>
        /// An id of 0 means the entity the local player currently controls, which can be null when
        /// it is not a ship controller. Any other id must name a working, accessible remote control
        /// on a dynamic grid with physics.
        /// </summary>
        IMyShipController ResolveController(long remoteId)
        {
            if (remoteId == 0) return MySession.Static?.ControlledEntity?.Entity as IMyShipController;
            MyEntities.TryGetEntityById(remoteId, out MyEntity entity, false);
            if (!(entity is IMyRemoteControl r) || r.Closed ||
                !(r.CubeGrid is MyCubeGrid g) || g.Closed || g.MarkedForClose || g.IsStatic || g.Physics == null ||
                !r.IsWorking || !r.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership))
                throw new Exception("Выбранный блок удалённого управления недоступен, выключен или выгружен");
            return r;
        }

        /// <summary>
        /// Support and selection are written on every call, but the controller list is rebuilt at
        /// most every 2 seconds.
        /// </summary>
        void UpdateRemoteSummary()
        {
            Status.UnattendedSupported = true;
            Status.SelectedRemoteId = selectedRemoteId;
            if (DateTime.UtcNow < nextRemoteSummary) return;
            nextRemoteSummary = DateTime.UtcNow.AddSeconds(2);
            var characterPosition = MySession.Static?.LocalCharacter?.PositionComp.GetPosition();
            Status.RemoteControllers = MyEntities.GetEntities().OfType<MyCubeGrid>()
                .Where(g => !g.Closed && !g.MarkedForClose && !g.IsStatic && g.Physics != null &&
                    (g == grid && Status.Active || characterPosition.HasValue && Vector3D.DistanceSquared(characterPosition.Value, g.PositionComp.GetPosition()) <= 5000.0 * 5000.0))
                .SelectMany(g => g.GetFatBlocks().OfType<IMyRemoteControl>()
                    .Where(r => r.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership))
                    .Select(r => new RemoteControllerInfo { Id = r.EntityId, GridId = g.EntityId,
                        Name = g.DisplayName + " / " + r.CustomName, Available = r.IsWorking }))
                .OrderBy(r => r.Name).ThenBy(r => r.Id).ToList();
        }

        /// <summary>
        /// Access is checked on all thrusters before any is changed, so one inaccessible thruster
        /// aborts with nothing altered. If the controller is null or not a ship controller, g is
        /// null and the method throws.
        /// </summary>
        void EnableEmergencyDampeners(long remote)
        {
            var c = ResolveController(remote);
            MyCubeGrid g = (c as MyShipController)?.CubeGrid;
            if (g == null) throw new Exception("Корабль недоступен");
            var thrusters = g.GetFatBlocks().OfType<IMyThrust>().ToArray();
            if (thrusters.Any(t => !t.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership)))
                throw new Exception("Нет доступа к двигателям");
            foreach (var t in thrusters.Where(t => !t.Closed)) t.ThrustOverridePercentage = 0;
            c.DampenersOverride = true;
            Status.Speed = c.GetShipVelocities().LinearVelocity.Length();
            Status.State = "Автопилот отключён; гасители включены";
        }
        /// <summary>
        /// Returns false for a missing local player, an unusable grid or pilot, any open thruster
        /// without access, or any remote control on the grid running its own autopilot. Otherwise
        /// NavigationRules.ControlAllowed decides from four inputs: whether the command names a
        /// remote controller (false when command is null), whether the player controls this grid,
        /// whether any controller on it is occupied, and whether W, A, S or D is held.
        /// </summary>
        bool ControlIsValid()
        {
            if (MySession.Static?.LocalHumanPlayer == null || pilot == null || grid == null || grid.Closed ||
                grid.MarkedForClose || grid.IsStatic || grid.Physics == null ||
                pilot.Closed || !pilot.IsWorking || !pilot.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership) ||
                thrusters.Any(t => !t.Closed && !t.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership)))
                return false;
            var active = MySession.Static.ControlledEntity?.Entity as MyShipController;
            var input = MyAPIGateway.Input;
            bool manual = input != null && (input.IsKeyPress(MyKeys.W) || input.IsKeyPress(MyKeys.A) || input.IsKeyPress(MyKeys.S) || input.IsKeyPress(MyKeys.D));
            bool anyControllerUnderControl = grid.GetFatBlocks().OfType<IMyShipController>().Any(c => c.IsUnderControl);
            bool replacementAutopilot = grid.GetFatBlocks().OfType<IMyRemoteControl>().Any(r => r.IsAutoPilotEnabled);
            if (replacementAutopilot) return false;
            return NavigationRules.ControlAllowed(command?.RemoteControllerId > 0, active?.CubeGrid == grid,
                anyControllerUnderControl, manual);
        }
    }
}
