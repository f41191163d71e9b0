/*
 * Dispatches on command-line switches before the normal application starts. After WinForms setup
 * and wiring the game-folder resolver into Files, each recognised switch runs one check, preview
 * or diagnostic, then returns without opening the main window. These usually write a report, JSON
 * or PNG to the path given as the second argument. Without a matching switch, a named mutex allows
 * one instance per session, preferences are initialised and MainForm runs, optionally opening the
 * radar once shown. The quick-launch key binding and its modifier-bit helper sit alongside.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms.VisualStyles;

namespace TorpedoControl;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Assigned before any switch is handled, so every path that reads shared files sees the
        // resolver.
        Files.GameFolderResolver = GameDataLocator.Resolve;
        // This switch and --viewer are matched anywhere in args; most others need exactly two
        // arguments with the switch first.
        if (args.Contains("--default-settings")) { Application.Run(new FactorySettingsEditor()); return; }
        if (args.Length == 2 && args[0] == "--factory-settings-check") { FactorySettingsEditor.Verify(args[1]); return; }
        if (args.Length == 2 && args[0] == "--ui-stability-check") { MainForm.VerifyUiStability(args[1]); return; }
        if (args.Length == 2 && args[0] == "--radar-transparency-check") { RadarForm.VerifyTransparency(args[1]); return; }
        if (args.Length == 2 && args[0] == "--radar-topmost-check") { RadarTopmostKeeper.Verify(args[1]); return; }
        if (args.Length == 2 && args[0] == "--blueprint-picker-preview") { BlueprintShipPicker.VerifyAndPreview(args[1]); return; }
        if (args.Length == 2 && args[0] == "--radar-filters-check")
        {
            using var controls = new RadarControls(); controls.VerifyEnemyFilters();
            // Verifies configuration, actual UI, and auto-acquisition without capturing a launch.
            File.WriteAllText(args[1], "PASS: 8 filter configurations, actual UI list and auto-acquisition, hidden manual lock cleared and stale click refused; silent preview only.");
            return;
        }
        if (args.Length == 2 && args[0] == "--build-times-preview") { TorpedoBuildTimesForm.Preview(args[1]); return; }
        if (args.Length == 2 && args[0] == "--attack-hotkey-check")
        {
            // The installed physical-key predicate is tested without generating input,
            // then exercises the real keyboard hook lifecycle without capturing keys.
            if (!NumpadAttackHotkey.Matches(80, 0) || !NumpadAttackHotkey.Matches(80, 128) ||
                NumpadAttackHotkey.Matches(80, 0x01) || NumpadAttackHotkey.Matches(79, 0))
                throw new Exception("Physical Num2 classification failed");
            using var hotkey = new NumpadAttackHotkey(() => true);
            // Bind reports whether the hook was installed; the hotkey object is disposed when the
            // block ends.
            if (!hotkey.Bind()) throw new Exception("Keyboard hook installation failed");
            File.WriteAllText(args[1], "PASS: physical Num2 scan code; release; separate Down arrow excluded; Num1 excluded; Windows keyboard hook installed and disposed. No keys injected.");
            return;
        }
        // The output path is forwarded to the LorriTor entry point behind its --self-test switch.
        if (args.Length == 2 && args[0] == "--autopilot-self-test") { LorriTor.Program.Main(["--self-test", args[1]]); return; }
        // The LorriTor viewer on its own, with its switches (--highlight, --printer, --inventory, --autopilot).
        if (args.Contains("--viewer")) { LorriTor.Program.Main(args); return; }
        if (args.Length == 2 && args[0] == "--audio-check") { File.WriteAllText(args[1], System.Text.Json.JsonSerializer.Serialize(EnemySiren.ValidateAssets())); return; }
        if (args.Length == 2 && args[0] == "--connection-check")
        {
            // The probe window is invisible, with zero opacity and no taskbar button, and is built
            // with different flags from the normal window. Its 2.2-second timer starts only once
            // the window is shown, so the report covers at least that much run time.
            using var probe = new MainForm(false, true) { ShowInTaskbar = false, Opacity = 0 };
            using var finish = new System.Windows.Forms.Timer { Interval = 2200 };
            finish.Tick += (_, _) => {
                // Stopping first keeps the tick from firing again while the report is written.
                // Closing the form then ends Application.Run.
                finish.Stop();
                File.WriteAllText(args[1], System.Text.Json.JsonSerializer.Serialize(probe.ConnectionReport()));
                probe.Close();
            };
            probe.Shown += (_, _) => finish.Start();
            Application.Run(probe);
            return;
        }
        if (args.Length == 2 && args[0] == "--diagnose")
        {
            // Read-only diagnostics for installation support; never modifies shared game files.
            try
            {
                // Any exception while reading or serialising writes its text to the output file
                // instead.
                var snapshot = Files.Read<Snapshot>("snapshot");
                File.WriteAllText(args[1], System.Text.Json.JsonSerializer.Serialize(new {
                    folder = Files.Folder, generatedUtc = DateTime.UtcNow, snapshotUtc = snapshot.Utc,
                    ageSeconds = (DateTime.UtcNow - snapshot.Utc).TotalSeconds,
                    world = snapshot.World, session = snapshot.Session,
                    grids = snapshot.Grids.Count, enemies = snapshot.Grids.Count(g => g.IsEnemy),
                    lastServer = GameLauncher.LastServer(snapshot.World), audio = EnemySiren.ValidateAssets()
                }));
            }
            catch (Exception ex) { File.WriteAllText(args[1], ex.ToString()); }
            return;
        }
        if (args.Length == 2 && args[0] is "--radar-preview" or "--radar-intercept-preview")
        {
            // Renders the real detached HUD from a deterministic snapshot for release previews.
            using var controls = new RadarControls();
            using var form = new RadarForm(controls, false);
            // The intercept preview differs only by switching auto-intercept on before the
            // snapshot is applied.
            if (args[0] == "--radar-intercept-preview") controls.SetAutoInterceptState(true, false);
            controls.SetAutoLaunchState(false, "Первый автопуск при входе цели в заданную дистанцию");
            controls.UpdateSnapshot(new Snapshot
            {
                Session = "preview", World = "Пример отображения", HasRadarTelemetry = true,
                RightX = 1, ForwardZ = -1,
                Grids = [
                    new GridInfo { Id = 1, Name = "Торпеда", X = -400, Z = -350, Distance = 531, Ownership = "Свой" },
                    new GridInfo { Id = 2, Name = "Структура — цель", X = 1800, Z = -2200, Y = 250,
                        Distance = 2854, Ownership = "Враждебный", IsEnemy = true,
                        HasPower = true, HasWeapons = true, HasPilot = true, BlockCount = 1200, Static = true },
                    new GridInfo { Id = 3, Name = "Без владельца", X = -2500, Z = 1200, Distance = 2773,
                        Ownership = "Без владельца" }
                ],
                Players = [new PlayerInfo { Id = 40, Name = "Инженер", X = 900, Z = -1300, Distance = 1581 }]
            }, 2, 0);
            // Missile 201 is both an active flight and a ready candidate, so the preview shows one
            // flying badge and one ready badge (202).
            form.UpdateMissiles(new Snapshot {
                World = "Пример отображения",
                ActiveRemoteIds = [201],
                Flights = [new FlightInfo{RemoteId=201,GridId=1,Name="Наземная ракета",InitialDistance=1000,Distance=250}],
                Candidates = [
                    new LaunchCandidate{RemoteId=201,Name="Наземная ракета / RC",Warheads=4,Ready=true,
                        Reason="Готова",CarrierKind="ground"},
                    new LaunchCandidate{RemoteId=202,Name="Авиационная ракета / RC",Warheads=2,Ready=true,
                        Reason="Готова",CarrierKind="air"}
                ]}, 201);
            form.SetLaunchEnabled(true);
            // Zero opacity hides the window, while Show and DoEvents let it create handles and lay
            // out before DrawToBitmap captures it.
            form.ShowInTaskbar = false; form.Opacity = 0; form.Show(); Application.DoEvents();
            using var image = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(image, new Rectangle(Point.Empty, form.Size));
            image.Save(Path.GetFullPath(args[1]), System.Drawing.Imaging.ImageFormat.Png);
            return;
        }
        if (args.Length == 2 && args[0] == "--camera-preview")
        {
            CameraForm.VerifyStreamingToggle();
            using var form = new CameraForm(true) { ShowInTaskbar = false, Opacity = 0 };
            form.Show(); Application.DoEvents();
            using var image = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(image, new Rectangle(Point.Empty, form.Size));
            image.Save(Path.GetFullPath(args[1]), System.Drawing.Imaging.ImageFormat.Png);
            return;
        }
        if (args.Length == 2 && args[0] is "--preview" or "--torpedoes-preview")
        {
            using var form = new MainForm(true) { ShowInTaskbar = false, Opacity = 0 };
            // Picking the second tab of the first TabControl renders the torpedo page instead of
            // the default one.
            if (args[0] == "--torpedoes-preview") form.Controls.OfType<TabControl>().First().SelectedIndex = 1;
            form.Show(); Application.DoEvents(); form.PerformLayout();
            using var image = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(image, new Rectangle(Point.Empty, form.Size));
            image.Save(Path.GetFullPath(args[1]), System.Drawing.Imaging.ImageFormat.Png); return;
        }
        // The mutex is requested as owned. first is false when another process in the same session
        // already holds the name, and that second launch exits silently. The using keeps the mutex
        // held until Main returns.
        using var single = new Mutex(true, @"Local\TorpedoControl.Viewer", out bool first);
        if (!first) return;
        FactorySettingsEditor.InitializePreferences();
        var main = new MainForm(false);
        // OpenRadar waits until the main form is first shown.
        if (args.Contains("--radar")) main.Shown += (_, _) => main.OpenRadar();
        Application.Run(main);
    }
}

/// <summary>
/// True when any bit of flag is set in value, not only when all are.
/// </summary>
static class ModifierBits { internal static bool HasFlagValue(this int value, int flag) => (value & flag) != 0; }
/// <summary>
/// Modifiers is a bit set where 1, 2 and 4 render as Alt, Ctrl and Shift. Valid rejects any other
/// bit (8 fails the ~7 mask), keys outside 1–254, and a few excluded key codes. Label always orders
/// Ctrl, Alt, Shift: Modifiers 3 with Key 97 gives "Ctrl+Alt+Num1".
/// </summary>
public sealed class QuickLaunchBinding
{
    public int Key { get; set; } = (int)Keys.NumPad1; public int Modifiers { get; set; }
    public bool Valid => Key > 0 && Key < 255 && (Modifiers & ~7) == 0 &&
        Key is not 16 and not 17 and not 18 and not (int)Keys.LWin and not (int)Keys.RWin;
    public string Label => (Modifiers.HasFlagValue(2) ? "Ctrl+" : "") + (Modifiers.HasFlagValue(1) ? "Alt+" : "") +
        (Modifiers.HasFlagValue(4) ? "Shift+" : "") + (Key is >= 96 and <= 105 ? "Num" + (Key - 96) : ((Keys)Key).ToString());
    /// <summary>
    /// Falls back to the default (NumPad1, no modifiers) when the stored binding is invalid, uses
    /// Insert or NumPad2, or can't be read or parsed.
    /// </summary>
    public static QuickLaunchBinding Load() { try { var b = Files.Read<QuickLaunchBinding>("quick-launch");
        return b.Valid && b.Key != (int)Keys.Insert && b.Key != (int)Keys.NumPad2 ? b : new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return new(); } }
}
