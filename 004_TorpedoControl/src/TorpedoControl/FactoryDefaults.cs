/*
 * Reads one named top-level section from a JSON defaults file, by default factory-defaults.json
 * beside the application, and deserializes it with public fields included. IsPreference lists the
 * section names that count as user preferences.
 */
using System;
using System.IO;
using System.Text.Json;
namespace TorpedoControl
{
    /// <summary>Reads one named legacy config section without giving it authority.</summary>
    public static class FactoryDefaults
    {
        public const string FileName="factory-defaults.json";
        public static readonly JsonSerializerOptions Options=new(){IncludeFields=true,WriteIndented=true};
        /// <summary>
        /// A missing section, or one that deserializes to null, throws IOException; file and parse
        /// errors from File and JsonDocument propagate unchanged.
        /// </summary>
        public static T Read<T>(string name,string file=null)
        {
            using var document=JsonDocument.Parse(File.ReadAllText(
                file??Path.Combine(AppContext.BaseDirectory,FileName)));
            JsonElement section;
            if(!document.RootElement.TryGetProperty(name,out section))
                throw new IOException("Раздел заводского профиля не найден");
            var value=JsonSerializer.Deserialize<T>(section,Options);
            if(value is null) throw new IOException("Пустой заводской профиль");
            return value;
        }
        public static bool IsPreference(string name)=>name is"radar-view"or"radar-window"or
            "quick-launch"or"radar-alert"or"flight-mode"or"radar-enemy-filters"or
            "salvo-preferences"or"aim-mode"or"launch-departure"or"radar-automation"or
            "camera-window";
    }
}
