/*
 * Computes world-space points for placing a welding ship: stand-off points behind a pose, detours
 * around an outer point, exits from a forbidden box, and the face and pose where a tool meets a
 * block box. Candidates reaching past LocalLimit from their reference point are dropped or end the
 * sequence.
 */
using VRageMath;
namespace LorriTor;

internal static class WeldingGeometry
{
	internal const double LocalLimit=350;
	internal static IEnumerable<Vector3D> Approaches(Vector3D pose,Vector3D forward,double shipRadius)
	{
		if(!pose.IsValid()||!forward.IsValid()||forward.LengthSquared()<.01||!double.IsFinite(shipRadius)||shipRadius<=0)yield break;
		forward.Normalize();
		// Steps outward by ×1.7: shipRadius 10 gives 35, 59.5, 101.15, 171.96 and 292.32 m, then
		// stops at 496.9.
		for(double distance=Math.Max(20,shipRadius*2+15);distance<=LocalLimit;distance*=1.7)yield return pose-forward*distance;
	}
	internal static IEnumerable<Vector3D> LocalDetours(Vector3D pose,Vector3D outer,Vector3D start)
	{
		var axes=new[]{Vector3D.Right,Vector3D.Left,Vector3D.Up,Vector3D.Down,Vector3D.Forward,Vector3D.Backward};
		// The 24 candidates (4 distances × 6 axes) are ordered by the squared length of the path
		// start→p→outer.
		return new[]{30d,75d,150d,250d}.SelectMany(d=>axes.Select(a=>outer+a*d)).Where(p=>Vector3D.DistanceSquared(p,pose)<=LocalLimit*LocalLimit).OrderBy(p=>Vector3D.DistanceSquared(start,p)+Vector3D.DistanceSquared(p,outer));
	}
	internal static IEnumerable<Vector3D> EscapePoints(Vector3D start,BoundingBoxD forbidden)
	{
		forbidden.Inflate(5);
		// Each point moves start along one axis onto a face of the box grown by 5 m.
		return new[]{new Vector3D(forbidden.Min.X,start.Y,start.Z),new Vector3D(forbidden.Max.X,start.Y,start.Z),new Vector3D(start.X,forbidden.Min.Y,start.Z),new Vector3D(start.X,forbidden.Max.Y,start.Z),new Vector3D(start.X,start.Y,forbidden.Min.Z),new Vector3D(start.X,start.Y,forbidden.Max.Z)}.Where(p=>Vector3D.DistanceSquared(start,p)<=LocalLimit*LocalLimit).OrderBy(p=>Vector3D.DistanceSquared(start,p));
	}
	internal static Vector3D WorkFace(BoundingBoxD localBox,MatrixD world,Vector3D forward)
	{
		// The transpose carries forward into box space, and reach is the box's extent along it.
		// Dir (0,0,1) with half extent Z 2.5 gives centre −2.5 m on Z.
		var dir=Vector3D.Normalize(Vector3D.TransformNormal(forward,MatrixD.Transpose(world)));
		var reach=Math.Abs(dir.X)*localBox.HalfExtents.X+Math.Abs(dir.Y)*localBox.HalfExtents.Y+Math.Abs(dir.Z)*localBox.HalfExtents.Z;
		return Vector3D.Transform(localBox.Center-dir*reach,world);
	}
	internal static Vector3D WorkPose(Vector3D face,Vector3D forward,Vector3D up,Vector3D tool,double radius)
	{
		if(radius<=0||!double.IsFinite(radius))throw new ArgumentException("Неверная зона сварщика");
		forward=Vector3D.Normalize(forward);up=Vector3D.Normalize(up-forward*Vector3D.Dot(up,forward));var right=Vector3D.Normalize(Vector3D.Cross(forward,up));
		// Tool Z 3 and radius 10 stand the pose 7.5 m back.
		return face-forward*(tool.Z+radius*.45)-right*tool.X-up*tool.Y;
	}
}
