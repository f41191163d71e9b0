/*
 * Vector math for leading a railgun shot: the observed point on a target, the aim tolerance, the
 * range for a weapon size, and the firing direction and flight time against a target moving at
 * constant velocity. Aim first tries a shot at the initial speed and falls back to a solution at
 * the cap speed.
 */
using System;
using HarmonyLib;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.ModAPI;
using TorpedoControl;
using VRage.Game.Entity;
using VRage.Input;
using VRage.Utils;
using VRageMath;
using VRageRender;

namespace LorriTor
{
    public static class RailgunAimMath
    {
        public static Vector3D ObservedPosition(Vector3D center, MatrixD orientation, Vector3D offset, bool module) { return module ? center + Vector3D.TransformNormal(offset, orientation) : center; }
        /// <summary>
        /// Tolerance is 0.3 × radius / distance, clamped between a floor (1e-5 for a module, 0.0005
        /// otherwise) and 0.02; radius 10 at 1000 m gives 0.003.
        /// </summary>
        public static double Tolerance(double radius, double distance, bool module) { return Math.Min(0.02, Math.Max(module ? 1e-5 : 0.0005, radius * 0.3 / Math.Max(1, distance))); }
        public static double Distance(bool largeWeapon) { return largeWeapon ? 1800 : 1250; }

        /// <summary>
        /// Solves |p + v·t| = speed·t, i.e. (v² − speed²)t² + 2(p·v)t + p² = 0, for the smallest
        /// positive t, the time a projectile meets the point; returns -1 when there is none.
        /// </summary>
        static double Time(Vector3D p, Vector3D v, double speed)
        {
            double a = v.LengthSquared() - speed * speed, b = 2 * Vector3D.Dot(p, v), c = p.LengthSquared();
            // When the speeds match, the equation becomes linear, bt + c = 0, which has a positive
            // root only if b < 0.
            if (Math.Abs(a) < 1e-8) return b < 0 ? -c / b : -1;
            double d = b * b - 4 * a * c;
            if (d < 0) return -1;
            double first = (-b - Math.Sqrt(d)) / (2 * a), second = (-b + Math.Sqrt(d)) / (2 * a);
            return first > 0 && (first < second || second <= 0) ? first : second > 0 ? second : -1;
        }

        public static bool Aim(Vector3D origin, Vector3D ownVelocity, Vector3D target, Vector3D targetVelocity, double initialSpeed, double cap, double range, out Vector3D direction, out double time)
        {
            direction = Vector3D.Zero; time = -1;
            if (initialSpeed <= 0 || cap <= 0 || range <= 0) return false;
            Vector3D p = target - origin, v = targetVelocity - ownVelocity;
            double launch = Time(p, v, initialSpeed);
            if (launch > 0)
            {
                Vector3D relative = p / launch + targetVelocity - ownVelocity, absolute = ownVelocity + relative;
                // The initial-speed solution is kept only if the absolute speed stays within cap,
                // the travel stays within range and the relative direction is not degenerate.
                if (absolute.Length() <= cap + 1e-6 && absolute.Length() * launch <= range && relative.LengthSquared() > 1e-8) { direction = Vector3D.Normalize(relative); time = launch; return true; }
            }
            // Fallback: time to reach the target at cap speed using the target's own velocity,
            // rejected when cap × time exceeds range.
            time = Time(p, targetVelocity, cap);
            if (time <= 0 || cap * time > range) return false;
            Vector3D toward = p / time + targetVelocity;
            if (toward.LengthSquared() < 1e-8) return false;
            toward.Normalize();
            // Finds k with |k·toward − ownVelocity| = initialSpeed, so firing at initialSpeed
            // along solved makes the total velocity lie along toward with magnitude k; it fails if
            // the perpendicular part of ownVelocity exceeds initialSpeed or if k falls short of
            // cap.
            double along = Vector3D.Dot(ownVelocity, toward), delta = ownVelocity.LengthSquared() - along * along, disc = initialSpeed * initialSpeed - delta;
            if (disc < 0) return false;
            double projected = along + Math.Sqrt(disc);
            if (projected < cap - 1e-6) return false;
            Vector3D solved = toward * projected - ownVelocity;
            if (solved.LengthSquared() < 1e-8) return false;
            direction = Vector3D.Normalize(solved); return true;
        }
    }
}
