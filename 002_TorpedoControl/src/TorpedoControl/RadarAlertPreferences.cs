/*
 * Radar alert settings read from the radar-alert file; on read, access or JSON errors, Load
 * returns defaults: alerts off, voice on, 70 % ducking.
 */
using System.IO;
using System.Text.Json;

namespace TorpedoControl;

public sealed class RadarAlertPreferences
{
    public bool Enabled { get; set; }
    public bool VoiceEnabled { get; set; } = true;
    public int DuckPercent { get; set; } = 70;

    public static RadarAlertPreferences Load()
    {
        try { return Files.Read<RadarAlertPreferences>("radar-alert"); }
        catch (Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }
}
