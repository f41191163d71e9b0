/*
 * Chooses which game data folder to read by comparing the Utc stamps in each folder's
 * snapshot.json and keeping the newest valid one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TorpedoControl;

public static class GameDataFolders
{
    public static string Choose(string primary, IEnumerable<string> candidates, DateTime now)
    {
        var selected = primary;
        var best = DateTime.MinValue;
        // The primary comes first and case-insensitive duplicates are dropped; because a later
        // stamp must be strictly newer, ties keep the earlier folder.
        foreach (var folder in new[] { primary }.Concat(candidates)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Unreadable, missing or malformed snapshots are skipped silently.
            try
            {
                // Sharing flags let the file be opened while it is being rewritten or deleted.
                using var stream = new FileStream(Path.Combine(folder, "snapshot.json"),
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var json = JsonDocument.Parse(stream);
                var root = json.RootElement;
                // Snapshots without a session, or stamped more than 3 s in the future, are
                // ignored.
                if (!root.TryGetProperty("Session", out var session) || string.IsNullOrWhiteSpace(session.GetString())
                    || !root.TryGetProperty("Utc", out var utc) || !utc.TryGetDateTime(out var timestamp)
                    || timestamp > now.AddSeconds(3)) continue;
                if (timestamp > best) { best = timestamp; selected = folder; }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
        }
        // The primary is returned if no folder qualifies.
        return selected;
    }
}
