/*
 * Exercises the launcher and the program's command-line switches end to end in temporary folders.
 * The launcher test points the per-user application data folder at a fresh root. It checks the
 * not-found reply, writes a last-session file and looks the server up by name. It then compiles a
 * tiny executable where the launcher is expected and reads back the arguments it received. The
 * second class builds preferences from the factory profile and runs each check switch through a
 * helper from another test class, asserting on the text each one writes.
 */
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.Text.Json.Nodes;
using TorpedoControl;
using Xunit;

namespace Tests;

public class GameLauncherTests
{
    [Fact]
    public async Task RestartStartsTheLauncherAndPassesTheLastServerAsSeparateArguments()
    {
        // Application data is ~/.config under Mono, which takes it from XDG_CONFIG_HOME on every call.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // A GUID-named root keeps runs from seeing each other's saves or executables, and the
        // finally block restores the variable and deletes the root.
        var root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        try
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Stops the test before anything is written if the redirect did not take effect.
            Assert.StartsWith(root, folder);
            // With no executable created yet, RunAsync returns text beginning with the not-found
            // message instead of launching anything.
            Assert.StartsWith("Не найден Pulsar Interim", await GameLauncher.RunAsync(false, _ => { }));
            var saves = Directory.CreateDirectory(Path.Combine(folder, "SpaceEngineers", "Saves", "76561198000000000"));
            File.WriteAllText(Path.Combine(saves.FullName, "LastSession.sbl"),
                "<MyObjectBuilder_LastSession><IsOnline>true</IsOnline><GameName>Сервер с пробелом</GameName><ServerIP>10.0.0.5</ServerIP><ServerPort>27016</ServerPort></MyObjectBuilder_LastSession>");
            // LastServer matches against GameName in the saved session. A different name gives
            // null, while the next line's all-lowercase name still finds it, so case is ignored.
            Assert.Null(GameLauncher.LastServer("Другой мир"));
            var target = GameLauncher.LastServer("сервер с пробелом")!;
            // The stand-in launcher records the arguments it was started with, one per line, and then renames the file.
            var launcher = Directory.CreateDirectory(Path.Combine(folder, "Pulsar")).FullName;
            // Interim.exe is built directly into the launcher folder so RunAsync finds it by path.
            // The program writes a .tmp file and then moves it, so the poll below never reads a
            // half-written args.txt.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(launcher, "Interim.exe") },
                "class Launcher { static void Main(string[] args) { var file = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, \"args\"); System.IO.File.WriteAllLines(file + \".tmp\", args); System.IO.File.Move(file + \".tmp\", file + \".txt\"); } }");
            Assert.False(compiled.Errors.HasErrors);
            var progress = new List<string>();
            // The result names the server with its address and port, and progress is reported
            // exactly once.
            var result = await GameLauncher.RunAsync(true, progress.Add, target);
            Assert.Contains("«Сервер с пробелом» (10.0.0.5:27016)", result);
            Assert.Equal(["Запуск Pulsar с подключением к серверу «Сервер с пробелом»…"], progress);
            var recorded = Path.Combine(launcher, "args.txt");
            // The launched process runs on its own, so this polls up to 200 times at 50 ms, about
            // ten seconds, for the recorded file.
            for (var waited = 0; !File.Exists(recorded) && waited < 200; waited++) await Task.Delay(50);
            // Exactly two arguments arrive: the connect flag and address:port as one value. The
            // server name, spaces included, is not passed.
            Assert.Equal(["+connect", "10.0.0.5:27016"], File.ReadAllLines(recorded));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            // Deletion failures are swallowed so cleanup cannot replace the test's own outcome.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}

public class ProgramSwitchTests
{
    [Fact]
    public void FirstStartCopiesThePreferencesOfTheShippedFactoryProfile()
    {
        using var data = new DataFolder();
        FactorySettingsEditor.InitializePreferences();
        // The default folder gets eleven JSON files from the shipped profile, and the radar-view
        // radius reads back as 5000.
        Assert.Equal(11, Directory.GetFiles(Files.DefaultFolder, "*.json").Length);
        Assert.Equal(5000m, data.Read<RadarViewSettings>("radar-view").Radius);
        // An older profile without one section still gives the others.
        var older = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, FactoryDefaults.FileName)))!.AsObject();
        // With one section removed and a fresh user folder as target, InitializePreferences still
        // writes the remaining sections, ten files.
        older.Remove("radar-view");
        var profile = Path.Combine(data.Root, "older.json"); File.WriteAllText(profile, older.ToJsonString());
        var user = Path.Combine(data.Root, "user");
        FactorySettingsEditor.InitializePreferences(user, profile);
        Assert.Equal(10, Directory.GetFiles(user, "*.json").Length);
    }

    [Fact]
    public void CheckSwitchesRunAndWriteTheirResults()
    {
        using var data = new DataFolder();
        // Each of these switches writes a result that must begin with PASS; the shared DataFolder
        // is reused across all runs.
        foreach (var check in new[] { "--radar-transparency-check", "--radar-topmost-check", "--radar-filters-check", "--attack-hotkey-check" })
            Assert.StartsWith("PASS", AlertsAndHotkeysTests.RunCheck(data, check));
        Assert.Contains("\"stable\": true", AlertsAndHotkeysTests.RunCheck(data, "--ui-stability-check"));
        // With no plug-in running, the probe's timer polls and reports the missing snapshot.
        Assert.Contains("\"timerEnabled\":true", AlertsAndHotkeysTests.RunCheck(data, "--connection-check"));
        Assert.Contains("snapshot.json", AlertsAndHotkeysTests.RunCheck(data, "--diagnose"));
        Assert.Contains("\"TargetDetected\"", AlertsAndHotkeysTests.RunCheck(data, "--audio-check"));
        // With one enemy grid in the snapshot, the diagnose report counts it, whereas the earlier
        // run only named the missing snapshot file.
        File.WriteAllText(Files.At("snapshot"), "{\"World\":\"Полигон\",\"Session\":\"s1\",\"Grids\":[{\"Id\":2,\"IsEnemy\":true}]}");
        Assert.Contains("\"enemies\":1", AlertsAndHotkeysTests.RunCheck(data, "--diagnose"));
    }
}
