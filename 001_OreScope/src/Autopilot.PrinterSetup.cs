/*
 * Runs the ship-printer setup of the autopilot. A throttled scan lists the nearby programmable
 * blocks, projectors and welder walls for the UI, and a throttled reader takes printer commands
 * from a file and handles stop, speed, skip or start requests. A start request goes through
 * PrinterResolve, which binds the tug, the projector and a checked 19 by 12 welder wall and
 * reloads a matching saved profile. PrinterCapture builds that profile from the current geometry,
 * and PrinterTakeControl then claims the stored engines and gyros. The shared Printer status
 * object, the printer* fields and one profile file per projector link these steps, and each step
 * throws an exception with a user message when a precondition fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.World;
using SpaceEngineers.Game.Entities.Blocks;
using VRage.Game;
using VRage.Game.Entity;
using VRageMath;

namespace OreScope {
    internal sealed partial class Autopilot {
        /// <summary>
        /// Rebuilds the lists of programmable blocks, projectors and welder walls near the local
        /// character, and each list replaces the previous one as a whole. Programs and projectors
        /// are sorted by their "grid / block" name, while walls keep the order in which the grids
        /// are enumerated.
        /// </summary>
        private void UpdatePrinterDiscovery() {
            // These values are written on every call, before the throttle check, so they stay
            // current between scans.
            Printer.Supported = Printer.LocalAlignmentSupported = true;
            Printer.Session = session;
            Printer.World = MySession.Static?.Name ?? "";
            Printer.ProgrammableBlockSupported = true;
            if (DateTime.UtcNow < printerDiscoveryAt) {
                return;
            }
            // The next scan is due two seconds from now, and the check above returns early until
            // then.
            printerDiscoveryAt = DateTime.UtcNow.AddSeconds(2d);
            Vector3D? player = MySession.Static?.LocalCharacter?.PositionComp.GetPosition();
            // With no local character there is no centre to search from. Projectors and walls are
            // emptied, and the previous program list is left as it was.
            if (!player.HasValue) {
                Printer.Projectors.Clear();
                Printer.Walls.Clear();
                return;
            }
            // A squared distance of 2.5e+07 is a 5000 m radius around the character, measured to
            // the centre of each grid's world bounding box. Closed, closing and physics-less grids
            // are dropped.
            MyCubeGrid[] grids = MyEntities.GetEntities()
                .OfType<MyCubeGrid>()
                .Where(g => !g.Closed && !g.MarkedForClose && g.Physics != null
                    && Vector3D.DistanceSquared(player.Value, g.PositionComp.WorldAABB.Center) < 2.5e+07)
                .ToArray();
            // Programmable blocks count on non-static grids of any size, and only when the local
            // player has access.
            Printer.Programs = grids
                .Where(g => !g.IsStatic)
                .SelectMany(g => g.GetFatBlocks().OfType<MyProgrammableBlock>())
                .Where(b => b.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership))
                .Select(b => new PrinterProgramInfo {
                    Id = b.EntityId,
                    GridId = b.CubeGrid.EntityId,
                    Name = b.CubeGrid.DisplayName + " / " + b.CustomName?.ToString()
                })
                .OrderBy(b => b.Name)
                .ToList();
            // Projectors are taken only from non-static large grids, which matches
            // PrinterResolve's rule that the projector sits on the tug's large grid. Total is the
            // projector's block count for its current projection.
            Printer.Projectors = grids
                .Where(g => !g.IsStatic && g.GridSize > 2f)
                .SelectMany(g => g.GetFatBlocks().OfType<MyProjectorBase>())
                .Where(p => p.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership))
                .Select(p => new PrinterProjectorInfo {
                    Id = p.EntityId,
                    GridId = p.CubeGrid.EntityId,
                    Name = p.CubeGrid.DisplayName + " / " + p.CustomName?.ToString(),
                    Total = ((Sandbox.ModAPI.Ingame.IMyProjector)p).TotalBlocks
                })
                .OrderBy(p => p.Name)
                .ToList();
            List<PrinterWallInfo> walls = new List<PrinterWallInfo>();
            // Walls are searched only on static large grids, because PrinterResolve requires a
            // static reference welder.
            foreach (MyCubeGrid wallGrid in grids.Where(g => g.IsStatic && g.GridSize > 2f)) {
                MyShipWelder[] welders = wallGrid.GetFatBlocks()
                    .OfType<MyShipWelder>()
                    .Where(w => w.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership))
                    .ToArray();
                // 228 is the 19 × 12 welder count that PrinterResolve later checks position by
                // position. A grid with fewer accessible welders is not offered, and one with more
                // is still offered.
                if (welders.Length >= 228) {
                    // Welders with the exact name "[P3D] WELD 001" become anchors, and each one
                    // found yields its own wall entry.
                    MyShipWelder[] anchors = welders
                        .Where(w => ((Sandbox.ModAPI.Ingame.IMyTerminalBlock)w).CustomName == "[P3D] WELD 001")
                        .ToArray();
                    if (anchors.Length == 0) {
                        // Without a named anchor, the welders are ordered by their position along
                        // the Up axis and then along the Right axis of the first welder's wall
                        // frame, and the lowest one is taken. That is the welder PrinterResolve
                        // treats as column 0, row 0 before stepping along +Right and +Up.
                        MatrixD frame = PrinterWallMatrix(welders[0]);
                        anchors = new[] {
                            welders
                                .OrderBy(w => Vector3D.Dot(w.PositionComp.GetPosition(), frame.Up))
                                .ThenBy(w => Vector3D.Dot(w.PositionComp.GetPosition(), frame.Right))
                                .First()
                        };
                    }
                    foreach (MyShipWelder anchor in anchors) {
                        // Welders is reported as the fixed 228, not as the number of welders
                        // found.
                        walls.Add(new PrinterWallInfo {
                            Id = anchor.EntityId,
                            GridId = wallGrid.EntityId,
                            Name = wallGrid.DisplayName + " / " + ((Sandbox.ModAPI.Ingame.IMyTerminalBlock)anchor).CustomName,
                            Welders = 228
                        });
                    }
                }
            }
            Printer.Walls = walls;
        }

        /// <summary>
        /// Polls the command file at most once every 100 ms and handles each command Id once. An
        /// IOException or InvalidOperationException while reading leaves the command for the next
        /// poll.
        /// </summary>
        private void ReadPrinterCommands() {
            if (DateTime.UtcNow < printerReadAt) {
                return;
            }
            printerReadAt = DateTime.UtcNow.AddMilliseconds(100d);
            if (!File.Exists(Files.PrinterPath)) {
                return;
            }
            PrinterCommand request;
            try {
                request = Files.Read<PrinterCommand>(Files.PrinterPath);
            } catch (IOException) {
                return;
            } catch (InvalidOperationException) {
                return;
            }
            // Remembering the last Id makes repeated reads of an unchanged file do nothing. The Id
            // is marked as seen before validation, so a rejected command is not retried until a
            // new Id arrives.
            if (request == null || request.Id == printerSeen) {
                return;
            }
            printerSeen = request.Id;
            // Stop is honoured without the CommandValid check and is acknowledged through
            // CommandId at once.
            if (request.Action == PrinterAction.Stop) {
                Stop("Принтер остановлен пользователем");
                Printer.CommandId = request.Id;
                return;
            }
            if (!PrinterRules.CommandValid(request, session, DateTime.UtcNow)) {
                return;
            }
            // CommandId acknowledges the command as accepted even if the handling below then fails
            // with a message.
            Printer.CommandId = request.Id;
            try {
                // True when the request names the same tug, projector, wall and backend as the
                // bound setup. The program id counts only for the ProgrammableBlock backend.
                bool sameSetup = Printer.RemoteId == request.RemoteId
                    && Printer.ProjectorId == request.ProjectorId
                    && Printer.WallId == request.WallId
                    && Printer.Backend == request.Backend
                    && (request.Backend != PrinterBackend.ProgrammableBlock || Printer.ProgramId == request.ProgramId);
                // The feed is applied at any time, but while running only for the current setup.
                // It is stored in the profile only when a profile for the same setup is loaded.
                if (request.Action == PrinterAction.Speed) {
                    if (printerRunning && !sameSetup) {
                        throw new Exception("Остановите принтер перед сменой корабля");
                    }
                    if (printerProfile != null && sameSetup) {
                        printerProfile.Feed = request.Feed;
                        SavePrinterProfile();
                    }
                    Printer.Feed = request.Feed;
                    return;
                }
                // Skip needs the bound setup, a loaded profile, the PRINT stage, a running printer
                // and a projector within 0.08 m of printerTarget, and layer 45 or beyond is
                // refused. The skipped index is recorded, the layer advances and MOVE starts; for
                // example, Layer 10 becomes Skipped 10 and Layer 11.
                if (request.Action == PrinterAction.Skip) {
                    if (!sameSetup || printerProfile == null || printerStage != "PRINT") {
                        throw new Exception("Пропуск доступен на остановленном слое печати");
                    }
                    if (printerProfile.Layer >= 45) {
                        throw new Exception("Последний слой не пропускается");
                    }
                    if (!printerRunning) {
                        throw new Exception("Сначала продолжите печать");
                    }
                    if (Vector3D.Distance(printerProjector.PositionComp.GetPosition(), printerTarget) > 0.08) {
                        throw new Exception("Буксир между слоями");
                    }
                    printerProfile.Skipped = printerProfile.Layer;
                    printerProfile.Layer++;
                    SavePrinterProfile();
                    PrinterBeginStage("MOVE");
                    return;
                }
                if (printerRunning) {
                    throw new Exception("Сначала остановите принтер");
                }
                // A start needs every other autopilot idle, so an active status, a pending dock
                // launch or a running mining service blocks it.
                if (Status.Active || pendingDockLaunch != null || miningServiceActive) {
                    throw new Exception("Сначала остановите другой автопилот");
                }
                // Stop ends the previous run before PrinterResolve rebinds the pilot, grid and
                // hardware references. The request is then kept as pending with its time, and
                // Status.Active marks the autopilot busy while the projection and armour are
                // inspected.
                Stop("Подготовка принтера");
                PrinterResolve(request);
                printerPending = request;
                printerPendingAt = DateTime.UtcNow;
                Printer.Inspecting = true;
                Printer.State = "Проверка проекции и брони";
                Status.Active = true;
            } catch (Exception error) {
                // Errors stop the autopilot only when nothing is printing. During a print the
                // message goes to Printer.State and the running print continues.
                if (!printerRunning) {
                    Stop("Принтер: " + error.Message);
                } else {
                    Printer.State = error.Message;
                }
            }
        }

        /// <summary>
        /// Binds a request to live entities: the remote controller's large-grid tug, the program
        /// chosen by PrinterResolveProgram, a projector on that tug and a static welder wall. It
        /// throws with a user message at the first failed check, then records the setup in Printer
        /// and command and tries to reuse a saved profile.
        /// </summary>
        private void PrinterResolve(PrinterCommand c) {
            pilot = ResolveController(c.RemoteId);
            grid = (pilot as MyShipController)?.CubeGrid;
            if (grid == null || grid.GridSize < 2f) {
                throw new Exception("Для этого принтера нужен буксир большой сетки");
            }
            PrinterResolveProgram(c);
            MyEntities.TryGetEntityById(c.ProjectorId, out MyEntity projectorEntity, false);
            printerProjector = projectorEntity as MyProjectorBase;
            MyEntities.TryGetEntityById(c.WallId, out MyEntity wallEntity, false);
            printerReference = wallEntity as MyShipWelder;
            if (printerProjector == null || printerProjector.Closed || printerProjector.CubeGrid != grid
                || !printerProjector.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership)) {
                throw new Exception("Проектор должен быть на основной сетке выбранного буксира");
            }
            if (printerReference == null || printerReference.Closed || !printerReference.CubeGrid.IsStatic
                || !printerReference.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership)) {
                throw new Exception("Выбранная сварочная стенка недоступна");
            }
            ((Sandbox.ModAPI.Ingame.IMyFunctionalBlock)printerProjector).Enabled = true;
            // The projector is switched on, and its terminal property KeepProjection is set to
            // true.
            Sandbox.ModAPI.Interfaces.TerminalPropertyExtensions.SetValueBool(printerProjector, "KeepProjection", true);
            printerWall.Clear();
            MatrixD wall = PrinterWallMatrix(printerReference);
            // Walks a lattice of 19 columns by 12 rows with a 5 m pitch from the reference welder
            // along the wall's Right and Up axes. Each point must hold an accessible welder within
            // 0.05 m of it and within 0.004 rad of the wall's orientation. Welders are stored row
            // by row, so index = row × 19 + column; row 1, column 2 is index 21, at 10 m Right and
            // 5 m Up.
            for (int row = 0; row < 12; row++) {
                for (int column = 0; column < 19; column++) {
                    Vector3D point = wall.Translation + wall.Right * column * 5d + wall.Up * row * 5d;
                    // WorldToGridInteger maps the lattice point to a cell of the wall grid, and
                    // the distance check below then requires the block's own position to match the
                    // point.
                    Sandbox.Game.Entities.Cube.MySlimBlock slim = printerReference.CubeGrid.GetCubeBlock(printerReference.CubeGrid.WorldToGridInteger(point));
                    Sandbox.ModAPI.IMyShipWelder welder = slim?.FatBlock as Sandbox.ModAPI.IMyShipWelder;
                    if (welder == null
                        || Vector3D.Distance(((VRage.Game.ModAPI.Ingame.IMyEntity)welder).GetPosition(), point) > 0.05
                        || FrameError(PrinterWallMatrix((MyShipWelder)slim.FatBlock), wall) > 0.004
                        || !((Sandbox.ModAPI.Ingame.IMyTerminalBlock)welder).HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership)) {
                        // The message names the first failing column;row, counted from the
                        // reference welder.
                        throw new Exception("Нужна стенка P3D: 19 × 12 сварщиков с шагом 5 м; отсутствует сварщик " + column.ToString() + ";" + row.ToString());
                    }
                    printerWall.Add(welder);
                }
            }
            Printer.RemoteId = c.RemoteId;
            Printer.ProjectorId = c.ProjectorId;
            Printer.WallId = c.WallId;
            Printer.WallWelders = printerWall.Count;
            Printer.Feed = c.Feed;
            selectedRemoteId = c.RemoteId;
            command = new AutopilotCommand { Mode = AutopilotMode.Printer, RemoteControllerId = c.RemoteId };
            printerInspection.Bind(printerProjector);
            // Any previous profile is dropped. Calibration holds only if a saved profile matches
            // this world, plan, projector, remote, wall and ship.
            printerProfile = null;
            Printer.Calibrated = false;
            string profilePath = PrinterProfile.PathFor(c.ProjectorId);
            if (File.Exists(profilePath)) {
                try {
                    PrinterProfile profile = Files.Read<PrinterProfile>(profilePath);
                    // Plan includes the projector's ProjectionOffset, so a shifted projection
                    // invalidates the saved calibration, and so does a different tug entity id. A
                    // read error leaves the printer uncalibrated.
                    if (profile.Valid()
                        && profile.World == MySession.Static.Name
                        && profile.Plan == PrinterPlan()
                        && profile.ProjectorId == c.ProjectorId
                        && profile.RemoteId == c.RemoteId
                        && profile.WallId == c.WallId
                        && profile.ShipId == grid.EntityId) {
                        printerProfile = profile;
                        Printer.Calibrated = true;
                        LoadPrinterFrame();
                    }
                } catch (IOException) {
                } catch (InvalidOperationException) {
                }
            }
        }

        /// <summary>
        /// Builds a wall frame at the welder's position, facing opposite the welder's Forward and
        /// using the welder's Up. Right follows from those two axes, so Right and Up span the
        /// welder plane and Backward points the way the welder faces.
        /// </summary>
        private static MatrixD PrinterWallMatrix(MyShipWelder w) {
            return MatrixD.CreateWorld(w.PositionComp.GetPosition(), -w.WorldMatrix.Forward, w.WorldMatrix.Up);
        }

        /// <summary>
        /// Returns the angle in radians between two frames, taken from the worse of the Forward and
        /// Up alignments. Clamp stops rounding above 1 from making Acos return NaN. For example, a
        /// dot product of 0.99999 gives about 0.0045 rad, which exceeds the 0.004 tolerance used
        /// here.
        /// </summary>
        private static double FrameError(MatrixD a, MatrixD b) {
            return Math.Acos(Math.Clamp(Math.Min(Vector3D.Dot(a.Forward, b.Forward), Vector3D.Dot(a.Up, b.Up)), -1d, 1d));
        }

        /// <summary>
        /// This is the plan key stored in the profile, and it changes whenever the projector's
        /// ProjectionOffset changes.
        /// </summary>
        private string PrinterPlan() {
            return "3f57b0849395c0b9/anchor-v2/" + ((Sandbox.ModAPI.Ingame.IMyProjector)printerProjector).ProjectionOffset.ToString();
        }

        /// <summary>
        /// Gives the world start point for the projector: 5 m along -Right, 2.5 m up and 8 m along
        /// Backward from the reference welder. To that it adds the projection anchor minus (2, 5,
        /// 1) in grid cells, rotated into the wall frame. For example, an anchor of (4, 5, 1) on a
        /// 2.5 m grid adds 5 m along Right, which cancels the -5 m.
        /// </summary>
        private Vector3D PrinterStart(MatrixD wall) {
            return wall.Translation + wall.Right * -5d + wall.Up * 2.5 + wall.Backward * 8d
                + Vector3D.TransformNormal((Vector3D)(PrinterInspection.Anchor(printerProjector) - new Vector3I(2, 5, 1)) * grid.GridSize, wall);
        }

        /// <summary>
        /// Rebuilds the working geometry from the stored arrays. printerHome holds only the tug
        /// orientation, with a zero translation, and printerWallFrame holds the wall as it was at
        /// capture. Printer.Layer reports the stored layer plus one, so a stored 0 shows as 1.
        /// </summary>
        private void LoadPrinterFrame() {
            PrinterProfile profile = printerProfile;
            printerOrigin = DockingGeometry.Vector(profile.Origin);
            printerAxis = DockingGeometry.Vector(profile.Axis);
            printerHome = MatrixD.CreateWorld(Vector3D.Zero, DockingGeometry.Vector(profile.Forward), DockingGeometry.Vector(profile.Up));
            printerWallFrame = MatrixD.CreateWorld(DockingGeometry.Vector(profile.WallPosition), DockingGeometry.Vector(profile.WallForward), DockingGeometry.Vector(profile.WallUp));
            Printer.Layer = profile.Layer + 1;
            Printer.Feed = profile.Feed;
        }

        /// <summary>
        /// Writes only a non-null profile that passes Valid, to a file keyed by its projector id,
        /// so each projector keeps one calibration.
        /// </summary>
        private void SavePrinterProfile() {
            if (printerProfile?.Valid() ?? false) {
                Files.Write<PrinterProfile>(PrinterProfile.PathFor(printerProfile.ProjectorId), printerProfile);
            }
        }

        /// <summary>
        /// Records the calibration in one of two modes. With align false, the tug must already sit
        /// within 0.15 m of PrinterStart, within 0.004 rad of the wall frame and nearly at rest;
        /// the actual projector position becomes the origin and the profile is saved. With align
        /// true, the tug only has to be within 5 km; the computed start becomes the origin and the
        /// profile stays in memory only, with Calibrated unchanged.
        /// </summary>
        private void PrinterCapture(PrinterCommand c, bool align) {
            // The projector must not already have a ship under construction.
            if (!printerInspection.Empty()) {
                throw new Exception("Для настройки нужен пустой буксир без уже строящегося корабля; старые перемычка и затравка не нужны");
            }
            MatrixD wall = PrinterWallMatrix(printerReference);
            Vector3D start = PrinterStart(wall);
            Vector3D offset = printerProjector.PositionComp.GetPosition() - start;
            if (align && offset.Length() > 5000d) {
                throw new Exception("Для автоподлёта подведите буксир ближе 5 км к стенке");
            }
            if (!align && (offset.Length() > 0.15
                || FrameError(printerProjector.WorldMatrix, wall) > 0.004
                || pilot.GetShipVelocities().LinearVelocity.Length() > 0.03
                || pilot.GetShipVelocities().AngularVelocity.Length() > 0.002)) {
                throw new Exception("Для записи нуля точно остановите буксир в начале печати или нажмите «Выровнять»");
            }
            // When aligning, PrinterGeometry.PilotFrame supplies the controller orientation;
            // otherwise the controller's current orientation is recorded.
            MatrixD frame = align
                ? PrinterGeometry.PilotFrame(printerProjector.WorldMatrix, ((VRage.ModAPI.IMyEntity)pilot).WorldMatrix, wall)
                : ((VRage.ModAPI.IMyEntity)pilot).WorldMatrix;
            // Every thruster on the grid is recorded, but only gyros that are working and enabled.
            // Any of them without player access rejects the capture.
            Sandbox.ModAPI.IMyThrust[] engines = grid.GetFatBlocks().OfType<Sandbox.ModAPI.IMyThrust>().ToArray();
            Sandbox.ModAPI.IMyGyro[] workingGyros = grid.GetFatBlocks()
                .OfType<Sandbox.ModAPI.IMyGyro>()
                .Where(g => ((VRage.Game.ModAPI.Ingame.IMyCubeBlock)g).IsWorking && ((Sandbox.ModAPI.Ingame.IMyFunctionalBlock)g).Enabled)
                .ToArray();
            if (engines.Length == 0 || workingGyros.Length == 0
                || engines.Any(e => !((Sandbox.ModAPI.Ingame.IMyTerminalBlock)e).HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership))
                || workingGyros.Any(g => !((Sandbox.ModAPI.Ingame.IMyTerminalBlock)g).HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership))) {
                throw new Exception("Нет доступных двигателей и гироскопов буксира");
            }
            // Vectors are stored as arrays so that the profile can be written to file and later
            // rebuilt by LoadPrinterFrame.
            printerProfile = new PrinterProfile {
                World = MySession.Static.Name,
                Plan = PrinterPlan(),
                RemoteId = c.RemoteId,
                ProjectorId = c.ProjectorId,
                WallId = c.WallId,
                ShipId = grid.EntityId,
                Feed = c.Feed,
                Origin = DockingGeometry.Array(align ? start : printerProjector.PositionComp.GetPosition()),
                Axis = DockingGeometry.Array(wall.Backward),
                Forward = DockingGeometry.Array(frame.Forward),
                Up = DockingGeometry.Array(frame.Up),
                WallPosition = DockingGeometry.Array(wall.Translation),
                WallForward = DockingGeometry.Array(wall.Forward),
                WallUp = DockingGeometry.Array(wall.Up),
                Engines = engines.Select(e => ((VRage.ModAPI.IMyEntity)e).EntityId).ToList(),
                Gyros = workingGyros.Select(g => ((VRage.ModAPI.IMyEntity)g).EntityId).ToList()
            };
            if (!printerProfile.Valid()) {
                throw new Exception("Не удалось записать геометрию буксира");
            }
            LoadPrinterFrame();
            if (!align) {
                SavePrinterProfile();
                Printer.Calibrated = true;
            }
        }

        /// <summary>
        /// Resolves the engines and gyros saved in printerProfile, which must be set, and takes
        /// them over. Any id that no longer maps to an accessible block on the tug grid throws an
        /// exception, and gyros must also be working.
        /// </summary>
        private void PrinterTakeControl() {
            thrusters.Clear();
            foreach (long engineId in printerProfile.Engines) {
                MyEntities.TryGetEntityById(engineId, out MyEntity entity, false);
                Sandbox.ModAPI.IMyThrust thrust = entity as Sandbox.ModAPI.IMyThrust;
                if (thrust == null || ((VRage.Game.ModAPI.Ingame.IMyEntity)thrust).Closed
                    || (object)((VRage.Game.ModAPI.IMyCubeBlock)thrust).CubeGrid != grid
                    || !((Sandbox.ModAPI.Ingame.IMyTerminalBlock)thrust).HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership)) {
                    throw new Exception("Недоступен двигатель, сохранённый при настройке буксира");
                }
                thrusters.Add(thrust);
            }
            // The gyros held before are released before the list is rebuilt.
            ReleaseGyros();
            gyros.Clear();
            foreach (long gyroId in printerProfile.Gyros) {
                MyEntities.TryGetEntityById(gyroId, out MyEntity entity, false);
                Sandbox.ModAPI.IMyGyro gyro = entity as Sandbox.ModAPI.IMyGyro;
                if (gyro == null || ((VRage.Game.ModAPI.Ingame.IMyEntity)gyro).Closed
                    || (object)((VRage.Game.ModAPI.IMyCubeBlock)gyro).CubeGrid != grid
                    || !((VRage.Game.ModAPI.Ingame.IMyCubeBlock)gyro).IsWorking
                    || !((Sandbox.ModAPI.Ingame.IMyTerminalBlock)gyro).HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership)) {
                    throw new Exception("Недоступен гироскоп буксира");
                }
                gyros.Add(gyro);
            }
            // With a program bound, the hardware goes to the programmable-block path: the original
            // gyro power is recorded and the wall is claimed. The result of PrinterHardware is not
            // checked on this path.
            if (printerProgram != null) {
                printerProgramOwnsHardware = true;
                foreach (Sandbox.ModAPI.IMyGyro gyro in gyros) {
                    // TryAdd keeps a power value that is already recorded, so a repeated take-over
                    // does not overwrite the original value with the 1 set below.
                    printerGyroPower.TryAdd(gyro, ((Sandbox.ModAPI.Ingame.IMyGyro)gyro).GyroPower);
                }
                printerProgramStartedAt = DateTime.UtcNow;
                printerWallOwned = true;
                PrinterSetWall(false);
                PrinterHardware();
                return;
            }
            // For direct control, thrust overrides start at zero, and the throttle, gyro-command,
            // timing and braking state are reset to their initial values.
            modifiedThrust = controllingGyros = true;
            pilot.DampenersOverride = true;
            foreach (Sandbox.ModAPI.IMyThrust thrust in thrusters) {
                thrust.ThrustOverridePercentage = 0f;
            }
            printerThrottle.Clear();
            printerGyroCommands.Clear();
            printerControlAt = DateTime.MinValue;
            printerNativeBraking = false;
            printerBrakeResponseAt = DateTime.MinValue;
            foreach (Sandbox.ModAPI.IMyGyro gyro in gyros) {
                // Each gyro starts at full power with a zero rate command, and its earlier power
                // is kept for later restoring.
                printerGyroPower.TryAdd(gyro, ((Sandbox.ModAPI.Ingame.IMyGyro)gyro).GyroPower);
                ((Sandbox.ModAPI.Ingame.IMyGyro)gyro).GyroPower = 1f;
                PrinterWriteGyro(gyro, Vector3D.Zero);
            }
            printerWallOwned = true;
            PrinterSetWall(false);
            // Unlike the program path, a failed PrinterHardware check here aborts the take-over.
            if (!PrinterHardware()) {
                throw new Exception("Буксир не готов к полёту");
            }
        }
    }
}
