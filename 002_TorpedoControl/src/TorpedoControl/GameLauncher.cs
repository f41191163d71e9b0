/*
 * Finds, closes and starts the game through a launcher executable in the user's roaming
 * application-data folder, and reads the newest saved session so a server reconnect can be
 * offered. RunAsync stops if the launcher is missing or if more than one game process is found.
 * Otherwise it asks a single running game to close through its main window and waits a bounded
 * time for it to exit. It then scans again to confirm nothing is running before starting the
 * launcher, with optional reconnect arguments. RunningGames returns open Process objects, so every
 * caller disposes them in a finally block, and every outcome is returned as a user-facing message.
 */
using System.Diagnostics;

namespace TorpedoControl;

static class GameLauncher
{
    static string PulsarPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pulsar", "Interim.exe");

    /// <summary>
    /// Accepts two kinds of process. A process with one of the launcher profile names counts only
    /// when its executable sits in the launcher's own folder. The plain game process counts only
    /// when its path ends in the expected Bin64 executable. Processes that don't match, have
    /// exited, or whose module can't be read are disposed here, while matches are returned open and
    /// the caller owns them.
    /// </summary>
    static List<Process> RunningGames()
    {
        var games = new List<Process>();
        string? pulsarDirectory = Path.GetDirectoryName(PulsarPath);
        foreach (string name in new[] { "Interim", "Legacy", "SpaceEngineers" })
            foreach (Process process in Process.GetProcessesByName(name))
                try
                {
                    // An unreadable main module gives an empty path, which fails both checks
                    // below.
                    string path = process.MainModule?.FileName ?? "";
                    bool pulsarProfile = !string.Equals(name, "SpaceEngineers", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(Path.GetDirectoryName(path), pulsarDirectory, StringComparison.OrdinalIgnoreCase);
                    bool plainGame = string.Equals(name, "SpaceEngineers", StringComparison.OrdinalIgnoreCase) &&
                        path.EndsWith(Path.Combine("SpaceEngineers", "Bin64", "SpaceEngineers.exe"), StringComparison.OrdinalIgnoreCase);
                    if (!process.HasExited && (pulsarProfile || plainGame)) games.Add(process);
                    else process.Dispose();
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { process.Dispose(); }
        return games;
    }

    /// <summary>
    /// Picks the LastSession.sbl written most recently across all save folders and parses it into a
    /// reconnect target. A non-empty currentWorld must match the target's Name (case-insensitive),
    /// while an empty one accepts any target. A missing folder, no session file, a null parse, or
    /// an I/O or permission error all give null.
    /// </summary>
    public static ReconnectTarget? LastServer(string currentWorld = "")
    {
        try
        {
            string saves = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpaceEngineers", "Saves");
            if (!Directory.Exists(saves)) return null;
            var file = Directory.GetDirectories(saves)
                .Select(dir => new FileInfo(Path.Combine(dir, "LastSession.sbl")))
                .Where(file => file.Exists).OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault();
            if (file == null) return null;
            var target = ServerReconnect.FromLastSession(File.ReadAllText(file.FullName));
            return target != null && (currentWorld.Length == 0 || string.Equals(currentWorld, target.Name, StringComparison.OrdinalIgnoreCase)) ? target : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public static async Task<string> RunAsync(bool restart, Action<string> progress, ReconnectTarget? reconnect = null)
    {
        if (!File.Exists(PulsarPath)) return "Не найден Pulsar Interim: " + PulsarPath;
        var games = RunningGames();
        try
        {
            // With two or more matches the method stops rather than choosing which instance to
            // close.
            if (games.Count > 1) return "Открыто несколько экземпляров игры. Закройте лишние и повторите.";
            if (games.Count == 1)
                {
                    if (!restart) return "Игра уже запущена. Для обновления плагина нажмите «Перезапустить игру».";
                    progress("Закрытие игры: подтвердите выход/сохранение в игре, если появится запрос…");
                    // Refresh drops cached process state so HasExited reflects the present.
                    // CloseMainWindow only sends a close request, and false means the request
                    // could not be posted.
                    Process game = games[0]; game.Refresh();
                    if (!game.HasExited && !game.CloseMainWindow()) return "Не удалось запросить штатный выход. Закройте игру вручную и нажмите «Запустить игру».";
                    // The game may show a save prompt, so the wait is capped at 45 seconds; on
                    // timeout the game keeps running and the restart is abandoned.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                    try { await game.WaitForExitAsync(timeout.Token); }
                    catch (OperationCanceledException) { return "Игра ещё не закрыта. Перезапуск отменён; принудительное завершение не выполнялось."; }
                }
        }
        finally { foreach (Process game in games) game.Dispose(); }
        // This second scan catches any instance still alive or newly started, so the launcher is
        // never started next to a running game.
        var remaining = RunningGames();
        try { if (remaining.Count > 0) return "Игра уже запущена другим способом; второй экземпляр не создаётся."; }
        finally { foreach (Process game in remaining) game.Dispose(); }
        // Reconnect arguments apply only on a restart; a plain launch drops any target passed in.
        if (!restart) reconnect = null;
        progress(reconnect == null
            ? "Запуск Space Engineers через Pulsar Interim…"
            : $"Запуск Pulsar с подключением к серверу «{reconnect.Name}»…");
        var info = new ProcessStartInfo(PulsarPath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(PulsarPath)!,
            WindowStyle = ProcessWindowStyle.Normal
        };
        if (reconnect != null) { info.ArgumentList.Add(reconnect.Argument); info.ArgumentList.Add(reconnect.Address); }
        using var process = Process.Start(info);
        // Precedence of messages: start failure first, then reconnect confirmation, then the
        // restart notice without an address, then the plain launch notice.
        return process == null ? "Не удалось запустить Pulsar."
            : reconnect != null ? $"Игра запущена. Передано подключение к «{reconnect.Name}» ({reconnect.Address}). Дождитесь загрузки; если сервер недоступен, игра покажет ошибку подключения."
            : restart ? "Игра запущена. Адрес сервера не найден или последний сеанс был локальным — подключитесь через меню игры."
            : "Запуск через Pulsar выполнен. Дождитесь меню игры и загрузите мир / сервер.";
    }
}
