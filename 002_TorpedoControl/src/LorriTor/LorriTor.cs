/*
 * Restarts the game through the Pulsar launcher, optionally reconnecting to a server, and exports
 * ore positions as GPS text. GameRestart.Run first saves the snapshot's server to disk with
 * RememberServer and reads it back. ReconnectTarget then picks a target, and Run asks the user,
 * closes the running launcher process through its main window, waits up to two minutes and starts
 * the launcher with connection arguments. VerifyReconnect checks ReconnectTarget and
 * LaunchArguments against sample connections and throws on any mismatch. GpsExport.Build turns the
 * snapshot's ore entries into one GPS line per asteroid and ore.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace LorriTor;

internal static class GameRestart
{
    /// <summary>
    /// Run uses this path both to find the running launcher process by its module path and to start
    /// the new one.
    /// </summary>
    internal static string LauncherPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pulsar", "Interim.exe");

    private static string LastServerPath => Path.Combine(Files.Folder, "last-server.xml");

    internal static void RememberServer(Snapshot? snapshot)
    {
        // The stored file is written only for a snapshot under five seconds old that reports
        // server info and holds a server whose Valid() returns true; any other case leaves it
        // untouched.
        if (!Fresh(snapshot) || snapshot.ServerInfoSupported != true || snapshot.Server?.Valid() != true)
        {
            return;
        }
        try
        {
            ServerConnection? existing = null;
            // An InvalidOperationException while reading counts as no stored server, so the file
            // is then overwritten.
            try { if (File.Exists(LastServerPath)) { existing = Files.Read<ServerConnection>(LastServerPath); } }
            catch (InvalidOperationException) { }
            // If address, lobby id and name all match the stored entry, nothing is written.
            if (existing != null && existing.Address == snapshot.Server.Address && existing.LobbyId == snapshot.Server.LobbyId && existing.Name == snapshot.Server.Name) { return; }
            Files.Write(LastServerPath, snapshot.Server);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The absolute value lets a snapshot stamped slightly in the future count too: 4.9 seconds
    /// away passes, 5 seconds does not.
    /// </summary>
    private static bool Fresh(Snapshot? snapshot) => snapshot != null && Math.Abs((DateTime.UtcNow - snapshot.Utc).TotalSeconds) < 5;

    internal static ServerConnection? ReconnectTarget(Snapshot? snapshot, ServerConnection? remembered)
    {
        // When a fresh snapshot names a world, only the live server decides. An unsupported or
        // missing server yields null rather than the remembered one, so an offline world never
        // reconnects to an old server.
        if (Fresh(snapshot) && !string.IsNullOrEmpty(snapshot!.World))
        {
            if (snapshot.ServerInfoSupported != true || snapshot.Server?.Valid() != true) { return null; }
            return snapshot.Server;
        }
        // A stale snapshot or an empty world, as in the main menu, falls back to the remembered
        // server if it is valid.
        return remembered?.Valid() == true ? remembered : null;
    }

    internal static void VerifyReconnect()
    {
        var remembered = new ServerConnection { Name = "Server A", Address = "127.0.0.1:27016" };
        var live = new ServerConnection { Name = "Server B", LobbyId = 123456789 };
        var snapshot = new Snapshot { World = "Online world", ServerInfoSupported = true, Server = live };
        if (!ReferenceEquals(ReconnectTarget(snapshot, remembered), live)) { throw new Exception("Current server must take precedence over remembered server"); }
        snapshot.Server = null;
        if (ReconnectTarget(snapshot, remembered) != null) { throw new Exception("Offline world must not reconnect to an old server"); }
        snapshot.Server = live;
        snapshot.ServerInfoSupported = false;
        if (ReconnectTarget(snapshot, remembered) != null) { throw new Exception("Old plugin must not supply an unrelated saved server"); }
        // A default Snapshot has a default Utc and no world, so it is not fresh and takes the
        // remembered path.
        if (!ReferenceEquals(ReconnectTarget(new Snapshot(), remembered), remembered)) { throw new Exception("Main menu must retain the last server"); }
        var directArgs = remembered.LaunchArguments();
        var lobbyArgs = live.LaunchArguments();
        if (directArgs.Length != 2 || directArgs[0] != "+connect" || directArgs[1] != remembered.Address || lobbyArgs[0] != "+connect_lobby" || lobbyArgs[1] != "123456789") { throw new Exception("Reconnect launch arguments incorrect"); }
        // An address containing a newline must produce no arguments at all.
        if (new ServerConnection { Address = "bad\naddress" }.LaunchArguments().Length != 0) { throw new Exception("Invalid server connection accepted"); }
        // Confirms the address stays a single ArgumentList entry instead of being split or merged.
        var start = new System.Diagnostics.ProcessStartInfo("Interim.exe");
        foreach (var arg in directArgs) { start.ArgumentList.Add(arg); }
        if (start.ArgumentList.Count != 2 || start.ArgumentList[1] != remembered.Address) { throw new Exception("Server endpoint must be a separate process argument"); }
    }

    internal static async System.Threading.Tasks.Task Run(System.Windows.Forms.Form owner, System.Windows.Forms.Button button, Action<string> report, Snapshot? snapshot)
    {
        RememberServer(snapshot);
        ServerConnection? remembered = null;
        try { if (File.Exists(LastServerPath)) { remembered = Files.Read<ServerConnection>(LastServerPath); } } catch { }
        var target = ReconnectTarget(snapshot, remembered);
        var destination = target == null ? "Автовозврат недоступен: адрес сервера ещё не получен или открыт одиночный мир." : $"После запуска игра подключится к: {target.Name}";
        if (System.Windows.Forms.MessageBox.Show(owner, "Сохраните прогресс в Space Engineers перед перезапуском.\n\nLorriTor попросит игру закрыться и запустит её через Pulsar. Если игра покажет диалог сохранения, ответьте в её окне.\n\n" + destination + "\n\nПродолжить?", "Перезапустить игру", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Information) != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }
        button.Enabled = false;
        try
        {
            var launcher = LauncherPath;
            // Only an Interim process whose main module is the launcher path counts. An exception
            // while reading MainModule is treated as no match.
            using var game = System.Diagnostics.Process.GetProcessesByName("Interim").FirstOrDefault(p => { try { return string.Equals(p.MainModule?.FileName, launcher, StringComparison.OrdinalIgnoreCase); } catch { return false; } });
            if (!File.Exists(launcher)) { throw new FileNotFoundException("Не найден Pulsar Interim", launcher); }
            // A game process running outside the launcher stops the restart, because Run could not
            // relaunch it the same way.
            if (System.Diagnostics.Process.GetProcessesByName("SpaceEngineers").Any()) { throw new InvalidOperationException("Игра запущена без Pulsar Interim. Закройте её вручную и нажмите кнопку снова."); }
            if (game != null && !game.HasExited)
            {
                report("Ожидание закрытия игры. Ответьте на диалог сохранения в Space Engineers, если он появился.");
                // The close request lets the game show its own save dialog. A false result means
                // the message could not be delivered.
                if (!game.CloseMainWindow())
                {
                    throw new InvalidOperationException("Игра не приняла запрос закрытия. Закройте её вручную и повторите запуск.");
                }
                // Polls every 500 ms for up to two minutes. Returning early leaves the game
                // running, and finally re-enables the button.
                var deadline = DateTime.UtcNow.AddMinutes(2);
                while (!game.HasExited)
                {
                    // The form may be closed during the await, so the loop stops without launching
                    // anything.
                    if (owner.IsDisposed) { return; }
                    if (DateTime.UtcNow >= deadline) { report("Игра ещё открыта. Перезапуск отменён; закройте её и нажмите кнопку снова."); return; }
                    await System.Threading.Tasks.Task.Delay(500);
                }
            }
            if (owner.IsDisposed) { return; }
            var info = new System.Diagnostics.ProcessStartInfo(launcher) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(launcher)! };
            // Without a target the launcher starts with no arguments, and the player picks the
            // world.
            if (target != null) { foreach (var argument in target.LaunchArguments()) { info.ArgumentList.Add(argument); } }
            using var restarted = System.Diagnostics.Process.Start(info);
            if (restarted == null) { throw new InvalidOperationException("Не удалось запустить Pulsar."); }
            report(target == null ? "Space Engineers запущена через Pulsar. Дождитесь загрузки и войдите в мир." : $"Space Engineers запущена. Подключение к серверу: {target.Name}");
        }
        catch (Exception ex)
        {
            // The error dialog appears only while the form exists, but report always receives the
            // message.
            if (!owner.IsDisposed) { System.Windows.Forms.MessageBox.Show(owner, ex.Message, "Перезапуск игры", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); }
            report("Перезапуск не выполнен: " + ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early returns inside the wait loop.
            if (!button.IsDisposed) { button.Enabled = true; }
        }
    }
}

internal static class GpsExport
{
    public static string Build(Snapshot snapshot)
    {
        var text = new StringBuilder();
        // Keeps ores that OreRules accepts and that have finite coordinates, takes the first entry
        // of each asteroid and ore pair, and orders them by asteroid id, then ore name by ordinal
        // comparison.
        foreach (var ore in snapshot.Ores.Where(o => OreRules.IsOre(o.Ore) && double.IsFinite(o.X) && double.IsFinite(o.Y) && double.IsFinite(o.Z)).GroupBy(o => (o.AsteroidId, o.Ore)).Select(g => g.First()).OrderBy(o => o.AsteroidId).ThenBy(o => o.Ore, StringComparer.Ordinal))
        {
            var label = "LorriTor " + ore.AsteroidId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + ore.Ore;
            label += " [LOD" + ore.ScanLod.ToString() + "]";
            if (!ore.Complete) { label += " [partial]"; }
            // Colons would break the colon-separated GPS fields and line breaks would split the
            // entry, so they are replaced.
            label = label.Replace(':', '_').Replace('\r', ' ').Replace('\n', ' ');
            // Invariant culture keeps a dot as the decimal separator. Asteroid 7, Iron, ScanLod 2,
            // incomplete, at (1.234, -5, 10) gives "GPS:LorriTor 7 Iron [LOD2]
            // [partial]:1.23:-5.00:10.00:".
            text.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "GPS:{0}:{1:F2}:{2:F2}:{3:F2}:\n", label, ore.X, ore.Y, ore.Z);
        }
        return text.ToString();
    }
}
