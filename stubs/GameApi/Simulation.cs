// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// The engine's part of a game update that the plug-in relies on: game time, a plain physics step (thrust,
// gravity and dampeners move grids, gyro overrides turn them, grids stop together where their blocks meet) and a render frame.
using Sandbox.Engine.Physics;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.GameSystems;
using VRage.Game.ModAPI;
using VRageMath;

namespace Sandbox
{
    public static class MySandboxGame
    {
        static double seconds;
        /// <summary>Game time: it advances only with the updates a host runs, as the game's does.</summary>
        public static int TotalGamePlayTimeInMilliseconds => (int)(seconds * 1000);
        /// <summary>One engine update, run before the plug-ins update: game time, physics, then a render frame.</summary>
        public static void Step(double elapsed)
        {
            seconds += elapsed;
            MyPhysics.Step(elapsed);
            VRageRender.MyRender11.Frame();
        }
    }
}

namespace Sandbox.Engine.Physics
{
    public static class MyPhysics
    {
        sealed class Body
        {
            public MyCubeGrid[] Grids = Array.Empty<MyCubeGrid>();
            public bool Static;
            public double Mass;
            public Vector3D Center, Velocity;
        }

        /// <summary>Moves every physical group of grids by one step; no contact forces beyond stopping grids that meet.</summary>
        public static void Step(double dt)
        {
            var bodies = new List<Body>();
            var seen = new HashSet<MyCubeGrid>();
            foreach (var grid in MyEntities.GetEntities().OfType<MyCubeGrid>().Where(g => !g.Closed && g.Physics != null).ToList())
            {
                if (seen.Contains(grid)) continue;
                var group = grid.GetConnectedGrids(GridLinkTypeEnum.Physical).Where(g => g.Physics != null).ToArray();
                seen.UnionWith(group);
                var blocks = group.SelectMany(g => g.CubeBlocks).ToArray();
                double mass = blocks.Sum(b => b.BlockDefinition.Mass) + group.SelectMany(g => g.GetFatBlocks()).SelectMany(b => b.Inventories).Sum(i => i.CurrentMass);
                var body = new Body { Grids = group, Static = group.Any(g => g.IsStatic), Mass = mass, Velocity = group[0].Physics!.LinearVelocity,
                    Center = mass > 0 ? blocks.Aggregate(Vector3D.Zero, (sum, b) => sum + b.WorldPosition * b.BlockDefinition.Mass) / blocks.Sum(b => (double)b.BlockDefinition.Mass) : group[0].PositionComp.WorldAABB.Center };
                bodies.Add(body);
                foreach (var g in group) g.Physics!.CenterOfMassWorld = body.Center;
                if (!body.Static && body.Mass > 0) Move(body, dt);
            }
            // Grids that meet while closing stop together (inelastic); a static grid stops the other.
            for (int i = 0; i < bodies.Count; i++)
                for (int j = i + 1; j < bodies.Count; j++)
                {
                    Body a = bodies[i], b = bodies[j];
                    if (a.Static && b.Static || !Touch(a, b) || Vector3D.Dot(b.Velocity - a.Velocity, b.Center - a.Center) >= 0) continue;
                    var common = a.Static || b.Static ? Vector3D.Zero : (a.Velocity * a.Mass + b.Velocity * b.Mass) / (a.Mass + b.Mass);
                    foreach (var body in new[] { a, b }.Where(x => !x.Static)) { body.Velocity = common; foreach (var g in body.Grids) g.Physics!.LinearVelocity = (Vector3)common; }
                }
        }

        // Grids meet where their blocks do: once two grids' boxes meet, their blocks' boxes are tested.
        static bool Touch(Body a, Body b) => a.Grids.Any(x => b.Grids.Any(y =>
        {
            BoxOf(x, out var one); BoxOf(y, out var two);
            return one.Intersects(two) && x.CubeBlocks.Select(BoxOf).Where(p => p.Intersects(two)).Any(p => y.CubeBlocks.Any(q => p.Intersects(BoxOf(q))));
        }));

        static void BoxOf(MyCubeGrid grid, out BoundingBoxD box) { box = grid.PositionComp.WorldAABB; box.Inflate(-0.05); }

        static BoundingBoxD BoxOf(MySlimBlock block)
        {
            double size = block.CubeGrid.GridSize;
            var box = new BoundingBoxD(block.Min * size - new Vector3D(size / 2), block.Max * size + new Vector3D(size / 2)).TransformFast(block.CubeGrid.WorldMatrix);
            box.Inflate(-0.05);
            return box;
        }

        static void Move(Body body, double dt)
        {
            var fat = body.Grids.SelectMany(g => g.GetFatBlocks()).ToArray();
            var thrusters = fat.OfType<MyThrust>().Where(t => t.IsWorking).ToArray();
            var force = thrusters.Aggregate(Vector3D.Zero, (sum, t) => sum + t.WorldMatrix.Backward * t.CurrentEffectiveThrust);
            var velocity = body.Velocity + (force / body.Mass + (Vector3D)MyGravityProviderSystem.CalculateNaturalGravityInPoint(body.Center)) * dt;
            // Dampeners brake with the thrusters that carry no override.
            if (fat.OfType<MyShipController>().Any(c => c.IsWorking && c.DampenersOverride))
            {
                double brake = thrusters.Where(t => t.ThrustOverride <= 0).Sum(t => (double)t.MaxEffectiveThrust) / body.Mass * dt, speed = velocity.Length();
                velocity = speed <= brake ? Vector3D.Zero : velocity * ((speed - brake) / speed);
            }
            double limit = MyGridPhysics.GetShipMaxLinearVelocity(body.Grids[0].GridSizeEnum), length = velocity.Length();
            if (length > limit) velocity *= limit / length;
            // An overriding gyro sets the turn rate: its Pitch, Yaw and Roll are minus the rate about its own axes. Working gyros
            // without override hold the grid still; with none, the turn goes on.
            var gyros = fat.OfType<MyGyro>().Where(g => g.IsWorking).ToArray();
            var steer = gyros.FirstOrDefault(g => g.GyroOverride);
            Vector3D spin = steer != null ? Vector3D.TransformNormal(new Vector3D(-steer.Pitch, -steer.Yaw, -steer.Roll), steer.WorldMatrix) * steer.GyroPower
                : gyros.Length > 0 ? Vector3D.Zero : body.Grids[0].Physics!.AngularVelocity;
            double maxSpin = body.Grids[0].GridSizeEnum == VRage.Game.MyCubeSize.Large ? MyGridPhysics.GetLargeShipMaxAngularVelocity() : MyGridPhysics.GetSmallShipMaxAngularVelocity();
            if (spin.Length() > maxSpin) spin *= maxSpin / spin.Length();
            var turn = spin.LengthSquared() > 0 ? Rotation(Vector3D.Normalize(spin), spin.Length() * dt) : MatrixD.Identity;
            foreach (var grid in body.Grids)
            {
                var m = grid.WorldMatrix;
                var position = body.Center + Vector3D.TransformNormal(m.Translation - body.Center, turn) + velocity * dt;
                grid.WorldMatrix = MatrixD.CreateWorld(position, Vector3D.TransformNormal(m.Forward, turn), Vector3D.TransformNormal(m.Up, turn));
                grid.Physics!.LinearVelocity = (Vector3)velocity;
                grid.Physics.AngularVelocity = (Vector3)spin;
                grid.Physics.CenterOfMassWorld = body.Center + velocity * dt;
            }
            body.Velocity = velocity;
            body.Center += velocity * dt;
        }

        static MatrixD Rotation(Vector3D axis, double angle)
        {
            double s = Math.Sin(angle / 2);
            return MatrixD.CreateFromQuaternion(new QuaternionD(axis.X * s, axis.Y * s, axis.Z * s, Math.Cos(angle / 2)));
        }
    }
}
