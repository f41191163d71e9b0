/*
 * Runs a periodic client-side update that resets its per-world helpers when the game session
 * changes, reloads settings from disk every two seconds, and drives the scanners and helper
 * modules. Once a second it builds a Snapshot of their states. A thread-pool timer writes that
 * snapshot to disk every 250 ms. Update passes snapshots to the timer only through the pending
 * field, so a newer snapshot replaces one that has not been written yet. An exception in Update
 * stops the autopilot, logs the error, queues an error snapshot and pauses updates for five
 * seconds. PrinterGeometry holds pure vector and matrix helpers for braking, rotation and approach
 * steering.
 */
using HarmonyLib;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using VRage;
using VRageMath;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace LorriTor
{
    internal sealed class Plugin
    {
        /// <summary>
        /// Monotonic millisecond clock behind every deadline below; it is unaffected by changes to
        /// the wall clock.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        Settings settings = new Settings();
        MySession session;
        Timer writer;
        /// <summary>
        /// Newest snapshot not yet written; writers overwrite it and Flush takes it and leaves
        /// null, so only the latest state ever reaches disk.
        /// </summary>
        Snapshot pending;
        /// <summary>
        /// 1 while a Flush is writing; an overlapping call returns at once and leaves pending for
        /// the next tick.
        /// </summary>
        int writing;
        /// <summary>
        /// Deadlines in clock milliseconds; zero makes the step due on the next Update.
        /// </summary>
        long nextDiscovery, nextPublish, retryAt;
        string status = "Ожидание игрового мира";
        readonly ShipScanner ships = new ShipScanner();
        readonly InventoryFillScanner inventoryFill = new InventoryFillScanner();
        readonly P3DInspector printerInspector = new P3DInspector();
        Autopilot autopilot = new Autopilot();
        public FleetShipInfo[] HudMembers
        {
            get
            {
                IEnumerable<long> fleet = settings.FleetMembers;
                // Fleet members are shown only while the saved FleetWorld matches the current
                // session's name, so a fleet saved in one world is not shown in another.
                return autopilot.HudMembers(settings.FleetWorld == session?.Name ? fleet : Array.Empty<long>());
            }
        }
        public void Init(object gameInstance)
        {
            Directory.CreateDirectory(Files.Folder);
            AreaWelder.Init();
            // Due time 0 and period 250 ms: the first flush runs immediately, then four times a
            // second on a pool thread.
            writer = new Timer(_ => Flush(), null, 0, 250);
        }
        void Flush()
        {
            if (Interlocked.Exchange(ref writing, 1) != 0) return;
            try
            {
                // Taking and clearing in one atomic step means a snapshot published during the
                // write is kept for the next tick.
                Snapshot item = Interlocked.Exchange(ref pending, null);
                if (item != null) Files.Write(Files.SnapshotPath, item);
            }
            catch (Exception ex) { Log(ex); }
            finally { Volatile.Write(ref writing, 0); }
        }
        /// <summary>
        /// Any failure while logging is swallowed, so Log can be called from catch blocks without
        /// throwing again.
        /// </summary>
        static void Log(Exception ex) { try { File.AppendAllText(Path.Combine(Files.Folder, "plugin.log"), DateTime.UtcNow.ToString("O") + " " + ex + Environment.NewLine); } catch { } }

        public void Update()
        {
            long now = clock.ElapsedMilliseconds;
            // After a failure, every call is skipped until the five-second back-off ends.
            if (now < retryAt) return;
            try
            {
                // Also true on the first call and when leaving a world (Static becomes null); all
                // per-world state is rebuilt, and the zeroed deadlines force a settings reload and
                // a publish in this same call.
                if (!ReferenceEquals(session, MySession.Static))
                {
                    autopilot.Dispose();
                    autopilot = new Autopilot();
                    BlockHighlights.Clear();
                    TurretRefill.Clear();
                    ships.Clear();
                    inventoryFill.Clear();
                    printerInspector.Clear();
                    session = MySession.Static;
                    nextDiscovery = nextPublish = 0;
                }
                autopilot.Update();
                BlockHighlights.Update(settings);
                AreaWelder.Update(settings);
                TurretRefill.Update(settings);
                printerInspector.Update();
                if (now >= nextDiscovery)
                {
                    nextDiscovery = now + 2000;
                    if (File.Exists(Files.SettingsPath))
                    {
                        try
                        {
                            // A file that fails to read or validate is logged and the previous
                            // settings stay in force.
                            Settings value = Files.Read<Settings>(Files.SettingsPath);
                            value.Validate();
                            settings = value;
                        }
                        catch (Exception ex) { Log(ex); }
                    }
                }
                // Null when there is no session or no spawned character; scanners are then cleared
                // rather than left with stale results.
                Vector3D? player = session?.LocalCharacter?.PositionComp.GetPosition();
                if (player.HasValue) inventoryFill.Update(player.Value, settings.RadiusMeters);
                else inventoryFill.Clear();
                // The ship scan gets half of the configured time budget per update.
                if (player.HasValue && settings.ShipsEnabled) ships.Update(player.Value, settings.RadiusMeters, settings.BudgetMilliseconds * .5);
                else ships.Clear();
                status = session == null ? "Ожидание игрового мира" : player == null ? "Ожидание персонажа" : "VELLANIA • управление кораблями";
                if (now >= nextPublish)
                {
                    nextPublish = now + 1000;
                    Publish(player);
                }
            }
            catch (Exception ex)
            {
                autopilot.Stop("Ошибка плагина", true);
                Log(ex);
                status = "Ошибка сканера: " + ex.Message;
                // Replaces any queued snapshot with a minimal one carrying the error status, so
                // the next flush records the failure.
                pending = new Snapshot { Status = status, World = session?.Name ?? "" };
                retryAt = now + 5000;
            }
        }
        void Publish(Vector3D? player)
        {
            Snapshot snapshot = new Snapshot
            {
                Status = status,
                World = session?.Name ?? "",
                LoadedAsteroids = 0,
                RadiusMeters = settings.RadiusMeters,
                Printer = autopilot.Printer,
                Autopilot = autopilot.Status,
                ScanLod = settings.ScanLod,
                EspStatus = "",
                ServerInfoSupported = true,
                BlockHighlightSupported = true,
                BlockHighlightTypes = BlockHighlights.Types,
                BlockHighlightStatus = BlockHighlights.Status,
                AreaWeldingStatus = AreaWelder.Status + "\n" + AreaWelder.SupplyStatus,
                BlockSupplyShips = AreaWelder.Sources.ToList(),
                TurretRefillStatus = TurretRefill.Status,
                InventoryFillSupported = true,
                InventoryCategoriesSupported = true,
                InventoryFillStatus = inventoryFill.Status,
                InventoryGroups = inventoryFill.Results,
                Server = CurrentServer()
            };
            // Ships stays unset when scanning is off or there is no character.
            if (player.HasValue && settings.ShipsEnabled) snapshot.Ships = ships.Snapshot(player.Value);
            Interlocked.Exchange(ref pending, snapshot);
        }
        ServerConnection CurrentServer()
        {
            var multiplayer = MyMultiplayer.Static;
            // No connection info while hosting, in single player or outside a world.
            if (session == null || multiplayer == null || multiplayer.IsServer) return null;
            if (multiplayer.IsLobby) return new ServerConnection { Name = session.Name, LobbyId = multiplayer.LobbyId };
            // The server item is read through reflection; if the property is missing or of another
            // type, the result is null.
            var server = multiplayer.GetType().GetProperty("Server")?.GetValue(multiplayer) as VRage.GameServices.MyGameServerItem;
            if (server == null || string.IsNullOrWhiteSpace(server.ConnectionString)) return null;
            return new ServerConnection { Name = server.Name ?? session.Name, Address = server.ConnectionString };
        }
        public void Dispose()
        {
            autopilot.Dispose();
            ships.Clear();
            AreaWelder.Dispose();
            TurretRefill.Clear();
            writer?.Dispose();
            // Final snapshot marks the plugin stopped; the direct Flush writes it after the timer
            // is disposed.
            Interlocked.Exchange(ref pending, new Snapshot { Status = "Плагин остановлен" });
            Flush();
        }
    }

    internal static class PrinterGeometry
    {
        /// <summary>
        /// Braking is counted at 30%, with a floor of .02, plus a 3-second reaction distance.
        /// Example: speed 10 and braking 10 give 100/6 + 30 + .1 ≈ 46.77.
        /// </summary>
        public static double BrakeDistance(double speed, double braking) => speed * speed / (2 * Math.Max(.02, braking * .3)) + speed * 3 + .1;
        public static Vector3D BrakeAcceleration(Vector3D velocity, double available)
        {
            double speed = velocity.Length();
            // Opposes the velocity, capped at four times the speed. Example: speed 0.5 with 10
            // available gives magnitude 2, so a slow ship is not over-braked.
            return speed < 1e-8 ? Vector3D.Zero : -velocity / speed * Math.Min(Math.Max(0, available), speed * 4);
        }
        /// <summary>
        /// The sum of the dot products of matching axes is the trace of the relative rotation;
        /// angle = acos((trace-1)/2). The clamp absorbs rounding just outside [-1,1].
        /// </summary>
        public static double RotationAngle(MatrixD from, MatrixD to) => Math.Acos(Math.Clamp((Vector3D.Dot(Vector3D.Normalize(from.Right), Vector3D.Normalize(to.Right))
            + Vector3D.Dot(Vector3D.Normalize(from.Up), Vector3D.Normalize(to.Up)) + Vector3D.Dot(Vector3D.Normalize(from.Backward), Vector3D.Normalize(to.Backward)) - 1) / 2, -1, 1));
        /// <summary>
        /// Chord swept by a point at radius r turning by angle, plus .15. Example: r=2, angle=π/2
        /// gives 4·0.707+.15 ≈ 2.98.
        /// </summary>
        public static double RotationMargin(double radius, double angle) => 2 * radius * Math.Sin(Math.Clamp(angle, 0, Math.PI) / 2) + .15;
        public static BoundingBoxD HalfCellBounds(Vector3I cell, double size, MatrixD orientation)
        { var b = BoundingBoxD.CreateInvalid(); for (int i = 0; i < 8; i++) { var corner = new Vector3D((i & 1) == 0 ? -.5 : .5, (i & 2) == 0 ? -.5 : .5, (i & 4) == 0 ? -.5 : 0) * size; b.Include((Vector3D)cell * size + Vector3D.TransformNormal(corner, orientation)); } return b; }
        public static Vector3D LocalTurnRate(MatrixD from, MatrixD to)
        {
            from.Translation = to.Translation = Vector3D.Zero;
            var r = QuaternionD.CreateFromRotationMatrix(MatrixD.Transpose(from) * to); r.Normalize();
            // Forcing W non-negative picks the shorter of the two equivalent rotations.
            var axis = new Vector3D(r.X, r.Y, r.Z) * (r.W < 0 ? -1 : 1); double length = axis.Length();
            if (length < 1e-10) return Vector3D.Zero;
            double angle = 2 * Math.Atan2(length, Math.Abs(r.W));
            // Gain 1.2, capped at .15. Example: angle 0.1 gives 0.12; angle 0.5 is capped to .15.
            return axis / length * Math.Min(.15, angle * 1.2);
        }
        public static MatrixD TurnPose(MatrixD ship, MatrixD pilot, MatrixD target, Vector3D pivotLocal, Vector3D center, double fraction)
        {
            pilot.Translation = target.Translation = Vector3D.Zero; ship.Translation = Vector3D.Zero;
            var start = QuaternionD.CreateFromRotationMatrix(pilot); start.Normalize();
            var end = QuaternionD.CreateFromRotationMatrix(target); end.Normalize();
            var blended = MatrixD.CreateFromQuaternion(QuaternionD.Slerp(start, end, fraction));
            // Keeps the ship's orientation relative to the pilot while the pilot turns by fraction
            // toward target.
            var world = ship * MatrixD.Transpose(pilot) * blended;
            // Places the ship so its local pivot stays at center during the turn.
            world.Translation = center - Vector3D.TransformNormal(pivotLocal, world);
            return world;
        }
        public static Vector3D Acceleration(Vector3D error, Vector3D axis, Vector3D velocity, double maximum, double braking)
        {
            double along = Vector3D.Dot(error, axis);
            // Splits the error into a component along the axis and a sideways remainder.
            var perpendicular = error - axis * along;
            double speed = PrinterRules.ApproachSpeed(Math.Abs(along), maximum, braking);
            var side = perpendicular * 1.3;
            // Sideways correction has gain 1.3, capped at .08, so lateral drift is nudged gently.
            if (side.Length() > .08) side = Vector3D.Normalize(side) * .08;
            // Steers toward the desired velocity with gain 2.
            return (axis * Math.Sign(along) * speed + side - velocity) * 2;
        }
        public static System.Collections.Generic.IEnumerable<Vector3D[]> ApproachRoutes(Vector3D start, Vector3D origin, Vector3D axis, Vector3D outer)
        {
            // Candidates in order: direct to outer, then for each detour edge via that edge, then
            // via a point beside start.
            yield return new[] { outer };
            foreach (var edge in WeldingGeometry.LocalDetours(origin, outer, start))
            {
                yield return new[] { edge, outer };
                // The edge shifted along the axis to start's axial level.
                var beside = edge + axis * Vector3D.Dot(start - edge, axis);
                yield return new[] { beside, edge, outer };
            }
        }
        public static Vector3D TransitAcceleration(Vector3D error, Vector3D velocity, double maximum, double braking)
        {
            double distance = error.Length();
            // The extra cap of .15 × distance slows the final approach. Example: 2 m left caps
            // speed at 0.3.
            double speed = Math.Min(PrinterRules.ApproachSpeed(distance, maximum, braking), distance * .15);
            return ((distance > 1e-8 ? error / distance * speed : Vector3D.Zero) - velocity) * .6;
        }
        public static MatrixD PilotFrame(MatrixD projector, MatrixD pilot, MatrixD desiredProjector)
        {
            pilot.Translation = desiredProjector.Translation = projector.Translation = Vector3D.Zero;
            // Rotation only: the pilot's orientation relative to the projector, reapplied to
            // desiredProjector, gives the pilot orientation that puts the projector at that pose.
            return MatrixD.Transpose(projector * MatrixD.Transpose(pilot)) * desiredProjector;
        }
    }
}
