namespace TorpedoControl;

/// <summary>Window size and preferences that must survive between launches.</summary>
public sealed class CameraWindowSettings
{
 /// <summary>Capture/preview remains enabled across launches unless the pilot explicitly uses Off.</summary>
 public bool StreamingEnabled{get;set;}=true;
 public int Width{get;set;}=800;
 public int Height{get;set;}=520;
 public int Fps{get;set;}=60;
 /// <summary>
 /// Unlimited sends 0 fps to the plugin.
 /// </summary>
 public bool Unlimited{get;set;}=true;
 public bool HideOwnGrid{get;set;}=true;
 public bool Pinned{get;set;}=true;
}
