namespace TorpedoControl;

internal static class GameDataLocator
{
    private static string? selected;
    private static long nextCheck;
    public static string Resolve()
    {
        var now = Environment.TickCount64;
        // Within 1000 ms of the last scan, the cached choice is returned without touching the
        // disk.
        if (selected != null && now < nextCheck) return selected;
        var localApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Local", "Packages");
        List<string> storedCandidates = [];
        // An I/O or access error stops the scan but keeps the directories already found.
        try
        {
            if (Directory.Exists(localApp))
                foreach (var package in Directory.EnumerateDirectories(localApp))
                {
                    var candidate = Path.Combine(package, "LocalCache", "Local", "TorpedoControl");
                    if (Directory.Exists(candidate)) storedCandidates.Add(candidate);
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        selected = GameDataFolders.Choose(Files.DefaultFolder, storedCandidates, DateTime.UtcNow);
        nextCheck = now + 1000;
        return selected;
    }
}
