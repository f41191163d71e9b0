/*
 * Flies a group of remote-controlled ships around a leader, which is either a ship controller or
 * the local character, by writing thrust overrides, gyro overrides and dampener settings; a
 * group-jump order is handed to RemoteFleetJump instead. The constructor checks the leader and
 * every selected remote control, builds one Member per grid, gives each a formation slot, takes
 * control and starts a magnetic release. Update is then polled. It waits for the release to
 * finish, refreshes obstacles about once a second, and lets at most one overlapping ship move
 * apart while the rest hold. For each member it picks a goal (formation slot or attack standoff
 * point), plans a straight path or one background route at a time, then flies or holds. Dispose
 * cancels routing and returns owned ships to neutral actuators with dampeners on.
 */
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRageMath;

namespace LorriTor
{
    /// <summary>
    /// Implements IDisposable because it leaves overrides written on other grids. Callers must
    /// dispose it to hand those ships back, and the constructor disposes itself when setup fails
    /// partway through.
    /// </summary>
    internal sealed class FleetController : IDisposable
    {
        /// <summary>
        /// Per-ship state for one flown grid: the hardware captured when the member is created, the
        /// formation slot, the current plan and the attack settings.
        /// </summary>
        private sealed class Member
        {
            public MyCubeGrid Grid;
            /// <summary>
            /// Remote control whose position is the ship's reference point for goals, radius and
            /// paths, and whose dampener setting is switched on and off.
            /// </summary>
            public IMyRemoteControl Pilot;
            /// <summary>
            /// Taken once from FleetHardware.Carrier and never refreshed. Closed, disabled or
            /// broken thrusters are filtered out where they are used.
            /// </summary>
            public IMyThrust[] Engines;
            /// <summary>
            /// Filtered to enabled and working gyros only at creation time; later state changes are
            /// seen only through the Closed checks.
            /// </summary>
            public IMyGyro[] Gyros;
            /// <summary>
            /// Half-diagonal of the body box plus the controller's distance from the box center,
            /// giving a sphere around the controller that covers the body. For example,
            /// half-extents of length 20 and a controller 5 m off-center give 25. Obstacle boxes
            /// are inflated by this value plus 2.
            /// </summary>
            public double Radius;
            /// <summary>
            /// Set by TakeControl and by AssignAttack; Dispose resets only members with this flag.
            /// </summary>
            public bool Owned;
            /// <summary>
            /// True while thrusters have been zeroed for holding, so HoldPosition sends the zero
            /// overrides once per hold and not every update. Fly clears it again.
            /// </summary>
            public bool Holding;
            /// <summary>
            /// Offset in the leader's frame, not a world position; Update rotates it with
            /// TransformNormal each tick.
            /// </summary>
            public Vector3D Slot;
            /// <summary>
            /// Earliest time a new plan may be made. DateTime.MinValue forces a replan on the next
            /// update.
            /// </summary>
            public DateTime PlanAt;
            public bool AttackEnabled;
            /// <summary>
            /// Entity id of the target grid; 0 while attack mode is on and waiting for a target.
            /// </summary>
            public long AttackTarget;
            /// <summary>
            /// Used as the standoff distance only when the ship carries no railguns; otherwise the
            /// railgun distance is used.
            /// </summary>
            public double AttackRange;
            /// <summary>
            /// FireAtTarget runs for this ship at most once every 250 ms.
            /// </summary>
            public DateTime FireAt;
            /// <summary>
            /// Goal the current path was planned for. It is compared with the live goal to decide
            /// whether the goal has drifted far enough to replan.
            /// </summary>
            public Vector3D PlanGoal;
            /// <summary>
            /// True when the carrier has a welder. Builders keep their formation goal even in
            /// attack mode and never get an aim program.
            /// </summary>
            public bool Builder;
            /// <summary>
            /// Created only for non-builder ships with railguns. While it tracks, Aim writes no
            /// gyro commands.
            /// </summary>
            public RailgunAimProgram AimProgram;
            /// <summary>
            /// Status text for why the ship waits; empty means no issue.
            /// </summary>
            public string RouteIssue = "";
            public Queue<Vector3D> Path = new Queue<Vector3D>();
            /// <summary>
            /// Last thrust override sent to each thruster and when it was sent, so Fly can skip
            /// writes that PrinterRules.ShouldSend rejects.
            /// </summary>
            public readonly Dictionary<long, (float Value, DateTime Sent)> Throttle = new Dictionary<long, (float, DateTime)>();
            /// <summary>
            /// Last gyro vector sent to each gyro. Aim resends only when it changes by more than
            /// 0.0001 or is older than one second.
            /// </summary>
            public readonly Dictionary<long, (Vector3D Value, DateTime Sent)> Turns = new Dictionary<long, (Vector3D, DateTime)>();
            public readonly RailgunTargetPoint TargetPoint = new RailgunTargetPoint();
            /// <summary>
            /// Sorted with large-grid guns first, then by entity id, so FirstOrDefault over working
            /// guns picks a large gun whenever one works.
            /// </summary>
            public IMyUserControllableGun[] Railguns = Array.Empty<IMyUserControllableGun>();
        }

        /// <summary>
        /// Source of mode, speed, spacing gap, pattern, aim mode and resource minimums.
        /// </summary>
        private readonly AutopilotCommand command;
        /// <summary>
        /// Ships actually flown. It stays empty in group-jump mode.
        /// </summary>
        private readonly List<Member> members = new List<Member>();
        /// <summary>
        /// Every accepted grid, including group-jump grids that never get a Member; ContainsGrid
        /// checks both lists.
        /// </summary>
        private readonly List<MyCubeGrid> selected = new List<MyCubeGrid>();
        /// <summary>
        /// Merged block boxes per grid in grid-local coordinates. Cleared only when the obstacle
        /// list is refreshed, about once per second.
        /// </summary>
        private readonly Dictionary<long, List<BoundingBoxD>> occupiedCells = new Dictionary<long, List<BoundingBoxD>>();
        /// <summary>
        /// The cached local cells moved into world space. Cleared on every update because grids
        /// move between ticks.
        /// </summary>
        private readonly Dictionary<long, BoundingBoxD[]> worldCells = new Dictionary<long, BoundingBoxD[]>();
        /// <summary>
        /// One token shared by every route task; only Dispose cancels it.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource routeCancellation
            = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Snapshot of grids and root voxel maps, replaced at most once per second in Update.
        /// </summary>
        private MyEntity[] obstacles = Array.Empty<MyEntity>();
        private IMyShipController leader;
        private MyCubeGrid leaderGrid;
        private MyCharacter leaderCharacter;
        /// <summary>
        /// Orientation captured when the character became leader. LeaderFrame combines it with the
        /// character's current position, so the character turning does not rotate the formation.
        /// </summary>
        private MatrixD characterHeading;
        /// <summary>
        /// Next time Update may do work; it is set 34 ms ahead after each working pass.
        /// </summary>
        private DateTime controlAt;
        /// <summary>
        /// Next obstacle refresh time; DateTime.MinValue forces a refresh on the next update.
        /// </summary>
        private DateTime worldAt;
        /// <summary>
        /// The single member allowed to move out of an overlap with an obstacle while every other
        /// member holds.
        /// </summary>
        private Member separating;
        /// <summary>
        /// At most one background route computation exists for the whole fleet at any time.
        /// </summary>
        private System.Threading.Tasks.Task<List<Vector3D>> routeTask;
        /// <summary>
        /// Request parameters kept with the task so a finished route can be checked against the
        /// owner's current goal and target.
        /// </summary>
        private Member routeOwner;
        private Vector3D routeGoal;
        private long routeTarget;
        private RemoteFleetJump remoteJump;
        private FleetMagneticRelease magneticRelease;
        /// <summary>
        /// While true, members are kept passive and Update reports release progress instead of
        /// flying.
        /// </summary>
        private bool releasePending;
        private readonly long user;
        private TorpedoControl.TargetAimMode aimMode;

        /// <summary>
        /// Falls back to the enum's default value when the integer is not a defined member, for
        /// example 99.
        /// </summary>
        public void SetAimMode(int value)
        {
            aimMode = Enum.IsDefined(typeof(TorpedoControl.TargetAimMode), (TorpedoControl.TargetAimMode)value)
                ? (TorpedoControl.TargetAimMode)value : default(TorpedoControl.TargetAimMode);
        }

        /// <summary>
        /// Throws on any unusable input. In Formation mode with no controller and no fixed remote
        /// controller id, the local character leads. In every other case the given controller's
        /// grid must be movable, have physics and pass the access check.
        /// </summary>
        public FleetController(AutopilotCommand c, IMyShipController main)
        {
            command = c;
            SetAimMode(c.AimMode);
            leader = main;
            leaderGrid = (main as MyShipController)?.CubeGrid;
            user = MySession.Static.LocalPlayerId;
            if (main == null && c.RemoteControllerId == 0 && c.Mode == AutopilotMode.Formation)
            {
                leaderCharacter = MySession.Static.LocalCharacter;
                if (leaderCharacter == null || leaderCharacter.Closed || leaderCharacter.IsDead)
                    throw new Exception("Персонаж-ведущий недоступен");
                // The heading is frozen here; only the character's position is followed later.
                characterHeading = leaderCharacter.WorldMatrix;
            }
            else if (leaderGrid == null || leaderGrid.Closed || leaderGrid.IsStatic || leaderGrid.Physics == null
                || !TorpedoControl.ControlAccess.Allowed(leader, user))
                throw new Exception("Нужен доступный подвижный ведущий корабль");
            // The leader's grid is preloaded, so a remote on the leader grid is skipped, and two
            // remotes on one grid produce a single member.
            var ids = new HashSet<long>();
            if (leaderGrid != null) ids.Add(leaderGrid.EntityId);
            foreach (long id in c.FleetMembers)
            {
                MyEntity entity;
                MyEntities.TryGetEntityById(id, out entity);
                IMyRemoteControl pilot = entity as IMyRemoteControl;
                MyCubeGrid grid = pilot?.CubeGrid as MyCubeGrid;
                // A single unusable remote aborts the whole construction instead of being skipped.
                if (pilot == null || pilot.Closed || !pilot.IsWorking
                    || !TorpedoControl.ControlAccess.Allowed(pilot, user)
                    || grid == null || grid.Closed || grid.IsStatic || grid.Physics == null)
                    throw new Exception("Один из отмеченных кораблей недоступен. Проверьте удалённое управление и права");
                if (ids.Add(grid.EntityId))
                {
                    // Only Formation rejects drones mechanically linked to the leader, since
                    // flying them would pull on the leader through the link.
                    if (c.Mode == AutopilotMode.Formation && leaderGrid != null
                        && grid.IsConnectedTo(leaderGrid, GridLinkTypeEnum.Mechanical))
                        throw new Exception("Дрон механически соединён с ведущим: отделите ротор или поршень вручную");
                    selected.Add(grid);
                    // Group-jump grids go into selected only; no Member is built because
                    // RemoteFleetJump drives them.
                    if (c.Mode != AutopilotMode.GroupJump) {
                    // Same enclosing-radius formula as Member.Radius, measured while the ship may
                    // still be attached.
                    BoundingBoxD body = FleetHardware.BodyBounds(grid);
                    double previewRadius = body.HalfExtents.Length()
                        + Vector3D.Distance(pilot.GetPosition(), body.Center);
                    var member = new Member { Grid = grid, Pilot = pilot, Radius = previewRadius,
                        Engines = FleetHardware.Carrier(pilot).OfType<IMyThrust>().ToArray(),
                        Gyros = FleetHardware.Carrier(pilot).OfType<IMyGyro>().Where(x => x.Enabled && x.IsWorking).ToArray() };
                    // Magnetic attachment is tolerated here because the release that frees the
                    // ships starts only after this loop.
                    Validate(member, true);
                    CheckResources(member);
                    members.Add(member);
                    }
                }
            }
            if (selected.Count == 0) throw new Exception("Отметьте хотя бы один корабль, кроме ведущего");
            // Group jump returns here, so no slots, control or magnetic release are set up.
            if (c.Mode == AutopilotMode.GroupJump) {
                remoteJump = new RemoteFleetJump(c, leader, selected);
                return;
            }
            // Slots come before taking control so every member has a goal on the first update.
            AssignFormationSlots();
            try
            {
                magneticRelease = new FleetMagneticRelease(user);
                magneticRelease.Include(members.Select(m => m.Pilot));
                // TakeControl marks each member owned, so a later failure or Dispose restores it.
                // WaitForDetach then turns dampeners off and clears overrides so the ships are
                // passive while released.
                foreach (Member m in members)
                {
                    PrepareRole(m);
                    TakeControl(m);
                }
                foreach (Member m in members) WaitForDetach(m);
                // From here until the release finishes, Update only waits and reports progress.
                magneticRelease.Begin();
                releasePending = true;
            }
            catch
            {
                // Restores any member already owned, then rethrows to the caller.
                Dispose();
                throw;
            }
        }

        public bool CharacterLeader { get { return leaderCharacter != null; } }
        /// <summary>
        /// Without a leader grid the character's name is shown with a prefix; a character leader
        /// gives LeaderGridId 0.
        /// </summary>
        public string LeaderName { get { return leaderGrid?.DisplayName ?? "Персонаж: " + leaderCharacter.DisplayName; } }
        public long LeaderGridId { get { return leaderGrid?.EntityId ?? 0; } }

        /// <summary>
        /// A ship leader uses the controller's world matrix; a character leader uses the frozen
        /// heading moved to the character's current position.
        /// </summary>
        private MatrixD LeaderFrame {
            get {
                if (leaderCharacter == null) return leader.WorldMatrix;
                MatrixD m = characterHeading; m.Translation = leaderCharacter.PositionComp.GetPosition(); return m;
            }
        }

        /// <summary>
        /// For a character, velocity comes from its own physics or, if it has none, from its
        /// top-most parent's physics at its position. Angular velocity is always zero in that case,
        /// so slot goals get no rotational term.
        /// </summary>
        private (Vector3D Linear, Vector3D Angular) LeaderVelocity() {
            if (leaderCharacter == null) {
                var v = leader.GetShipVelocities();
                return (v.LinearVelocity, v.AngularVelocity);
            }
            VRage.Game.Components.MyPhysicsComponentBase p = leaderCharacter.Physics
                ?? leaderCharacter.GetTopMostParent()?.Physics;
            return (p == null ? Vector3.Zero :
                (Vector3D)p.GetVelocityAtPoint(leaderCharacter.PositionComp.GetPosition()), Vector3D.Zero);
        }

        public bool ContainsGrid(long id)
        {
            return selected.Any(g => g.EntityId == id) || members.Any(m => m.Grid.EntityId == id);
        }

        /// <summary>
        /// Throws while a group jump still includes the grid. Otherwise each member on that grid is
        /// held, un-owned and dropped, and slots are reassigned so the remaining ships replan.
        /// </summary>
        public void ReleaseMember(long id)
        {
            if (remoteJump != null && selected.Any(g => g.EntityId == id))
                throw new Exception("Сначала остановите очередь общего прыжка");
            foreach (Member m in members.Where(m => m.Grid.EntityId == id).ToArray())
            {
                // A detached controller may drift away; do not leave its stale gyros fighting it.
                Hold(m);
                m.Owned = false;
                if (separating == m) separating = null;
                members.Remove(m);
                selected.Remove(m.Grid);
            }
            AssignFormationSlots();
        }

        public bool HasAttacks { get { return members.Any(m => m.AttackEnabled); } }
        /// <summary>
        /// Welders is reported as 1 or 0 from the builder flag, and Weapons is always 1.
        /// </summary>
        public FleetShipInfo[] HudMembers {
            get { return members.Select(m => new FleetShipInfo { RemoteId = m.Pilot.EntityId, GridId = m.Grid.EntityId,
                Name = m.Grid.DisplayName, Railguns = m.Railguns.Length, Welders = m.Builder ? 1 : 0, Weapons = 1 }).ToArray(); }
        }
        public System.Collections.Generic.List<long> AttackingRemotes {
            get { return members.Where(m => m.AttackEnabled).Select(m => m.Pilot.EntityId).ToList(); }
        }
        /// <summary>
        /// Empty while a release is pending. Otherwise lists only builders in attack mode that have
        /// a target.
        /// </summary>
        public System.Collections.Generic.List<long> AttackingBuilders {
            get { return members.Where(m => !releasePending && m.Builder && m.AttackEnabled && m.AttackTarget != 0).Select(m => m.Pilot.EntityId).ToList(); }
        }
        public long RadarTargetId { get; private set; }

        /// <summary>
        /// Railguns pass the access check and are ordered large-grid first. A ship gets an aim
        /// program only if it has railguns and no welder.
        /// </summary>
        private void PrepareRole(Member m)
        {
            m.Railguns = RailgunWeapons.Guns(m.Grid)
                .Where(g => TorpedoControl.ControlAccess.Allowed(g, user))
                .OrderByDescending(g => g.CubeGrid.GridSizeEnum == VRage.Game.MyCubeSize.Large)
                .ThenBy(g => g.EntityId).ToArray();
            m.Builder = FleetHardware.Carrier(m.Pilot).OfType<IMyShipWelder>().Any();
            if (m.Railguns.Length > 0 && !m.Builder) m.AimProgram = new RailgunAimProgram(m.Grid, user);
        }

        /// <summary>
        /// An unusable target collapses to 0, which puts attacking ships back into waiting.
        /// Unusable means missing, closing, lacking physics, being the leader or linked to it
        /// (unless in local test), or being or touching a member. Only attacking members whose
        /// target differs are updated; their plans are cleared and replanning is forced.
        /// </summary>
        public void SetRadarTarget(long targetId) {
            MyEntity e; MyEntities.TryGetEntityById(targetId, out e);
            var target = e as MyCubeGrid;
            if (target == null || target.Closed || target.MarkedForClose || target.Physics == null
                || (!TorpedoControl.ControlAccess.LocalTest && leaderGrid != null && (target == leaderGrid
                    || target.IsConnectedTo(leaderGrid, GridLinkTypeEnum.Physical)))
                || members.Any(m => m.Grid == target || m.Grid.IsConnectedTo(target, GridLinkTypeEnum.Physical))) targetId = 0;
            RadarTargetId = targetId;
            foreach (Member m in members.Where(m => m.AttackEnabled && m.AttackTarget != targetId))
            { m.AttackTarget = targetId; m.Path.Clear(); m.PlanAt = DateTime.MinValue; m.RouteIssue = ""; }
        }
        /// <summary>
        /// Unknown remote ids are ignored. The ship leaves attack mode and holds in place.
        /// </summary>
        public void CancelAttack(long remoteId) {
            Member m = members.FirstOrDefault(x => x.Pilot.EntityId == remoteId);
            if (m == null) return;
            m.AttackEnabled = false; m.AttackTarget = 0; m.PlanAt = DateTime.MinValue; m.Path.Clear(); m.RouteIssue = "";
            Hold(m);
        }
        /// <summary>
        /// A target id of 0 is allowed and puts the ship into attack mode waiting for a target. The
        /// remote is matched by its own id or by its grid, so another remote on a grid already
        /// flown maps to the existing member.
        /// </summary>
        public void AssignAttack(long remoteId, long targetId, double range) {
            if (remoteJump != null) throw new Exception("Сначала остановите общий прыжок");
            MyEntity targetEntity; MyEntities.TryGetEntityById(targetId, out targetEntity);
            var target = targetEntity as MyCubeGrid;
            if (targetId != 0 && (target == null || target.Closed || target.MarkedForClose || target.Physics == null
                || (!TorpedoControl.ControlAccess.LocalTest && leaderGrid != null && (target == leaderGrid
                    || target.IsConnectedTo(leaderGrid, GridLinkTypeEnum.Physical)))
                || members.Any(m => m.Grid == target || m.Grid.IsConnectedTo(target, GridLinkTypeEnum.Physical))))
                throw new Exception("Цель недоступна или входит в вашу группу");
            MyEntity remoteEntity; MyEntities.TryGetEntityById(remoteId, out remoteEntity);
            IMyCubeGrid requestedGrid = (remoteEntity as IMyRemoteControl)?.CubeGrid;
            Member m = members.FirstOrDefault(x => x.Pilot.EntityId == remoteId
                || (requestedGrid != null && requestedGrid == x.Grid));
            // A ship that is not yet a member is validated, checked for resources, given a role,
            // owned and added. The magnetic release is then restarted for all members and slots
            // are reassigned.
            if (m == null) {
                IMyRemoteControl pilot = remoteEntity as IMyRemoteControl;
                MyCubeGrid grid = pilot?.CubeGrid as MyCubeGrid;
                if (pilot == null || grid == null || grid == leaderGrid || grid == target
                    || grid.Closed || grid.IsStatic || grid.Physics == null) throw new Exception("Корабль атаки недоступен");
                if (leaderGrid != null && grid.IsConnectedTo(leaderGrid, GridLinkTypeEnum.Mechanical))
                    throw new Exception("Дрон механически соединён с ведущим: отделите ротор или поршень вручную");
                BoundingBoxD body = FleetHardware.BodyBounds(grid);
                m = new Member { Grid = grid, Pilot = pilot,
                    Radius = body.HalfExtents.Length() + Vector3D.Distance(pilot.GetPosition(), body.Center),
                    Engines = FleetHardware.Carrier(pilot).OfType<IMyThrust>().ToArray(),
                    Gyros = FleetHardware.Carrier(pilot).OfType<IMyGyro>().Where(x => x.Enabled && x.IsWorking).ToArray() };
                Validate(m, true); CheckResources(m); PrepareRole(m); members.Add(m); m.Owned = true;
                PrepareMagneticDeparture(); AssignFormationSlots();
            }
            // During a pending release the ship is only made passive; otherwise TakeControl resets
            // its actuators before attack flight.
            Validate(m, releasePending);
            if (releasePending) WaitForDetach(m); else TakeControl(m);
            m.AttackEnabled = true; m.AttackTarget = targetId; m.AttackRange = range; m.PlanAt = DateTime.MinValue; m.Path.Clear();
        }
        /// <summary>
        /// Empty unless a group jump is running.
        /// </summary>
        public string ProgressSummary {
            get { return remoteJump?.Summary ?? ""; }
        }
        /// <summary>
        /// Returns false only when no members remain. With a fixed remote controller id the leader
        /// never changes. Otherwise a valid ship under the player's control becomes leader, and a
        /// character leader stays when the player controls nothing valid.
        /// </summary>
        private bool RefreshAutoLeader() {
            if (command.RemoteControllerId != 0) return true;
            var entity = MySession.Static.ControlledEntity?.Entity as IMyShipController;
            MyCubeGrid body = (entity as MyShipController)?.CubeGrid;
            bool valid = body != null && !body.Closed && !body.IsStatic && body.Physics != null
                && TorpedoControl.ControlAccess.Allowed(entity, user);
            if (valid && leaderGrid == body) return true;
            if (!valid && leaderCharacter != null) return true;
            if (valid) {
                // Members on the new leader's grid, or mechanically linked to it, are released so
                // the ship the player boarded is not also flown as a drone.
                foreach (Member m in members.Where(m => m.Grid == body
                    || m.Grid.IsConnectedTo(body, GridLinkTypeEnum.Mechanical)).ToArray()) {
                    Hold(m); m.Owned = false; members.Remove(m); selected.Remove(m.Grid);
                    if (separating == m) separating = null;
                }
                leader = entity; leaderGrid = body; leaderCharacter = null;
                // A pending release is rebuilt for the new leader with the remaining members.
                if (releasePending && members.Count > 0) {
                    magneticRelease?.Dispose(); magneticRelease = null;
                    PrepareMagneticDeparture();
                }
            } else {
                // Falls back to the live local character as leader and throws if there is none.
                MyCharacter character = MySession.Static.LocalCharacter;
                if (character == null || character.IsDead || character.Closed) throw new Exception("Персонаж-ведущий недоступен");
                leader = null; leaderGrid = null; leaderCharacter = character; characterHeading = character.WorldMatrix;
            }
            // New leader, new slots, and a forced obstacle refresh so the old leader now counts as
            // an obstacle.
            AssignFormationSlots(); worldAt = DateTime.MinValue;
            return members.Count > 0;
        }
        /// <summary>
        /// Spacing is twice the larger of the leader's enclosing radius and the largest member
        /// radius, plus the gap. For example, leader 30, largest member 12 and gap 20 give 30 * 2 +
        /// 20 = 80. Slot i goes to member i, and every path is cleared with replanning forced.
        /// </summary>
        private void AssignFormationSlots() {
            if (members.Count == 0) return;
            BoundingBoxD leaderBox = leaderCharacter != null ? leaderCharacter.PositionComp.WorldAABB
                : FleetHardware.BodyBounds(leaderGrid);
            double leaderRadius = Math.Max(
                leaderBox.HalfExtents.Length() + Vector3D.Distance(LeaderFrame.Translation, leaderBox.Center),
                members.Max(m => m.Radius)) * 2 + command.FleetGap;
            // The returned slots are later used as offsets in the leader frame, not as world
            // points.
            Vector3D[] slots = FleetGeometry.AssignSlots(members.Select(m => m.Pilot.GetPosition()).ToArray(), LeaderFrame, leaderRadius, command.FleetPattern);
            for (int i = 0; i < members.Count; i++)
            {
                members[i].Slot = slots[i];
                members[i].Path.Clear();
                members[i].PlanAt = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Reuses an existing release object, adds all current members again and puts every member
        /// back into the passive state.
        /// </summary>
        private void PrepareMagneticDeparture()
        {
            if (magneticRelease == null) magneticRelease = new FleetMagneticRelease(user);
            magneticRelease.Include(members.Select(m => m.Pilot));
            foreach (Member m in members) WaitForDetach(m);
            magneticRelease.Begin();
            releasePending = true;
        }

        /// <summary>
        /// An empty issue string means the ship can be flown; anything else is thrown as the error
        /// message.
        /// </summary>
        private void Validate(Member m, bool allowMagneticRelease = false)
        {
            string issue = FleetHardware.ControlIssue(m.Pilot, m.Engines, m.Gyros, user,
                allowMagneticRelease);
            if (issue.Length > 0) throw new Exception(issue);
        }

        /// <summary>
        /// Makes the ship passive for a magnetic release: zero thrust overrides, gyro overrides
        /// cleared, dampeners off. Each write happens only when the read value differs. The send
        /// caches are cleared so Fly and Aim write again once the ship is released.
        /// </summary>
        private static void WaitForDetach(Member m)
        {
            m.AimProgram?.Stop();
            m.Holding = true;
            foreach (IMyThrust engine in m.Engines)
                if (!engine.Closed && FlightActuation.Read(engine, nameof(IMyThrust.ThrustOverridePercentage), () => engine.ThrustOverridePercentage) != 0f)
                    FlightActuation.Set(engine, nameof(IMyThrust.ThrustOverridePercentage), 0, value => engine.ThrustOverridePercentage = value);
            foreach (IMyGyro gyro in m.Gyros)
                if (!gyro.Closed && (FlightActuation.Read(gyro, nameof(IMyGyro.GyroOverride), () => gyro.GyroOverride)
                    || FlightActuation.Read(gyro, nameof(IMyGyro.Pitch), () => gyro.Pitch) != 0f
                    || FlightActuation.Read(gyro, nameof(IMyGyro.Yaw), () => gyro.Yaw) != 0f
                    || FlightActuation.Read(gyro, nameof(IMyGyro.Roll), () => gyro.Roll) != 0f))
                { FlightActuation.Set(gyro, nameof(IMyGyro.Roll), 0, value => gyro.Roll = value);
                  FlightActuation.Set(gyro, nameof(IMyGyro.Yaw), 0, value => gyro.Yaw = value);
                  FlightActuation.Set(gyro, nameof(IMyGyro.Pitch), 0, value => gyro.Pitch = value);
                  // The override flag is turned off only after pitch, yaw and roll are zeroed.
                  FlightActuation.Set(gyro, nameof(IMyGyro.GyroOverride), false, value => gyro.GyroOverride = value); }
            m.Throttle.Clear(); m.Turns.Clear();
            if (FlightActuation.Read(m.Pilot, nameof(IMyShipController.DampenersOverride),
                () => m.Pilot.DampenersOverride))
                FlightActuation.Set(m.Pilot, nameof(IMyShipController.DampenersOverride), false,
                    value => m.Pilot.DampenersOverride = value);
        }

        /// <summary>
        /// Takes the ship: dampeners on and every override cleared without first reading it, and
        /// the member is marked owned so Dispose will restore it.
        /// </summary>
        private static void TakeControl(Member m)
        {
            m.AimProgram?.Stop();
            m.Owned = true; m.Holding = false;
            FlightActuation.Set(m.Pilot, nameof(IMyShipController.DampenersOverride), true,
                value => m.Pilot.DampenersOverride = value);
            foreach (IMyThrust t in m.Engines) if (!t.Closed)
                FlightActuation.Set(t, nameof(IMyThrust.ThrustOverridePercentage), 0,
                    value => t.ThrustOverridePercentage = value);
            foreach (IMyGyro g in m.Gyros) if (!g.Closed)
            { FlightActuation.Set(g, nameof(IMyGyro.GyroOverride), false, value => g.GyroOverride = value);
              FlightActuation.Set(g, nameof(IMyGyro.Roll), 0, value => g.Roll = value);
              FlightActuation.Set(g, nameof(IMyGyro.Yaw), 0, value => g.Yaw = value);
              FlightActuation.Set(g, nameof(IMyGyro.Pitch), 0, value => g.Pitch = value); }
            m.Throttle.Clear(); m.Turns.Clear();
        }

        /// <summary>
        /// Each percentage is checked only when the grid has that resource, so a grid with no
        /// batteries or no hydrogen tanks passes that check.
        /// </summary>
        private void CheckResources(Member m)
        {
            var batteries = m.Grid.GetFatBlocks().OfType<IMyBatteryBlock>().ToArray();
            var tanks = AutopilotFleetTanks(m.Grid);
            double batteryPct = NavigationRules.ResourcePercent(batteries
                .Select(b => ((double)b.CurrentStoredPower, (double)b.MaxStoredPower)));
            double gasPct = NavigationRules.ResourcePercent(tanks
                .Select(t => ((double)(t.FilledRatio * t.Capacity), (double)t.Capacity)));
            if ((batteries.Length > 0 && batteryPct < command.MinimumBatteryPercent)
                || (tanks.Length > 0 && gasPct < command.MinimumHydrogenPercent))
                throw new Exception("Недостаточно заряда/водорода у «" + m.Grid.DisplayName + "»");
        }

        /// <summary>
        /// Only tanks whose definition stores a gas with the Hydrogen subtype count; other gas
        /// tanks are ignored.
        /// </summary>
        private static IMyGasTank[] AutopilotFleetTanks(MyCubeGrid g)
        {
            return g.GetFatBlocks().OfType<IMyGasTank>().Where(t =>
            {
                var d = (t as MyCubeBlock)?.BlockDefinition as Sandbox.Definitions.MyGasTankDefinition;
                return d != null && d.StoredGasId.SubtypeName.Equals("Hydrogen", StringComparison.OrdinalIgnoreCase);
            }).ToArray();
        }

        /// <summary>
        /// The six world directions of the grid. Fly computes thrust per direction and Capacity
        /// sums engines along each one.
        /// </summary>
        private static Vector3D[] Axes(MyCubeGrid g)
        {
            return new Vector3D[] { g.WorldMatrix.Right, g.WorldMatrix.Left, g.WorldMatrix.Up,
                g.WorldMatrix.Down, g.WorldMatrix.Forward, g.WorldMatrix.Backward };
        }
        /// <summary>
        /// Sums the maximum effective thrust of closed-out, working, enabled engines whose Backward
        /// vector lies within about 8 degrees of the axis (dot product above 0.99).
        /// </summary>
        private static double Capacity(Member m, Vector3D axis)
        {
            return m.Engines.Where(t =>
                !t.Closed && t.IsWorking && t.Enabled && Vector3D.Dot(t.WorldMatrix.Backward, axis) > 0.99).Sum(t => t.MaxEffectiveThrust);
        }

        /// <summary>
        /// Returns true when finished: the group jump is done or no members remain. Returns false
        /// to keep polling. Throws when the leader becomes unusable or enters gravity.
        /// </summary>
        public bool Update(AutopilotStatus status)
        {
            if (command.Mode == AutopilotMode.GroupJump) return remoteJump.Update(status);
            if (!RefreshAutoLeader()) { status.State = "Нет ведомых: текущий корабль стал ведущим"; return true; }
            status.Ship = LeaderName; status.ShipGridId = LeaderGridId; status.FleetCharacterLeader = CharacterLeader;
            if (leaderCharacter != null) {
                // A character leader must still be the live local character; switching characters
                // ends the formation.
                if (leaderCharacter.Closed || leaderCharacter.IsDead || leaderCharacter != MySession.Static.LocalCharacter)
                    throw new Exception("Персонаж-ведущий недоступен");
            } else if (leaderGrid.Closed || leaderGrid.MarkedForClose || leaderGrid.Physics == null || leader.Closed || !TorpedoControl.ControlAccess.Allowed(leader, user))
                throw new Exception("Ведущий корабль недоступен");
            // Calls inside the 34 ms spacing return at once without touching any ship.
            if (DateTime.UtcNow < controlAt) return false;
            controlAt = DateTime.UtcNow.AddMilliseconds(34);
            if (releasePending) {
                // Each pass validates with attachment allowed and keeps the ships passive until
                // the release reports completion.
                foreach (Member m in members) { Validate(m, true); WaitForDetach(m); }
                if (!magneticRelease.Tick()) {
                    status.Visited = members.Count - magneticRelease.Waiting; status.Total = members.Count;
                    status.Distance = 0; status.Speed = LeaderVelocity().Linear.Length();
                    status.FleetState = "Открепление от носителя • ожидают отделения: " + magneticRelease.Waiting + " / " + members.Count;
                    status.State = status.FleetState;
                    return false;
                }
                // Once released, radii are measured again on the current bodies, slots are
                // reassigned and obstacles are refreshed before the first flight pass.
                releasePending = false;
                foreach (Member m in members) {
                    BoundingBoxD body = FleetHardware.BodyBounds(m.Grid);
                    m.Radius = body.HalfExtents.Length() + Vector3D.Distance(m.Pilot.GetPosition(), body.Center);
                }
                AssignFormationSlots(); worldAt = DateTime.MinValue;
            }
            Vector3D gravity = leaderCharacter != null
                ? Sandbox.Game.GameSystems.MyGravityProviderSystem.CalculateNaturalGravityInPoint(
                    leaderCharacter.PositionComp.GetPosition())
                : leader.GetNaturalGravity();
            // Any natural gravity above 0.05 at the leader aborts the whole controller with an
            // exception.
            if (gravity.Length() > 0.05) throw new Exception("Ведущий вошёл в гравитацию: построение остановлено");
            if (DateTime.UtcNow >= worldAt)
            {
                worldAt = DateTime.UtcNow.AddSeconds(1);
                // Local cell caches are dropped with the obstacle list so edited grids get rebuilt
                // hull cells.
                occupiedCells.Clear();
                // Obstacles are non-preview grids with physics and root voxel maps other than
                // planets.
                obstacles = MyEntities.GetEntities().Where(e => !e.Closed && !e.MarkedForClose &&
                    ((e is MyCubeGrid && ((MyCubeGrid)e).Physics != null && !((MyCubeGrid)e).IsPreview) ||
                     (e is MyVoxelMap && !(e is MyPlanet) && ((MyVoxelMap)e).RootVoxel == e))).ToArray();
            }
            worldCells.Clear();
            // A finished route is thrown away when its owner left, its target changed, or the
            // target entity is gone. Reading Exception observes any fault so it does not go
            // unobserved.
            if (routeTask?.IsCompleted == true)
            {
                if (!members.Contains(routeOwner) || routeTarget != routeOwner.AttackTarget
                    || (routeTarget != 0 && (!MyEntities.TryGetEntityById(routeTarget, out MyEntity obsolete)
                        || obsolete.Closed || obsolete.MarkedForClose)))
                {
                    _ = routeTask.Exception;
                    routeTask = null;
                    routeOwner = null;
                }
            }
            MatrixD frame = LeaderFrame;
            var leaderMotion = LeaderVelocity();
            int ready = 0, waiting = 0; double worstDistance = 0;
            // An attacking non-builder with no target only holds, so it is neither kept nor chosen
            // as the separating ship.
            if (separating != null && separating.AttackEnabled
                && !separating.Builder && separating.AttackTarget == 0)
                separating = null;
            string unused;
            // Separation ends once the ship's position lies outside all of its own inflated
            // obstacle boxes.
            if (separating != null)
            {
                Vector3D p = separating.Pilot.GetPosition();
                if (!Boxes(separating, p, p, out unused).Any(b => b.Contains(p) != ContainmentType.Disjoint))
                    separating = null;
            }
            // The first member found inside an inflated box becomes the separating ship; only one
            // is chosen per update.
            if (separating == null)
            {
                foreach (Member candidate in members)
                {
                    if (candidate.AttackEnabled && !candidate.Builder && candidate.AttackTarget == 0) continue;
                    Vector3D p = candidate.Pilot.GetPosition();
                    if (Boxes(candidate, p, p, out unused).Any(b => b.Contains(p) != ContainmentType.Disjoint))
                    {
                        separating = candidate;
                        break;
                    }
                }
            }
            foreach (Member v in members)
            {
                // Here attachment is no longer allowed, so any control problem throws and stops
                // the controller.
                Validate(v);
                // The goal is the leader's position plus the slot rotated by the leader frame.
                Vector3D pos = v.Pilot.GetPosition(), rel = Vector3D.TransformNormal(v.Slot, frame);
                Vector3D goal = frame.Translation + rel;
                MatrixD aimFrame = frame;
                // Adds the velocity of the slot point from the leader's turning. For example,
                // angular velocity (0, 0.1, 0) and offset (10, 0, 0) add (0, 0, -1), which is 1
                // m/s.
                Vector3D leaderVelocity = leaderMotion.Linear
                    + Vector3D.Cross(leaderMotion.Angular, rel);
                MyCubeGrid attackTarget = null;
                // Only non-builders switch to an attack goal; builders keep flying their formation
                // slot even in attack mode.
                if (v.AttackEnabled && !v.Builder)
                {
                    if (v.AttackTarget == 0)
                    {
                        v.RouteIssue = "режим атаки включён — ожидание цели";
                        Hold(v);
                        waiting++;
                        continue;
                    }
                    // The target is looked up again each pass, so a removed or closing target
                    // turns into a hold with an issue.
                    MyEntities.TryGetEntityById(v.AttackTarget, out MyEntity te);
                    attackTarget = te as MyCubeGrid;
                    if (attackTarget == null || attackTarget.Closed
                        || attackTarget.MarkedForClose || attackTarget.Physics == null)
                    {
                        v.RouteIssue = "цель атаки потеряна";
                        Hold(v);
                        waiting++;
                        continue;
                    }
                    BoundingBoxD tb = attackTarget.PositionComp.WorldAABB;
                    Vector3D center = tb.Center, dir = center - pos;
                    // A squad without railguns is a utility group; its range must
                    // not demand weapons that it cannot actually fire.
                    double desiredRange = Math.Max(v.Railguns.Length > 0
                        ? RailgunAimMath.Distance(v.Railguns.Any(
                            g => g.CubeGrid.GridSizeEnum == VRage.Game.MyCubeSize.Large)) : v.AttackRange,
                        v.Radius + attackTarget.PositionComp.WorldVolume.Radius + 30);
                    // Within 1 m of the target's center the direction cannot be normalized, so the
                    // ship holds.
                    if (dir.LengthSquared() < 1) { Hold(v); continue; }
                    dir.Normalize();
                    // The goal sits on the line from the target's center back toward the ship, at
                    // the standoff distance.
                    goal = center - dir * desiredRange;
                    Vector3D up = v.Pilot.WorldMatrix.Up;
                    // A nearly parallel up vector (absolute dot product above 0.95) is swapped for
                    // Right so CreateWorld gets two non-collinear vectors.
                    if (Math.Abs(Vector3D.Dot(up, dir)) > 0.95) up = v.Pilot.WorldMatrix.Right;
                    aimFrame = MatrixD.CreateWorld(pos, dir, up);
                    // The final leg is fed the target's velocity, so the ship keeps pace with a
                    // moving target.
                    leaderVelocity = attackTarget.Physics.LinearVelocity;
                    // The orbit is retained, but the visible railgun nose is kept
                    // on target instead of permanently orienting the hull.
                    IMyUserControllableGun gun = v.Railguns.FirstOrDefault(g => !g.Closed && g.IsWorking);
                    if (gun != null)
                        if (RailgunWeapons.Aim(gun, v.TargetPoint.Resolve(attackTarget, aimMode, gun.GetPosition()),
                            out Vector3D direction, out double travel))
                        {
                            // Rotating the controller's forward and up by the turn from the gun's
                            // forward to the solved direction gives a frame that would bring the
                            // gun onto that direction.
                            QuaternionD visual = QuaternionD.CreateFromTwoVectors(gun.WorldMatrix.Forward, direction);
                            aimFrame = MatrixD.CreateWorld(pos,
                                Vector3D.Transform(v.Pilot.WorldMatrix.Forward, visual),
                                Vector3D.Transform(v.Pilot.WorldMatrix.Up, visual));
                        }
                }
                // A ship counts as ready within the larger of 5 m and a tenth of the gap: 10 m for
                // a gap of 100, and 5 m for a gap of 30.
                double distance = Vector3D.Distance(pos, goal);
                worstDistance = Math.Max(worstDistance, distance);
                if (distance < Math.Max(5, command.FleetGap * 0.1)) ready++;
                string trapped;
                // Boxes are built from the current position to the current goal; trapped holds the
                // first reason the start or goal lies inside one.
                var boxes = Boxes(v, pos, goal, out trapped);
                // While one ship separates, every member's plan is dropped. The separating ship
                // flies straight to its exit point, capped at the separation speed, with no
                // velocity feed and its own orientation kept. All others hold.
                if (separating != null)
                {
                    v.Path.Clear();
                    v.PlanAt = DateTime.MinValue;
                    if (v == separating)
                    {
                        Vector3D? exit = FleetGeometry.SeparationExit(pos, goal, boxes);
                        if (exit.HasValue)
                        {
                            v.RouteIssue = "";
                            Fly(v, exit.Value, Vector3D.Zero, v.Pilot.WorldMatrix, FleetGeometry.SeparationSpeed);
                            continue;
                        }
                        v.RouteIssue = "нет свободного направления для расхождения";
                    }
                    // A separating ship with no exit point also holds, with its issue shown.
                    HoldForRoute(v, attackTarget, aimFrame);
                    waiting++;
                    continue;
                }
                // Only the owner consumes a finished route. The result is kept only if the target
                // is unchanged and the goal moved less than max(10, 20% of radius); otherwise
                // replanning is forced.
                if (routeOwner == v && routeTask?.IsCompleted == true) {
                    try {
                        var result = routeTask.GetAwaiter().GetResult();
                        if (routeTarget == v.AttackTarget && Vector3D.Distance(routeGoal, goal) < Math.Max(10, v.Radius * 0.2)) {
                            v.Path = new Queue<Vector3D>(result);
                            v.PlanGoal = routeGoal;
                            v.RouteIssue = "";
                        } else v.PlanAt = DateTime.MinValue;
                    } catch (InvalidOperationException error) {
                        // A route failure shows the trapped reason when there is one, else the
                        // exception text; a cancelled route just forces a replan.
                        v.RouteIssue = trapped.Length > 0 ? trapped : error.Message;
                    } catch (OperationCanceledException) {
                        v.PlanAt = DateTime.MinValue;
                    } finally { routeTask = null; routeOwner = null; }
                }
                // Replanning happens only after PlanAt has passed, and only when there is no path
                // or the goal drifted past max(10, 20% of radius). For example, a radius of 100
                // gives a 20 m tolerance.
                if (DateTime.UtcNow >= v.PlanAt && (v.Path.Count == 0 || Vector3D.Distance(v.PlanGoal, goal) > Math.Max(10, v.Radius * 0.2))) {
                    if (boxes.Any(b => b.Contains(pos) != ContainmentType.Disjoint || b.Contains(goal) != ContainmentType.Disjoint))
                    {
                        // Start or goal inside an obstacle: wait 800 ms with an issue and no path.
                        v.PlanAt = DateTime.UtcNow.AddMilliseconds(800);
                        v.Path.Clear();
                        v.RouteIssue = trapped.Length > 0 ? trapped : "место назначения занято препятствием";
                    }
                    else if (!boxes.Any(b => DirectNavigation.Blocked(pos, goal, b)))
                    {
                        // A clear straight segment becomes a one-waypoint path with no background
                        // work.
                        v.PlanAt = DateTime.UtcNow.AddMilliseconds(800);
                        v.Path = new Queue<Vector3D>(new[] { goal });
                        v.PlanGoal = goal;
                        v.RouteIssue = "";
                    }
                    else if (routeTask == null)
                    {
                        // Only one route runs for the fleet. Other ships that need one leave
                        // PlanAt unchanged, try again on later updates, and hold meanwhile.
                        v.PlanAt = DateTime.UtcNow.AddMilliseconds(800);
                        routeOwner = v; routeGoal = goal; routeTarget = v.AttackTarget;
                        // Positions and boxes are copied into locals so the background task never
                        // reads the member or the live list.
                        Vector3D requestStart = pos, requestGoal = goal; var geometry = boxes.ToArray();
                        var token = routeCancellation.Token;
                        routeTask = System.Threading.Tasks.Task.Run(
                            () => DirectNavigation.Route(requestStart, requestGoal, geometry, 8, token), token);
                        v.RouteIssue = "расчёт обхода препятствия";
                    }
                }
                // With no path the ship holds; an attacking ship still aims and fires while
                // holding.
                if (v.Path.Count == 0) { HoldForRoute(v, attackTarget, aimFrame); waiting++; continue; }
                while (v.Path.Count > 1 && Vector3D.Distance(pos, v.Path.Peek()) < Math.Max(5, v.Radius * 0.2)) v.Path.Dequeue();
                // Reached waypoints, within max(5, 20% of radius), are dequeued first, but the
                // last one never is. On that last leg the live goal is flown instead of the stored
                // point, so small goal drift is followed without replanning.
                Vector3D waypoint = v.Path.Count == 1 ? goal : v.Path.Peek();
                // The current segment is checked again every update, and a newly blocked segment
                // clears the path and forces a replan.
                if (boxes.Any(b => DirectNavigation.Blocked(pos, waypoint, b)))
                {
                    v.PlanAt = DateTime.MinValue;
                    v.Path.Clear();
                    HoldForRoute(v, attackTarget, aimFrame);
                    waiting++;
                    continue;
                }
                // Leader or target velocity is fed only on the final leg; intermediate waypoints
                // are approached with no feed.
                Vector3D feed = v.Path.Count == 1 ? leaderVelocity : Vector3D.Zero;
                Fly(v, waypoint, feed, aimFrame);
                // Builders in attack mode have no target grid here, so they never fire.
                if (attackTarget != null) FireAtTarget(v, attackTarget);
            }
            // Visited counts ships within the ready distance, and Distance is the worst distance
            // of any member to its goal.
            status.Visited = ready; status.Total = members.Count; status.Distance = worstDistance; status.Speed = leaderMotion.Linear.Length();
            status.FleetState = "В строю: " + ready + " / " + members.Count
                + (waiting > 0 ? " • ожидают маршрута движения: " + waiting : "");
            if (separating != null) status.FleetState += " • Расхождение: " + separating.Grid.DisplayName + " (до 10 м/с), остальные удерживают позицию";
            // The aim label, aim problem, aim source and stuck ship are each taken from the first
            // member that has one.
            if (HasAttacks) { var firstAim = members.FirstOrDefault(m => m.AttackEnabled && m.AttackTarget != 0 && !m.Builder); if (firstAim != null) status.FleetState += " • Прицел: " + firstAim.TargetPoint.Label; }
            if (HasAttacks) status.FleetState += " • Режим атаки: "
                + members.Count(m => m.AttackEnabled && m.AttackTarget != 0) + " • Ожидают цель: "
                + members.Count(m => m.AttackEnabled && m.AttackTarget == 0);
            string aimProblem = members.Select(m => m.AimProgram?.Issue)
                .FirstOrDefault(s => !string.IsNullOrEmpty(s));
            if (aimProblem != null) status.FleetState += " • " + aimProblem;
            string aimSource = members.Select(m => m.AimProgram?.Source)
                .FirstOrDefault(s => !string.IsNullOrEmpty(s));
            if (aimSource != null) status.FleetState += " • Наведение ПБ: " + aimSource;
            // Only a ship that is holding and has an issue is reported as stuck.
            Member stuck = members.FirstOrDefault(m => m.Holding && m.RouteIssue.Length > 0);
            if (stuck != null) status.FleetState += " • " + stuck.Grid.DisplayName + ": " + stuck.RouteIssue;
            status.State = "Боевое построение • Ведущий: " + LeaderName + " • " + status.FleetState;
            // False keeps the caller polling.
            return false;
        }

        /// <summary>
        /// Fires single shots from every usable gun on the grid, plus the railgun list, once it
        /// points close enough at the resolved aim point. The whole check runs at most every 250 ms
        /// per ship.
        /// </summary>
        private void FireAtTarget(Member m, MyCubeGrid target)
        {
            if (DateTime.UtcNow < m.FireAt) return;
            m.FireAt = DateTime.UtcNow.AddMilliseconds(250);
            RailgunAimTarget aim = m.TargetPoint.Resolve(target, aimMode, m.Pilot.GetPosition());
            Vector3D targetPoint = aim.Position;
            // The lead railgun decides which grid size the aim program fires by itself.
            IMyUserControllableGun owningGun = m.Railguns.FirstOrDefault(g => !g.Closed && g.IsWorking);
            foreach (IMyUserControllableGun gun in m.Grid.GetFatBlocks().OfType<IMyUserControllableGun>()
                .Concat(m.Railguns).Distinct())
            {
                // When the aim program reports it fires its own guns, railguns of the lead gun's
                // grid size are skipped here so they are not triggered twice.
                if (owningGun != null && m.Railguns.Contains(gun)
                    && m.AimProgram?.FireOwned == true
                    && gun.CubeGrid.GridSizeEnum == owningGun.CubeGrid.GridSizeEnum) continue;
                // Large turrets have their own gunner and targeting and must not be
                // hijacked by a fleet attack order.
                if (gun is IMyLargeTurretBase || gun.Closed || !gun.IsWorking
                    || !TorpedoControl.ControlAccess.Allowed(gun, user)) continue;
                Vector3D direction = targetPoint - gun.GetPosition();
                // Guns closer than 1 m or farther than 2000 m (a squared length of 4,000,000) are
                // skipped.
                if (direction.LengthSquared() < 1 || direction.LengthSquared() > 4000000) continue;
                direction = Vector3D.Normalize(direction);
                // Railguns use the solved direction from RailgunWeapons.Aim in place of the
                // straight line and are skipped when there is no solution.
                if (m.Railguns.Contains(gun) && !RailgunWeapons.Aim(gun, aim, out direction, out _)) continue;
                // The allowed cone angle comes from the aim radius, the gun's distance and the aim
                // module; it is compared in radians against the gun's forward.
                double tolerance = RailgunAimMath.Tolerance(aim.Radius,
                    (Vector3D.Distance(gun.GetPosition(), aim.Position)), aim.Module);
                if (Vector3D.Dot(direction, gun.WorldMatrix.Forward) < Math.Cos(tolerance)) continue;
                // Sends one shot per check instead of holding the trigger, so stopping the checks
                // stops the firing.
                FlightActuation.Action(gun, "ShootOnce", () => gun.GetActionWithName("ShootOnce")?.Apply(gun));
            }
        }

        /// <summary>
        /// Collects obstacle boxes already inflated by the ship's radius plus 2, so paths can be
        /// tested as if the ship were a point. trapped gets the first reason the start, or for
        /// grids the goal, falls inside a box.
        /// </summary>
        private List<BoundingBoxD> Boxes(Member m, Vector3D start, Vector3D goal, out string trapped) {
            trapped = ""; var result = new List<BoundingBoxD>();
            // Obstacles whose nearest point is farther from the start than path length plus radius
            // plus 500 are ignored. For example, a 200 m leg with radius 20 gives 720 m.
            double relevance = Vector3D.Distance(start, goal) + m.Radius + 500;
            // A character leader is always an obstacle, so drones keep clear of the player's body.
            if (leaderCharacter != null) {
                BoundingBoxD body = leaderCharacter.PositionComp.WorldAABB;
                body.Inflate(m.Radius + 2);
                result.Add(body);
                if (body.Contains(start) != ContainmentType.Disjoint) trapped = "слишком близко к персонажу-ведущему";
            }
            foreach (MyEntity e in obstacles) {
                // The ship's own grid and any grid physically linked to it are skipped.
                if (e.Closed || e == m.Grid || (e is MyCubeGrid && m.Grid.IsConnectedTo((MyCubeGrid)e, GridLinkTypeEnum.Physical))) continue;
                BoundingBoxD box = e.PositionComp.WorldAABB;
                if (Vector3D.Distance(Vector3D.Clamp(start, box.Min, box.Max), start) > relevance) continue;
                if (e is MyCubeGrid) {
                    var grid = (MyCubeGrid)e; List<BoundingBoxD> local;
                    if (!occupiedCells.TryGetValue(grid.EntityId, out local)) {
                        // Block boxes span Min to Max in grid units, widened by half a block on
                        // each side because grid coordinates mark block centers.
                        double size = grid.GridSize; var half = new Vector3D(size * .5);
                        local = FleetGeometry.OccupiedCells(grid.GetBlocks().Select(b =>
                            new BoundingBoxD((Vector3D)b.Min * size - half, (Vector3D)b.Max * size + half)), size * 4);
                        occupiedCells[grid.EntityId] = local;
                    }
                    BoundingBoxD[] boxes;
                    // World cells are shared by all members within one update, since worldCells is
                    // cleared only at the start of Update.
                    if (!worldCells.TryGetValue(grid.EntityId, out boxes)) {
                        MatrixD world = grid.WorldMatrix;
                        boxes = local.Select(cell => cell.TransformFast(world)).ToArray();
                        worldCells[grid.EntityId] = boxes;
                    }
                    foreach (BoundingBoxD cell in boxes) {
                        BoundingBoxD inflated = cell;
                        inflated.Inflate(m.Radius + 2); result.Add(inflated);
                        // Only the first reason is kept: start inside a hull cell first, else goal
                        // inside one.
                        if (trapped.Length == 0 && inflated.Contains(start) != ContainmentType.Disjoint) trapped = "старт слишком близко к корпусу «" + grid.DisplayName + "»";
                        else if (trapped.Length == 0 && inflated.Contains(goal) != ContainmentType.Disjoint) trapped = "место в строю занято корпусом «" + grid.DisplayName + "»";
                    }
                    continue;
                }
                // Voxel maps block with their whole inflated bounding box, and only the start is
                // checked for trapping.
                box.Inflate(m.Radius + 2); result.Add(box);
                if (trapped.Length == 0 && box.Contains(start) != ContainmentType.Disjoint) trapped = "старт рядом с препятствием";
            }
            return result;
        }

        /// <summary>
        /// Sets thrust overrides toward the waypoint and then aims. The speed is the smallest of
        /// the cap, the commanded speed and the game's limit for this grid size.
        /// </summary>
        private void Fly(Member m, Vector3D waypoint, Vector3D feed, MatrixD frame, double speedCap = double.PositiveInfinity)
        {
            m.Holding = false;
            // Mass and per-axis capacities are measured on every call, so damage or lost engines
            // lower the commanded acceleration.
            double mass = m.Pilot.CalculateShipMass().PhysicalMass;
            Vector3D[] axes = Axes(m.Grid);
            // Cruise uses half of the measured thrust so the controller can
            // still brake and turn.
            double accel = FleetThrustMath.AvailableAcceleration(
                axes.Select(a => Capacity(m, a)), mass) * .5;
            double shipLimit = Sandbox.Game.Entities.Cube.MyGridPhysics.GetShipMaxLinearVelocity(m.Grid.GridSizeEnum);
            double speed = Math.Min(speedCap, Math.Min(command.Speed, shipLimit));
            Vector3D velocity = m.Pilot.GetShipVelocities().LinearVelocity;
            // FollowVelocity gets the offset to the waypoint, the velocity feed, the speed limit
            // and the halved acceleration.
            Vector3D desired = FleetGeometry.FollowVelocity(waypoint - m.Pilot.GetPosition(), feed, speed, accel);
            // The force demand is 1.5 times the velocity error minus gravity, times mass. For
            // example, wanting 10 m/s while moving at 6 m/s with no gravity at 50,000 kg gives 4 *
            // 1.5 * 50,000 = 300,000 N.
            Vector3D demand = ((desired - velocity) * 1.5 - m.Pilot.GetTotalGravity()) * mass;
            // Dampeners are switched off while flying so they do not fight the overrides.
            if (FlightActuation.Read(m.Pilot, nameof(IMyShipController.DampenersOverride),
                () => m.Pilot.DampenersOverride))
                FlightActuation.Set(m.Pilot, nameof(IMyShipController.DampenersOverride), false,
                    value => m.Pilot.DampenersOverride = value);
            foreach (Vector3D axis in axes)
            {
                double capacity = Capacity(m, axis);
                // Each axis gets one override level from the demand's projection on that axis and
                // the capacity along it.
                float level = FleetThrustMath.Override(Vector3D.Dot(demand, axis), capacity);
                foreach (IMyThrust t in m.Engines.Where(t => Vector3D.Dot(t.WorldMatrix.Backward, axis) > .99))
                {
                    // Disabled or broken engines are sent 0 so stale overrides do not stay set on
                    // them.
                    float requested = t.Enabled && t.IsWorking ? level : 0f;
                    // A write is skipped when the previous value and its age make
                    // PrinterRules.ShouldSend decline, which cuts repeated property writes.
                    if (m.Throttle.TryGetValue(t.EntityId, out var previous)
                        && !PrinterRules.ShouldSend(previous.Value, requested,
                            (DateTime.UtcNow - previous.Sent).TotalSeconds)) continue;
                    FlightActuation.Set(t, nameof(IMyThrust.ThrustOverridePercentage), requested,
                        value => t.ThrustOverridePercentage = value);
                    m.Throttle[t.EntityId] = (requested, DateTime.UtcNow);
                }
            }
            // Capped flight, which is separation, passes false, so the aim program stops and only
            // gyro steering toward the frame is used.
            Aim(m, frame, speedCap == double.PositiveInfinity);
        }
        /// <summary>
        /// If the aim program tracks the target, it owns the turning and no gyro overrides are
        /// written; otherwise the ship is turned toward the frame's forward and up.
        /// </summary>
        private void Aim(Member m, MatrixD frame, bool allowProgram)
        {
            bool programmable = false;
            if (m.AttackEnabled && !m.Builder && m.AttackTarget != 0 && allowProgram
                && m.AimProgram != null)
            {
                MyEntities.TryGetEntityById(m.AttackTarget, out MyEntity targetEntity);
                IMyUserControllableGun gun = m.Railguns.FirstOrDefault(g => !g.Closed && g.IsWorking);
                if (targetEntity is MyCubeGrid grid && gun != null)
                    programmable = m.AimProgram.Track(m.Pilot, gun, grid,
                        m.TargetPoint.Resolve(grid, aimMode, gun.GetPosition()));
            }
            else m.AimProgram?.Stop();
            // The send cache is cleared so gyros are written afresh when the program stops
            // tracking.
            if (programmable) { m.Turns.Clear(); return; }
            Vector3D desired = DirectNavigation.FrameTurnRate(
                m.Pilot.WorldMatrix.Forward, m.Pilot.WorldMatrix.Up, frame.Forward, frame.Up);
            foreach (IMyGyro g in m.Gyros)
            {
                // The world turn rate is moved into each gyro's own frame with the transposed
                // rotation and negated, then its X, Y and Z are sent as pitch, yaw and roll.
                Vector3D axis = -Vector3D.TransformNormal(desired, MatrixD.Transpose(g.WorldMatrix));
                // Resends when the vector changed by more than 0.0001 or the last send is older
                // than one second.
                if (!m.Turns.TryGetValue(g.EntityId, out var previous)
                    || Vector3D.Distance(axis, previous.Value) > .0001 || DateTime.UtcNow - previous.Sent > TimeSpan.FromSeconds(1))
                {
                    FlightActuation.Set(g, nameof(IMyGyro.GyroOverride), true, value => g.GyroOverride = value);
                    FlightActuation.Set(g, nameof(IMyGyro.Pitch), (float)axis.X,
                        value => g.Pitch = value);
                    FlightActuation.Set(g, nameof(IMyGyro.Yaw), (float)axis.Y,
                        value => g.Yaw = value);
                    FlightActuation.Set(g, nameof(IMyGyro.Roll), (float)axis.Z,
                        value => g.Roll = value);
                    m.Turns[g.EntityId] = (axis, DateTime.UtcNow);
                }
            }
        }

        /// <summary>
        /// With a target the ship stops moving but keeps aiming and firing; without one it does a
        /// full Hold.
        /// </summary>
        private void HoldForRoute(Member m, MyCubeGrid target, MatrixD aimFrame) {
            if (target == null) { Hold(m); return; }
            HoldPosition(m); Aim(m, aimFrame, true); FireAtTarget(m, target);
        }
        /// <summary>
        /// Thrust is zeroed only on entering the hold, while dampeners are switched on again on
        /// every call if something turned them off.
        /// </summary>
        private static void HoldPosition(Member m) {
            if (!m.Holding) {
                m.Holding = true;
                foreach (IMyThrust t in m.Engines) if (!t.Closed)
                    FlightActuation.Set(t, nameof(IMyThrust.ThrustOverridePercentage), 0,
                        value => t.ThrustOverridePercentage = value);
                m.Throttle.Clear();
            }
            if (!FlightActuation.Read(m.Pilot, nameof(IMyShipController.DampenersOverride),
                () => m.Pilot.DampenersOverride))
                FlightActuation.Set(m.Pilot, nameof(IMyShipController.DampenersOverride), true,
                    value => m.Pilot.DampenersOverride = value);
        }

        /// <summary>
        /// Full hold: the aim program is stopped, thrust is zeroed, dampeners are on, and gyro
        /// overrides are cleared when any are set, with the flag turned off last.
        /// </summary>
        private static void Hold(Member m)
        {
            m.AimProgram?.Stop();
            HoldPosition(m);
            foreach (IMyGyro g in m.Gyros) if (!g.Closed &&
                (FlightActuation.Read(g, nameof(IMyGyro.GyroOverride), () => g.GyroOverride)
                || FlightActuation.Read(g, nameof(IMyGyro.Pitch), () => g.Pitch) != 0
                || FlightActuation.Read(g, nameof(IMyGyro.Yaw), () => g.Yaw) != 0
                || FlightActuation.Read(g, nameof(IMyGyro.Roll), () => g.Roll) != 0))
            { FlightActuation.Set(g, nameof(IMyGyro.Roll), 0, value => g.Roll = value);
              FlightActuation.Set(g, nameof(IMyGyro.Yaw), 0, value => g.Yaw = value);
              FlightActuation.Set(g, nameof(IMyGyro.Pitch), 0, value => g.Pitch = value);
              FlightActuation.Set(g, nameof(IMyGyro.GyroOverride), false, value => g.GyroOverride = value); }
            m.Turns.Clear();
        }

        /// <summary>
        /// Cancels the shared route token and attaches a continuation that observes a faulted
        /// task's exception. It then disposes the jump and restores only owned members. Each reset
        /// write has its own try, so one closed or failing block does not stop the rest. The
        /// magnetic release is disposed last.
        /// </summary>
        public void Dispose()
        {
            routeCancellation.Cancel();
            if (routeTask != null)
                routeTask.ContinueWith(t => { _ = t.Exception; },
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            remoteJump?.Dispose();
            foreach (Member m in members.Where(m => m.Owned))
            {
                m.AimProgram?.Stop();
                foreach (IMyThrust t in m.Engines) { try { if (!t.Closed) FlightActuation.Set(t, nameof(IMyThrust.ThrustOverridePercentage), 0, value => t.ThrustOverridePercentage = value); } catch { } }
                foreach (IMyGyro g in m.Gyros) { try { if (!g.Closed) { FlightActuation.Set(g, nameof(IMyGyro.Roll), 0, value => g.Roll = value); FlightActuation.Set(g, nameof(IMyGyro.Yaw), 0, value => g.Yaw = value); FlightActuation.Set(g, nameof(IMyGyro.Pitch), 0, value => g.Pitch = value); FlightActuation.Set(g, nameof(IMyGyro.GyroOverride), false, value => g.GyroOverride = value); } } catch { } }
                try { if (!m.Pilot.Closed) FlightActuation.Set(m.Pilot, nameof(IMyShipController.DampenersOverride), true, value => m.Pilot.DampenersOverride = value); } catch { }
                m.Owned = false;
            }
            magneticRelease?.Dispose();
        }
    }
}
