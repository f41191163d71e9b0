/*
 * Detects an impact from position and velocity samples by looking for a sudden jump in
 * acceleration far beyond what engine thrust and gravity can supply. Update seeds its state on the
 * first valid sample or after a time gap. It fires at most once and returns false afterwards until
 * Reset.
 */
using System;
namespace TorpedoControl
{
    /// <summary>Physics impulse detector independent of the interpreted collision event.</summary>
    public sealed class ImpactFuse
    {
        bool sampled,accelerationSampled,fired;double lastTime,began,travelled,lastAuthority;
        NavVector lastPosition,lastVelocity,lastAcceleration;
        public void Reset(){sampled=accelerationSampled=fired=false;travelled=0;}
        public bool Update(double time,NavVector position,NavVector velocity,double engineAcceleration,
            double gravity)
        {
            if(fired)return false;
            // Any non-finite or negative input drops the baseline, so the next valid call only
            // reseeds it.
            if(!double.IsFinite(time)||!position.Finite||!velocity.Finite||
                !double.IsFinite(engineAcceleration)||engineAcceleration<0||
                !double.IsFinite(gravity)||gravity<0)
            {sampled=accelerationSampled=false;return false;}
            double authority=engineAcceleration+gravity;
            void Seed(){sampled=true;accelerationSampled=false;
                began=lastTime=time;lastPosition=position;lastVelocity=velocity;lastAcceleration=default;
                lastAuthority=authority;travelled=0;}
            if(!sampled){Seed();return false;}
            double delta=time-lastTime;
            if(delta==0)return false;
            // Going back in time, or a gap over 0.1 s, restarts the baseline, including the 0.75 s
            // flight time and 10 m travel needed before firing.
            if(delta<0||delta>0.1){Seed();return false;}
            travelled+=(position-lastPosition).Length;
            var speedDelta=velocity-lastVelocity;
            var acceleration=speedDelta/delta;
            double maximumAuthority=Math.Max(authority,lastAuthority);
            // Example: with 20 m/s² engine acceleration and 9.81 gravity, authority is 29.81.
            // Acceleration must then exceed max(58.86, 49.43) = 58.86, and its change from the
            // previous sample must exceed max(40, 14.9) = 40.
            double discontinuity=(acceleration-lastAcceleration).Length;

            // Ignore the launch impulse, normal drag/gravity changes, and brief sample noise. A hit must
            // suddenly break the server's prior steering/drag envelope after a meaningful accepted flight.
            bool accepted=accelerationSampled&&time-began>=0.75&&travelled>=10&&lastVelocity.Length>=10&&
                speedDelta.Length>=4&&acceleration.Length>Math.Max(58.86,
                    maximumAuthority+19.62)&&discontinuity>Math.Max(40,
                    maximumAuthority*.5)&&discontinuity/delta>200;
            lastTime=time;lastPosition=position;lastVelocity=velocity;lastAuthority=authority;
            lastAcceleration=acceleration;accelerationSampled=true;fired=accepted;return accepted;
        }
    }
}
