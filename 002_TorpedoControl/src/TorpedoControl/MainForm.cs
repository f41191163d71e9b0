/*
 * Runs the operator window. A 400 ms timer reads the snapshot published by the game-side plugin
 * through Files.Read. It rejects a snapshot whose session or world is empty or that is 3 seconds
 * or more old; otherwise it refreshes the torpedo, remote, merge and target lists, the radar panel
 * and the status text. Commands go the other way through Files.Write, as a lease followed by a
 * command whose Id stays in pending until a later snapshot reports the same CommandId; while
 * pending is set, no scheduler fires and manual launches are refused. Blueprint exports use the
 * same request/result pattern with their own pending Id. The constructor wires the embedded
 * autopilot page, the radar controls, the camera window and, outside preview, global hotkeys, and
 * VerifyUiStability drives a hidden instance to check that live updates leave open dropdowns
 * alone.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorpedoControl;

/// <summary>
/// Holds the state that polling and sending share: snapshot is the last accepted snapshot, pending
/// and sentAt describe the unacknowledged command, and updating mutes the selection handlers while
/// lists are rebuilt in code.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Taken from the constructor's preview flag; together with connectionProbe it blocks every
    /// blueprint export path.
    /// </summary>
    private readonly bool blueprintPreview;
    /// <summary>
    /// Id of the export request still waiting for a Done result. Empty means none is outstanding.
    /// While it is non-empty, a second request is refused. A session change clears it.
    /// </summary>
    private string blueprintPending = "";
    /// <summary>
    /// Send time of the export; each newer result moves it forward to that result's Utc, so the 30
    /// s warning counts from the latest progress report rather than from the first send.
    /// </summary>
    private DateTime blueprintSent;
    /// <summary>
    /// The picker receives a lambda instead of the snapshot itself, so it reads whatever snapshot
    /// is current each time it asks; the ids it returns are passed to RequestBlueprints.
    /// </summary>
    private void OpenBlueprintMenu(long[] suggested)
    {
        if (connectionProbe || blueprintPreview) { BlueprintStatus("Предпросмотр: чертежи не сохраняются."); return; }
        using var picker = new BlueprintShipPicker(() => snapshot, suggested, RequestBlueprints, false);
        picker.ShowDialog(this);
    }
    private void RequestBlueprints(long[] ids)
    {
        if (connectionProbe || blueprintPreview) { BlueprintStatus("Предпросмотр: чертежи не сохраняются."); return; }
        // Math.Abs makes a snapshot stamped more than 3 s in the future, for example by clock
        // skew, count as stale too.
        if (snapshot == null || Math.Abs((DateTime.UtcNow - snapshot.Utc).TotalSeconds) >= 3) { BlueprintStatus("Нет свежих данных игры."); return; }
        // Zero is what Selected returns when nothing is chosen, so it is dropped with duplicates:
        // [0, 5, 5, 7] becomes [5, 7].
        ids = ids.Where(id => id != 0).Distinct().ToArray();
        if (ids.Length == 0) { BlueprintStatus("Выберите загруженный корабль."); return; }
        // Only one export may be outstanding; the user must wait for Done or a session change.
        if (blueprintPending.Length > 0) { BlueprintStatus("Дождитесь завершения сохранения чертежей."); return; }
        try
        {
            var request = new BlueprintExportRequest { Session = snapshot.Session, Grids = [.. ids] };
            Files.Write("blueprint-export", request);
            // The pending Id is stored only after the write returns, so a write that throws leaves
            // no export marked as outstanding.
            blueprintPending = request.Id; blueprintSent = DateTime.UtcNow;
            BlueprintStatus($"Сохранение в локальные чертежи: {ids.Length} кораблей…");
        }
        catch (Exception ex) { BlueprintStatus("Не удалось отправить сохранение: " + ex.Message); }
    }
    /// <summary>
    /// Called on every accepted snapshot, right after snapshot is replaced. A result counts only
    /// when both its Id and its Session match the outstanding request. Intermediate results just
    /// update the status; a Done result also clears the pending Id.
    /// </summary>
    private void PollBlueprints()
    {
        if (blueprintPending.Length == 0) return;
        try
        {
            // IO and JSON errors are swallowed so the next poll simply tries again; only access
            // errors reach the status line.
            var result = Files.Read<BlueprintExportResult>("blueprint-result");
            if (result.Id == blueprintPending && result.Session == snapshot?.Session)
            {
                if (result.Utc > blueprintSent) blueprintSent = result.Utc;
                // On completion the parent of the first folder is appended, so a folder like
                // C:\BP\local\Ship is shown as C:\BP\local.
                BlueprintStatus(result.Message + (result.Done && result.Folders.Count > 0 ? " · " + Path.GetDirectoryName(result.Folders[0]) : ""));
                if (result.Done) blueprintPending = "";
            }
        }
        catch (IOException) { }
        catch (JsonException) { }
        catch (UnauthorizedAccessException ex) { BlueprintStatus(ex.Message); }
        // This check runs on every poll, so the warning keeps being shown. The request is never
        // resent, and blueprintPending stays set, which keeps further exports blocked until a
        // matching Done result arrives or the session changes.
        if (blueprintPending.Length > 0 && (DateTime.UtcNow - blueprintSent).TotalSeconds > 30)
            BlueprintStatus("Сохранение ещё не подтверждено. Проверьте плагин и локальные чертежи; повторная команда не отправляется.");
    }
    /// <summary>
    /// Mirrors the message to the game status label, which SetGameStatus also pushes to the radar
    /// controls, and to the embedded autopilot page.
    /// </summary>
    private void BlueprintStatus(string message)
    {
        SetGameStatus(message);
        importedAutopilot.SetBlueprintStatus(message);
    }
    /// <summary>
    /// Read-only dropdown lists; IntegralHeight is off so that the fixed DropDownHeight of 260 px
    /// applies.
    /// </summary>
    private static ComboBox Box() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, IntegralHeight = false, DropDownHeight = 260 };
    /// <summary>
    /// The four selectors hold GridInfo or BlockInfo items, and Selected reads the Id of the chosen
    /// one.
    /// </summary>
    private readonly ComboBox torpedo = Box(), remote = Box(), merge = Box(), target = Box();
    private readonly Label connection = new() { AutoSize = true, Text = "Ожидание плагина…" }, telemetry = new() { AutoSize = true };
    private readonly TextBox state = new() { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
    private readonly Button launch = new() { Text = "ПУСК — выбрать готовую ракету", AutoSize = true, Enabled = false }, stop = new() { Text = "СТОП — сбросить управление", AutoSize = true, Enabled = false };
    /// <summary>
    /// Poll period; the disconnect text quotes the same 0.4 s.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 400 };
    /// <summary>
    /// Last snapshot that passed the freshness checks. Disconnect does not clear it, so code that
    /// needs fresh data checks its Utc again.
    /// </summary>
    private Snapshot? snapshot;
    /// <summary>
    /// Id of the last command written, or empty once a snapshot echoes it as CommandId or the
    /// session changes.
    /// </summary>
    private string pending = "";
    private DateTime sentAt;
    /// <summary>
    /// True while lists are filled from code, so the torpedo and remote SelectedIndexChanged
    /// handlers leave preferredMissile alone.
    /// </summary>
    private bool updating;
    private RadarForm? radar;
    private CameraForm? cameraWindow;
    private readonly RadarControls radarControls = new();
    private readonly Button startGame = new() { Text = "Запустить игру", AutoSize = true }, restartGame = new() { Text = "Перезапустить игру", AutoSize = true };
    private readonly Label gameStatus = new() { AutoSize = true, MaximumSize = new Size(870, 0) };
    /// <summary>
    /// True for the whole of ChangeGameState; it blocks launches, schedulers, power commands and
    /// the refresh on Activated.
    /// </summary>
    private bool gameBusy;
    private readonly LaunchScheduler autoScheduler = new();
    private readonly BuilderLaunchScheduler builderScheduler = new();
    private readonly AutoInterceptScheduler interceptScheduler = new();
    /// <summary>
    /// Marks the pending command as scheduler-sent; only such commands shut the schedulers down
    /// when their acknowledgement is more than 6 s late.
    /// </summary>
    private bool pendingAutomatic;
    /// <summary>
    /// Remote Control id the user picked, from the remote list or the radar. When non-zero it
    /// replaces the remote list's choice in PickMissile. A torpedo grid change or a session change
    /// resets it to zero.
    /// </summary>
    private long preferredMissile;
    private QuickLaunchHotkey? quickLaunchHotkey;
    private QuickLaunchHotkey? radarHotkey;
    private NumpadAttackHotkey? attackHotkey;
    private readonly QuickLaunchBinding radarBinding = new() { Key = 45 }; // VK_INSERT
    private LorriTor.MainForm? importedAutopilot;
    /// <summary>
    /// Loaded once here, and replaced only after the picker is accepted and the new key binds
    /// successfully.
    /// </summary>
    private QuickLaunchBinding quickLaunchBinding = QuickLaunchBinding.Load();
    /// <summary>
    /// True while the hotkey picker is open; it mutes the attack hotkey and skips the quick-launch
    /// scope refresh.
    /// </summary>
    private bool configuringQuickLaunch;
    /// <summary>
    /// Probe mode still polls, but it writes no lease and runs neither the intercept nor the
    /// builder scheduler; power commands and blueprint exports are refused.
    /// </summary>
    private readonly bool connectionProbe;
    /// <summary>
    /// Together with lastPollUtc this is read only by ConnectionReport.
    /// </summary>
    private int pollCount;
    private DateTime lastPollUtc;
    /// <summary>
    /// Every 75 ms the hotkeys are told whether text entry or a modal dialog currently has focus.
    /// </summary>
    private readonly System.Windows.Forms.Timer hotkeyScope = new() { Interval = 75 };
    public MainForm(bool preview = false, bool connectionProbe = false)
    {
        blueprintPreview = preview;
        this.connectionProbe = connectionProbe;
        Text = "VELLANIA Asist • Space Engineers";
        ClientSize = new Size(1320, 820); MinimumSize = new Size(1100, 740); StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10F);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 13 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = 8, FixedPanel = FixedPanel.Panel2 };
        Controls.Add(split); split.SplitterDistance = 740; split.Panel1.Controls.Add(layout); split.Panel2.Controls.Add(radarControls);
        var pages = new TabControl { Dock = DockStyle.Fill }; var autopilotPage = new TabPage("Автопилот"); var torpedoesPage = new TabPage("Торпеды");
        pages.TabPages.AddRange([autopilotPage, torpedoesPage]); split.Parent = torpedoesPage; Controls.Add(pages); pages.BringToFront();
        // The autopilot's data folder is a sibling of Files.Folder: if Files.Folder is C:\Data\X,
        // it resolves to C:\Data\LorriTor.
        LorriTor.Files.FolderResolver = () => Path.Combine(Path.GetDirectoryName(Files.Folder)!, "LorriTor");
        importedAutopilot = LorriTor.MainForm.EmbedAutopilot(preview || connectionProbe);
        // The autopilot toggles attack batches by id, and the builder scheduler resumes or stops
        // exactly those ids.
        importedAutopilot.ConfigureAttackBatch((enabled, ids) => { if (enabled) builderScheduler.Resume(ids!); else builderScheduler.Stop(ids!); });
        importedAutopilot.ConfigureAttackTarget(() => Selected(target));
        importedAutopilot.ConfigureAttackAimMode(() => (int)radarControls.AimMode);
        importedAutopilot.ConfigureFleetAnnouncements(radarControls.AnnounceFleetAction);
        importedAutopilot.ConfigureBlueprintExport(OpenBlueprintMenu);
        autopilotPage.Controls.Add(importedAutopilot); importedAutopilot.Show();
        // On switching to the torpedo tab the layout is forced first, then the radar side gets 560
        // px while the left side keeps at least 460: width 1300 gives 740, width 900 gives 460.
        pages.SelectedIndexChanged += (_,_) => { if (ReferenceEquals(pages.SelectedTab, torpedoesPage)) { torpedoesPage.PerformLayout(); split.SplitterDistance = Math.Max(460, split.Width - 560); } };
        // Applies the 560 px radar width only when the split is wider than 1000 px; narrower
        // splits keep their current distance.
        void ApplyDefaultRatio() { if (!split.IsDisposed && split.Width > 1000) split.SplitterDistance = split.Width - 560; }
        // BeginInvoke defers the ratio until the current resize has finished, instead of moving
        // the splitter inside the SizeChanged handler.
        Shown += (_,_) => ApplyDefaultRatio(); split.SizeChanged += (_,_) => { if (IsHandleCreated && !IsDisposed) BeginInvoke(ApplyDefaultRatio); };
        pages.SelectedIndexChanged += (_,_) => { if (IsHandleCreated && ReferenceEquals(pages.SelectedTab, torpedoesPage)) BeginInvoke(ApplyDefaultRatio); };
        // The camera window gets the same no-game flag as the autopilot, and the radar's camera
        // button starts in the window's current streaming state.
        pages.SelectedIndex = 0; cameraWindow = new CameraForm(preview || connectionProbe); radarControls.SetCameraState(cameraWindow.StreamingEnabled);
        radarControls.CameraToggleRequested += enabled => cameraWindow.SetStreamingEnabled(enabled); cameraWindow.StreamingChanged += radarControls.SetCameraState;
        radarControls.CameraRequested += () => { if (cameraWindow is not null && !cameraWindow.IsDisposed) cameraWindow.OpenLaunched(); };
        radarControls.GameRequested += async restart => await ChangeGameState(restart);
        radarControls.AutoLaunchRequested += SetAutoLaunch; radarControls.AutoInterceptRequested += SetAutoIntercept;
        radarControls.StopRequested += () => Send(true);
        radarControls.TargetChosen += SelectRadarTarget; radarControls.TargetPowerRequested += SendTargetPower;
        radarControls.BlueprintExportRequested += () => OpenBlueprintMenu([Selected(target)]);
        radarControls.QuickLaunchSettingsRequested += ConfigureQuickLaunch;
        radarControls.SetQuickLaunchLabel(quickLaunchBinding.Label);
        // Global hotkeys exist only in live mode and are created when the form is first shown;
        // each failed Bind is reported in the status line and leaves the rest working.
        if (!preview && !connectionProbe) Shown += (_,_) =>
        {
            radarHotkey = new();
            // The predicate tells the attack hotkey when to stand aside: while the picker is open,
            // while an editable control in this form or the visible radar has focus, or while any
            // owned form is modal.
            attackHotkey = new(() => configuringQuickLaunch || HasEditableFocus(this) ||
                (radar is { Visible:true } && HasEditableFocus(radar)) || OwnedForms.Any(f => f.Modal));
            // The handler checks the same conditions again at press time and then queues the
            // toggle through BeginInvoke on the form's message loop.
            attackHotkey.Pressed += () => { if (!configuringQuickLaunch && !HasEditableFocus(this) &&
                (radar is not { Visible:true } || !HasEditableFocus(radar)) && !OwnedForms.Any(f => f.Modal)) BeginInvoke(new Action(() => importedAutopilot.ToggleAllAttacks())); };
            if (!attackHotkey.Bind()) SetGameStatus("Не удалось включить обработку Num2 для общего режима атаки");
            // Insert shows the radar, creating it if needed, or hides it when it is already
            // visible.
            radarHotkey.Pressed += () => { if (HasEditableFocus(this) || OwnedForms.Any(f => f.Modal)) return;
                if (radar is { IsDisposed: false, Visible: true }) radar.Hide(); else OpenRadar(); };
            if (!radarHotkey.Bind(radarBinding)) SetGameStatus("Insert занят другим приложением: переключение радара недоступно");
            quickLaunchHotkey = new QuickLaunchHotkey();
            quickLaunchHotkey.Pressed += () =>
            {
                // Quick launch uses the same CanLaunch test as the launch button; when it fails,
                // the user is told why instead of nothing happening.
                if (OwnedForms.Any(f => f.Modal) || HasEditableFocus(this) || radar is { Visible: true } && HasEditableFocus(radar)) return;
                if (CanLaunch()) Send(false); else SetGameStatus("Быстрый пуск недоступен: проверьте связь с игрой, готовность ракеты и цель.");
            };
            if (!quickLaunchHotkey.Bind(quickLaunchBinding))
                SetGameStatus($"Клавиша {quickLaunchBinding.Label} занята. Выберите другую в настройках быстрого пуска.");
            hotkeyScope.Tick += (_, _) =>
            {
                // The quick-launch scope is left alone while the picker is open, because
                // ConfigureQuickLaunch suspends and rebinds that key itself.
                if (!configuringQuickLaunch)
                    quickLaunchHotkey.RefreshScope(quickLaunchBinding,
                        HasEditableFocus(this) || (radar is { Visible: true } && HasEditableFocus(radar)));
                radarHotkey?.RefreshScope(radarBinding,
                    HasEditableFocus(this) || OwnedForms.Any(f => f.Modal));
            };
            hotkeyScope.Start();
        };
        // Sets the auto-launch text before the first snapshot, when no candidates are known yet.
        UpdateAutoLaunchStatus();
        AddFull(new Label { Text = "Автовыбор ракеты · перехват цели", AutoSize = true, Font = new Font(Font, FontStyle.Bold) }, 0);
        AddFull(new Label { Text = "Чужой сервер: применение команд не проверено. Видны только загруженные клиентом объекты.", AutoSize = true }, 1);
        AddFull(connection, 2); Row("", torpedo, 3); Row("", remote, 4); Row("", merge, 5); Row("", target, 6); Row("Скорость", new Label { Text = "Максимальная по настройкам мира", AutoSize = true }, 7);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        var radarButton = new Button { Text = "Радар ↗", AutoSize = true }; radarButton.Click += (_,_) => OpenRadar();
        actions.Controls.AddRange([launch, stop, radarButton]); AddFull(actions, 8);
        var salvoToggle = new Button { Text = "", Size = new Size(34, 34), FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
        salvoToggle.Click += (_,_) => radarControls.ToggleSalvo();
        void ApplySalvoState() => salvoToggle.BackColor = radarControls.SalvoEnabled ? Color.Firebrick
            : Color.FromArgb(43, 60, 76);
        radarControls.AutomationChanged += ApplySalvoState;
        // Child index 1 puts the salvo toggle between the launch and stop buttons.
        actions.Controls.Add(salvoToggle); actions.Controls.SetChildIndex(salvoToggle, 1);
        new ToolTip().SetToolTip(salvoToggle, "Залп: общий ПУСК для всех готовых ракет");
        ApplySalvoState();
        startGame.Click += async (_,_) => await ChangeGameState(false); restartGame.Click += async (_,_) => await ChangeGameState(true);
        var cameraBox = new GroupBox { Text = "Камера грида", Dock = DockStyle.Fill, AutoSize = true };
        cameraBox.Controls.Add(cameraWindow.SettingsPanel); AddFull(cameraBox, 9);
        AddFull(gameStatus, 10); AddFull(telemetry, 11); AddFull(state, 12);
        // Rows 0 to 11 size to their content, and the last row, which holds the state text box,
        // takes all remaining height.
        for (int i = 0; i < 12; i++) layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        // Applies to every control added to the layout above, labels included.
        foreach (Control c in layout.Controls) c.Margin = new Padding(3, 6, 3, 6);
        void AddFull(Control control, int row) { layout.Controls.Add(control, 0, row); layout.SetColumnSpan(control, 2); }
        void Row(string label, Control control, int row) { layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row); layout.Controls.Add(control, 1, row); }
        // Picking a torpedo grid clears the preferred missile and reloads that grid's remotes and
        // merges; picking a remote makes it preferred. Both handlers do nothing while updating is
        // set.
        torpedo.SelectedIndexChanged += (_,_) => { if (!updating) { preferredMissile = 0; FillBlocks(); } }; remote.SelectedIndexChanged += (_,_) => { if (!updating) preferredMissile = Selected(remote); };
        launch.Click += (_, _) => Send(false); stop.Click += (_, _) => Send(true);
        // On closing, the hotkeys and autopilot are released first. A stop is sent when a torpedo
        // is active or a command is pending; Send(true) returns at once if no snapshot was ever
        // accepted.
        FormClosing += (_,_) =>
        {
            hotkeyScope.Stop();
            quickLaunchHotkey?.Dispose();
            radarHotkey?.Dispose();
            attackHotkey?.Dispose();
            importedAutopilot?.Dispose();
            autoScheduler.Stop();
            if (snapshot?.Active is true || pending.Length > 0) Send(true);
            timer.Stop(); radar?.Dispose(); cameraWindow?.Dispose();
        };
        timer.Tick += (_,_) => RefreshSnapshot();
        // Preview never starts the timer, so no snapshot is read and the placeholder texts stay.
        if (!preview)
        {
            if (!connectionProbe) radarControls.EnableLiveAlerts();
            Shown += (_,_) => { timer.Start(); RefreshSnapshot(); };
            // Activation restarts the timer if it was stopped and refreshes at once, except while
            // the game is being launched.
            Activated += (_,_) => { if (!gameBusy) { if (!timer.Enabled) timer.Start(); RefreshSnapshot(); } };
        }
        else { connection.Text = "Предпросмотр интерфейса — подключение к игре выключено"; state.Text = "Запуск доступен после подключения к миру, выбора блоков и цели."; }
    }
    /// <summary>
    /// Returns 0 when nothing is selected or the item is neither a grid nor a block.
    /// </summary>
    private static long Selected(ComboBox box) => box.SelectedItem is GridInfo g ? g.Id : box.SelectedItem is BlockInfo b ? b.Id : 0;
    /// <summary>
    /// Recurses only into branches that contain focus: focus in a TextBox inside a panel gives true
    /// via form, then panel, then TextBox, while a focused Button gives false.
    /// </summary>
    private static bool HasEditableFocus(Control control) => control.ContainsFocus
        && (control is TextBoxBase or ComboBox or UpDownBase
            || control.Controls.Cast<Control>().Any(HasEditableFocus));
    /// <summary>
    /// Suspends the hotkey while the picker is open. The picker is parented to the radar when it is
    /// visible, otherwise to this form. Afterwards the chosen binding is bound, or the old one
    /// again on cancel; the finally block clears the flag even if the dialog throws.
    /// </summary>
    private void ConfigureQuickLaunch()
    {
        configuringQuickLaunch = true;
        quickLaunchHotkey?.Suspend();
        using var picker = new HotkeyPicker(quickLaunchBinding);
        bool accepted;
        try { accepted = picker.ShowDialog(radar is { Visible: true, IsDisposed: false } ? radar : this)
                == DialogResult.OK; }
        finally { configuringQuickLaunch = false; }
        QuickLaunchBinding next = accepted ? picker.Binding : quickLaunchBinding;
        // If the new key cannot be bound, the previous binding is restored and kept, and nothing
        // is saved.
        if (quickLaunchHotkey is not null && !quickLaunchHotkey.Bind(next))
        {
            quickLaunchHotkey.Bind(quickLaunchBinding);
            SetGameStatus($"Клавиша {next.Label} занята или недоступна. Прежняя настройка сохранена.");
            return;
        }
        if (!accepted) return;
        quickLaunchBinding = next;
        radarControls.SetQuickLaunchLabel(next.Label);
        // A failed save keeps the new key active for this session only.
        try { Files.Write("quick-launch", next); SetGameStatus($"Быстрый пуск: {next.Label}"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { SetGameStatus("Клавиша изменена, но не сохранена: " + ex.Message); }
    }
    /// <summary>
    /// Matches a detached candidate whose remote and grid both equal the current list choices.
    /// </summary>
    private LaunchCandidate? DetachedCandidate() => snapshot?.Candidates.FirstOrDefault(c => c.Detached && c.RemoteId == Selected(remote) && c.GridId == Selected(torpedo));
    /// <summary>
    /// Uses the target list only while that grid is still in the snapshot; if target id 42 has
    /// vanished, the radar's suggested target is used instead.
    /// </summary>
    private long LaunchTargetId() => snapshot?.Grids.Any(g => g.Id == Selected(target)) == true
        ? Selected(target) : radarControls.SuggestedTargetId();
    /// <summary>
    /// Passes the preferred remote when one is set, otherwise the remote list's choice, to
    /// LaunchSelection.Choose.
    /// </summary>
    private LaunchCandidate? PickMissile(long targetId) => snapshot is null ? null
        : LaunchSelection.Choose(snapshot, targetId, preferredMissile != 0 ? preferredMissile : Selected(remote));
    /// <summary>
    /// Launch needs a snapshot newer than 3 s, no game launch in progress, no pending command, a
    /// target, and a missile chosen for that target.
    /// </summary>
    private bool CanLaunch() => snapshot is not null
        && Math.Abs((DateTime.UtcNow - snapshot.Utc).TotalSeconds) < 3
        && !gameBusy && pending.Length == 0 && LaunchTargetId() != 0
        && PickMissile(LaunchTargetId()) is not null;
    /// <summary>
    /// Matches "wheel", "Колесо" or "Wheel 12" in any case after trimming; "wheel3" and "wheel 2x"
    /// do not match. Matching grids are hidden from the torpedo and target lists.
    /// </summary>
    internal static bool IsWheel(GridInfo grid) => Regex.IsMatch(grid.Name.Trim(), @"^(?:колесо|wheel)(?:\s+\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static bool Replace<T>(ComboBox box, IEnumerable<T> rows, Func<T, long> id)
    {
        // An open dropdown belongs to the local user and must survive the rest
        // of its session, even while the plugin re-exports the observed world.
        // Applying that snapshot is harmless; replacing Items is not.
        if (box.DroppedDown) return true;
        // When the rows equal the current items by id and text in the same order, nothing is
        // touched, which avoids flicker and keeps the selection.
        T[] values = rows.ToArray();
        if (box.Items.Count == values.Length && box.Items.Cast<T>().Zip(values).All(
            pair => id(pair.First) == id(pair.Second) && pair.First?.ToString() == pair.Second?.ToString())) return true;
        // The list is rebuilt and the old selection is found again by id. If selection 7 meets
        // rows [3, 7], index 1 is chosen and the method returns true; rows [3] leave nothing
        // selected and return false, unless nothing was selected before.
        long selected = Selected(box); box.BeginUpdate(); box.Items.Clear();
        foreach (T value in values) box.Items.Add(value!);
        box.SelectedIndex = -1;
        for (int i = 0; i < box.Items.Count; i++) if (id((T)box.Items[i]!) == selected) { box.SelectedIndex = i; break; }
        box.EndUpdate(); return selected == Selected(box);
    }
    /// <summary>
    /// Loads remotes and merges for the selected torpedo grid, taken from the current snapshot, or
    /// from the list item itself when the snapshot no longer has that grid; updating keeps the
    /// remote handler from changing preferredMissile.
    /// </summary>
    private void FillBlocks()
    {
        updating = true;
        try
        {
            var grid = snapshot?.Grids.FirstOrDefault(g => g.Id == Selected(torpedo)) ?? torpedo.SelectedItem as GridInfo;
            Replace(remote, grid?.Remotes ?? [], b => b.Id); Replace(merge, grid?.Merges ?? [], b => b.Id);
        } finally { updating = false; }
    }
    /// <summary>
    /// The supplied parameter lets VerifyUiStability inject snapshots without reading from the
    /// plugin.
    /// </summary>
    private void RefreshSnapshot(Snapshot? supplied = null)
    {
        pollCount++; lastPollUtc = DateTime.UtcNow;
        try
        {
            var next = supplied ?? Files.Read<Snapshot>("snapshot");
            // A snapshot with no session, no world, or an age of 3 s or more in either direction
            // is treated as a lost connection.
            if (next.Session.Length == 0 || Math.Abs((DateTime.UtcNow - next.Utc).TotalSeconds) >= 3
                || next.World.Length == 0)
            {
                Disconnect(next.World.Length == 0 ? "Ожидание загрузки игрового мира"
                    : $"Нет свежих данных: возраст обновления {(DateTime.UtcNow - next.Utc).TotalSeconds:N1} с");
                return;
            }
            // A new session invalidates every outstanding command and export, the preferred
            // missile and scheduler progress, and switches auto-intercept off.
            if (snapshot?.Session != next.Session)
            {
                blueprintPending = ""; pending = ""; preferredMissile = 0;
                autoScheduler.ResetSession(next.Session); interceptScheduler.ResetSession(next.Session);
                radarControls.SetAutoInterceptState(false, false);
            }
            // The snapshot is stored before PollBlueprints because that method compares the
            // result's session with snapshot.Session.
            snapshot = next; PollBlueprints();
            // The plugin acknowledges a command by echoing its Id; the pending state clears only
            // on an exact match.
            if (next.CommandId == pending)
            {
                pending = ""; pendingAutomatic = false;
            }
            connection.Text = $"Мир: {next.World} · загружено гридов: {next.Grids.Count}";
            string message = next.State + (pending.Length > 0 ? "\r\nОжидание ответа на команду…": "");
            telemetry.Text = $"Торпед в полёте: {next.ActiveCount} · первая: {next.Distance:N1} м до цели · {next.Speed:N1} м/с";
            // Lists are left untouched while UiInteraction reports an open list on this form.
            // Torpedo candidates are non-wheel grids with warheads, or grids behind a candidate
            // that has warheads; targets are all non-wheel grids.
            if (!UiInteraction.HasOpenList(this))
            {
                updating = true;
                var grids = next.Grids.Where(g => !IsWheel(g)).ToArray(); var warheadGrids = next.Candidates.Where(c => c.Warheads > 0).Select(c => c.GridId).ToHashSet();
                Replace(torpedo, grids.Where(g => g.WarheadCount > 0 || warheadGrids.Contains(g.Id)), g => g.Id);
                Replace(target, grids, g => g.Id); updating = false; FillBlocks();
            }
            radarControls.UpdateSnapshot(next, Selected(target), Selected(torpedo));
            // The lease is rewritten on every good poll with the selected target and the radar's
            // HUD contacts.
            if (!connectionProbe) Files.Write("lease", BuildLease(Selected(target)));
            // Do not automatically resend a timed-out command, because the user
            // otherwise cannot tell an accepted-but-unacknowledged launch from a missed one.
            if (pending.Length > 0 && (DateTime.UtcNow - sentAt).TotalSeconds > 6
                && pendingAutomatic) { autoScheduler.Stop(); interceptScheduler.Stop();
                    // Clearing pendingAutomatic makes this shutdown happen once per late command.
                    // Pending itself stays set, so CanLaunch and every scheduler below stay
                    // blocked until the plugin acknowledges or the session changes.
                    radarControls.SetAutoInterceptState(false, true); pendingAutomatic = false; }
            // Intercept runs first: once any scheduler sends, pending is no longer empty, so the
            // builder and auto-launch schedulers skip this tick.
            if (!connectionProbe && interceptScheduler.Enabled
                && pending.Length == 0 && !gameBusy)
            {
                interceptScheduler.IntervalSeconds = radarControls.InterceptInterval;
                var intercept = interceptScheduler.Next(next, radarControls.IncomingThreats, DateTime.UtcNow);
                if (intercept is not null) SendAutomatic(intercept.Missile, scheduled: true, targetId: intercept.TargetId);
            }
            // Builder attacks fire only while the autopilot's confirmed attack target is the grid
            // selected here.
            if (!connectionProbe && pending.Length == 0 && !gameBusy
                && importedAutopilot.ConfirmedAttackTarget == Selected(target))
            {
                var attack = builderScheduler.Next(next, importedAutopilot.AttackBuilders,
                    Selected(target), radarControls.InterceptInterval, DateTime.UtcNow);
                if (attack != null) SendAutomatic(attack);
            }
            if (autoScheduler.Enabled && pending.Length == 0 && !gameBusy)
            {
                var automatic = autoScheduler.Next(next, Selected(target), DateTime.UtcNow);
                if (automatic is not null) SendAutomatic(automatic);
            }
            UpdateAutoLaunchStatus();
            // Explains why the selected torpedo grid cannot be launched: no usable Remote Control,
            // or no merge block, in which case a detached candidate's reason is shown if there is
            // one.
            var grid = snapshot.Grids.FirstOrDefault(g => g.Id == Selected(torpedo));
            if (grid != null)
            {
                if (grid.Remotes.Count == 0) message += "\r\n\r\nВыбранный грид загружен, но плагин не обнаружил доступный рабочий Remote Control. Проверьте наличие блока, питание, включение и доступ владельца в терминале игры. Если торпеда слита с носителем, проверьте также объединённый грид.";
                else if (grid.Merges.Count == 0) message += DetachedCandidate() is { } detached
                    ? "\r\n\r\nОтделённая торпеда: " + detached.Reason
                    : "\r\n\r\nНет доступного merge block или подтверждения готовности отделённой торпеды. Проверьте Remote Control, гироскопы, тягу и другие крепления.";
            }
            if (pending.Length > 0 && (DateTime.UtcNow - sentAt).TotalSeconds > 6)
                message += "\r\nОтвет не получен. Команда не будет отправлена повторно автоматически.";
            // The launch button, the radar's launch button and the radar's highlighted missile all
            // follow the same CanLaunch and PickMissile results.
            state.Text = message; launch.Enabled = CanLaunch(); radar?.SetLaunchEnabled(launch.Enabled);
            radar?.UpdateMissiles(next, PickMissile(LaunchTargetId())?.RemoteId ?? preferredMissile);
            stop.Enabled = next.Active || pending.Length > 0;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Disconnect("Ошибка обмена с плагином: " + ex.Message);
        }
        finally { updating = false; }
    }
    /// <summary>
    /// Stops the intercept and auto-launch schedulers and marks the radar stale, but keeps the last
    /// snapshot, so stop can still be sent for a torpedo that was reported active.
    /// </summary>
    private void Disconnect(string message)
    {
        interceptScheduler.Stop(); radarControls.SetAutoInterceptState(false, false);
        autoScheduler.Stop(); UpdateAutoLaunchStatus(); radarControls.MarkStale();
        connection.Text = message; launch.Enabled = false; radar?.SetLaunchEnabled(false);
        // The radar's missile list is emptied with a blank snapshot, but only after a real
        // snapshot has been seen.
        if (snapshot is not null) radar?.UpdateMissiles(new(), 0);
        stop.Enabled = snapshot is not null && (snapshot.Active || pending.Length > 0);
        state.Text = $"{message}\r\nПовторная проверка связи каждые 0,4 с. Папка данных: {Files.Folder}\r\nПри потере связи плагин прекращает наведение по тайм-ауту 3 с.";
    }
    /// <summary>
    /// Diagnostic view of polling state; ageSeconds is null until the first snapshot is accepted,
    /// and may be negative for a future timestamp.
    /// </summary>
    internal object ConnectionReport() => new
    {
        pollCount, lastPollUtc, timerEnabled = timer.Enabled,
        connection = connection.Text, folder = Files.Folder,
        world = snapshot?.World ?? "",
        grids = snapshot?.Grids.Count ?? 0,
        snapshotUtc = snapshot?.Utc,
        ageSeconds = snapshot is null ? (double?)null : (DateTime.UtcNow - snapshot.Utc).TotalSeconds,
        connectionProbe
    };
    public void OpenRadar()
    {
        // The radar is created lazily and again after disposal, so its launch and missile handlers
        // are attached once per instance. Choosing a missile there sets the preference and syncs
        // the lists with that candidate.
        if (radar is null || radar.IsDisposed) { radar = new RadarForm(radarControls, keepTopmost: true); radar.LaunchRequested += () => Send(false); radar.MissileChosen += id => { preferredMissile = id; var candidate = snapshot?.Candidates.FirstOrDefault(c => c.RemoteId == id); if (candidate is not null) SelectMissile(candidate); if (snapshot is not null) radar.UpdateMissiles(snapshot, id); }; }
        // Pushes the current launch state, missile choice and snapshot before showing, so a
        // reopened radar does not wait for the next poll.
        radar.SetLaunchEnabled(launch.Enabled); if (snapshot is not null) radar.UpdateMissiles(snapshot, PickMissile(LaunchTargetId())?.RemoteId ?? preferredMissile); if (snapshot is not null) radarControls.UpdateSnapshot(snapshot, Selected(target), Selected(torpedo)); radar.Show(); radar.Activate();
    }
    /// <summary>
    /// Yields every nested control depth-first, each parent before its children.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control c) { foreach (Control child in c.Controls) { yield return child; foreach (var nested in Descendants(child)) yield return nested; } }
    /// <summary>
    /// Requires a non-null snapshot; every caller reaches it only after one has been stored or
    /// checked.
    /// </summary>
    private Lease BuildLease(long targetId) => new()
    {
        Session = snapshot!.Session, TargetId = targetId,
        RadarContacts = radarControls.HudContactIds
    };
    /// <summary>
    /// Zero clears the target. While a command is pending, non-zero choices are ignored, and ids
    /// not present in the list change nothing.
    /// </summary>
    private void SelectRadarTarget(long id)
    {
        if (snapshot is null) return;
        if (id == 0) { target.SelectedIndex = -1; return; }
        if (pending.Length > 0) return;
        for (int i = 0; i < target.Items.Count; i++)
            if (target.Items[i] is GridInfo grid && grid.Id == id) { target.SelectedIndex = i; return; }
    }
    // ---- Launching Space Engineers ----
    private async Task ChangeGameState(bool restart)
    {
        // Refuses a second launch or restart while one is still running.
        if (gameBusy) return;
        // Restart is refused while a torpedo is under control or a command awaits its answer.
        if (restart && (snapshot?.Active == true || pending.Length > 0))
        {
            SetGameStatus("Перед перезапуском остановите управление торпедой и дождитесь ответа.");
            return;
        }
        // A server to reconnect to is looked up only for restarts, passing the world name when the
        // snapshot is fresh and an empty string otherwise.
        ReconnectTarget? reconnect = restart
            ? GameLauncher.LastServer(snapshot is not null
                && Math.Abs((DateTime.UtcNow - snapshot.Utc).TotalSeconds) < 3 ? snapshot.World : "") : null;
        // The confirmation defaults to No, and it is parented to the radar when that window is
        // visible.
        if (restart && MessageBox.Show(radar is { Visible: true, IsDisposed: false }
            ? (IWin32Window)radar : this,
            "Сохраните изменения в мире перед перезапуском.\n"
            + "Игра будет закрыта штатно и запущена через Pulsar.\n"
            + (reconnect is not null
            ? $"После запуска игра подключится к серверу «{reconnect.Name}»."
            : "Адрес сервера не найден или последний сеанс локальный; откроется меню игры.")
            + "\nПродолжить?", "Перезапустить Space Engineers",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Everything that could send a command is disabled before the await, so nothing goes to
        // the game while it restarts.
        gameBusy = true; launch.Enabled = false; interceptScheduler.Stop();
        radarControls.SetAutoInterceptState(false, true); radar?.SetLaunchEnabled(false);
        autoScheduler.Stop(); UpdateAutoLaunchStatus();
        startGame.Enabled = restartGame.Enabled = false;
        // Progress messages arrive through SetGameStatus, and the returned text becomes the final
        // status.
        try { SetGameStatus(await GameLauncher.RunAsync(restart, SetGameStatus, reconnect)); }
        catch (Exception ex) { SetGameStatus("Не удалось запустить игру: " + ex.Message); }
        finally
        {
            gameBusy = false;
            // The form may have been closed during the await, so controls are re-enabled only if
            // it still exists.
            if (!IsDisposed) { startGame.Enabled = restartGame.Enabled = true; radarControls.SetGameState(false, gameStatus.Text); }
        }
    }
    /// <summary>
    /// Ignored after disposal; it also passes the gameBusy state to the radar's game buttons.
    /// </summary>
    private void SetGameStatus(string message)
    {
        if (IsDisposed) return;
        gameStatus.Text = message;
        radarControls.SetGameState(gameBusy, message);
    }
    /// <summary>
    /// Launch or stop. A launch passes CanLaunch first and then either fires a salvo or sends one
    /// chosen missile; halt stops all schedulers and sends a plain stop command.
    /// </summary>
    private void Send(bool halt)
    {
        if (snapshot is null) return;
        if (!halt && !CanLaunch()) return;
        if (!halt)
        {
            long targetId = LaunchTargetId();
            // In salvo mode one LaunchAll command covers the target; the local ChooseAll count is
            // used only for the empty check and the message.
            if (radarControls.SalvoEnabled)
            {
                var salvo = LaunchSelection.ChooseAll(snapshot, targetId);
                if (salvo.Count == 0) return;
                try
                {
                    // The target is selected before pending is set, because SelectRadarTarget
                    // ignores choices while a command is pending.
                    SelectRadarTarget(targetId);
                    var command = new Command
                    {
                        Session = snapshot.Session, LaunchAll = true, TargetId = targetId,
                        Speed = 1000, AimMode = radarControls.AimMode,
                        FlightMode = radarControls.FlightMode, DepartureDirection = radarControls.DepartureDirection,
                        CenterDepartureOnCarrier = radarControls.CenterDepartureOnCarrier
                    };
                    // As in every send path here, the lease is written before the command.
                    Files.Write("lease", BuildLease(targetId));
                    Files.Write("command", command); pending = command.Id; pendingAutomatic = false; sentAt = DateTime.UtcNow;
                    state.Text = $"Залп: команда запуска {salvo.Count} ракет отправлена";
                    radarControls.AnnounceLaunch();
                    launch.Enabled = false; radar?.SetLaunchEnabled(false); stop.Enabled = true;
                }
                catch (Exception ex) { state.Text = "Не удалось отправить команду залпа: " + ex.Message; }
                return;
            }
            // A single launch goes through SendAutomatic with scheduled false, so a late
            // acknowledgement will not shut the schedulers down.
            var missile = PickMissile(targetId);
            if (missile == null) return;
            SelectRadarTarget(targetId);
            SelectMissile(missile);
            SendAutomatic(missile, scheduled: false);
            launch.Enabled = false; radar?.SetLaunchEnabled(false); stop.Enabled = true;
            return;
        }
        try
        {
            // Halt stops the builder scheduler for the autopilot's builders as well as the
            // auto-launch and intercept schedulers.
            if (halt) { builderScheduler.Stop(importedAutopilot.AttackBuilders); autoScheduler.Stop(); interceptScheduler.Stop(); radarControls.SetAutoInterceptState(false, true); UpdateAutoLaunchStatus(); }
            Command command = new() { Session = snapshot.Session, Stop = true };
            Files.Write("lease", BuildLease(Selected(target)));
            Files.Write("command", command); pending = command.Id; pendingAutomatic = false; sentAt = DateTime.UtcNow; launch.Enabled = false; stop.Enabled = true; radar?.SetLaunchEnabled(false); state.Text = "Команда остановки отправлена";
        }
        catch (Exception ex) { state.Text = "Не удалось записать команду: " + ex.Message; }
    }
    /// <summary>
    /// Asks the plugin to switch the selected target's power on or off, after the same freshness,
    /// busy and pending guards as a launch.
    /// </summary>
    private void SendTargetPower(bool enabled)
    {
        if (connectionProbe) { SetGameStatus("Предпросмотр: команды в игру не отправляются"); return; }
        if (gameBusy) { SetGameStatus("Дождитесь завершения запуска или перезапуска игры"); return; }
        if (pending.Length > 0) { SetGameStatus("Ожидается ответ на предыдущую команду; повторите после ответа"); return; }
        if (snapshot == null || Math.Abs((DateTime.UtcNow - snapshot.Utc).TotalSeconds) >= 3)
        { SetGameStatus("Нет свежей связи с игрой; команда питания не отправлена"); return; }
        var grid = snapshot.Grids.FirstOrDefault(g => g.Id == Selected(target));
        if (grid is null) { SetGameStatus("Выберите корабль для управления питанием"); return; }
        try
        {
            Command command = new()
            {
                Session = snapshot.Session,
                TargetId = grid.Id, Power = enabled ? TargetPowerAction.On
                    : TargetPowerAction.Off
            };
            Files.Write("lease", BuildLease(grid.Id)); Files.Write("command", command);
            pending = command.Id; pendingAutomatic = false; sentAt = DateTime.UtcNow;
            state.Text = $"{grid.Name}: команда {(enabled ? "включения" : "отключения")} питания отправлена";
        }
        catch (Exception ex) { state.Text = "Не удалось отправить команду питания: " + ex.Message; }
    }
    private void SetAutoLaunch(bool enabled, double seconds, double maximumDistance)
    {
        // The interval is clamped, so 0.2 s becomes 0.5 and 5000 s becomes 3600. Interval and
        // distance are stored even when auto-launch is off or refused.
        autoScheduler.IntervalSeconds = Math.Clamp(seconds, 0.5, 3600);
        autoScheduler.MaximumLaunchDistance = maximumDistance;
        if (!enabled) { autoScheduler.Stop(); UpdateAutoLaunchStatus(); return; }
        if (gameBusy || snapshot is null || !snapshot.SupportsAutomaticLaunch || Math.Abs((DateTime.UtcNow - snapshot.Utc).TotalSeconds) >= 3)
        { radarControls.SetAutoLaunchState(false, "Нужен загруженный мир и новая версия плагина"); return; }
        // Start is called only when not already running, so a changed setting does not restart the
        // schedule.
        autoScheduler.ResetSession(snapshot.Session);
        if (!autoScheduler.Enabled) autoScheduler.Start(DateTime.UtcNow);
        UpdateAutoLaunchStatus();
    }
    /// <summary>
    /// Also runs from the constructor and from Disconnect; it returns once the radar controls are
    /// disposed.
    /// </summary>
    private void UpdateAutoLaunchStatus()
    {
        if (radarControls.IsDisposed) return;
        int ready = snapshot?.Candidates.Count(c => c.Ready) ?? 0;
        string status = autoScheduler.Enabled
            ? $"Автопуск до {autoScheduler.MaximumLaunchDistance:N0} м · готово: "
              + $"{ready} · попыток: {autoScheduler.AttemptedCount} · в полёте: "
              + $"{snapshot?.ActiveCount ?? 0}"
            : "Первый автопуск при входе цели в заданную дистанцию";
        // With nothing ready, the first non-ready candidate's reason explains why, with a fallback
        // when there are no candidates.
        if (autoScheduler.Enabled && ready == 0)
            status += " · " + (snapshot?.Candidates.FirstOrDefault(c => !c.Ready)?.Reason
                ?? "Торпеды с боеголовкой и доступным Remote Control не найдены");
        radarControls.SetAutoLaunchState(autoScheduler.Enabled, status);
    }
    /// <summary>
    /// Setting the torpedo index, when it changes, runs its handler, which clears preferredMissile;
    /// selecting the remote afterwards sets the preference back to the candidate's remote when that
    /// remote is listed. The explicit FillBlocks covers the case where the grid was already
    /// selected.
    /// </summary>
    private void SelectMissile(LaunchCandidate candidate)
    {
        for (int i = 0; i < torpedo.Items.Count; i++) if (torpedo.Items[i] is GridInfo g && g.Id == candidate.GridId) { torpedo.SelectedIndex = i; break; }
        FillBlocks();
        for (int i = 0; i < remote.Items.Count; i++) if (remote.Items[i] is BlockInfo b && b.Id == candidate.RemoteId) { remote.SelectedIndex = i; break; }
        for (int i = 0; i < merge.Items.Count; i++) if (merge.Items[i] is BlockInfo b && b.Id == candidate.MergeId) { merge.SelectedIndex = i; break; }
    }
    /// <summary>
    /// Enabling needs a fresh snapshot with radar telemetry; a refused request leaves the intercept
    /// state unchanged. Disabling is always accepted.
    /// </summary>
    private void SetAutoIntercept(bool enabled)
    {
        if (enabled && (gameBusy || connectionProbe || snapshot == null || !snapshot.SupportsAutomaticLaunch || !snapshot.HasRadarTelemetry
            || Math.Abs((DateTime.UtcNow - snapshot.Utc).TotalSeconds) >= 3))
        { SetGameStatus("Для автоперехвата нужны свежие данные мира и координаты радара."); return; }
        if (enabled) { interceptScheduler.ResetSession(snapshot!.Session); interceptScheduler.Start(DateTime.UtcNow); }
        else interceptScheduler.Stop();
        radarControls.SetAutoInterceptState(enabled, true);
    }
    /// <summary>
    /// Sends one missile for scheduled launches, intercepts and manual single launches. Only
    /// intercepts pass targetId, which sets the command's target and the "intercept" label, while
    /// the lease still carries the selected target.
    /// </summary>
    private void SendAutomatic(LaunchCandidate candidate, bool scheduled = true,
        long? targetId = null)
    {
        try
        {
            Command command = new()
            {
                Session = snapshot!.Session, Automatic = true, Detached = candidate.Detached,
                RemoteId = candidate.RemoteId, MergeId = candidate.MergeId,
                TargetId = targetId ?? Selected(target), Speed = 1000,
                AimMode = radarControls.AimMode, FlightMode = radarControls.FlightMode,
                DepartureDirection = radarControls.DepartureDirection,
                CenterDepartureOnCarrier = radarControls.CenterDepartureOnCarrier
            };
            Files.Write("lease", BuildLease(Selected(target)));
            Files.Write("command", command);
            pending = command.Id; pendingAutomatic = scheduled; sentAt = DateTime.UtcNow;
            state.Text = (targetId is null ? scheduled ? "Автозапуск: " : "Пуск: "
                : "Автоперехват: ") + candidate.Name;
            radarControls.AnnounceLaunch();
        }
        catch (Exception ex) { autoScheduler.Stop(); interceptScheduler.Stop();
            radarControls.SetAutoInterceptState(false, true);
            state.Text = "Автозапуск остановлен: " + ex.Message; }
    }
    /// <summary>
    /// Self-test on a hidden preview and probe instance, so no lease, plugin read or scheduler is
    /// involved. It checks that an unchanged refresh keeps contact rows and automation state, then
    /// keeps each visible dropdown open through 50 refreshes about 20 ms apart and requires it to
    /// stay open, unmoved and unclosed.
    /// </summary>
    internal static void VerifyUiStability(string report)
    {
        // Only the enemy's Distance and X change with tick, so ids and names stay the same and
        // Replace should leave the list items alone.
        static Snapshot Sample(int tick) => new()
        {
            Session = "ui-stability", World = "Test world", HasRadarTelemetry = true,
            RightX = 1, ForwardZ = -1, Utc = DateTime.UtcNow,
            Grids =
            [
                new GridInfo { Id = 1, Name = "Torpedo", WarheadCount = 1, Distance = 10,
                    Remotes = [new BlockInfo { Id = 10, Name = "RC" }],
                    Merges = [new BlockInfo { Id = 11, Name = "Merge" }] },
                new GridInfo { Id = 2, Name = "Enemy", IsEnemy = true, HasPower = true,
                    HasWeapons = true, Distance = 100 + tick, X = 100 + tick }
            ],
            Candidates = [new LaunchCandidate { RemoteId = 10, MergeId = 11, GridId = 1,
                Warheads = 1, Ready = true, Name = "Torpedo" }]
        };
        using var form = new MainForm(preview: true, connectionProbe: true)
        {
            ShowInTaskbar = false, Opacity = 0
        };
        // Tab index 1 is the torpedo page, so its layout and dropdowns are visible during the
        // test.
        form.Controls.OfType<TabControl>().Single().SelectedIndex = 1;
        form.Show(); Application.DoEvents();
        form.RefreshSnapshot(Sample(0));
        // Index 0 of the torpedo list is the only warhead grid; index 1 of the target list is the
        // enemy, because neither grid name matches IsWheel.
        form.torpedo.SelectedIndex = 0; form.target.SelectedIndex = 1;
        using var radar = new RadarForm(form.radarControls, keepTopmost: false)
        { ShowInTaskbar = false, Opacity = 0 };
        radar.Show(); Application.DoEvents();
        var controls = Descendants(form).OfType<ComboBox>()
            .Where(c => c.Visible && c.Enabled && c.Items.Count > 0).ToArray();
        var observations = new List<object>();
        bool stable = true;
        var contactList = Descendants(form.radarControls).OfType<ListView>().Single();
        // The first contact row is kept by reference, so a rebuilt list is caught even when its
        // content looks the same.
        var firstContactRow = contactList.Items[0];
        int automationChanges = 0;
        form.radarControls.AutomationChanged += () => automationChanges++;
        form.RefreshSnapshot(Sample(1));
        if (!ReferenceEquals(firstContactRow, contactList.Items[0]))
            throw new Exception("Unchanged contact rows were rebuilt");
        if (automationChanges != 0)
            throw new Exception("Unchanged automation state broadcast redundant updates");
        foreach (var combo in controls)
        {
            var area = combo.RectangleToScreen(combo.ClientRectangle);
            int moves = 0, closed = 0;
            EventHandler onMove = (_, _) => moves++, onClosed = (_, _) => closed++;
            combo.LocationChanged += onMove; combo.SizeChanged += onMove; combo.DropDownClosed += onClosed;
            combo.DroppedDown = true;
            Application.DoEvents();
            bool open = combo.DroppedDown;
            for (int i = 0; i < 50; i++) { form.RefreshSnapshot(Sample(i)); Application.DoEvents(); Thread.Sleep(20); }
            bool stillOpen = combo.DroppedDown;
            // Compares screen rectangles to catch a shift caused by a parent's layout as well as
            // by the dropdown itself.
            bool fixedPosition = area == combo.RectangleToScreen(combo.ClientRectangle);
            stable &= open && stillOpen && closed == 0 && moves == 0 && fixedPosition;
            observations.Add(new { control = combo.AccessibleDescription ?? combo.Items[0]?.ToString(),
                open, stillOpen, closed, moves, fixedPosition });
            combo.LocationChanged -= onMove; combo.SizeChanged -= onMove; combo.DropDownClosed -= onClosed;
            combo.DroppedDown = false;
        }
        // The report is written before any failure is thrown, so every dropdown's observations
        // remain for inspection.
        File.WriteAllText(report, JsonSerializer.Serialize(new { stable, observations }, new JsonSerializerOptions { WriteIndented = true }));
        if (!stable) throw new Exception("Live snapshot updates disturb dropdowns: " + report);
    }
}
