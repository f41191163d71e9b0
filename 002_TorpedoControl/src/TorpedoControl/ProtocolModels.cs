namespace TorpedoControl;

/// <summary>A controllable rocket camera exposed by the game script.</summary>
public sealed class CameraInfo
{
    public string FlightId{get;set;}="";
    public long Id{get;set;}
    public long LaunchOrder{get;set;}
    public string Name{get;set;}="";
    public string Grid{get;set;}="";
    public bool Available{get;set;}
    public string Reason{get;set;}="";
    public override string ToString()=>Grid+" / "+Name+(Available?"":" · "+Reason);
}

/// <summary>Camera selection and render parameters. Zero fps renders without a frame limit.</summary>
public sealed class CameraRequest
{
    public string Session{get;set;}="";
    public string Id{get;set;}="";
    public long CameraId{get;set;}
    public string FlightId{get;set;}="";
    public DateTime Utc{get;set;}
    public bool Enabled{get;set;}
    public int Fps{get;set;}
    /// <summary>
    /// 1000 ms integer-divided by Fps, so 60 fps gives 16 ms; zero or negative gives 0.
    /// </summary>
    public int FrameIntervalMilliseconds=>Fps<=0?0:1000/Fps;
    public bool HideOwnGrid{get;set;}=true;
    /// <summary>True only for the exact current game session, fresh request, and valid identifiers.</summary>
    public bool IsLive(string session,DateTime now)=>Enabled&&CameraId!=0&&Session==session&&
        Id.Length==32&&FlightId.Length==32&&Math.Abs((now-Utc).TotalSeconds)<3&&Fps>=0;
}

public sealed class CameraStatus
{
    public string Session{get;set;}="";
    public DateTime Utc{get;set;}
    public bool Supported{get;set;}
    public string Message{get;set;}="Ожидание игры";
    public List<CameraInfo> Cameras{get;set;}=[];
}
