/*
 * Reads named sections of a JSON defaults file, by default one in the application folder. It also
 * lists which section names are user preferences.
 */
namespace TorpedoControl;

using System.IO;
using System.Text.Json;

/// <summary>Program defaults; user profiles remain explicit opt-in overrides.</summary>
public static class FactoryDefaults
{
    public const string FileName="factory-defaults.json";
    public static readonly JsonSerializerOptions Options=new(){IncludeFields=true,WriteIndented=true};
    /// <summary>
    /// Throws if the file cannot be read or parsed, the section is absent, or it deserializes to
    /// null.
    /// </summary>
    public static T Read<T>(string name,string? file=null)
    {
        using var doc=JsonDocument.Parse(File.ReadAllText(file??Path.Combine(AppContext.BaseDirectory,FileName)));
        if(!doc.RootElement.TryGetProperty(name,out var element))
            throw new IOException("Раздел заводского профиля не найден");
        return JsonSerializer.Deserialize<T>(element,Options)??throw new IOException("Пустой заводской профиль");
    }
    /// <summary>
    /// Exact, case-sensitive match against eleven fixed section names.
    /// </summary>
    public static bool IsPreference(string name)=>name is
        "radar-view" or "radar-window" or "quick-launch" or "radar-alert" or "flight-mode" or
        "radar-enemy-filters" or "salvo-preferences" or "aim-mode" or "launch-departure" or
        "radar-automation" or "camera-window";
}
