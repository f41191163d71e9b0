/*
 * Geometry and threshold checks for a drilling routine. Predicates decide whether a ship has
 * settled, is aligned, may recover drift or may start a cut. Helpers compute a pass's entry point,
 * rasterise hull blocks onto a grid, probe free space slab by slab and test whether drill circles
 * cover a rectangle. The methods are static and keep no state, and the predicates return false on
 * non-finite input.
 */
namespace LorriTor;

using System;
using System.Collections.Generic;
using System.Linq;
using VRageMath;

internal static class MiningGeometry
{
    /// <summary>
    /// All three numbers must be finite and both flags true; progress may sit as low as -0.1 but
    /// must stay below 1.
    /// </summary>
    internal static bool CanSettleAirAxis(
        double drift, double speed,
        double progress, bool emptyEnvelope, bool targetCovered)
    {
        return double.IsFinite(drift)
            && double.IsFinite(speed)
            && double.IsFinite(progress)
            && drift >= 0 && drift < 0.1
            && speed >= 0 && speed < 0.1
            && progress >= -0.1 && progress < 1
            && emptyEnvelope
            && targetCovered;
    }

    /// <summary>
    /// An empty envelope uses the fixed limits 0.005 and 0.003; otherwise one tunnelTolerance
    /// bounds both values, so tolerance 0.01 accepts error 0.008 with speed 0.009.
    /// </summary>
    internal static bool FeedAligned(double frameError, double angularSpeed, double tunnelTolerance, bool emptyEnvelope)
    {
        if (!double.IsFinite(frameError) || !double.IsFinite(angularSpeed)
            || frameError < 0 || angularSpeed < 0) return false;
        if (frameError < (emptyEnvelope ? 0.005 : tunnelTolerance))
            return angularSpeed < (emptyEnvelope ? 0.003 : tunnelTolerance);
        return false;
    }

    internal static bool CanRecoverDrift(double drift, double frameError, bool sweptHullClear)
    {
        return double.IsFinite(drift) && double.IsFinite(frameError)
            && drift >= 0 && drift < 2 && frameError < 0.02 && sweptHullClear;
    }

    /// <summary>
    /// Steps back by depth along direction and then by the drill offset, e.g. target (0,0,10),
    /// direction (0,0,1), right (1,0,0), up (0,1,0), drill X 2, Y 0 and depth 3 give (-2,0,7).
    /// </summary>
    internal static Vector3D PassEntry(
        Vector3D target,
        Vector3D direction,
        Vector3D right,
        Vector3D up,
        DrillCircle drill,
        double depth) {
        return target - direction * depth - right * drill.X - up * drill.Y;
    }
    /// <summary>
    /// Marks grid nodes rather than cells, indexed x*(ny+1)+y. Each block sets every node from the
    /// floor to the ceiling of its scaled bounds, so it is rounded outward: with range 0..10, nx 10
    /// and block X 2.3..4.1, nodes 2 to 5 are marked.
    /// </summary>
    internal static bool[] FootprintMask(
        double minX, double maxX, double minY, double maxY,
        int nx, int ny, IReadOnlyList<MiningFootprint> blocks)
    {
        if (nx < 1 || ny < 1 || ((long)(nx + 1)) * (ny + 1) > 65536
            || maxX <= minX || maxY <= minY)
            throw new ArgumentException("Слишком большое сечение корпуса");
        var mask = new bool[(nx + 1) * (ny + 1)];
        double cellX = (maxX - minX) / nx, cellY = (maxY - minY) / ny;
        foreach (MiningFootprint b in blocks)
        {
            int x0 = Math.Clamp((int)Math.Floor((b.MinX - minX) / cellX), 0, nx);
            int x1 = Math.Clamp((int)Math.Ceiling((b.MaxX - minX) / cellX), 0, nx);
            int y0 = Math.Clamp((int)Math.Floor((b.MinY - minY) / cellY), 0, ny);
            int y1 = Math.Clamp((int)Math.Ceiling((b.MaxY - minY) / cellY), 0, ny);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    mask[x * (ny + 1) + y] = true;
        }
        return mask;
    }
    /// <summary>
    /// The rotation arguments default to 0, so omitting them checks only offset under 0.5 and
    /// velocity under 0.1.
    /// </summary>
    internal static bool ReadyForCut(Vector3D offset, Vector3D direction, Vector3D velocity,
        double frameError = 0, double angularSpeed = 0)
    {
        if (!offset.IsValid() || !direction.IsValid() || !velocity.IsValid() || direction.LengthSquared() < 1e-12)
            return false;
        if (!double.IsFinite(frameError) || !double.IsFinite(angularSpeed)
            || frameError < 0 || angularSpeed < 0) return false;
        return offset.Length() < 0.5 && velocity.Length() < 0.1
            && frameError < 0.005 && angularSpeed < 0.003;
    }

    /// <summary>
    /// Advances the known-clear distance toward 64, halving the slab width after each blocked slab
    /// and never widening it again. If space is clear to 10, then [0,8] passes, [8,16] and [8,12]
    /// fail, [8,10] passes, and [10,12], [10,11] and [10,10.5] fail, so the result is 10.
    /// </summary>
    internal static double AirClearance(Func<double, double, bool> clearSlab)
    {
        double lower = 0, width = 8;
        while (lower < 64)
        {
            double upper = Math.Min(64, lower + width);
            if (clearSlab(lower, upper)) lower = upper;
            else if (width > 0.5) width *= 0.5;
            else break;
        }
        return lower;
    }

    /// <summary>
    /// Subdivides depth-first. A piece counts only if its farthest corner lies within a single
    /// circle, and a piece 0.05 wide or smaller that is still uncovered means false. More than
    /// 50000 tests also means false.
    /// </summary>
    internal static bool Covers(double minX, double maxX, double minY, double maxY, IReadOnlyList<DrillCircle> circles)
    {
        if (circles.Count == 0 || !double.IsFinite(minX + maxX + minY + maxY) || maxX < minX || maxY < minY) return false;
        var stack = new Stack<(double, double, double, double)>();
        stack.Push((minX, maxX, minY, maxY));
        int tests = 0;
        while (stack.Count > 0)
        {
            if (++tests > 50000) return false;
            var (x0, x1, y0, y1) = stack.Pop();
            // Если окружность лишь пересекает клетку, закрашенная часть клетки
            // нам неизвестна.  Считать её пустой — значит сохранить
            // потенциальный открытый карман, пока существует угол, не покрытый
            // ни одной окружностью.
            bool inside = circles.Any(c =>
            {
                double dx = Math.Max(Math.Abs(x0 - c.X), Math.Abs(x1 - c.X));
                double dy = Math.Max(Math.Abs(y0 - c.Y), Math.Abs(y1 - c.Y));
                return c.Radius > 0 && dx * dx + dy * dy <= c.Radius * c.Radius;
            });
            if (inside) continue;
            if (Math.Max(x1 - x0, y1 - y0) <= 0.05) return false;
            if (x1 - x0 >= y1 - y0)
            {
                double mx = (x0 + x1) / 2; stack.Push((x0, mx, y0, y1)); stack.Push((mx, x1, y0, y1));
            }
            else
            {
                double my = (y0 + y1) / 2; stack.Push((x0, x1, y0, my)); stack.Push((x0, x1, my, y1));
            }
        }
        return true;
    }
}

/// <summary>
/// Drill centre offset and radius in the plane of the right and up axes, as read by PassEntry and
/// Covers.
/// </summary>
internal readonly record struct DrillCircle(double X, double Y, double Radius);
internal readonly record struct MiningFootprint(double MinX, double MaxX, double MinY, double MaxY);
