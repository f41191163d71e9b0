/*
 * Takes control of the rotors and guns mechanically linked to the ship the local player is
 * piloting, then steers them at a chosen target grid and fires each gun that points close enough.
 * The constructor groups guns into mounts, meaning guns reached through the same chain of rotors.
 * It records each rotor's lock state and the Enabled and AI flags of linked turret controllers,
 * then turns those controllers off and unlocks the rotors. Update is called repeatedly, and target
 * changes arrive through Target. Dispose restores the recorded state once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VRageMath;
using Sandbox.Game.World;
using Sandbox.Game.Entities;
using VRage.Game.Entity;
using Sandbox.ModAPI;
using VRage.ModAPI;
using VRage.Collections;
using VRage.ObjectBuilders;
using Sandbox.Game.Weapons;
using TorpedoControl;
using Sandbox.ModAPI.Weapons;
using VRage.Game.ModAPI;
using SpaceEngineers.Game.ModAPI.Ingame;
using VRage;


namespace LorriTor;
sealed class ShipWeaponsController : IDisposable
{
    readonly MyCubeGrid ship;
    readonly long user;
    readonly Mount[] mounts;
    /// <summary>
    /// Set true just before any block is changed, so Dispose restores only after that point and
    /// does nothing on a second call.
    /// </summary>
    bool owns;
    /// <summary>
    /// controlAt limits Update to one control pass every 50 ms, and fireAt limits shots to one
    /// volley every 250 ms.
    /// </summary>
    DateTime controlAt, fireAt;
    long targetId;
    TargetAimMode aimMode;
    public string Ship => ship.DisplayName;
    public long GridId => ship.EntityId;
    public int Guns => mounts.Sum(m => m.Guns.Length);
    public string[] Descriptions => mounts.Select(m => string.Join(", ", m.Guns.Select(g => g.CustomName)) + " · осей: " + m.Joints.Length).ToArray();
    static MyCubeGrid CurrentShip() => (MySession.Static?.ControlledEntity?.Entity as MyShipController)?.CubeGrid;
    /// <summary>
    /// For each usable gun, a breadth-first search runs from the root grid across every mechanical
    /// connection whose top part exists. Only motor stators are recorded in the path, so other
    /// connection blocks are crossed without adding a joint. A gun whose grid is never reached is
    /// left out.
    /// </summary>
    static Mount[] Discover(MyCubeGrid root, long user)
    {
        var grids = new List<MyCubeGrid>();
        root.GetConnectedGrids(GridLinkTypeEnum.Mechanical, grids);
        // Adds the root grid if it is absent, so joints mounted on the root are searched too.
        if(!grids.Contains(root)) grids.Add(root);
        var joints = grids.Where(g => !g.Closed).SelectMany(g => g.GetFatBlocks().OfType<IMyMechanicalConnectionBlock>()).Where(j => j.Top != null).ToArray();
        var found = new List<(IMyUserControllableGun Gun, Joint[] Joints)>();
        foreach(var gun in RailgunWeapons.Guns(root).Where(g => !g.Closed && g.IsFunctional && ControlAccess.Allowed(g, user)))
        {
            // The root starts with an empty path, and each grid keeps the first path that reaches
            // it.
            var paths = new Dictionary<long, Joint[]> { [root.EntityId] = [] };
            var queue = new Queue<MyCubeGrid>();
            queue.Enqueue(root);
            // The search stops as soon as the gun's own grid has a path.
            while(queue.Count > 0 && !paths.ContainsKey(gun.CubeGrid.EntityId))
            {
                var current = queue.Dequeue();
                foreach(var joint in joints)
                {
                    var bottom = joint.CubeGrid as MyCubeGrid;
                    var top = joint.Top.CubeGrid as MyCubeGrid;
                    if(bottom == null || top == null) continue;
                    // A joint can be crossed from its base to its top or from its top to its base.
                    // A joint that does not touch the current grid is skipped.
                    var next = bottom == current ? top : top == current ? bottom : null;
                    if(next == null || paths.ContainsKey(next.EntityId)) continue;
                    var path = paths[current.EntityId];
                    if(joint is IMyMotorStator motor)
                        path = [.. path, new(motor, bottom == current ? 1 : -1)];
                    paths[next.EntityId] = path;
                    queue.Enqueue(next);
                }
            }
            if(paths.TryGetValue(gun.CubeGrid.EntityId, out var route)) found.Add((gun, route));
        }
        // Guns with the same ordered motor ids share one mount. For example, two guns reached
        // through motor 5 and then motor 9 both get the key "5/9" and become one mount. Guns
        // within a mount are ordered by entity id.
        return [.. found.GroupBy(g => string.Join("/", g.Joints.Select(j => j.Motor.EntityId))).Select(g => new Mount { Joints = g.First().Joints, Guns = g.Select(x => x.Gun).OrderBy(x => x.EntityId).ToArray() })];
    }
    public static string CurrentShipName => CurrentShip()?.DisplayName ?? "";
    public static string[] Inspect()
    {
        var grid = CurrentShip();
        return grid == null ? [] : Discover(grid, MySession.Static.LocalPlayerId).Select(m => string.Join(", ", m.Guns.Select(g => g.CustomName)) + " · осей: " + m.Joints.Length).ToArray();
    }
    readonly Dictionary<IMyMotorStator,bool> locks = [];
    readonly List<(IMyTurretControlBlock Block,bool Enabled,bool AI)> consoles = [];
    public string State {get;private set;} = "Ожидание цели радара";
    public ShipWeaponsController()
    {
        ship = CurrentShip(); user = MySession.Static.LocalPlayerId;
        if(ship == null || ship.Closed || ship.Physics == null) throw new Exception("Сядьте в кабину управляемого корабля");
        mounts = Discover(ship, user);
        if(mounts.Length == 0) throw new Exception("На текущем корабле не найдены доступные рельсотроны");
        // A rotor shared by several mounts is checked once. Any unusable rotor throws before any
        // block has been changed.
        foreach(var joint in mounts.SelectMany(m => m.Joints).DistinctBy(j => j.Motor.EntityId))
        {
            var m = joint.Motor;
            if(m.Closed || !m.Enabled || !m.IsWorking || !ControlAccess.Allowed(m, user)) throw new Exception("Недоступен шарнир/ротор «" + m.CustomName + "»");
            // Stores the rotor's original lock so Dispose can put it back.
            locks[m] = m.RotorLock;
        }
        var connected = new List<MyCubeGrid>();
        ship.GetConnectedGrids(GridLinkTypeEnum.Mechanical, connected);
        if(!connected.Contains(ship)) connected.Add(ship);
        // Only turret controllers that drive one of the controlled rotors as azimuth or elevation
        // are taken over.
        foreach(var c in connected.SelectMany(g => g.GetFatBlocks()).OfType<IMyTurretControlBlock>().Where(c => locks.Keys.Any(m => c.AzimuthRotor?.EntityId == m.EntityId || c.ElevationRotor?.EntityId == m.EntityId)))
        {
            if(c.IsUnderControl) throw new Exception("Турель управляется вручную: выйдите из управления её консолью");
            if(!ControlAccess.Allowed((IMyTerminalBlock)c, user)) throw new Exception("Нет доступа к консоли турели");
            consoles.Add((c, c.Enabled, c.AIEnabled));
        }
        // Set before the changes begin, so the catch below can undo a partial takeover through
        // Dispose and then rethrow.
        owns = true;
        try
        {
            foreach(var c in consoles) {
                FlightActuation.Set(c.Block, "AIEnabled", false, v => c.Block.AIEnabled = v);
                FlightActuation.Set(c.Block, "Enabled", false, v => c.Block.Enabled = v);
            }
            foreach(var motor in locks.Keys)
            {
                FlightActuation.Set(motor, "TargetVelocityRad", 0f, v => motor.TargetVelocityRad = v);
                FlightActuation.Set(motor, "RotorLock", false, v => motor.RotorLock = v);
            }
            foreach(var m in mounts.SelectMany(m => m.Guns)) Off(m);
        }
        catch { Dispose(); throw; }
    }
    public void Target(long id,int mode)
    {
        // An undefined mode number falls back to the enum's default value.
        var newMode=Enum.IsDefined(typeof(TargetAimMode),mode)?(TargetAimMode)mode:default;
        // Switching target or aim mode stops all firing. Repeating the same target leaves the guns
        // as they are.
        if(targetId!=id||aimMode!=newMode) foreach(var g in mounts.SelectMany(m=>m.Guns)) {if(!g.Closed) Off(g);}
        targetId=id;aimMode=newMode;
    }
    /// <summary>
    /// A gun is ready only if it is alive and working, enabled, and holds enough ammunition. A
    /// MySmallMissileLauncher must also be at least 99.9% reloaded and have its capacitor at least
    /// 99.9% charged.
    /// </summary>
    static bool Ready(IMyUserControllableGun gun)
    {
        if (gun.Closed || !gun.IsWorking || !gun.Enabled) return false;
        if (gun is VRage.Game.ModAPI.IMyGunObject<MyGunBase> gunObject && gunObject.GunBase != null && !gunObject.GunBase.HasEnoughAmmunition()) return false;
        if (gun is MySmallMissileLauncher launcher)
        {
            if (launcher.GetGunReloadFactor() < .999) return false;
            if (launcher.CapacitorComponent is { } power && power.StoredPower < power.Capacity * .999) return false;
        }
        return true;
    }
    void Off(IMyUserControllableGun gun)
    {
        // Cancels any queued single shot before switching continuous fire off.
        FlightActuation.CancelAction(gun, "ShootOnce");
        FlightActuation.Action(gun, "ShootOff", () => gun.GetActionWithName("Shoot_Off")?.Apply(gun));
    }
    void Hold()
    {
        // Only stops the motion; the rotors stay unlocked.
        foreach(var motor in locks.Keys) if(!motor.Closed) FlightActuation.Set(motor, "TargetVelocityRad", 0f, v => motor.TargetVelocityRad = v);
    }
    public void Update()
    {
        // Throws when the pilot leaves the cockpit or switches ships, leaving the caller to stop
        // control.
        if(!ReferenceEquals(CurrentShip(), ship) || ship.Closed || ship.Physics == null) throw new Exception("Корабль сменился или пилот вышел из кабины");
        if(DateTime.UtcNow < controlAt) return;
        controlAt = DateTime.UtcNow.AddMilliseconds(50);
        foreach(var m in locks.Keys) if(m.Closed || !m.IsWorking || !ControlAccess.Allowed(m, user)) throw new Exception("Потеря механизма наведения или доступа к нему");
        MyEntities.TryGetEntityById(targetId, out MyEntity entity);
        // The target must be a live physical grid that is neither this ship nor mechanically
        // joined to it. Otherwise every rotor holds still.
        if(entity is not MyCubeGrid target || target.Closed || target.Physics == null || target == ship || target.IsConnectedTo(ship, GridLinkTypeEnum.Mechanical)) { Hold(); State = "Наведение и автоогонь включены · ожидание внешней цели радара"; return; }
        var rates = new Dictionary<IMyMotorStator,List<double>>();
        // The fire decision is made once per pass, so all guns share the same 250 ms window.
        int aiming = 0, ready = 0; bool fire = DateTime.UtcNow >= fireAt; if(fire) fireAt = DateTime.UtcNow.AddMilliseconds(250);
        foreach(var mount in mounts)
        {
            var guns = mount.Guns.Where(g => !g.Closed && g.IsWorking && g.Enabled && ControlAccess.Allowed(g, user)).ToArray();
            if(guns.Length == 0) continue;
            // The reference gun steers the mount. It is kept across passes until it disappears,
            // becomes unusable, or is not ready; then the first ready gun replaces it, or else the
            // first usable gun.
            if(mount.Reference == null || !guns.Contains(mount.Reference) || !Ready(mount.Reference)) mount.Reference = guns.FirstOrDefault(Ready) ?? guns[0];
            var aim = mount.Target.Resolve(target, aimMode, mount.Reference.GetPosition());
            var direction = aim.Position - mount.Reference.GetPosition();
            // A direction from RailgunWeapons.Aim is preferred when it succeeds. Otherwise the
            // straight line to the aim point is used.
            if(RailgunWeapons.Aim(mount.Reference, aim, out var preciseDirection, out _)) direction = preciseDirection;
            if(direction.LengthSquared() < 1e-8) continue;
            direction.Normalize();
            foreach(var joint in mount.Joints)
            {
                if(!rates.TryGetValue(joint.Motor, out var list)) rates[joint.Motor] = list = [];
                // Each mount using a rotor adds its own rate, and these are averaged below.
                list.Add(ShipWeaponAimMath.Rate(joint.Motor.WorldMatrix.Up, mount.Reference.WorldMatrix.Forward, direction, joint.Sign));
            }
            foreach(var gun in guns)
            {
                if(Ready(gun)) ready++;
                if(!RailgunWeapons.Aim(gun, aim, out var muzzleDirection, out _)) continue;
                var tolerance = RailgunAimMath.Tolerance(aim.Radius, Vector3D.Distance(gun.GetPosition(), aim.Position), aim.Module);
                // A gun counts as aimed when the angle between its forward axis and the aim
                // direction is within the tolerance. Comparing cosines avoids computing the angle.
                if(Vector3D.Dot(muzzleDirection, gun.WorldMatrix.Forward) < Math.Cos(tolerance)) continue;
                aiming++;
                if(fire && Ready(gun)) FlightActuation.Action(gun, "ShootOnce", () => gun.GetActionWithName("ShootOnce")?.Apply(gun));
            }
        }
        foreach(var motor in locks.Keys)
        {
            // A rotor that received no rate this pass gets 0 before the limit is applied.
            float speed = ShipWeaponAimMath.Limit(rates.TryGetValue(motor, out var items) ? items.Average() : 0, motor.Angle, motor.LowerLimitRad, motor.UpperLimitRad);
            FlightActuation.Set(motor, "TargetVelocityRad", speed, v => motor.TargetVelocityRad = v);
        }
        // Only the first mount's aim label is shown.
        State = "Цель: " + target.DisplayName + " · готово: " + ready + " / " + Guns + " · наведено: " + aiming + " · прицел: " + mounts[0].Target.Label;
    }
    public void Dispose()
    {
        if(!owns) return; owns = false;
        // Each block is restored inside its own try, so one failure does not stop the rest from
        // being restored.
        foreach(var motor in locks.Keys)
            try {
                if(!motor.Closed)
                {
                    FlightActuation.Set(motor, "TargetVelocityRad", 0f, v => motor.TargetVelocityRad = v);
                    FlightActuation.Set(motor, "RotorLock", locks[motor], v => motor.RotorLock = v);
                }
            } catch {}
        foreach(var m in mounts.SelectMany(m => m.Guns)) {
            try { if(!m.Closed) Off(m); } catch {}
        }
        foreach(var c in consoles) try {
            FlightActuation.Set(c.Block, "AIEnabled", c.AI, v => c.Block.AIEnabled = v);
            FlightActuation.Set(c.Block, "Enabled", c.Enabled, v => c.Block.Enabled = v);
        } catch {}
    }
    /// <summary>
    /// Per-mount state that persists between updates: the rotor chain, its guns, the current
    /// reference gun and the tracked aim point.
    /// </summary>
    sealed class Mount
    {
        public Joint[] Joints;
        public IMyUserControllableGun[] Guns;
        public IMyUserControllableGun Reference;
        public readonly RailgunTargetPoint Target = new();
    }
    /// <summary>
    /// Sign gives the rotation direction of the motor as seen from the gun's side of the chain.
    /// </summary>
    sealed record Joint(IMyMotorStator Motor, double Sign);
}
