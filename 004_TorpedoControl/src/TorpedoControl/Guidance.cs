using System;
namespace TorpedoControl
{
    public static class Guidance
    {
        /// <summary>Set follower to zero and target to the preferred aim point. Ranges meters,
        /// velocities meters per second and speed meters per second; positive return is intercept time in
        /// seconds, capped at fifteen. A closing geometry takes the preferred positive root.
        /// Zero when target geometry cannot be shot at.</summary>
        public static double LeadTime(double rx,double ry,double rz,double vx,double vy,double vz,double speed)
        {
            // Non-finite or impossible projectile speed cannot produce a usable intercept.
            if(!double.IsFinite(speed)||speed<=0)return 0;
            // Solves |r + v t| = speed t as a t² + b t + c = 0.
            double a=vx*vx+vy*vy+vz*vz-speed*speed;
            double b=2*(rx*vx+ry*vy+rz*vz),c=rx*rx+ry*ry+rz*rz;
            // A target at the follower's position yields 0.
            if(!double.IsFinite(a+b+c)||c<1e-12)return 0;
            // Equal speeds make the equation linear, and only a closing target counts. Example:
            // c=100, b=-20 gives 5 s.
            if(Math.Abs(a)<1e-8)
                return b<-1e-8?Math.Clamp(-c/b,0,15):0;
            double discriminant=b*b-4*a*c;
            if(discriminant<0)return 0;
            // Stable quadratic form that avoids cancellation. The roots are q/a and c/q. Example:
            // r=(100,0,0), v=0, speed 50 give roots 2 and -2, so the lead time is 2 s.
            double q=-0.5*(b+Math.CopySign(Math.Sqrt(discriminant),b));
            // -1 marks a missing second root when q is zero.
            double root1=q/a,root2=Math.Abs(q)>1e-12?c/q:-1;
            // Prefer the earliest positive intercept root.
            double clock=root1>0&&root2>0?Math.Min(root1,root2):root1>0?root1:root2>0?root2:0;
            return Math.Clamp(clock,0,15);
        }
    }
}
