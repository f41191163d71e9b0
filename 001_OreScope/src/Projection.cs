/*
 * Maps a world point to screen pixels through view and projection matrices, rejecting points
 * behind or near the camera and points outside the view.
 */
using System;
using VRageMath;
namespace OreScope
{
    internal static class Projection
    {
        public static bool TryScreen(Vector3D world, MatrixD view, MatrixD projection, Vector2 offset, Vector2 size, out Vector2 pixel)
        {
            pixel = default(Vector2);
            var p = Vector4D.Transform(new Vector4D(world, 1), view * projection);
            if (!double.IsFinite(p.W) || p.W <= .001) return false;
            double x = p.X / p.W, y = p.Y / p.W;
            if (!double.IsFinite(x) || !double.IsFinite(y) || Math.Abs(x) > 1 || Math.Abs(y) > 1) return false;
            // Clip-space x and y in the range -1 to 1 become pixel coordinates, with y flipped so
            // it grows downward.
            pixel = offset + new Vector2((float)((x + 1) * .5 * size.X), (float)((1 - y) * .5 * size.Y));
            return true;
        }
    }
}
