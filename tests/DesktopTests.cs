/*
 * Drives the desktop windows as a user would and checks the files they leave in the data folder.
 * Each test first points that folder at a temp directory with DataFolder and writes the snapshot
 * or status files the game side would produce. It then opens MainForm through LiveWindow or a
 * dialog, steps the refresh by reflection and clicks buttons. Modal dialogs are handled by a
 * WinForms timer: its tick runs inside the dialog's message loop, finds the open form and acts on
 * it, so the blocking click can return. The rules class calls the static launch, scheduling,
 * targeting, radar, reconnect and preference logic directly on small snapshots.
 */
using System.Reflection;
using System.Text.Json;
using TorpedoControl;
using Xunit;

namespace Tests;

/// <summary>
/// Points the desktop's data folders at a fresh temp folder: Files reads local application data,
/// which Mono takes from XDG_DATA_HOME on every call.
/// </summary>
sealed class DataFolder : IDisposable
{
    /// <summary>
    /// Read once when the object is built, so Dispose can put the variable back; null means it was
    /// unset, and setting it back to null removes it again.
    /// </summary>
    readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// The resolver on the other Files type is saved the same way, so a test that replaces it gets
    /// the previous one back at Dispose.
    /// </summary>
    readonly Func<string>? viewer = LorriTor.Files.FolderResolver;
    /// <summary>
    /// A GUID in "N" format, 32 hex digits, gives each instance its own root, so tests never see
    /// each other's files.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "desktop-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The variable has to change before Files.Folder is first read; CreateDirectory also creates
    /// every missing parent under Root.
    /// </summary>
    public DataFolder() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root); Directory.CreateDirectory(Files.Folder); }
    /// <summary>
    /// Deserializes whatever was last written under that name; a missing file throws from
    /// File.ReadAllText, and the ! lets a JSON null through unchecked.
    /// </summary>
    public T Read<T>(string name) => JsonSerializer.Deserialize<T>(File.ReadAllText(Files.At(name)))!;
    public void Dispose()
    {
        // Both settings are restored before the delete, so they come back even if the delete
        // throws something other than IOException.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); LorriTor.Files.FolderResolver = viewer;
        // Recursive delete; only IOException, such as a file still held open, is swallowed, which
        // leaves the folder in temp rather than failing the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>The main window as the program opens it, with the poll its timer runs.</summary>
sealed class LiveWindow : IDisposable
{
    public readonly MainForm Form = new() { ShowInTaskbar = false };
    public LiveWindow()
    {
        // Showing creates the window handle and its child controls; DoEvents then drains the
        // queued layout and paint messages, so Find sees the controls as a user would.
        Form.Show();
        // The torpedo tab, as --torpedoes-preview opens it; buttons on a hidden tab do not click.
        Form.Controls.OfType<TabControl>().Single().SelectedIndex = 1;
        Application.DoEvents();
    }
    /// <summary>
    /// Calls the private RefreshSnapshot handler that the window's timer uses, with one null
    /// argument, so a test refreshes exactly when it chooses; if the handler is renamed, GetMethod
    /// returns null and the call fails with a NullReferenceException.
    /// </summary>
    public void Poll() => typeof(MainForm).GetMethod("RefreshSnapshot", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, [null]);
    /// <summary>
    /// Walks every descendant of root (the form by default) and returns the first control of type T
    /// that matches; First throws when nothing matches, so each Find also asserts that the control
    /// exists.
    /// </summary>
    public T Find<T>(Func<T, bool> match, Control? root = null) where T : Control => MainForm.Descendants(root ?? Form).OfType<T>().First(match);
    public void Dispose() { Form.Close(); Form.Dispose(); }
}

public class DesktopJobTests
{
    /// <summary>
    /// Builds the snapshot that most tests feed the window: session "s1"; an own carrier (id 1) 300
    /// m away with one warhead, remote 10 and merge 11; an armed enemy (id 2) 2000 m ahead; an ally
    /// (id 3) 1500 m to the side; and one ready launch candidate on the carrier. utc defaults to
    /// now, and a past time makes the data stale.
    /// </summary>
    internal static Snapshot World(DateTime? utc = null) => new()
    {
        Session = "s1", World = "Тестовый мир", Utc = utc ?? DateTime.UtcNow, HasRadarTelemetry = true, RightX = 1, ForwardY = 1,
        SupportsAutomaticLaunch = true,
        Grids = [
            new GridInfo { Id = 1, Name = "Носитель", Ownership = "Свой", X = -300, Distance = 300, HasPower = true, WarheadCount = 1,
                Remotes = [new BlockInfo { Id = 10, Name = "RC" }], Merges = [new BlockInfo { Id = 11, Name = "Merge" }] },
            new GridInfo { Id = 2, Name = "Рейдер", IsEnemy = true, Y = 2000, Distance = 2000, HasPower = true, HasWeapons = true },
            new GridInfo { Id = 3, Name = "Союзник", Ownership = "Союзный", X = 1500, Distance = 1500, HasPower = true }],
        Candidates = [new LaunchCandidate { GridId = 1, RemoteId = 10, MergeId = 11, Warheads = 1, Ready = true, Name = "Ракета" }]
    };

    [Fact]
    public void MainWindowShowsTheSnapshotAndWritesTheLeaseHeartbeat()
    {
        // Disposal runs in reverse order: live goes before data, so the window is closed before
        // its folder and environment are taken away.
        using var data = new DataFolder();
        using var live = new LiveWindow();
        Files.Write("snapshot", World());
        Assert.Equal(["Автопилот", "Торпеды"], live.Form.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(p => p.Text));
        live.Poll();
        // Find throws unless a label shows the world name and the 3 grids of the snapshot.
        live.Find<Label>(l => l.Text == "Мир: Тестовый мир · загружено гридов: 3");
        // The refresh also writes the lease file, which carries the session id of the snapshot it
        // read.
        Assert.Equal("s1", data.Read<Lease>("lease").Session);
        // A snapshot stamped 10 s in the past is shown as stale, and the status label switches to
        // the "Нет свежих данных" text.
        Files.Write("snapshot", World(DateTime.UtcNow.AddSeconds(-10)));
        live.Poll();
        live.Find<Label>(l => l.Text.StartsWith("Нет свежих данных"));
    }

    [Fact]
    public void LaunchAndStopWriteTheirCommandsAndAPickedShipIsExported()
    {
        using var data = new DataFolder();
        using var live = new LiveWindow();
        Files.Write("snapshot", World());
        live.Poll();
        live.Find<Button>(b => b.Text.StartsWith("ПУСК —")).PerformClick();
        var launch = data.Read<Command>("command");
        // Remote 10 and merge 11 come from the only candidate in World, target 2 is its only
        // enemy, and Stop stays false for a launch.
        Assert.Equal((10L, 11L, 2L, false), (launch.RemoteId, launch.MergeId, launch.TargetId, launch.Stop));
        live.Find<Button>(b => b.Text.StartsWith("СТОП —")).PerformClick();
        Assert.True(data.Read<Command>("command").Stop);
        // Blueprints need game data under 3 s old, and a loaded machine may take longer to get here.
        Files.Write("snapshot", World()); live.Poll();
        // The picker is modal: pick the enemy in it once it opens.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // The tick runs on the UI thread while the click below is blocked in the picker's modal
        // loop, so this is where the picker can be worked.
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<BlueprintShipPicker>().FirstOrDefault() is not { } picker) return;
            timer.Stop();
            var ships = live.Find<CheckedListBox>(_ => true, picker);
            // Items are GridInfo objects, and the enemy with Id 2 is checked; if it were missing,
            // FindIndex would give −1 and SetItemChecked would throw.
            ships.SetItemChecked(ships.Items.Cast<GridInfo>().ToList().FindIndex(g => g.Id == 2), true);
            // Saving closes the picker, which ends the modal loop and lets the click below return.
            live.Find<Button>(b => b.Text == "Сохранить в чертежи", picker).PerformClick();
        };
        timer.Start();
        live.Find<Button>(b => b.Text == "В чертежи", live.Find<RadarControls>(_ => true)).PerformClick();
        var export = data.Read<BlueprintExportRequest>("blueprint-export");
        // With only grid 2 checked, the joined id list is "2", and the request carries the
        // snapshot's session.
        Assert.Equal(("s1", "2"), (export.Session, string.Join(",", export.Grids)));
    }

    [Fact]
    public void RadarWindowShowsContactsAndAClickSelectsTheTarget()
    {
        using var data = new DataFolder();
        using var live = new LiveWindow();
        Files.Write("snapshot", World());
        live.Poll();
        live.Find<Button>(b => b.Text == "Радар ↗").PerformClick();
        var radar = Application.OpenForms.OfType<RadarForm>().Single();
        var canvas = live.Find<RadarCanvas>(_ => true, radar);
        // Refresh paints the canvas at once, before its Marks are read.
        canvas.Refresh();
        Assert.Equal([1L, 2, 3], canvas.Marks.Select(m => m.Id).OrderBy(id => id));
        var ally = canvas.Marks.Single(m => m.Id == 3).At;
        // Clicks 3 px to the right of the ally's mark, so the hit test has to accept a point near
        // a mark, not only its exact centre.
        Raise(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, (int)ally.X + 3, (int)ally.Y, 0));
        // Find already throws if no combo box holds grid 3; the assert then checks the id of the
        // selected target.
        Assert.Equal(3, (live.Find<ComboBox>(c => c.SelectedItem is GridInfo { Id: 3 }).SelectedItem as GridInfo)?.Id);
        var radius = live.Find<NumericUpDown>(n => n.Value == 5000, live.Find<RadarControls>(_ => true));
        // One wheel notch (delta 120) takes the radius from 5000 to 3750, a quarter less.
        Raise(canvas, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
        Assert.Equal(3750, radius.Value);
        Assert.True(live.Find<Button>(b => b.Text == "ПУСК", radar).Enabled);
    }

    /// <summary>
    /// Invoke on the base Control method dispatches virtually, so RadarCanvas's override of
    /// OnMouseDown or OnMouseWheel runs.
    /// </summary>
    static void Raise(Control control, string handler, EventArgs args) =>
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [args]);

    [Fact]
    public void CameraFollowsTheLaunchedCameraShowsItsFrameAndStops()
    {
        using var data = new DataFolder();
        string session = new('a', 32), flight = new('f', 32);
        // The status is written before the window opens, so no Poll is needed: the window starts
        // following the camera while Pump runs its message loop.
        Files.Write("camera-status", new CameraStatus { Session = session, Utc = DateTime.UtcNow.AddSeconds(2), Supported = true,
            Cameras = [new CameraInfo { Id = 7, Name = "Нос", Grid = "Ракета", FlightId = flight, Available = true, LaunchOrder = 1 }] });
        using var live = new LiveWindow();
        // Pumps messages up to 60 times with 50 ms sleeps, about 3 s, and returns the final check,
        // so a timeout fails the assert instead of hanging.
        bool Pump(Func<bool> done) { for (int i = 0; i < 60 && !done(); i++) { Application.DoEvents(); Thread.Sleep(50); } return done(); }
        Assert.True(Pump(() => File.Exists(Files.At("camera-request"))));
        var request = data.Read<CameraRequest>("camera-request");
        // The request enables camera 7, the only one listed, and carries its flight id.
        Assert.Equal((true, 7L, flight), (request.Enabled, request.CameraId, request.FlightId));
        // A 2 × 1 frame with 8 bytes of pixels, four per pixel, tagged with the session and the
        // request's id.
        new CameraFrame(session, request.Id, 7, DateTime.UtcNow, 2, 1, new byte[8]).Write(Files.Folder);
        var camera = Application.OpenForms.OfType<CameraForm>().Single();
        Assert.True(Pump(() => live.Find<PictureBox>(_ => true, camera).Image is { Width: 2 }));
        // The stop button in the grid-camera group writes a new request that disables the camera.
        live.Find<Button>(b => b.Text == "Стоп", live.Find<GroupBox>(g => g.Text == "Камера грида")).PerformClick();
        Assert.False(data.Read<CameraRequest>("camera-request").Enabled);
    }

    [Fact]
    public void FactorySettingsCheckPassesWithoutTouchingUserSettings()
    {
        using var data = new DataFolder();
        var folder = Path.Combine(data.Root, "factory");
        FactorySettingsEditor.Verify(folder);
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(folder, "validation.txt")));
        // Files.DefaultFolder holds no files afterwards, so the check left user settings alone.
        Assert.Empty(Directory.GetFiles(Files.DefaultFolder));
    }

    [Fact]
    public void BuildTimesDialogListsTheCatalogThePluginLearned()
    {
        using var data = new DataFolder();
        var catalog = new TorpedoBuildCatalog();
        catalog.Learn("Ракета", 42.5, DateTime.UtcNow); catalog.Remember("Торпеда");
        Files.Write("torpedo-build-times", catalog);
        using var form = new Form();
        using var radar = new RadarControls();
        form.Controls.Add(radar); form.Show();
        string[][] rows = [];
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<TorpedoBuildTimesForm>().FirstOrDefault() is not { } dialog) return;
            timer.Stop();
            rows = [.. MainForm.Descendants(dialog).OfType<ListView>().Single().Items.Cast<ListViewItem>()
                .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(2).Select(s => s.Text).ToArray())];
            dialog.Close();
        };
        timer.Start();
        MainForm.Descendants(radar).OfType<Button>().Single(b => b.Text == "Время постройки торпед").PerformClick();
        // The expected time is formatted with the same N1 format in the current culture, so the
        // decimal separator doesn't matter.
        Assert.Equal([["Ракета", $"{42.5:N1} с"], ["Торпеда", "не измерено"]], rows);
    }

    /// <summary>
    /// Runs the check with a preview flag and returns Root joined with the flag text; callers open
    /// that path as the written image.
    /// </summary>
    static string Preview(DataFolder data, string preview)
    {
        AlertsAndHotkeysTests.RunCheck(data, preview);
        return Path.Combine(data.Root, preview);
    }

    [Fact]
    public void PreviewImageHoldsTheChildControls()
    {
        using var data = new DataFolder();
        using var image = new Bitmap(Preview(data, "--torpedoes-preview"));
        var colours = new HashSet<int>();
        // Samples every fourth pixel in both directions; more than 100 distinct colours means the
        // child controls were drawn, not only a flat background.
        for (int y = 0; y < image.Height; y += 4)
            for (int x = 0; x < image.Width; x += 4) colours.Add(image.GetPixel(x, y).ToArgb());
        Assert.True(colours.Count > 100, $"{colours.Count} colours");
    }

    [Fact]
    public void RadarHudShowsThatAutoInterceptIsOn()
    {
        using var data = new DataFolder();
        // The two previews must differ in at least one byte, so the intercept flag has to change
        // the picture.
        Assert.NotEqual(File.ReadAllBytes(Preview(data, "--radar-preview")), File.ReadAllBytes(Preview(data, "--radar-intercept-preview")));
    }
}

public class DesktopRulesTests
{
    static LaunchCandidate Missile(long remote, long grid, bool ready = true, int warheads = 1) =>
        new() { RemoteId = remote, GridId = grid, Ready = ready, Warheads = warheads };

    [Fact]
    public void LaunchSelectionPrefersTheChosenMissileThenTheNearestCarrierAndSkipsUnusableOnes()
    {
        var shot = DesktopJobTests.World();
        shot.Grids.Add(new GridInfo { Id = 5, Distance = 50 });
        // Grid 5 at 50 m is the nearest carrier, but its missiles are active (50), not ready (51)
        // or without warheads (52); 20 sits on grid 2, 30 on grid 3 at 1500 m, and 60 on grid 6,
        // which is not in Grids.
        shot.Candidates = [Missile(30, 3), Missile(50, 5), Missile(51, 5, ready: false), Missile(52, 5, warheads: 0), Missile(20, 2), Missile(60, 6)];
        shot.ActiveRemoteIds = [50];
        // A chosen, usable missile wins even though its grid 6 is unknown.
        Assert.Equal(60, LaunchSelection.Choose(shot, 2, 60)!.RemoteId);
        // Choosing 51, which is not ready, falls back: grid 5 has nothing usable and 20 sits on
        // target grid 2, so 30 on grid 3 comes next.
        Assert.Equal(30, LaunchSelection.Choose(shot, 2, 51)!.RemoteId);
        // With target 3 and no choice, 30 sits on the target, so 20 on grid 2 is picked ahead of
        // 60 on the unknown grid.
        Assert.Equal(20, LaunchSelection.Choose(shot, 3, 0)!.RemoteId);
        shot.Candidates.Add(Missile(30, 3));
        // After the duplicate 30 is added, ChooseAll lists 30 once and then 60; active, unready,
        // warhead-less and on-target missiles are left out.
        Assert.Equal([30L, 60], LaunchSelection.ChooseAll(shot, 2).Select(c => c.RemoteId));
    }

    [Fact]
    public void LaunchSchedulerWaitsItsIntervalRotatesMissilesAndKeepsToItsSessionAndRange()
    {
        var now = DateTime.UtcNow;
        var shot = DesktopJobTests.World(now);
        shot.Candidates.Add(Missile(12, 1));
        var scheduler = new LaunchScheduler { IntervalSeconds = 0 };
        scheduler.ResetSession("s1"); scheduler.Start(now);
        // IntervalSeconds is 0, yet a second missile is refused 0.4 s after the first and given at
        // 0.5 s; the candidates rotate 10, 12, then 10 again.
        Assert.Equal(10, scheduler.Next(shot, 2, now)!.RemoteId);
        Assert.Null(scheduler.Next(shot, 2, now.AddSeconds(.4)));
        Assert.Equal(12, scheduler.Next(shot, 2, now.AddSeconds(.5))!.RemoteId);
        // Times need not rise from call to call: null at 3 s after the snapshot, then a missile at
        // 2 s.
        Assert.Null(scheduler.Next(shot, 2, now.AddSeconds(3)));
        Assert.Equal(10, scheduler.Next(shot, 2, now.AddSeconds(2))!.RemoteId);
        scheduler.MaximumLaunchDistance = 2000;
        // With a 2000 m limit nothing launches at the enemy. The ally at x = 1500 is 1800 m from
        // the carrier at x = −300 and passes InRange, while a NaN limit fails.
        Assert.Null(scheduler.Next(shot, 2, now.AddSeconds(2.5)));
        Assert.True(LaunchScheduler.InRange(shot, shot.Candidates[0], 3, 2000));
        Assert.False(LaunchScheduler.InRange(shot, shot.Candidates[0], 2, double.NaN));
        // Moving to another session switches the scheduler off.
        scheduler.ResetSession("s2");
        Assert.False(scheduler.Enabled);
    }

    [Fact]
    public void TargetingPutsPilotsFirstThenDistanceOrSizeAndSkipsExcludedOrBrokenContacts()
    {
        GridInfo Enemy(long id, double distance, int blocks = 0, bool pilot = false, bool? power = null) =>
            new() { Id = id, IsEnemy = true, Distance = distance, BlockCount = blocks, HasPilot = pilot, HasPower = power };
        // Enemies: 1 at 100 m, 2 at 500 m with 900 blocks, 3 piloted at 800 m, 4 unpowered at 50
        // m, 5 with a NaN distance, and 6 at 10 m, which is not an enemy.
        GridInfo[] grids = [Enemy(1, 100), Enemy(2, 500, 900), Enemy(3, 800, pilot: true), Enemy(4, 50, power: false),
            Enemy(5, double.NaN), new GridInfo { Id = 6, Distance = 10 }];
        Assert.Equal(3, Targeting.Choose(grids, false, 0)!.Id);
        // With 3 excluded, the nearest usable contact is 1, because the nearer 4 and 6 and the NaN
        // 5 are skipped.
        Assert.Equal(1, Targeting.Choose(grids, false, 3)!.Id);
        // Choosing by size picks 2 with its 900 blocks.
        Assert.Equal(2, Targeting.Choose(grids, true, 3)!.Id);
        // With the energy filter on, nothing is left, because none of these contacts has HasPower
        // set to true.
        Assert.Null(Targeting.Choose(grids, false, 3, new EnemyContactFilters { Energy = true }));
    }

    [Fact]
    public void RadarVisibilityNeedsTelemetryAndBothReportedAndProjectedDistanceWithinTheRadius()
    {
        // With RightX and ForwardY at 1 and the player at x = 100, the grid's map offset is (0,
        // 900), matching its reported 900 m.
        var shot = new Snapshot { HasRadarTelemetry = true, RightX = 1, ForwardY = 1, PlayerX = 100 };
        var grid = new GridInfo { X = 100, Y = 900, Distance = 900, HasPower = true };
        Assert.True(RadarVisibility.IsWithinRange(shot, grid, 1000));
        Assert.False(RadarVisibility.IsWithinRange(shot, grid, 0));
        grid.Distance = 1500;
        Assert.False(RadarVisibility.IsWithinRange(shot, grid, 1000));
        // The reported distance is now 10 m, but y = 1500 places the grid 1500 m out on the map,
        // beyond 1000.
        grid.Distance = 10; grid.Y = 1500;
        Assert.False(RadarVisibility.IsWithinRange(shot, grid, 1000));
        grid.Y = 900; grid.HasPower = false;
        // An unpowered grid is left off the map even inside the radius.
        Assert.False(RadarVisibility.IsOnMap(shot, grid, 1000));
        // A grid not marked IsEnemy never shows on the enemy layer.
        Assert.False(RadarVisibility.IsEnemyOnMap(shot, new GridInfo { Y = 1, Distance = 1 }, 1000));
        // Without radar telemetry, even a player 1 m away is off the map.
        shot.HasRadarTelemetry = false;
        Assert.False(RadarVisibility.IsPlayerOnMap(shot, new PlayerInfo { Distance = 1 }, 1000));
    }

    [Fact]
    public void ServerReconnectReadsOnlineSessionsAndRefusesLocalMalformedOrUnsafeOnes()
    {
        // Wraps a body in an online last-session document for a game named "Srv".
        string Session(string body) => $"<MyObjectBuilder_LastSession><IsOnline>true</IsOnline><GameName>Srv</GameName>{body}</MyObjectBuilder_LastSession>";
        Assert.Equal(new ReconnectTarget("Srv", "+connect", "1.2.3.4:27016"), ServerReconnect.FromLastSession(Session("<ServerIP>1.2.3.4</ServerIP><ServerPort>27016</ServerPort>")));
        // An IPv6 address is put in brackets before the port is appended.
        Assert.Equal("[::1]:27016", ServerReconnect.FromLastSession(Session("<ServerIP>::1</ServerIP><ServerPort>27016</ServerPort>"))!.Address);
        // A lobby session uses the lobby connect argument, with the ServerIP value as lobby id.
        Assert.Equal(new ReconnectTarget("Srv", "+connect_lobby", "42"), ServerReconnect.FromLastSession(Session("<IsLobby>true</IsLobby><ServerIP>42</ServerIP>")));
        // Refused: a connection string with a query, port 0, an offline session, and a document
        // with a DOCTYPE even though its entity would make IsOnline read true.
        Assert.Null(ServerReconnect.FromLastSession(Session("<ConnectionString>1.2.3.4:27016?x=1</ConnectionString>")));
        Assert.Null(ServerReconnect.FromLastSession(Session("<ServerIP>1.2.3.4</ServerIP><ServerPort>0</ServerPort>")));
        Assert.Null(ServerReconnect.FromLastSession("<s><IsOnline>false</IsOnline><ConnectionString>1.2.3.4:1</ConnectionString></s>"));
        Assert.Null(ServerReconnect.FromLastSession("<!DOCTYPE s [<!ENTITY x \"true\">]><s><IsOnline>&x;</IsOnline></s>"));
    }

    [Fact]
    public void MissingPreferencesFallBackToTheFactoryProfileAndOtherFilesDoNot()
    {
        using var data = new DataFolder();
        // The factory profile next to the test binaries is replaced for the test, and finally
        // writes the shipped text back.
        var profile = Path.Combine(AppContext.BaseDirectory, FactoryDefaults.FileName);
        var shipped = File.ReadAllText(profile);
        File.WriteAllText(profile, "{\"radar-view\":{\"Radius\":7500},\"snapshot\":{\"World\":\"x\"}}");
        try
        {
            // No user radar-view file exists, so the radius comes from the profile.
            Assert.Equal(7500m, RadarViewSettings.Load().Radius);
            // radar-window has no profile entry, so the read fails.
            Assert.Throws<IOException>(() => Files.Read<RadarWindowSettings>("radar-window"));
            // snapshot has a profile entry but is not a preference, so it still fails; ThrowsAny
            // accepts subclasses such as FileNotFoundException.
            Assert.ThrowsAny<IOException>(() => Files.Read<Snapshot>("snapshot"));
            // Once the user file exists, it wins over the profile.
            Files.Write("radar-view", new RadarViewSettings { Radius = 900 });
            Assert.Equal(900m, RadarViewSettings.Load().Radius);
        }
        finally { File.WriteAllText(profile, shipped); }
    }
}
