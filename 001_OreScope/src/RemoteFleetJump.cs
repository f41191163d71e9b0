/*
 * Moves a fleet of player-selected grids by remote jump, keeping their formation: each grid gets
 * the same offset from its current position that takes the leader to the commanded point. The
 * constructor splits the grids into physically linked groups, picks for each group a carrier grid
 * with an accessible charged jump drive and remote control, and validates every leg. Update is
 * then polled and runs one leg at a time: take control of the carrier's remote, request the jump,
 * watch it complete, and hand control back to the player's home entity. Dispose aborts or releases
 * whatever leg is in flight. A static list catches remote control that arrives after cancelling.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.GameSystems;
using Sandbox.Game.World;
using VRage.Game.Entity;
using VRageMath;

namespace LorriTor
{
    internal sealed class RemoteFleetJump : IDisposable
    {
        /// <summary>
        /// One jump per linked group. Grid is the carrier that owns the drive and remote, and
        /// Attached holds the selected grids of the group, rechecked for linkage before and after
        /// the jump. Validate fills in DriveId.
        /// </summary>
        private sealed class Leg
        {
            public MyCubeGrid Grid;
            public MyRemoteControl Remote;
            public Vector3D Target;
            public MyCubeGrid[] Attached;
            public long DriveId;
        }
        private readonly IMyControllableEntity home;
        private readonly long user;
        private readonly List<Leg> legs = new List<Leg>();
        private readonly FleetJumpProgress progress;
        /// <summary>
        /// One timer shared by every waiting phase. It is reset to 8 s at each step and extended to
        /// 25 s once a jump countdown is first seen; a phase that outlives it throws.
        /// </summary>
        private DateTime deadline;
        private bool requestedControl, requestedRelease, requestOutstanding, sawFreshCountdown, releasingInitial, accessValidated;
        private sealed class LateControl { public MyRemoteControl Remote; public DateTime Until; }
        /// <summary>
        /// Static, so it is shared across instances. While it holds anything, the constructor
        /// refuses to start a new fleet jump.
        /// </summary>
        private static readonly List<LateControl> lateControls = new List<LateControl>();
        /// <summary>
        /// Walks backwards so that RemoveAt does not skip entries. An entry is dropped when its
        /// remote is closed or its 30 s window has passed. If control of its remote has arrived,
        /// Use hands it straight back. Any exception also drops the entry.
        /// </summary>
        public static void UpdateCleanup()
        {
            for (int i = lateControls.Count - 1; i >= 0; i--)
            {
                LateControl item = lateControls[i];
                try
                {
                    if (item.Remote.Closed || DateTime.UtcNow > item.Until) { lateControls.RemoveAt(i); continue; }
                    if (MySession.Static.ControlledEntity == item.Remote) { item.Remote.Use(); lateControls.RemoveAt(i); }
                }
                catch { lateControls.RemoveAt(i); }
            }
        }
        public RemoteFleetJump(AutopilotCommand c, Sandbox.ModAPI.IMyShipController leader, IEnumerable<MyCubeGrid> selected)
        {
            if (lateControls.Count > 0) throw new Exception("Ожидается завершение предыдущего запроса УУ после остановки; повторите запуск через несколько секунд");
            user = MySession.Static.LocalPlayerId;
            IMyControllableEntity controlled = MySession.Static.ControlledEntity;
            MyRemoteControl controlledRemote = controlled as MyRemoteControl;
            // If the player is sitting in a remote control, home is the entity it came from;
            // otherwise it is the controlled entity itself. Every later step hands control back to
            // home.
            home = controlledRemote != null ? controlledRemote.PreviousControlledEntity : controlled;
            if (!(home is MyCharacter) && !(home is MyCockpit))
                throw new Exception("Для удалённых прыжков нужен персонаж или кабина с доступом к антеннам");
            // Adds the leader's grid; Distinct removes it again if it was already selected.
            MyCubeGrid[] grids = selected.Concat(new[] { (MyCubeGrid)leader.CubeGrid }).Distinct().ToArray();
            // Example: the target is (1000,0,0) and the leader is at (0,0,0), so shift is
            // (1000,0,0). A grid at (50,20,0) then aims for (1050,20,0).
            Vector3D shift = new Vector3D(c.X, c.Y, c.Z) - leader.GetPosition();
            List<List<MyCubeGrid>> groups = new List<List<MyCubeGrid>>();
            foreach (MyCubeGrid grid in grids)
            {
                // A grid joins the first group whose first member it is physically linked to;
                // otherwise it starts a new group. With A linked to B and C separate, the result
                // is [[A,B],[C]].
                List<MyCubeGrid> group = groups.FirstOrDefault(g => g[0].IsConnectedTo(grid, VRage.Game.ModAPI.GridLinkTypeEnum.Physical));
                if (group == null) { group = new List<MyCubeGrid>(); groups.Add(group); }
                group.Add(grid);
            }
            // OrderBy is stable, so the leader's group moves last and the other groups keep their
            // order.
            groups = groups.OrderBy(g => g.Any(x => x == leader.CubeGrid) ? 1 : 0).ToList();
            foreach (List<MyCubeGrid> group in groups)
            {
                var all = new List<MyCubeGrid>();
                // Collects every physically connected grid, including ones that were not selected,
                // so both the static check and the carrier search see the whole assembly.
                group[0].GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Physical, all);
                if (!all.Contains(group[0])) all.Add(group[0]);
                if (all.Any(g => g.IsStatic)) throw new Exception("«" + group[0].DisplayName + "» соединён со стационарной базой");
                // The carrier may be any grid in the assembly, not necessarily a selected one. It
                // must have both an accessible jump drive that can jump and a working accessible
                // remote.
                MyCubeGrid grid = all.FirstOrDefault(g => g.GetFatBlocks().OfType<MyJumpDrive>().Any(d => d.CanJumpAndHasAccess(user)) && g.GetFatBlocks().OfType<MyRemoteControl>().Any(r => r.IsWorking && r.HasPlayerAccess(user)));
                if (grid == null) throw new Exception("«" + group[0].DisplayName + "»: нужен заряженный прыжковый двигатель и доступное УУ на этом гриде либо на сцепленном носителе");
                // Takes either the remote the player is already using, or one that nobody controls
                // and whose autopilot is off.
                MyRemoteControl remote = grid.GetFatBlocks().OfType<MyRemoteControl>().FirstOrDefault(r => r.IsWorking && r.HasPlayerAccess(user) && (r == controlled || (!((Sandbox.ModAPI.Ingame.IMyShipController)r).IsUnderControl && !((Sandbox.ModAPI.Ingame.IMyRemoteControl)r).IsAutoPilotEnabled)));
                if (remote == null) throw new Exception("Нет удалённого доступа к «" + grid.DisplayName + "»: проверьте антенны, права, занятость УУ и автопилот");
                Leg leg = new Leg { Grid = grid, Remote = remote, Target = grid.WorldMatrix.Translation + shift, Attached = group.ToArray() };
                Validate(leg); legs.Add(leg);
            }
            progress = new FleetJumpProgress(legs.Count);
            deadline = DateTime.UtcNow.AddSeconds(8);
            // If the player started inside a remote, Use hands it back. Update waits in
            // releasingInitial until control returns to home, within 8 s.
            if (controlled is MyRemoteControl original && original != null)
            {
                releasingInitial = true;
                original.Use();
            }
        }
        /// <summary>
        /// Throws on the first failed check. It also has a side effect: it records the drive chosen
        /// now in DriveId, so calling it again just before a request picks a drive that still
        /// qualifies.
        /// </summary>
        private void Validate(Leg leg)
        {
            MyCubeGrid grid = leg.Grid;
            if (grid.Closed || grid.MarkedForClose || grid.Physics == null || grid.IsStatic || leg.Remote.Closed || !leg.Remote.IsWorking || !leg.Remote.HasPlayerAccess(user))
                throw new Exception("Корабль «" + grid.DisplayName + "» недоступен");
            if (leg.Attached.Any(g => g.Closed || (g != grid && !grid.IsConnectedTo(g, VRage.Game.ModAPI.GridLinkTypeEnum.Physical))))
                throw new Exception("Изменена сцепка группы «" + grid.DisplayName + "»");
            var all = new List<MyCubeGrid>(); grid.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Physical, all);
            if (all.Any(g => g.IsStatic)) throw new Exception("Группа «" + grid.DisplayName + "» соединена с базой");
            if (grid.GridSystems.JumpSystem.IsJumping) throw new Exception("«" + grid.DisplayName + "»: уже выполняется другой прыжок");
            MyJumpDrive drive = grid.GetFatBlocks().OfType<MyJumpDrive>().FirstOrDefault(d => d.CanJumpAndHasAccess(user));
            if (drive == null) throw new Exception("«" + grid.DisplayName + "»: нет доступного заряженного прыжкового двигателя");
            leg.DriveId = drive.EntityId;
            // A squared length above 1e-8 means gravity stronger than 1e-4 m/s². Both the start
            // point and the target must be free of natural gravity.
            if (MyGravityProviderSystem.CalculateNaturalGravityInPoint(grid.WorldMatrix.Translation).LengthSquared() > 1e-8 ||
                MyGravityProviderSystem.CalculateNaturalGravityInPoint(leg.Target).LengthSquared() > 1e-8)
                throw new Exception("«" + grid.DisplayName + "»: прыжок из гравитации или в гравитацию невозможен");
            // Example: with min 5 km, max 2000 km and d = 1,200,000 m, FleetRules.JumpRange
            // decides. A rejection reports 5.0–2,000.0 km against the required 1,200.0 km.
            double d = Vector3D.Distance(grid.WorldMatrix.Translation, leg.Target);
            double min = grid.GridSystems.JumpSystem.GetMinJumpDistance(user), max = grid.GridSystems.JumpSystem.GetMaxJumpDistance(user);
            if (!FleetRules.JumpRange(d, min, max))
                throw new Exception("«" + grid.DisplayName + "»: дальность " + (min/1000).ToString("N1") + "–" + (max/1000).ToString("N1") + " км; требуется " + (d/1000).ToString("N1") + " км");
            // WorldSizeKm * 500 is half the size in metres. For 100 km, targets further than
            // 50,000 m from the origin are refused; 0 disables the check.
            if (MySession.Static.Settings.WorldSizeKm > 0 && leg.Target.Length() > MySession.Static.Settings.WorldSizeKm * 500)
                throw new Exception("Цель за пределами мира");
            if (!((VRage.Game.ModAPI.IMyGridJumpDriveSystem)grid.GridSystems.JumpSystem).FindSuitableJumpLocation(leg.Target).HasValue)
                throw new Exception("Нет свободной точки прибытия для «" + grid.DisplayName + "»");
        }
        /// <summary>
        /// Polled repeatedly. It returns true when every group is done, false while waiting, and
        /// throws to stop the whole run. Order: release the initial remote, revalidate all legs
        /// once, then for each leg in turn run the Acquire stage, the jump observation, then the
        /// Release stage.
        /// </summary>
        public bool Update(AutopilotStatus status)
        {
            status.Total = progress.Total; status.Visited = progress.Confirmed;
            status.FleetState = "Перешли: " + progress.Confirmed + " / " + progress.Total + " групп; последовательный запуск";
            IMyControllableEntity controlled = MySession.Static.ControlledEntity;
            if (releasingInitial)
            {
                status.State = "Общий прыжок • освобождение исходного УУ";
                if (controlled == home) { releasingInitial = false; deadline = DateTime.UtcNow.AddSeconds(8); }
                else if (DateTime.UtcNow > deadline) throw new Exception("Игра не освободила исходное удалённое управление");
                return false;
            }
            if (progress.Finished)
            {
                status.State = "Удалённый прыжок всей группы завершён";
                return true;
            }
            if (!accessValidated)
            {
                // Revalidation needs the player back at home, because CanControl is checked from
                // home.
                if (controlled != home) throw new Exception("Для подготовки очереди освободите удалённое управление");
                // Revalidate every group right before the first control request, so that no
                // control is taken unless each group's controller is still reachable.
                foreach (Leg item in legs)
                {
                    Validate(item);
                    if (!item.Remote.CanControl(home)) throw new Exception("Нет связи или доступа к УУ «" + item.Grid.DisplayName + "». Ни один прыжок не запущен");
                }
                accessValidated = true;
            }
            // progress.Completed indexes the current leg, so legs are processed strictly in list
            // order and the leader's group goes last.
            Leg leg = legs[progress.Completed];
            status.State = "Общий прыжок • " + leg.Grid.DisplayName + " • " + status.FleetState;
            if (progress.Stage == FleetJumpStage.Release)
            {
                if (controlled == home)
                {
                    progress.Released();
                    requestedControl = requestedRelease = false;
                    deadline = DateTime.UtcNow.AddSeconds(8);
                    if (progress.Finished) { status.Visited = progress.Total; status.State = "Удалённый прыжок всей группы завершён"; return true; }
                    return false;
                }
                if (controlled == leg.Remote)
                {
                    // Use is sent once. Later ticks only wait for control to return to home, until
                    // the deadline.
                    if (!requestedRelease) { leg.Remote.Use(); requestedRelease = true; deadline = DateTime.UtcNow.AddSeconds(8); }
                    if (DateTime.UtcNow > deadline) throw new Exception("Прыжок подтверждён, но игра не освободила УУ; дальнейший запуск остановлен");
                    return false;
                }
                // Control is neither home nor this leg's remote, so someone else took it.
                throw new Exception("Управление изменено вручную; дальнейшие прыжки отменены");
            }
            if (progress.Stage == FleetJumpStage.Acquire)
            {
                if (controlled == leg.Remote)
                {
                    // Control has arrived. The leg is revalidated so that DriveId and the checks
                    // are current, the stage advances through Requested, and the jump is requested
                    // with the leg's target and recorded drive.
                    Validate(leg); progress.Requested(); requestOutstanding = true; sawFreshCountdown = false;
                    deadline = DateTime.UtcNow.AddSeconds(8);
                    leg.Grid.GridSystems.JumpSystem.RequestJump(leg.Target, user, 10f, leg.DriveId);
                    return false;
                }
                if (controlled != home) throw new Exception("Управление изменено вручную; дальнейшие прыжки отменены");
                // Control is requested only once per leg. Later ticks just wait for the server to
                // transfer it, until the deadline.
                if (!requestedControl)
                {
                    Validate(leg);
                    if (!leg.Remote.CanControl(home)) throw new Exception("Потеря связи с «" + leg.Grid.DisplayName + "». Проверьте антенны");
                    requestedControl = true; leg.Remote.RequestControl(); deadline = DateTime.UtcNow.AddSeconds(8);
                }
                if (DateTime.UtcNow > deadline) throw new Exception("Сервер не передал управление «" + leg.Grid.DisplayName + "»");
                return false;
            }
            VRage.Game.ModAPI.IMyGridJumpDriveSystem jump = leg.Grid.GridSystems.JumpSystem;
            bool countdown = leg.Grid.GridSystems.JumpSystem.IsJumping;
            // The first tick that shows a running countdown not yet jumped extends the deadline to
            // 25 s, so the countdown can finish.
            if (countdown && !jump.Jumped && !sawFreshCountdown) { sawFreshCountdown = true; deadline = DateTime.UtcNow.AddSeconds(25); }
            // Once Observe reports the jump as confirmed, the group's linkage is checked again,
            // because a linked grid that did not travel with the carrier shows up as disconnected.
            if (progress.Observe(countdown, jump.Jumped))
            {
                requestOutstanding = false;
                if (leg.Attached.Any(g => g.Closed || (g != leg.Grid && !leg.Grid.IsConnectedTo(g, VRage.Game.ModAPI.GridLinkTypeEnum.Physical))))
                    throw new Exception("Прыжок носителя подтверждён, но прибытие его сцепленной группы не подтверждено");
                deadline = DateTime.UtcNow.AddSeconds(8);
                return false;
            }
            if (leg.Grid.Closed || leg.Grid.MarkedForClose)
                throw new Exception("Корабль выгружен; результат прыжка не подтверждён, дальнейший запуск остановлен");
            if (leg.Attached.Any(g => g.Closed || (g != leg.Grid && !leg.Grid.IsConnectedTo(g, VRage.Game.ModAPI.GridLinkTypeEnum.Physical))))
                throw new Exception("Сцепка нарушена во время прыжка");
            // During the jump, control may only sit with this leg's remote or with home.
            if (controlled != leg.Remote && controlled != home) throw new Exception("Ручной перехват управления; дальнейшие прыжки отменены");
            // Losing the remote while the countdown is still running means the jump cannot be
            // confirmed, so the run stops.
            if (controlled != leg.Remote && countdown && !jump.Jumped) throw new Exception("Потеря удалённого управления до подтверждения прыжка");
            if (DateTime.UtcNow > deadline) throw new Exception(sawFreshCountdown ? "Игра прервала прыжок; дальнейший запуск остановлен" : "Сервер не подтвердил прыжок «" + leg.Grid.DisplayName + "»");
            return false;
        }
        public string Summary => "Подтверждено групп: " + progress.Confirmed + " / " + progress.Total;
        /// <summary>
        /// When the run is unfinished, an outstanding jump is aborted only while this leg's remote
        /// is still controlled, and that control is then released. If control was requested but has
        /// not arrived yet, a 30 s waiter is registered so UpdateCleanup releases it on arrival.
        /// </summary>
        public void Dispose()
        {
            if (progress.Finished) return;
            Leg leg = legs[progress.Completed];
            if (requestOutstanding && MySession.Static.ControlledEntity == leg.Remote)
                try { leg.Grid.SendAbortJump(); } catch { /* closed grid/race */ }
            if (MySession.Static.ControlledEntity == leg.Remote)
                try { leg.Remote.Use(); } catch { /* closed terminal/race */ }
            // A bounded waiter for the case where the requested control arrives
            // shortly after the jump has been cancelled.
            if (requestedControl && progress.Stage == FleetJumpStage.Acquire && MySession.Static.ControlledEntity != leg.Remote)
                lateControls.Add(new LateControl { Remote = leg.Remote, Until = DateTime.UtcNow.AddSeconds(30) });
            requestOutstanding = false;
        }
    }
}
