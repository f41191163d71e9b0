/*
 * Maps a target's world offset onto HUD pixels, given the camera basis and projection scales.
 * Project gives a screen position and marker radius when the target lies ahead and within the
 * normalized view. Edge handles every other case: it returns a point on a rectangle inset from the
 * screen border, plus a unit direction toward the target.
 */
using System;

namespace TorpedoControl;

public readonly record struct TargetHudPoint(double X, double Y, double Radius);

public readonly record struct TargetHudEdgePoint(double X, double Y, double DirectionX, double DirectionY);

public static class TargetHudProjection
{
    public static TargetHudPoint? Project(NavVector delta, NavVector right, NavVector up,
        NavVector forward, double projectionX, double projectionY, double width, double height,
        double targetRadius)
    {
        if (!delta.Finite || !right.Finite || !up.Finite || !forward.Finite ||
            !double.IsFinite(projectionX + projectionY + width + height + targetRadius) ||
            projectionX <= 0 || projectionY <= 0 || width <= 0 || height <= 0 || targetRadius < 0)
            return null;

        var depth = NavVector.Dot(delta, forward);
        // Targets behind the camera or within 0.01 of its plane are not projected.
        if (depth <= .01)
            return null;

        var x = NavVector.Dot(delta, right) * projectionX / depth;
        var y = NavVector.Dot(delta, up) * projectionY / depth;
        // Normalized coordinates outside [-1, 1] are off screen.
        if (!double.IsFinite(x + y) || Math.Abs(x) > 1 || Math.Abs(y) > 1)
            return null;

        // The marker radius is the target's projected half-size in pixels plus 10 of padding,
        // clamped to 28–180.
        var radius = Math.Clamp(targetRadius * projectionY / depth * height * .5 + 10, 28, 180);
        // The y axis is flipped for screen space, so normalized (0, 0) lands at the screen centre.
        return new((x + 1) * width * .5, (1 - y) * height * .5, radius);
    }

    public static TargetHudEdgePoint? Edge(NavVector delta, NavVector right, NavVector up,
        NavVector forward, double projectionX, double projectionY, double width, double height)
    {
        if (!delta.Finite || !right.Finite || !up.Finite || !forward.Finite ||
            !double.IsFinite(projectionX + projectionY + width + height) ||
            projectionX <= 0 || projectionY <= 0 || width < 32 || height < 32)
            return null;
        // An edge point is only produced when Project fails, so a target never gets both a marker
        // and an edge arrow.
        if (Project(delta, right, up, forward, projectionX, projectionY, width, height, 0) is not null)
            return null;

        var side = NavVector.Dot(delta, right);
        var verticalPosition = NavVector.Dot(delta, up);
        var ahead = NavVector.Dot(delta, forward);
        var distance = delta.Length;
        if (!double.IsFinite(distance) || distance <= .01)
            return null;

        // The inset is 24 pixels, or 30% of the smaller side on small screens; 1920×1080 gives 24.
        var inset = Math.Min(24, Math.Min(width, height) * .3);
        var maximumX = width * .5 - inset;
        var maximumY = height * .5 - inset;
        // Each bearing angle is divided by atan(1/projection), so a bearing exactly at that angle
        // maps to the inset boundary. A target directly to the side or behind gives a larger
        // value, which the scaling below pulls back.
        var horizontal = Math.Atan2(side, ahead) / Math.Atan(1 / projectionX) * maximumX;
        var vertical = -Math.Atan2(verticalPosition, Math.Sqrt(side * side + ahead * ahead)) /
            Math.Atan(1 / projectionY) * maximumY;
        if (ahead < 0 && Math.Abs(side) + Math.Abs(verticalPosition) <= distance * 1e-10)
        {
            // A perfect backward bearing has no horizontal handedness; choose right.
            horizontal = 1;
            vertical = 0;
        }
        var length = Math.Sqrt(horizontal * horizontal + vertical * vertical);
        if (!double.IsFinite(length) || length < 1e-9)
            return null;

        // The bearing vector is scaled until its dominant axis touches the inset rectangle.
        // Horizontal 3·maximumX with vertical 0.5·maximumY gives scale 1/(3·maximumX/maximumX),
        // placing the point on the side edge.
        var scale = Math.Min(Math.Abs(horizontal) > 1e-9 ? maximumX / Math.Abs(horizontal) : double.PositiveInfinity,
            Math.Abs(vertical) > 1e-9 ? maximumY / Math.Abs(vertical) : double.PositiveInfinity);
        return new(width * .5 + horizontal * scale, height * .5 + vertical * scale,
            horizontal / length, vertical / length);
    }
}
