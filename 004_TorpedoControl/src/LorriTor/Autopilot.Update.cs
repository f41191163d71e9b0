/*
 * Runs the autopilot's periodic update: it refreshes the remote, welding, printer, fleet and
 * weapon summaries, sets the supported-feature flags on Status, and then polls the autopilot
 * command file at most once every 100 ms. A new command id is dispatched to one of several
 * branches: stop, ship weapons, ship selection, dock recording, fleet attack, or a fresh flight
 * start. After that, exactly one activity is run per call, in a fixed priority: printer, fleet,
 * dock release, mining service, weld supply, and finally the active flight. The active flight
 * checks controls, attachments, warm-up, time and progress before handing off to a mode-specific
 * update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.GameSystems;
using Sandbox.Game.GUI;
using Sandbox.Game.Localization;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game.Entity;
using VRage.Game.GUI.TextPanel;
using VRage.Game.ModAPI.Ingame;
using VRage.Game.ModAPI.Ingame.Utilities;
using VRage.Utils;
using VRageMath;

namespace LorriTor
{
  sealed partial class Autopilot : IDisposable
    {
        void UpdateCore()
        {
            RemoteFleetJump.UpdateCleanup();
            UpdateRemoteSummary();
            UpdateWeldingSummary();
            UpdatePrinterDiscovery();
            printerSupply.Update(session);
            Printer.Supply = printerSupply.Status;
            UpdateFleetSummary();
            PrepareFleetPrograms();
            UpdateShipWeapons();
            Status.MultiPassMiningSupported = true;
            Status.AutomaticDockSaveSupported = true;
            Status.MiningAirTravelSupported = true;
            Status.DepartureResourcesSupported = true;
          Status.Supported = Status.UncoveredMiningSupported = Status.ReturnBaseSupported = Status.CoordinatesSupported = Status.SunSupported = Status.MiningSupported = true;
          Status.Session = session;
          // The next read time is set before the file is read, so a failed or rejected read also
          // waits the full 100 ms before the next attempt.
          if (DateTime.UtcNow >= nextRead)
          {
            nextRead = DateTime.UtcNow.AddMilliseconds(100);
            if (File.Exists(Files.AutopilotPath))
            {
              AutopilotCommand next = null;
              // I/O and deserialization failures are swallowed, which leaves next null, so the
              // file is simply tried again on a later pass.
              try { next = Files.Read<AutopilotCommand>(Files.AutopilotPath); }
              catch (IOException) { }
              catch (InvalidOperationException) { }
              // The same file is re-read every 100 ms, and comparing against seen keeps a command
              // from running twice. Because seen is updated before the command is handled, a
              // command that gets rejected below is not retried until a new id arrives.
              if (next != null && next.Id != seen)
              {
                seen = next.Id;
                // A stop command is honoured whatever its session or age, unlike every other mode.
                if (next.Mode == AutopilotMode.Stop)
                {
                  StopShipWeapons("Управление вооружением остановлено");
                  // wasFleet is read before Stop runs, so it reflects the state the command found.
                  // Emergency dampeners are only applied when no fleet was running.
                  var wasFleet = fleetController != null;
                  Stop("Остановлен пользователем", false);
                  Status.CommandId = next.Id;
                  // The command's own remote is used only when it came from this session and names
                  // one. Otherwise the currently selected remote is used.
                  var stopRemote = next.Session == session && next.RemoteControllerId > 0 ? next.RemoteControllerId : selectedRemoteId;
                  if (stopRemote > 0 && !wasFleet) { try { EnableEmergencyDampeners(stopRemote); } catch (Exception ex) { Status.State = "Автопилот отключён; гасители не подтверждены: " + ex.Message; } }
                }
                else if (next.Session == session && Math.Abs((DateTime.UtcNow - next.Utc).TotalSeconds) < 10)
                {
                  // Non-stop commands reach here only when they come from this session and were
                  // written within 10 s either way. For example, a 12 s old command is marked seen
                  // but never acted on.
                  if (!Enum.IsDefined(typeof(FlightBackend), next.Backend))
                  {
                    Status.State = "Неизвестный исполнитель автопилота";
                    return;
                  }
                  // The flight backend can only change while no flight, weapons controller or
                  // printer is running.
                  if (FlightActuation.Enabled != (next.Backend == FlightBackend.ProgrammableBlock))
                  {
                    if (Status.Active || shipWeapons != null || printerRunning)
                    {
                      Status.State = "Остановите автопилот и мишень перед сменой исполнителя";
                      Status.CommandId = next.Id;
                      return;
                    }
                  }
                  // Configure runs for every accepted non-stop command, even when the backend is
                  // unchanged.
                  FlightActuation.Configure(next.Backend);
                  if (next.Mode == AutopilotMode.ShipControl)
                  {
                    Status.CommandId = next.Id;
                    try
                    {
                      if (next.ShipWeaponsStop) StopShipWeapons("Автонаведение и автоогонь выключены");
                      else
                      {
                        // The printer and ship weapons cannot run at the same time.
                        if (printerRunning || printerPending != null) throw new Exception("Сначала остановите принтер");
                        // Stopping with an empty message discards any previous controller before
                        // the new target is set.
                        StopShipWeapons("");
                        shipWeapons = new ShipWeaponsController();
                        shipWeapons.Target(next.ShipWeaponTargetId, next.AimMode);
                        Status.ShipWeaponsActive = true;
                        Status.ShipWeaponsShip = shipWeapons.Ship;
                      }
                    }
                    catch (Exception ex) { StopShipWeapons("Вооружение не включено: " + ex.Message); }
                    return;
                  }
                  if (next.ToggleTargetDrone)
                  {
                    Status.CommandId = next.Id;
                    Status.State = "Режим удалён из VELLANIA";
                    return;
                  }
                  if (next.Mode == AutopilotMode.SelectShip)
                  {
                    // A refused ship change leaves CommandId unset. On success, nextDockSummary is
                    // reset so the dock summary can be rebuilt for the newly selected ship.
                    if (Status.Active || pendingDockLaunch != null || miningServiceActive) { Status.State = "Сначала остановите автопилот перед сменой корабля"; return; }
                    try { ResolveController(next.RemoteControllerId); selectedRemoteId = next.RemoteControllerId; nextDockSummary = DateTime.MinValue; Status.CommandId = next.Id; }
                    catch (Exception ex) { Status.State = ex.Message; }
                    return;
                  }
                  if (next.Mode == AutopilotMode.RecordDock)
                  {
                    // CommandId is set before the try, so even a failed dock recording is
                    // acknowledged.
                    Status.CommandId = next.Id;
                    try
                    {
                      if (Status.Active || pendingDockLaunch != null || miningServiceActive) throw new Exception("Сначала остановите автопилот");
                      ResolveController(next.RemoteControllerId); selectedRemoteId = next.RemoteControllerId;
                      RecordDock(next.ShipConnectorId);
                    }
                    catch (Exception ex) { Status.State = "База не сохранена: " + ex.Message; }
                    return;
                  }
                  if (next.AttackRemoteId != 0 || next.AttackBatch)
                  {
                    Status.CommandId = next.Id;
                    // If this attack starts the fleet and then fails, everything is stopped. If
                    // the fleet was already running, only the state text changes and the formation
                    // keeps flying.
                    bool startedNow = fleetController == null;
                    try
                    {
                      if (!NavigationRules.Valid(next) || next.Mode != AutopilotMode.Formation) throw new Exception("Некорректная команда атаки");
                      var remotes = next.AttackBatch ? next.FleetMembers : new List<long> { next.AttackRemoteId };
                      // Cancelling sends the listed remotes back to formation. With no fleet
                      // running, nothing is cancelled and the attacking list is reported as empty.
                      if (next.CancelAttack)
                      {
                        foreach (var remote in remotes) fleetController?.CancelAttack(remote);
                        Status.AttackingRemotes = fleetController?.AttackingRemotes ?? new List<long>();
                        if (fleetController != null) { Status.FleetActionId = next.Id; Status.FleetActionKind = "ReturnToFormation"; }
                        return;
                      }
                      // Any solo flight is stopped before the fleet starts, so the fleet takes
                      // over the ship.
                      if (fleetController == null) { Stop("Подготовка атаки", false); StartFleet(next); }
                      foreach (var remote in remotes) fleetController.AssignAttack(remote, next.AttackTargetId, next.StandOff);
                      Status.AttackingRemotes = fleetController.AttackingRemotes;
                      Status.FleetActionId = next.Id; Status.FleetActionKind = "AttackOn";
                    }
                    catch (Exception ex)
                    {
                      if (startedNow) Stop("Атака не запущена: " + ex.Message, false);
                      else Status.State = "Атака не запущена: " + ex.Message;
                    }
                    return;
                  }
                  // Any other mode replaces the current flight. A start that throws is turned into
                  // a stop that carries the exception's message.
                  Stop("Подготовка", false);
                  Status.CommandId = next.Id;
                  try { Start(next, false); }
                  catch (Exception ex) { Stop("Не запущен: " + ex.Message, false); }
                }
              }
            }
          }
          // Printer commands are read on every pass, without the 100 ms throttle.
          ReadPrinterCommands();
          if (printerPending != null || printerRunning) { PrinterUpdate(); return; }
          if (fleetController != null) { UpdateFleet(); return; }
          // From here on, each branch that returns prevents the ones after it from running.
          MyShipController controller = null;
          // When idle, the selected remote is resolved only to show speed and dock data. A failure
          // leaves controller null.
          try { controller = (Status.Active || pendingDockLaunch != null || miningServiceActive ? pilot : ResolveController(selectedRemoteId)) as MyShipController; } catch { }
          // The world speed limit depends only on the grid size class of the resolved ship.
          if (controller != null) Status.WorldSpeedLimit = MyGridPhysics.GetShipMaxLinearVelocity(controller.CubeGrid.GridSizeEnum);
          UpdateDockSummary(controller);
          UpdateResourceSummary(controller?.CubeGrid);
          if (pendingDockLaunch != null) { MagneticDockReleaseUpdate(); return; }
          if (miningServiceActive) { MiningServiceUpdate(); return; }
          if (weldSupplyActive) { WeldSupplyUpdate(); return; }
          // While idle, only the current speed is reported.
          if (!Status.Active) { if (controller != null) Status.Speed = ((IMyShipController)controller).GetShipVelocities().LinearVelocity.Length(); return; }
          // Any exception during an active flight stops the autopilot and reports the exception's
          // message.
          try
          {
            if (!ControlIsValid()) { Stop("Автопилот остановлен: ручное управление, потеря доступа или недоступен корабль", false); return; }
            if (command.Mode != AutopilotMode.Sun) RefreshAtmosphericThrusters();
            // The attachment check is skipped while departing from or docking to the base, since
            // the ship may legitimately be connected then.
            if (!departingBase && !dockingActive && HasDockAttachment()) { Stop("Полёт остановлен: корабль физически соединён с базой или другим гридом", false); return; }
            // Until the first velocity sample is taken, the ship holds position on its dampeners
            // until the engine warm-up time has passed.
            if (velocityAt == 0 && DateTime.UtcNow < engineWarmupUntil)
            {
              FlightActuation.Set(pilot, "DampenersOverride", true, value => pilot.DampenersOverride = value);
              Status.State = "Ожидание включения атмосферных двигателей";
              return;
            }
            var velocity = pilot.GetShipVelocities().LinearVelocity;
            var velocityNow = Stopwatch.GetTimestamp();
            if (velocityAt != 0)
            {
              var dt = Stopwatch.GetElapsedTime(velocityAt, velocityNow).TotalSeconds;
              // Acceleration is only computed for gaps under 1 s. For example, a change of 0.5 m/s
              // over 0.1 s gives 5 m/s², while a stale sample after a longer pause is ignored.
              if (dt > 0 && dt < 1) Status.Acceleration = (velocity - previousVelocity).Length() / dt;
            }
            previousVelocity = velocity; velocityAt = velocityNow;
            Status.Speed = velocity.Length();
            var position = ((IMyEntity)pilot).GetPosition();
            // While descending, distance is measured to the landing point instead of the
            // destination.
            Status.Distance = Vector3D.Distance(position, descending ? landingPoint : destination);
            // Mining and welding flights may run for 24 hours; every other mode is limited to 30
            // minutes.
            if (DateTime.UtcNow - started > (command.Mode == AutopilotMode.Mining || command.Mode == AutopilotMode.Welding ? TimeSpan.FromHours(24) : TimeSpan.FromMinutes(30))) { Stop("Превышено время полёта", false); return; }
            if (departingBase) { MiningDepartureUpdate(position, velocity); return; }
            if (dockingActive) { DockingUpdate(position, velocity); return; }
            if (command.Mode == AutopilotMode.Sun) { SunUpdate(); return; }
            if (command.Mode == AutopilotMode.Mining) { MiningUpdate(position, velocity); return; }
            if (command.Mode == AutopilotMode.Welding) { WeldingUpdate(position, velocity); return; }
            if (descending) { Descend(position); return; }
            DirectUpdate(position, velocity);
            // DirectUpdate may itself have stopped the flight, in which case the arrival checks
            // are skipped.
            if (!Status.Active) return;
            // Progress only counts when the ship gets more than 2 m closer than its best distance.
            // From a best of 100 m, 98.5 m does not count but 97.9 m does.
            if (Status.Distance < bestDistance - 2) { bestDistance = Status.Distance; lastProgress = DateTime.UtcNow; }
            if (DateTime.UtcNow - lastProgress > TimeSpan.FromSeconds(90)) { Stop("Нет продвижения: проверьте препятствия и тягу", false); return; }
            // Arrival is only checked on the last remaining waypoint.
            if (directPath.Count > 1) return;
            // Coordinates mode arrives within 1.5 m. Other modes arrive within the larger of 15 m
            // and a quarter of the grid's bounding radius, so a radius of 100 gives 25 m.
            if (Status.Distance >= (command.Mode == AutopilotMode.Coordinates ? 1.5 : Math.Max(15, grid.PositionComp.WorldVolume.Radius * .25))) return;
            // The ship must also have nearly stopped: below 0.2 m/s for coordinates and below 2
            // m/s for other modes.
            if (Status.Speed >= (command.Mode == AutopilotMode.Coordinates ? .2 : 2)) return;
            // Landing has two legs. The first reaches the target planet's gravity, then the ship
            // flies to the approach point above the GPS target.
            if (command.Mode == AutopilotMode.Landing && approachingGravity)
            {
              // A gravity below 0.1 at the current position means the ship failed to reach the
              // planet's gravity well.
              if (landingGravity == null || landingGravity.GetWorldGravity(position).Length() < .1) { Stop("Не удалось войти в гравитацию выбранной планеты", false); return; }
              approachingGravity = false; destination = landingApproach;
              Fly(destination, "Посадка: подход над GPS после входа в гравитацию");
              return;
            }
            ReleaseGyros();
            // Landing switches to descent with the dampeners off. Any other mode counts a visit
            // and then either finishes the route or moves on to the next asteroid.
            if (command.Mode == AutopilotMode.Landing)
            {
              descending = true; modifiedThrust = true;
              FlightActuation.Set(pilot, "DampenersOverride", false, value => pilot.DampenersOverride = value);
              Status.State = "Посадка: снижение к GPS";
            }
            else { Status.Visited++; if (route.Count == 0) Stop("Маршрут завершён", false); else NextAsteroid(); }
          }
          catch (Exception ex) { Stop("Ошибка автопилота: " + ex.Message, false); }
        }
    }
}
