/*
 * Chooses the rocket camera to show. It takes available cameras whose 32-character flight id the
 * user has not dismissed. The latest launch wins, then the current camera, then the lowest id.
 * Dismissals reset when the session changes.
 */
namespace TorpedoControl;

/// <summary>Removes only user-dismissed flights; any newly qualified rocket is followed automatically.</summary>
public sealed class CameraAutoFollow
{
    private string session="";
    private readonly HashSet<string> dismissed=[];
    public void Resume(string flight)=>dismissed.Remove(flight);
    public void Dismiss(string flight){if(!string.IsNullOrEmpty(flight))dismissed.Add(flight);}

    public CameraInfo? Choose(CameraStatus status,DateTime now,long currentCamera=0)
    {
        if(status.Session!=session){session=status.Session;dismissed.Clear();}
        if(!status.Supported||Math.Abs((now-status.Utc).TotalSeconds)>=3)return null;
        return status.Cameras.Where(c=>c.Available&&c.FlightId.Length==32&&!dismissed.Contains(c.FlightId))
            .OrderByDescending(c=>c.LaunchOrder).ThenByDescending(c=>c.Id==currentCamera).ThenBy(c=>c.Id).FirstOrDefault();
    }
    /// <summary>
    /// Before any frame arrives, 8 seconds from start are allowed; after that, 3 seconds since the
    /// last frame.
    /// </summary>
    public static bool FrameTimedOut(DateTime started,DateTime lastFrame,DateTime now)=>
        (now-(lastFrame==default?started:lastFrame)).TotalSeconds>(lastFrame==default?8.0:3.0);
}
