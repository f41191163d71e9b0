using System.IO;
using System.Text.Json;

namespace TorpedoControl;

/// <summary>Radar radius stored under the "radar-view" key; the editor accepts 100–10000000 m.</summary>
public sealed class RadarViewSettings
{
    public decimal Radius { get; set; } = 5000;

    public static RadarViewSettings Load()
    {
        // As RadarAlertPreferences: an unreadable or malformed file yields the defaults.
        try { return Files.Read<RadarViewSettings>("radar-view"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }
}

/// <summary>
/// Size and place of the detached radar ("radar-window"); the editor requires at least 480×320.
/// No X or Y means the window opens centred on the screen.
/// </summary>
public sealed class RadarWindowSettings
{
    public int Width { get; set; } = 760;
    public int Height { get; set; } = 620;
    public int? X { get; set; }
    public int? Y { get; set; }
}

/// <summary>Radar pin, auto-target and auto-launch options stored under "radar-automation".</summary>
public sealed class RadarAutomationPreferences
{
    public bool Pinned { get; set; } = true;
    public bool AutoTarget { get; set; }
    /// <summary>0 nearest, 1 most dangerous.</summary>
    public int TargetPriority { get; set; }
    public decimal IntervalSeconds { get; set; } = 10;
    public decimal LaunchDistance { get; set; } = 3000;
}
