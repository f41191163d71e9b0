/*
 * Supplies a 3D vector type and a planner. From the displacement to the target and both
 * velocities, it derives a full-speed desired velocity, a thrust heading and the closing speed.
 * Bad or non-positive inputs throw instead of producing a plan.
 */
namespace TorpedoControl;

public readonly record struct NavVector(double X,double Y,double Z)
{
    public double Length => Math.Sqrt(Dot(this,this));
    public bool Finite => double.IsFinite(X)&&double.IsFinite(Y)&&double.IsFinite(Z);
    /// <summary>
    /// Lengths up to 1e-9 yield the zero vector rather than dividing by almost nothing.
    /// </summary>
    public NavVector Unit => Length>1e-9?this/Length:default;
    public static double Dot(NavVector a,NavVector b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
    public static NavVector Cross(NavVector a,NavVector b)=>
        new(a.Y*b.Z-a.Z*b.Y,a.Z*b.X-a.X*b.Z,a.X*b.Y-a.Y*b.X);
    public static NavVector operator +(NavVector a,NavVector b)=>new(a.X+b.X,a.Y+b.Y,a.Z+b.Z);
    public static NavVector operator -(NavVector a,NavVector b)=>new(a.X-b.X,a.Y-b.Y,a.Z-b.Z);
    public static NavVector operator *(NavVector a,double b)=>new(a.X*b,a.Y*b,a.Z*b);
    public static NavVector operator /(NavVector a,double b)=>a*(1/b);
}

/// <summary>Desired warhead flight calculated for the selected target.</summary>
public readonly record struct InterceptPlan(NavVector Velocity,NavVector Heading,double ClosingSpeed);

/// <summary>Pure navigation calculations, kept independent from game APIs and the user interface.</summary>
public static class InterceptNavigation
{
    public static InterceptPlan Plan(NavVector displacement,NavVector velocity,
        NavVector targetVelocity,double speedLimit,double maneuverAcceleration)
    {
        if(!displacement.Finite||!velocity.Finite||!targetVelocity.Finite||!double.IsFinite(speedLimit)||
            speedLimit<=0||!double.IsFinite(maneuverAcceleration)||maneuverAcceleration<=0)
            throw new ArgumentException("Invalid interception telemetry");
        var distance=displacement.Length;var los=displacement.Unit;
        // At the target, the plan matches the target's velocity, capped at the limit, and keeps
        // the current heading with zero closing.
        if(distance<1e-6)return new(targetVelocity.Unit*Math.Min(targetVelocity.Length,speedLimit),velocity.Unit,0);
        var targetForward=NavVector.Dot(targetVelocity,los);
        var cross=NavVector.Dot(targetVelocity,targetVelocity)-targetForward*targetForward;
        // cross is the target's squared speed across the line of sight. With limit 100, crossing
        // 60 and no receding, usable = sqrt(10000-3600) = 80.
        var usable=Math.Sqrt(Math.Max(0,speedLimit*speedLimit-cross))-targetForward;
        var closingSpeed=Math.Min(speedLimit,Math.Max(0,usable));
        // Keeps only the sideways relative drift, which the proposal then subtracts to cancel it.
        var relativeLateral=velocity-targetVelocity;relativeLateral-=los*NavVector.Dot(relativeLateral,los);
        var proposal=targetVelocity+los*closingSpeed-relativeLateral;
        // Rescales to exactly the speed limit; a zero proposal stays zero.
        proposal=proposal.Unit*speedLimit;
        var delta=proposal-velocity;
        // Steers along the needed velocity change when it exceeds 0.5, otherwise along the
        // proposal.
        var heading=delta.Length>0.5?delta.Unit:proposal.Unit;
        // Measured after rescaling, so it can differ from closingSpeed.
        var closing=NavVector.Dot(proposal-targetVelocity,los);
        return new(proposal,heading,closing);
    }
}
