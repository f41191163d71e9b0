/*
 * Chooses which launched flight's camera to follow. Choose clears dismissals when the session
 * changes, rejects unsupported or stale status, and returns the newest available camera that has
 * not been dismissed, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TorpedoControl
{
    /// <summary>Keeps an unambiguous camera session and offers the newest unviewed launch.</summary>
    public sealed class CameraAutoFollow
    {
        string session="";readonly HashSet<string> dismissed=new();
        public void Resume(string flight){if(!string.IsNullOrEmpty(flight))dismissed.Remove(flight);}
        public void Dismiss(string flight){if(!string.IsNullOrEmpty(flight))dismissed.Add(flight);}
        public CameraInfo Choose(CameraStatus status,DateTime now,long currentCamera=0)
        {
            if(status.Session!=session){session=status.Session;dismissed.Clear();}
            // Status dated 3 seconds or more from now, in either direction, counts as stale.
            if(!status.Supported||Math.Abs((now-status.Utc).TotalSeconds)>=3)return null;
            return status.Cameras.Where(c=>c.Available&&c.FlightId.Length==32&&!dismissed.Contains(c.FlightId))
                .OrderByDescending(c=>c.LaunchOrder).ThenByDescending(c=>c.Id==currentCamera).ThenBy(c=>c.Id)
                .FirstOrDefault();
        }
        /// <summary>
        /// Until a first frame arrives (lastFrame is default), the wait is measured from started
        /// with 8 seconds allowed; after that, the limit is 3 seconds since the last frame.
        /// </summary>
        public static bool FrameTimedOut(DateTime started,DateTime lastFrame,DateTime now)=>
            (now-(lastFrame==default?started:lastFrame)).TotalSeconds>(lastFrame==default?8:3);
    }
}
