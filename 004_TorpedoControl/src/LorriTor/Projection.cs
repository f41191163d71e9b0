/*
 * Projects a world point to screen pixels, rejecting points with w at or below 0.001 and points
 * outside −1..1 on either axis.
 */
using System;
using VRageMath;

namespace LorriTor
{
    internal static class Projection
    {
        public static bool TryScreen(Vector3D world, MatrixD view, MatrixD projection, Vector2 offset, Vector2 size, out Vector2 pixel)
        {
            pixel = default(Vector2);
            Vector4D clip = Vector4D.Transform(new Vector4D(world, 1), view * projection);
            if (!double.IsFinite(clip.W) || clip.W <= 1e-3) return false;
            double x = clip.X / clip.W, y = clip.Y / clip.W;
            if (!double.IsFinite(x) || !double.IsFinite(y) || Math.Abs(x) > 1 || Math.Abs(y) > 1) return false;
            // Maps x from −1..1 to 0..width and flips y so +1 is the top; x=0, y=0.5 on an 800×600
            // area gives (400,150) before the offset.
            pixel = offset + new Vector2((float)((x + 1) * 0.5 * size.X), (float)((1 - y) * 0.5 * size.Y));
            return true;
        }
    }
}
