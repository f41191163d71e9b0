/*
 * Builds folder names for exported blueprints. Safe turns any ship name into a usable file name.
 * NewFolder joins that name with a UTC timestamp, a request tag and an index into a free path
 * under a root folder. BlueprintExportResult carries the outcome of one export request.
 */
namespace TorpedoControl;

using System.IO;

public sealed class BlueprintExportResult
{
    public bool Done { get; set; }
    public int Requested { get; set; }
    public DateTime Utc { get; set; } = DateTime.UtcNow;
    public string Id { get; set; } = "";
    public string Session { get; set; } = "";
    public List<string> Folders { get; set; } = [];
    public List<string> Errors { get; set; } = [];
    public string Message { get; set; } = "";
}

public static class BlueprintExportNames
{
    public static string Safe(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Drops control characters, turns invalid file-name characters into underscores, keeps 70
        // characters and trims trailing spaces and dots, so "a/b. " becomes "a_b".
        var name = new string((value ?? "").Where(c => !char.IsControl(c))
            .Select(c => invalid.Contains(c) ? '_' : c).Take(70).ToArray()).Trim().TrimEnd('.', ' ');
        if (name.Length == 0) name = "Корабль";
        var stem = name.Split('.')[0].ToUpperInvariant();
        // A reserved device stem before the first dot (CON, NUL, COM1 to LPT9, any case) gets a
        // leading underscore, so "nul.txt" becomes "_nul.txt".
        if (stem is "CON" or "PRN" or "AUX" or "NUL" || Enumerable.Range(1, 9)
            .Any(i => stem == "COM" + i || stem == "LPT" + i)) name = "_" + name;
        return name;
    }

    public static string NewFolder(string root,string ship,string request,int index)
    {
        // Keeps only the first 12 ASCII letters or digits; with none, 12 hex digits of a new GUID
        // are used.
        var tag = new string(request.Where(char.IsAsciiLetterOrDigit).Take(12).ToArray());
        if (tag.Length == 0) tag = Guid.NewGuid().ToString("N")[..12];
        var name = Safe(ship) + "_VELLANIA_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")
            + "_" + tag + "_" + index;
        var result = Path.GetFullPath(Path.Combine(root, name));
        var parent = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Adding the trailing separator stops a sibling such as "root2" from passing as inside
        // "root".
        if (!result.StartsWith(parent, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Путь чертежа вне локальной папки");
        var final = result;
        // Appends _1, _2 and so on until no folder exists there; nothing is created here.
        for (var suffix = 1; Directory.Exists(final); suffix++) final = result + "_" + suffix;
        return final;
    }
}
