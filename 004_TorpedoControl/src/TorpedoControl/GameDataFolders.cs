/*
 * Picks the game data folder whose snapshot.json carries the latest Utc, starting with primary and
 * checking each candidate once, ignoring case. Folders with unreadable files, bad JSON, no session
 * or no parsable time are skipped; if none qualifies, primary is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace TorpedoControl
{
    public static class GameDataFolders
    {
        public static string Choose(string primary,IEnumerable<string> candidates,DateTime now)
        {
            string best=primary;
            DateTime bestUtc=DateTime.MinValue;
            foreach(var folder in new[]{primary}.Concat(candidates).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    using var stream=new FileStream(Path.Combine(folder,"snapshot.json"),FileMode.Open,
                        FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);
                    using var document=JsonDocument.Parse(stream);
                    var root=document.RootElement;
                    // A snapshot dated more than 3 seconds after now is also skipped, so a
                    // future-dated file cannot win.
                    if(!root.TryGetProperty("Session",out var session)||
                        string.IsNullOrWhiteSpace(session.GetString())||
                        !root.TryGetProperty("Utc",out var timeElement)||
                        !timeElement.TryGetDateTime(out var time)||
                        time>now.AddSeconds(3))continue;
                    // The comparison is strictly greater, so on a tie the earlier folder is kept.
                    if(time>bestUtc){bestUtc=time;best=folder;}
                }
                catch(Exception ex)when(ex is IOException or
                UnauthorizedAccessException or JsonException or
                InvalidOperationException){}
            }
            return best;
        }
    }
}
