/*
 * Reads printer commands from a file and uses them to drive a large-grid tug that carries a
 * projector past a static wall of 19 × 12 welders, printing a ship layer by layer.
 * ReadPrinterCommands polls the file and handles Stop, Speed and Skip at once. Any other action
 * stops the other autopilots, resolves the ship, projector and wall through PrinterResolve, and
 * parks the command as pending. PrinterExecute later calibrates through PrinterCapture, checks the
 * wall and the hardware, takes control of the saved thrusters and gyros, and starts a stage.
 * Calibration is kept as a PrinterProfile per projector, and any failure is thrown as an exception
 * carrying the user-facing message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Sandbox;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Sandbox.ModAPI.Interfaces;
using Sandbox.Game.Weapons;
using VRage;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRage.Game.Entity;
using VRage.Game.ModAPI.Ingame.Utilities;
using VRage.Input;
using VRage.Utils;
using VRageMath;
using SpaceEngineers.Game.Entities.Blocks;
using MyShipController = Sandbox.Game.Entities.MyShipController;

namespace LorriTor;

internal sealed partial class Autopilot : IDisposable
{
    /// <summary>
    /// Called repeatedly; each new command id is acted on once, and any thrown message either stops
    /// the printer or, while printing, only replaces the state text.
    /// </summary>
    void ReadPrinterCommands()
    {
        if (DateTime.UtcNow < printerReadAt) return;
        // Throttles file reads to one every 100 ms regardless of whether a command is found.
        printerReadAt = DateTime.UtcNow.AddMilliseconds(100);
        if (!File.Exists(Files.PrinterPath)) return;
        PrinterCommand c;
        // A failed read leaves printerSeen unchanged, so the same command is tried again on the
        // next poll.
        try { c = Files.Read<PrinterCommand>(Files.PrinterPath); }
        catch (IOException) { return; } catch (InvalidOperationException) { return; }
        if (c == null || c.Id == printerSeen) return;
        // Marks the id before validation, so an invalid command is dropped rather than re-checked
        // on every poll.
        printerSeen = c.Id;
        // Stop is honoured without CommandValid and records its id as handled.
        if (c.Action == PrinterAction.Stop) { Stop("Принтер остановлен пользователем", false); Printer.CommandId = c.Id; return; }
        if (!PrinterRules.CommandValid(c, session, DateTime.UtcNow)) return;
        Printer.CommandId = c.Id;
        try
        {
            // Program ids only matter for the programmable-block backend; for other backends two
            // commands differing only in ProgramId count as the same ship.
            bool sameShip = Printer.RemoteId == c.RemoteId && Printer.ProjectorId == c.ProjectorId && Printer.WallId == c.WallId && Printer.Backend == c.Backend && (c.Backend != PrinterBackend.ProgrammableBlock || Printer.ProgramId == c.ProgramId);
            if (c.Action == PrinterAction.Speed)
            {
                if (printerRunning && !sameShip) throw new Exception("Остановите принтер перед сменой корабля");
                // The feed is persisted only when a profile exists for this same ship; otherwise
                // it only updates the live status.
                if (printerProfile != null && sameShip) { printerProfile.Feed = c.Feed; SavePrinterProfile(); }
                Printer.Feed = c.Feed;
                return;
            }
            if (c.Action == PrinterAction.Skip)
            {
                // Skip needs the profile of the current ship and the PRINT stage.
                if (!sameShip || printerProfile == null || printerStage != "PRINT") throw new Exception("Пропуск доступен на остановленном слое печати");
                // Refused once Layer reaches 45.
                if (printerProfile.Layer >= 45) throw new Exception("Последний слой не пропускается");
                if (!printerRunning) throw new Exception("Сначала продолжите печать");
                // The projector must be within 8 cm of the current layer target, i.e. settled on a
                // layer rather than moving between them.
                if (Vector3D.Distance(printerProjector.PositionComp.GetPosition(), printerTarget) > .08) throw new Exception("Буксир между слоями");
                // Skipping layer 3, for example, records Skipped = 3 and moves on to layer 4 at 10
                // m along the axis.
                printerProfile.Skipped = printerProfile.Layer; printerProfile.Layer++;
                SavePrinterProfile(); PrinterBeginStage("MOVE"); return;
            }
            // From here on the command is a setup or start action, which needs every other
            // controller idle.
            if (printerRunning) throw new Exception("Сначала остановите принтер");
            if (shipWeapons != null) throw new Exception("Сначала остановите управление вооружением корабля");
            if (Status.Active || pendingDockLaunch != null || miningServiceActive) throw new Exception("Сначала остановите другой автопилот");
            // Clears any previous run before the new ship is resolved.
            Stop("Подготовка принтера", false);
            FlightActuation.Configure(FlightBackend.Plugin);
            PrinterResolve(c);
            // The pending command and its time are kept for later processing; Status.Active marks
            // the printer as busy meanwhile.
            printerPending = c; printerPendingAt = DateTime.UtcNow;
            Printer.Inspecting = true; Printer.State = "Проверка проекции и брони"; Status.Active = true;
        }
        catch (Exception e) { if (!printerRunning) Stop("Принтер: " + e.Message, false); else Printer.State = e.Message; }
    }
    /// <summary>
    /// Binds the tug, projector and welder wall from the command ids, validates their geometry and
    /// ownership, and reloads a matching saved calibration.
    /// </summary>
    void PrinterResolve(PrinterCommand c)
    {
        pilot = ResolveController(c.RemoteId);
        grid = (pilot as MyShipController)?.CubeGrid;
        // Small grids have GridSize 0.5 and are rejected; only large grids pass.
        if (grid == null || grid.GridSize < 2f) throw new Exception("Для этого принтера нужен буксир большой сетки");
        PrinterResolveProgram(c);
        printerProjector = MyEntities.TryGetEntityById(c.ProjectorId, out MyEntity a) ? a as Sandbox.Game.Entities.Blocks.MyProjectorBase : null;
        printerReference = MyEntities.TryGetEntityById(c.WallId, out MyEntity w) ? w as MyShipWelder : null;
        // The projector must sit on the tug's own grid and be owned by the local player.
        if (printerProjector == null || printerProjector.Closed || printerProjector.CubeGrid != grid || !printerProjector.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.Owner)) throw new Exception("Проектор должен быть на основной сетке выбранного буксира");
        if (printerReference == null || printerReference.Closed || !printerReference.CubeGrid.IsStatic || !printerReference.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.Owner)) throw new Exception("Выбранная сварочная стенка недоступна");
        // Keeping the projection matters because the printed ship is welded from it across many
        // layers.
        printerProjector.Enabled = true; printerProjector.SetValueBool("KeepProjection", true);
        printerWall.Clear();
        MatrixD frame = PrinterWallMatrix(printerReference);
        // Builds the wall row by row, 12 rows of 19 columns, each welder 5 m apart along the
        // reference frame's Right and Up; welder (3;2), for example, is expected 15 m right and 10
        // m up from the reference.
        for (int row = 0; row < 12; row++) for (int column = 0; column < 19; column++)
        {
            Vector3D expected = frame.Translation + frame.Right * column * 5 + frame.Up * row * 5;
            IMySlimBlock slim = printerReference.CubeGrid.GetCubeBlock(printerReference.CubeGrid.WorldToGridInteger(expected));
            IMyShipWelder welder = slim?.FatBlock as IMyShipWelder;
            // Every slot must hold an owned welder within 5 cm of its expected point and turned no
            // more than 0.004 rad from the reference frame, else setup fails naming the column and
            // row.
            if (welder == null || Vector3D.Distance(welder.GetPosition(), expected) > .05 || FrameError(PrinterWallMatrix((MyShipWelder)slim.FatBlock), frame) > .004 || !welder.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.Owner)) throw new Exception($"Нужна стенка P3D: 19 × 12 сварщиков с шагом 5 м; отсутствует сварщик {column};{row}");
            printerWall.Add(welder);
        }
        Printer.RemoteId = c.RemoteId; Printer.ProjectorId = c.ProjectorId; Printer.WallId = c.WallId; Printer.WallWelders = printerWall.Count; Printer.Feed = c.Feed;
        selectedRemoteId = c.RemoteId; command = new AutopilotCommand { Mode = AutopilotMode.Printer, RemoteControllerId = c.RemoteId };
        printerInspection.Bind(printerProjector);
        // Calibration is reset first, so a stale profile from another ship never carries over when
        // no file matches.
        printerProfile = null; Printer.Calibrated = false;
        string profilePath = PrinterProfile.PathFor(c.ProjectorId);
        // A saved profile is reused only when the world name, plan, all three ids and the tug's
        // entity id match; an unreadable file is ignored and leaves the printer uncalibrated.
        if (File.Exists(profilePath)) try { PrinterProfile saved = Files.Read<PrinterProfile>(profilePath); if (saved.Valid() && saved.World == MySession.Static.Name && saved.Plan == PrinterPlan() && saved.ProjectorId == c.ProjectorId && saved.RemoteId == c.RemoteId && saved.WallId == c.WallId && saved.ShipId == grid.EntityId) { printerProfile = saved; Printer.Calibrated = true; LoadPrinterFrame(); } } catch (IOException) { } catch (InvalidOperationException) { }
    }
    /// <summary>
    /// The frame faces opposite to the welder's Forward and shares its Up, so the wall frame looks
    /// away from the welders' working side.
    /// </summary>
    static MatrixD PrinterWallMatrix(MyShipWelder w) => MatrixD.CreateWorld(w.PositionComp.GetPosition(), -w.WorldMatrix.Forward, w.WorldMatrix.Up);
    /// <summary>
    /// Returns the larger angle in radians between the two frames' Forward axes and their Up axes;
    /// identical frames give 0.
    /// </summary>
    static double FrameError(MatrixD a, MatrixD b) => Math.Acos(Math.Clamp(Math.Min(Vector3D.Dot(a.Forward, b.Forward), Vector3D.Dot(a.Up, b.Up)), -1, 1));
    /// <summary>
    /// The plan string includes the projection offset, so moving the projection makes a saved
    /// profile stop matching.
    /// </summary>
    string PrinterPlan() => "3f57b0849395c0b9/anchor-v2/" + ((Sandbox.ModAPI.Ingame.IMyProjector)printerProjector).ProjectionOffset;
    /// <summary>
    /// The start point is offset from the wall frame by fixed metres plus the projector anchor,
    /// minus a fixed block offset, scaled by the grid size and rotated into the wall's axes.
    /// </summary>
    Vector3D PrinterStart(MatrixD wall) => wall.Translation + wall.Right * -5 + wall.Up * 2.5 + wall.Backward * 8 + Vector3D.TransformNormal((Vector3D)(PrinterInspection.Anchor(printerProjector) - new Vector3I(2, 5, 1)) * grid.GridSize, wall);
    /// <summary>
    /// Restores the origin, print axis, home orientation and wall frame from the profile's stored
    /// arrays; the displayed layer is one-based.
    /// </summary>
    void LoadPrinterFrame()
    {
        PrinterProfile p = printerProfile;
        printerOrigin = DockingGeometry.Vector(p.Origin); printerAxis = DockingGeometry.Vector(p.Axis);
        printerHome = MatrixD.CreateWorld(Vector3D.Zero, DockingGeometry.Vector(p.Forward), DockingGeometry.Vector(p.Up));
        printerWallFrame = MatrixD.CreateWorld(DockingGeometry.Vector(p.WallPosition), DockingGeometry.Vector(p.WallForward), DockingGeometry.Vector(p.WallUp));
        Printer.Layer = p.Layer + 1; Printer.Feed = p.Feed;
    }
    /// <summary>
    /// Invalid or missing profiles are never written.
    /// </summary>
    void SavePrinterProfile() { if (printerProfile?.Valid() == true) Files.Write(PrinterProfile.PathFor(printerProfile.ProjectorId), printerProfile); }
    /// <summary>
    /// Creates a new profile from the current geometry; align plans an automatic approach from up
    /// to 5 km away, otherwise the tug's exact current pose is recorded as zero.
    /// </summary>
    void PrinterCapture(PrinterCommand c, bool align)
    {
        // Calibration requires nothing already attached or being built on the tug.
        if (!printerInspection.Empty()) throw new Exception("Для настройки нужен пустой буксир без уже строящегося корабля; старые перемычка и затравка не нужны");
        MatrixD wall = PrinterWallMatrix(printerReference); Vector3D first = PrinterStart(wall);
        Vector3D delta = printerProjector.PositionComp.GetPosition() - first;
        if (align && delta.Length() > 5000) throw new Exception("Для автоподлёта подведите буксир ближе 5 км к стенке");
        // Recording zero requires the tug within 15 cm of the start point, within 0.004 rad of the
        // wall frame, and almost motionless.
        if (!align && (delta.Length() > .15 || FrameError(printerProjector.WorldMatrix, wall) > .004 || pilot.GetShipVelocities().LinearVelocity.Length() > .03 || pilot.GetShipVelocities().AngularVelocity.Length() > .002)) throw new Exception("Для записи нуля точно остановите буксир в начале печати или нажмите «Выровнять»");
        // When aligning, the target orientation comes from PrinterGeometry rather than the tug's
        // current pose.
        MatrixD pilotHome = align ? PrinterGeometry.PilotFrame(printerProjector.WorldMatrix, pilot.WorldMatrix, wall) : pilot.WorldMatrix;
        // All thrusters are listed, but only gyros that are both working and enabled are kept.
        IMyThrust[] thrusters = grid.GetFatBlocks().OfType<IMyThrust>().ToArray();
        IMyGyro[] gyros = grid.GetFatBlocks().OfType<IMyGyro>().Where(g => g.IsWorking && g.Enabled).ToArray();
        if (thrusters.Length == 0 || gyros.Length == 0 || thrusters.Any(e => !e.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.Owner)) || gyros.Any(g => !g.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.Owner))) throw new Exception("Нет доступных двигателей и гироскопов буксира");
        // Origin is the computed start point when aligning and the projector's current position
        // otherwise; the print axis points along the wall's Backward.
        printerProfile = new PrinterProfile { World = MySession.Static.Name, Plan = PrinterPlan(), RemoteId = c.RemoteId, ProjectorId = c.ProjectorId, WallId = c.WallId, ShipId = grid.EntityId, Feed = c.Feed,
            Origin = DockingGeometry.Array(align ? first : printerProjector.PositionComp.GetPosition()), Axis = DockingGeometry.Array(wall.Backward), Forward = DockingGeometry.Array(pilotHome.Forward), Up = DockingGeometry.Array(pilotHome.Up), WallPosition = DockingGeometry.Array(wall.Translation), WallForward = DockingGeometry.Array(wall.Forward), WallUp = DockingGeometry.Array(wall.Up),
            Engines = thrusters.Select(e => e.EntityId).ToList(), Gyros = gyros.Select(g => g.EntityId).ToList() };
        if (!printerProfile.Valid()) throw new Exception("Не удалось записать геометрию буксира");
        LoadPrinterFrame();
        // An aligned profile is loaded but neither saved nor marked calibrated here, unlike a
        // recorded zero.
        if (!align) { SavePrinterProfile(); Printer.Calibrated = true; }
    }
    /// <summary>
    /// Takes over the thrusters and gyros named in the profile and switches the welder wall off;
    /// any saved block that is gone, moved to another grid or no longer owned aborts the run.
    /// </summary>
    void PrinterTakeControl()
    {
        thrusters.Clear();
        foreach (long id in printerProfile.Engines)
        {
            IMyThrust t = MyEntities.TryGetEntityById(id, out MyEntity e) ? e as IMyThrust : null;
            if (t == null || t.Closed || t.CubeGrid != grid || !t.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.Owner)) throw new Exception("Недоступен двигатель, сохранённый при настройке буксира");
            thrusters.Add(t);
        }
        // Gyros held from an earlier control session are released before the list is rebuilt.
        ReleaseGyros();
        gyros.Clear();
        foreach (long id in printerProfile.Gyros)
        {
            IMyGyro g = MyEntities.TryGetEntityById(id, out MyEntity e) ? e as IMyGyro : null;
            if (g == null || g.Closed || g.CubeGrid != grid || !g.IsWorking || !g.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.Owner)) throw new Exception("Недоступен гироскоп буксира");
            gyros.Add(g);
        }
        // With a program backend the hardware is handed over as is: the original gyro power is
        // recorded but no overrides or thrust limits are set.
        if (printerProgram != null) { printerProgramOwnsHardware = true; foreach (IMyGyro g in gyros) printerGyroPower.TryAdd(g, g.GyroPower); printerProgramStartedAt = DateTime.UtcNow; printerWallOwned = true; PrinterSetWall(false); PrinterHardware(); return; }
        modifiedThrust = controllingGyros = true; pilot.DampenersOverride = true;
        foreach (IMyThrust t in thrusters) t.ThrustOverridePercentage = 0;
        printerThrottle.Clear(); printerGyroCommands.Clear(); printerControlAt = DateTime.MinValue; printerNativeBraking = false; printerBrakeResponseAt = DateTime.MinValue;
        // TryAdd keeps the first recorded power, so a second takeover does not overwrite the
        // original value with the forced 1.
        foreach (IMyGyro g in gyros) { printerGyroPower.TryAdd(g, g.GyroPower); g.GyroPower = 1; PrinterWriteGyro(g, Vector3D.Zero); }
        printerWallOwned = true; PrinterSetWall(false);
        if (!PrinterHardware()) throw new Exception("Буксир не готов к полёту");
    }
    /// <summary>
    /// Returns true or throws; the checks are repeated because the tug state can change between
    /// commands.
    /// </summary>
    bool PrinterHardware()
    {
        PrinterRequireUnoccupied();
        if (!ControlIsValid()) throw new Exception("Ручное управление, потеря доступа или недоступен буксир");
        // Above 0.05 m/s² of gravity printing is refused.
        if (pilot.GetTotalGravity().Length() > .05) throw new Exception("Печать буксиром настроена для невесомости");
        if (HasDockAttachment()) throw new Exception("Отсоедините буксир от базы, коннекторов и шасси");
        if (printerProjector == null || printerProjector.Closed || printerProjector.CubeGrid != grid || !printerProjector.IsWorking || !printerProjector.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.Owner)) throw new Exception("Проектор недоступен или выключен");
        if (gyros.Count == 0 || gyros.Any(g => g.Closed || !g.IsWorking || !g.Enabled || g.CubeGrid != grid || !g.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.Owner))) throw new Exception("Недоступен гироскоп буксира");
        double mass = pilot.CalculateShipMass().PhysicalMass; Printer.Mass = mass;
        if (!double.IsFinite(mass) || mass <= 0) throw new Exception("Не удалось определить массу корабля");
        // Each of the six grid axes needs thrust of at least 5% of the mass in newtons; a 100,000
        // kg tug needs 5,000 N per direction.
        foreach (Vector3D axis in PrinterAxes()) if (PrinterCapacity(axis) < mass * .05) throw new Exception("Недостаточно рабочей тяги по одной из 6 осей с текущей массой");
        return true;
    }
    /// <summary>
    /// Any occupied cockpit or remote control on the tug grid blocks the printer.
    /// </summary>
    void PrinterRequireUnoccupied() { if (grid.GetFatBlocks().OfType<IMyShipController>().Any(c => c.IsUnderControl)) throw new Exception("Для работы принтера выйдите из кабины и отпустите ручное удалённое управление буксиром"); }
    IEnumerable<Vector3D> PrinterAxes() => new[] { grid.WorldMatrix.Right, grid.WorldMatrix.Left, grid.WorldMatrix.Up, grid.WorldMatrix.Down, grid.WorldMatrix.Forward, grid.WorldMatrix.Backward };
    /// <summary>
    /// A working thruster counts for an axis when its Backward, the way it pushes, is within about
    /// 18° of it (dot &gt; .95).
    /// </summary>
    double PrinterCapacity(Vector3D a) => thrusters.Where(e => e.IsWorking && e.Enabled && Vector3D.Dot(e.WorldMatrix.Backward, a) > .95).Sum(e => e.MaxEffectiveThrust);
    void PrinterValidateWall()
    {
        // The wall must still be complete at 19 × 12 = 228 owned, functional welders on a static
        // grid.
        if (printerReference == null || printerReference.Closed || !printerReference.CubeGrid.IsStatic || printerWall.Count != 228 || printerWall.Any(w => w.Closed || !w.IsFunctional || !w.HasPlayerAccess(MySession.Static.LocalPlayerId, VRage.Game.MyRelationsBetweenPlayerAndBlock.Owner))) throw new Exception("Стенка недоступна, повреждена или нет доступа");
        if (printerProfile != null && printerProfile.Plan != PrinterPlan()) throw new Exception("Смещение проектора изменено. Остановите принтер и заново выполните выравнивание");
        // Movement beyond 10 cm or 0.002 rad from the saved wall frame invalidates the
        // calibration.
        MatrixD w = PrinterWallMatrix(printerReference); if (Vector3D.Distance(w.Translation, printerWallFrame.Translation) > .1 || FrameError(w, printerWallFrame) > .002) throw new Exception("Стенка сместилась. Заново выполните выравнивание");
        // Only checked while the wall should be running, since it is deliberately off between
        // stages.
        if ((printerWallEnabled && printerWall.Any(x => !x.Enabled))) throw new Exception("Сварщик стенки выключен вручную");
    }
    /// <summary>
    /// Also forces conveyor use on every welder, each time the wall is switched.
    /// </summary>
    void PrinterSetWall(bool enabled) { printerWallEnabled = enabled; printerWallAt = DateTime.UtcNow; foreach (IMyShipWelder w in printerWall) { w.UseConveyorSystem = true; w.Enabled = enabled; } }
    /// <summary>
    /// Target sits 2.5 m per layer along the axis from the origin (layer 4 gives 10 m), except HOME
    /// and ALIGN which aim at the origin; the wall welds only during MOVE and PRINT.
    /// </summary>
    void PrinterBeginStage(string stage) { printerStage = stage; Printer.Stage = stage; printerTarget = printerOrigin + printerAxis * (stage == "HOME" || stage == "ALIGN" ? 0 : printerProfile.Layer * 2.5); Printer.TargetGps = string.Format(CultureInfo.InvariantCulture, "GPS:Принтер цель:{0:R}:{1:R}:{2:R}:", printerTarget.X, printerTarget.Y, printerTarget.Z); printerSettled = DateTime.MinValue; printerMotionAt = printerProgressAt = DateTime.UtcNow; printerBest = Vector3D.Distance(printerProjector.PositionComp.GetPosition(), printerTarget); bool active = stage == "MOVE" || stage == "PRINT"; if (printerWallEnabled != active) PrinterSetWall(active); }
    /// <summary>
    /// Runs a parked command: optional calibration, validation, hardware takeover, then either a
    /// check-only stop or the start of a stage or approach.
    /// </summary>
    void PrinterExecute(PrinterCommand c)
    {
        bool align = c.Action == PrinterAction.Align || c.Action == PrinterAction.AlignNear;
        if (align || c.Action == PrinterAction.RecordZero) PrinterCapture(c, align);
        if (printerProfile == null) throw new Exception("Сначала выполните «Выровнять» или «Запомнить ноль»");
        PrinterValidateWall(); PrinterRequireUnoccupied(); printerProfile.Feed = c.Feed; Printer.Feed = c.Feed;
        // Start and Resume need a frame block of the projected hull attached to the tug.
        if (c.Action == PrinterAction.Start || c.Action == PrinterAction.Resume) { if (!printerInspection.HasAttachment()) throw new Exception("Поставьте каркас первого блока корпуса проекции, соединённый с чёрной штангой буксира. Одна голограмма не создаёт связи; полная сварка первого блока не требуется"); }
        PrinterTakeControl();
        // Check and RecordZero end here after saving, without moving the tug.
        if (c.Action == PrinterAction.Check || c.Action == PrinterAction.RecordZero) { SavePrinterProfile(); Stop("Проверка принтера пройдена. Можно запускать", false); return; }
        // Splits the projector offset into distance along the print axis and sideways distance
        // from it.
        Vector3D offset = printerProjector.PositionComp.GetPosition() - printerOrigin; double along = Vector3D.Dot(offset, printerAxis), lateral = (offset - printerAxis * along).Length();
        // Except when aligning, the tug must be within 15 cm of the axis and 0.02 rad of its home
        // orientation.
        if (!align && (lateral > .15 || FrameError(pilot.WorldMatrix, printerHome) > .02)) throw new Exception("Буксир смещён с сохранённой оси. Выровняйте его перед продолжением");
        // A fresh start must be within 8 cm of zero and resets Layer to 0 and Skipped to -1.
        if (c.Action == PrinterAction.Start) { if (Math.Abs(along) > .08) throw new Exception("Начать печать можно только из нуля; для текущего слоя — «Продолжить»"); printerProfile.Layer = 0; printerProfile.Skipped = -1; }
        if (c.Action == PrinterAction.Home && !printerInspection.Empty()) throw new Exception("Перед возвратом отсоедините напечатанный корабль от буксира");
        // Resume more than 8 cm from its layer position recovers first; at layer 2, for example,
        // at 4.9 m along the axis it is 0.1 m off, so recovery starts.
        bool recover = c.Action == PrinterAction.Resume && Math.Abs(along - printerProfile.Layer * 2.5) > .08;
        // The straight path back to the layer must be clear; weldClearanceReason supplies the
        // cause.
        if (recover && !PrinterSweepClear(printerProjector.PositionComp.GetPosition(), printerOrigin + printerAxis * (printerProfile.Layer * 2.5))) throw new Exception("Возврат к слою перекрыт: " + weldClearanceReason);
        printerRunning = true; Printer.Active = true; Printer.Inspecting = false; Status.Active = true; Status.Ship = grid.DisplayName; Status.Target = "3D-принтер";
        if (align) PrinterStartApproach(c.Action == PrinterAction.AlignNear); else PrinterBeginStage(c.Action == PrinterAction.Home ? "HOME" : recover ? "RECOVER" : "MOVE");
        // Aligned runs are not saved here, matching PrinterCapture, which also leaves them
        // unsaved.
        if (!align) SavePrinterProfile();
    }
}
