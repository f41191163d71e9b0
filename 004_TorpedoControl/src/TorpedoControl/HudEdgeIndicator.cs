/*
 * Draws a triangular arrowhead whose tip sits at the offset HUD edge point and points along its
 * direction.
 */
using VRageMath;

namespace TorpedoControl
{
    internal static class HudEdgeIndicator
    {
        public static void Draw(TargetHudEdgePoint point, float offsetX, float offsetY, Color color)
        {
            var vertex = new Vector2((float)point.X + offsetX, (float)point.Y + offsetY);
            var direction = new Vector2((float)point.DirectionX, (float)point.DirectionY);
            // The direction rotated 90 degrees gives the half-width axis, so a unit direction
            // yields a triangle 16 long and 14 wide.
            var side = new Vector2(-direction.Y, direction.X) * 7f;
            var basePoint = vertex - direction * 16f;
            var left = basePoint + side;
            var right = basePoint - side;
            Stroke(vertex, left, color);
            Stroke(left, right, color);
            Stroke(right, vertex, color);
        }

        private static void Stroke(Vector2 from, Vector2 to, Color color)
        {
            // The black copy, shifted one unit on both axes, is drawn first so the colored line
            // lands over it as a shadow.
            VRageRender.MyRenderProxy.DebugDrawLine2D(from + Vector2.One, to + Vector2.One, Color.Black, Color.Black, null, false);
            VRageRender.MyRenderProxy.DebugDrawLine2D(from, to, color, color, null, false);
        }
    }
}
