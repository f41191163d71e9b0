/*
 * Flies a group of remote-controlled ships into formation around a leader ship, or passes a
 * group-jump order to a separate RemoteFleetJump handler. The constructor checks each marked
 * remote control and its grid, works out formation slots spaced by the largest ship radius, and
 * takes over thrusters, gyros and dampeners. Update is called repeatedly and runs at most every 34
 * ms. It refreshes a cached obstacle list once a second, replans each member's route on its own
 * staggered timer, and then either flies the member toward its next waypoint or holds it. Dispose
 * releases the overrides on every owned member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using SpaceEngineers.Game.ModAPI;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRageMath;
using MyShipConnectorStatus = Sandbox.ModAPI.Ingame.MyShipConnectorStatus;

namespace OreScope;
internal sealed class FleetController : IDisposable
{
    /// <summary>
    /// Per-ship state. Throttle and Turns remember the last value written to each block and when,
    /// so unchanged commands are not written again. Holding records that Hold has already cleared
    /// the overrides.
    /// </summary>
    private sealed class Member
    {
        public MyCubeGrid Grid; public IMyRemoteControl Pilot; public IMyThrust[] Engines; public IMyGyro[] Gyros;
        /// <summary>
        /// Slot is the member's offset in the leader's local frame. PlanAt is the earliest time its
        /// route may be replanned.
        /// </summary>
        public double Radius; public bool Owned, Holding; public Vector3D Slot; public DateTime PlanAt;
        public readonly Dictionary<long, (float Value, DateTime At)> Throttle = new Dictionary<long, (float, DateTime)>();
        public readonly Dictionary<long, (Vector3D Value, DateTime At)> Turns = new Dictionary<long, (Vector3D, DateTime)>();
        public Queue<Vector3D> Path = new Queue<Vector3D>();
    }
    private readonly AutopilotCommand command; private readonly IMyShipController leader; private readonly List<Member> members = new List<Member>();
    /// <summary>
    /// controlAt limits the control rate, and worldAt limits how often the obstacle list is
    /// rebuilt.
    /// </summary>
    private readonly List<MyCubeGrid> selected = new List<MyCubeGrid>(); private readonly MyCubeGrid leaderGrid; private DateTime controlAt, worldAt;
    private MyEntity[] obstacles = Array.Empty<MyEntity>(); public string LeaderName => leaderGrid.DisplayName;
    private readonly RemoteFleetJump remoteJump; private readonly long user;
    public FleetController(AutopilotCommand c, IMyShipController main)
    {
        command = c; leader = main; leaderGrid = (main as MyShipController)?.CubeGrid;
        user = MySession.Static.LocalPlayerId;
        if (leaderGrid == null || leaderGrid.Closed || leaderGrid.IsStatic || leaderGrid.Physics == null || !leader.HasPlayerAccess(user, MyRelationsBetweenPlayerAndBlock.NoOwnership)) throw new Exception("Нужен доступный подвижный ведущий корабль");
        // The set is seeded with the leader's grid, so a remote on the leader is skipped, and so
        // is a second remote on a grid already taken.
        var seen = new HashSet<long> { leaderGrid.EntityId };
        foreach (long id in c.FleetMembers)
        {
            MyEntities.TryGetEntityById(id, out var e, false);
            IMyRemoteControl p = e as IMyRemoteControl; MyCubeGrid g = p?.CubeGrid as MyCubeGrid;
            // Any single unusable remote aborts the whole command instead of being skipped.
            if (p == null || p.Closed || !p.IsWorking || !p.HasPlayerAccess(user, MyRelationsBetweenPlayerAndBlock.NoOwnership) || g == null || g.Closed || g.IsStatic || g.Physics == null) throw new Exception("Один из отмеченных кораблей недоступен. Проверьте удалённое управление и права");
            if (!seen.Add(g.EntityId)) continue;
            selected.Add(g);
            if (c.Mode == AutopilotMode.GroupJump) continue;
            // The radius is the half-diagonal of the physical group box plus the remote's offset
            // from the box centre. Half extents (30,40,0) give 50, and a remote 10 m off-centre
            // makes 60, so a sphere around the remote covers the whole group.
            var box = g.GetPhysicalGroupAABB(); double radius = box.HalfExtents.Length() + Vector3D.Distance(p.GetPosition(), box.Center);
            var m = new Member { Grid = g, Pilot = p, Radius = radius, Engines = g.GetFatBlocks().OfType<IMyThrust>().ToArray(), Gyros = g.GetFatBlocks().OfType<IMyGyro>().Where(x => x.Enabled && x.IsWorking).ToArray() };
            Validate(m); CheckResources(m); members.Add(m);
        }
        if (selected.Count == 0) throw new Exception("Отметьте хотя бы один корабль, кроме ведущего");
        if (c.Mode == AutopilotMode.GroupJump) { remoteJump = new RemoteFleetJump(c, leader, selected); return; }
        var leaderBox = leaderGrid.GetPhysicalGroupAABB();
        // Slot spacing is the larger of the leader's and the biggest member's radius, doubled,
        // plus FleetGap. With radii 60 and 40 and a FleetGap of 20 this gives 140.
        double gap = Math.Max(leaderBox.HalfExtents.Length() + Vector3D.Distance(leader.GetPosition(), leaderBox.Center),
            members.Max(m => m.Radius)) * 2 + c.FleetGap;
        // The first plans are staggered 120 ms apart by index, so member 3 first plans 360 ms
        // after start.
        for (int i = 0; i < members.Count; i++) { members[i].Slot = FleetGeometry.Slot(i, members.Count, gap, c.FleetPattern); members[i].PlanAt = DateTime.UtcNow.AddMilliseconds(i * 120); }
        try
        {
            foreach (var m in members)
            {
                // Owned is set before any block is touched. If a write throws, Dispose also
                // restores this partly changed member.
                m.Owned = true; m.Pilot.DampenersOverride = true;
                foreach (var t in m.Engines) t.ThrustOverridePercentage = 0;
                foreach (var gy in m.Gyros) { gy.GyroOverride = false; gy.Yaw = gy.Roll = gy.Pitch = 0; }
            }
        }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Runs at construction and for every member on each control tick. Any failure throws and ends
    /// the formation.
    /// </summary>
    private void Validate(Member m)
    {
        if (m.Grid.Closed || m.Grid.MarkedForClose || m.Grid.Physics == null || m.Pilot.Closed || !m.Pilot.IsWorking || !m.Pilot.HasPlayerAccess(user, MyRelationsBetweenPlayerAndBlock.NoOwnership)) throw new Exception("Потеря корабля «" + m.Grid.DisplayName + "»");
        if (m.Grid.GetFatBlocks().OfType<IMyShipController>().Any(c => c.IsUnderControl) || m.Grid.GetFatBlocks().OfType<IMyRemoteControl>().Any(r => r.IsAutoPilotEnabled)) throw new Exception("Ручное управление или другой автопилот на «" + m.Grid.DisplayName + "»");
        if (m.Grid.GetFatBlocks().OfType<IMyShipConnector>().Any(c => c.Status == MyShipConnectorStatus.Connected) || m.Grid.GetFatBlocks().OfType<IMyLandingGear>().Any(g => g.IsLocked)) throw new Exception("Для построения отстыкуйте «" + m.Grid.DisplayName + "»");
        if (m.Pilot.GetTotalGravity().Length() > 0.05) throw new Exception("Боевое построение рассчитано на космос вне гравитации");
        if (m.Gyros.Length == 0 || m.Gyros.Any(g => g.Closed || !g.Enabled || !g.IsWorking || !g.HasPlayerAccess(user, MyRelationsBetweenPlayerAndBlock.NoOwnership)) || m.Engines.Any(t => t.Closed || !t.HasPlayerAccess(user, MyRelationsBetweenPlayerAndBlock.NoOwnership))) throw new Exception("Нет доступа к исправным двигателям/гироскопам «" + m.Grid.DisplayName + "»");
        double mass = m.Pilot.CalculateShipMass().PhysicalMass;
        // Each of the six grid directions needs working thrust of at least 0.05 m/s² for the
        // current mass. For example, 100000 kg needs 5000 N per axis.
        if (mass <= 0 || !double.IsFinite(mass) || Axes(m.Grid).Any(a => Capacity(m, a) < mass * .05)) throw new Exception("Нужна рабочая тяга по 6 осям у «" + m.Grid.DisplayName + "»");
    }
    private void CheckResources(Member m)
    {
        var batteries = m.Grid.GetFatBlocks().OfType<IMyBatteryBlock>().ToArray();
        var tanks = AutopilotFleetTanks(m.Grid);
        var batteryPercent = NavigationRules.ResourcePercent(batteries.Select(b => ((double)b.CurrentStoredPower, (double)b.MaxStoredPower)));
        var hydrogenPercent = NavigationRules.ResourcePercent(tanks.Select(t => (t.FilledRatio * t.Capacity, (double)t.Capacity)));
        // A ship with no batteries or no hydrogen tanks skips that part of the check.
        if ((batteries.Length != 0 && batteryPercent < command.MinimumBatteryPercent) ||
            (tanks.Length != 0 && hydrogenPercent < command.MinimumHydrogenPercent)) throw new Exception("Недостаточно заряда/водорода у «" + m.Grid.DisplayName + "»");
    }
    private static IMyGasTank[] AutopilotFleetTanks(MyCubeGrid g)
    {
        // Keeps only tanks whose definition stores the Hydrogen gas subtype, compared without
        // regard to case.
        return g.GetFatBlocks().OfType<IMyGasTank>().Where(t =>
            t is MyCubeBlock block && block.BlockDefinition is MyGasTankDefinition tank &&
            tank.StoredGasId.SubtypeName.Equals("Hydrogen", StringComparison.OrdinalIgnoreCase)).ToArray();
    }
    private static Vector3D[] Axes(MyCubeGrid g) => new[] { g.WorldMatrix.Right, g.WorldMatrix.Left, g.WorldMatrix.Up, g.WorldMatrix.Down, g.WorldMatrix.Forward, g.WorldMatrix.Backward };
    /// <summary>
    /// Sums the thrusters whose Backward vector lies within about 8 degrees of the axis (dot above
    /// .99). Disabled, broken or closed thrusters are left out.
    /// </summary>
    private static double Capacity(Member m, Vector3D axis) => m.Engines.Where(t => !t.Closed && t.IsWorking && t.Enabled && Vector3D.Dot(t.WorldMatrix.Backward, axis) > .99).Sum(t => (double)t.MaxEffectiveThrust);
    public string ProgressSummary => remoteJump?.Summary ?? "";
    public bool Update(AutopilotStatus status)
    {
        // In group-jump mode no members are built, and the handler alone decides the result.
        if (command.Mode == AutopilotMode.GroupJump) return remoteJump.Update(status);
        if (leaderGrid.Closed || leaderGrid.MarkedForClose || leaderGrid.Physics == null || leader.Closed || !leader.HasPlayerAccess(user, MyRelationsBetweenPlayerAndBlock.NoOwnership)) throw new Exception("Ведущий корабль недоступен");
        if (DateTime.UtcNow < controlAt) return false;
        controlAt = DateTime.UtcNow.AddMilliseconds(34);
        // Natural gravity on the leader stops the formation. Members are checked against total
        // gravity in Validate.
        if (leader.GetNaturalGravity().Length() > .05) throw new Exception("Ведущий вошёл в гравитацию: построение остановлено");
        // Obstacles are grids with physics and root voxel maps, planets excluded. Entities that
        // close between refreshes are filtered again in Boxes.
        if (DateTime.UtcNow >= worldAt) { worldAt = DateTime.UtcNow.AddSeconds(1); obstacles = MyEntities.GetEntities().Where(e => !e.Closed && !e.MarkedForClose && ((e is MyCubeGrid gr && gr.Physics != null) || (e is MyVoxelMap vm && !(e is MyPlanet) && vm.RootVoxel == vm))).ToArray(); }
        var frame = leader.WorldMatrix; var leaderVelocity = leader.GetShipVelocities();
        int gathered = 0, waiting = 0; double worst = 0;
        foreach (var m in members)
        {
            // TransformNormal turns the slot by the leader's orientation only, and the leader's
            // position is then added, so the goal moves and turns with the leader.
            Validate(m); Vector3D start = m.Pilot.GetPosition(), local = Vector3D.TransformNormal(m.Slot, frame), goal = frame.Translation + local;
            double distance = Vector3D.Distance(start, goal); worst = Math.Max(worst, distance);
            // A member counts as in formation within max(5, 10% of FleetGap). A FleetGap of 200
            // gives 20 m.
            if (distance < Math.Max(5, command.FleetGap * .1)) gathered++;
            var boxes = Boxes(m, start, goal);
            if (DateTime.UtcNow >= m.PlanAt)
            {
                m.PlanAt = DateTime.UtcNow.AddMilliseconds(800);
                // When no route is found, the path is cleared, so the member holds until its next
                // plan 800 ms later.
                try { m.Path = new Queue<Vector3D>(DirectNavigation.Route(start, goal, boxes)); }
                catch (InvalidOperationException) { m.Path.Clear(); }
            }
            if (m.Path.Count == 0) { Hold(m); waiting++; continue; }
            while (m.Path.Count > 1 && Vector3D.Distance(start, m.Path.Peek()) < Math.Max(5, m.Radius * .2)) m.Path.Dequeue();
            // The last leg aims at the live goal rather than the stored point, because the goal
            // has moved since planning.
            Vector3D waypoint = m.Path.Count == 1 ? goal : m.Path.Peek();
            // If the next leg crosses an obstacle box, PlanAt is reset so the member replans on
            // the next tick while it holds.
            if (boxes.Any(b => DirectNavigation.Blocked(start, waypoint, b))) { m.PlanAt = DateTime.MinValue; Hold(m); waiting++; continue; }
            // Only on the final leg is the leader's motion fed forward: its linear velocity plus
            // angular velocity × slot offset, the speed of that point of the rotating formation.
            Vector3D feedforward = m.Path.Count == 1 ? leaderVelocity.LinearVelocity + Vector3D.Cross(leaderVelocity.AngularVelocity, local) : Vector3D.Zero;
            Fly(m, waypoint, feedforward, frame);
        }
        status.Visited = gathered; status.Total = members.Count; status.Distance = worst; status.Speed = leaderVelocity.LinearVelocity.Length();
        status.FleetState = "В строю: " + gathered + " / " + members.Count + (waiting > 0 ? " • ожидают свободного маршрута: " + waiting : "");
        status.State = "Боевое построение • " + status.FleetState;
        // Formation mode never reports completion. It runs until it throws or is disposed.
        return false;
    }
    private List<BoundingBoxD> Boxes(Member m, Vector3D start, Vector3D goal)
    {
        // Obstacles whose nearest box point is farther than the goal distance plus radius plus 500
        // m are ignored. Inflating the boxes by radius + 5 lets the route treat the ship as a
        // point.
        var r = new List<BoundingBoxD>(); double limit = Vector3D.Distance(start, goal) + m.Radius + 500;
        foreach (var e in obstacles)
        {
            // The member's own grid and grids physically connected to it are not obstacles.
            if (e.Closed || e == m.Grid || (e is MyCubeGrid g && m.Grid.IsConnectedTo(g, GridLinkTypeEnum.Physical))) continue;
            var box = e.PositionComp.WorldAABB;
            if (Vector3D.Distance(Vector3D.Clamp(start, box.Min, box.Max), start) > limit) continue;
            box.Inflate(m.Radius + 5); r.Add(box);
        }
        return r;
    }
    private void Fly(Member m, Vector3D waypoint, Vector3D feed, MatrixD frame)
    {
        m.Holding = false; double mass = m.Pilot.CalculateShipMass().PhysicalMass;
        // stop is half the acceleration of the weakest axis, a cautious braking figure passed to
        // FollowVelocity.
        var axes = Axes(m.Grid); double stop = axes.Min(a => Capacity(m, a)) / mass * .5;
        double cruise = Math.Min(command.Speed, MyGridPhysics.GetShipMaxLinearVelocity(m.Grid.GridSizeEnum));
        var velocity = m.Pilot.GetShipVelocities().LinearVelocity;
        // The velocity error is scaled by a gain of 1.5, gravity is cancelled, and the result is
        // multiplied by mass to give a force in newtons in world space.
        var desired = ((FleetGeometry.FollowVelocity(waypoint - m.Pilot.GetPosition(), feed, cruise, stop) - velocity) * 1.5 - m.Pilot.GetTotalGravity()) * mass;
        // Dampeners are switched off so they don't counter the thrust overrides.
        if (m.Pilot.DampenersOverride) m.Pilot.DampenersOverride = false;
        foreach (var axis in axes)
        {
            // Only the positive projection is used, and the opposite axis covers the negative
            // side. A desired 3000 N along an axis with 12000 N capacity gives 0.25.
            double capacity = Capacity(m, axis); float thrust = (float)Math.Clamp(Math.Max(0, Vector3D.Dot(desired, axis)) / capacity, 0, 1);
            foreach (var e in m.Engines.Where(t => Vector3D.Dot(t.WorldMatrix.Backward, axis) > .99))
            {
                float amount = e.Enabled && e.IsWorking ? thrust : 0;
                // The write is skipped when PrinterRules.ShouldSend rejects it, given the previous
                // value, the new value and its age in seconds.
                if (m.Throttle.TryGetValue(e.EntityId, out var old) && !PrinterRules.ShouldSend(old.Value, amount, (DateTime.UtcNow - old.At).TotalSeconds)) continue;
                e.ThrustOverridePercentage = amount; m.Throttle[e.EntityId] = (amount, DateTime.UtcNow);
            }
        }
        // The turn rate aligns the member's forward and up with the leader's. It is in world space
        // until it is converted per gyro below.
        Vector3D turn = DirectNavigation.FrameTurnRate(m.Pilot.WorldMatrix.Forward, m.Pilot.WorldMatrix.Up, frame.Forward, frame.Up);
        foreach (var gy in m.Gyros)
        {
            // The transpose of the gyro's rotation maps the world rate into gyro-local axes. It is
            // negated, and X, Y and Z then go to Pitch, Yaw and Roll.
            Vector3D value = -Vector3D.TransformNormal(turn, MatrixD.Transpose(gy.WorldMatrix));
            // The override is written again when the value changes by more than 0.0001 or the last
            // write is over a second old.
            if (!m.Turns.TryGetValue(gy.EntityId, out var old) || Vector3D.Distance(value, old.Value) > .0001 || DateTime.UtcNow - old.At > TimeSpan.FromSeconds(1))
            { gy.GyroOverride = true; gy.Pitch = (float)value.X; gy.Yaw = (float)value.Y; gy.Roll = (float)value.Z; m.Turns[gy.EntityId] = (value, DateTime.UtcNow); }
        }
    }
    private static void Hold(Member m)
    {
        // Holding makes repeat calls do nothing. Clearing both caches makes the next Fly write
        // every block again.
        if (m.Holding) return; m.Holding = true;
        foreach (var t in m.Engines.Where(x => !x.Closed)) t.ThrustOverridePercentage = 0;
        foreach (var g in m.Gyros.Where(x => !x.Closed)) { g.Yaw = g.Roll = g.Pitch = 0; g.GyroOverride = false; }
        m.Throttle.Clear(); m.Turns.Clear(); m.Pilot.DampenersOverride = true;
    }
    /// <summary>
    /// Each block write has its own try, so one failing block does not stop the rest from being
    /// restored. Resetting Owned makes a second call skip members already released.
    /// </summary>
    public void Dispose()
    {
        remoteJump?.Dispose();
        foreach (var m in members.Where(m => m.Owned))
        {
            foreach (var t in m.Engines) { try { if (!t.Closed) t.ThrustOverridePercentage = 0; } catch { } }
            foreach (var g in m.Gyros) { try { if (!g.Closed) { g.Yaw = g.Roll = g.Pitch = 0; g.GyroOverride = false; } } catch { } }
            try { if (!m.Pilot.Closed) m.Pilot.DampenersOverride = true; } catch { }
            m.Owned = false;
        }
    }
}
