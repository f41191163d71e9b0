/*
 * Builds the radar side panel: toggles for alerts, salvo, pinning and automation, selectors for
 * aim, flight, departure and target priority, enemy filters, a contact list and a map canvas. The
 * owner pushes game state through UpdateSnapshot or MarkStale. Each push, and most control
 * changes, runs RefreshContacts, which filters the grids, reorders the list in place, picks an
 * automatic target, drives siren and voice, and feeds the canvas. User actions leave as events,
 * and the owner confirms the resulting state back through SetAutoInterceptState,
 * SetAutoLaunchState and SetCameraState. Preferences load in the constructor but are written only
 * after EnableLiveAlerts, so the silent VerifyEnemyFilters self-test never touches saved files or
 * speaks.
 */
namespace TorpedoControl;

/// <summary>
/// Поиск, список, визуальная карта и последний выбор цели.
/// </summary>
public sealed class RadarControls : UserControl
{
    /// <summary>
    /// liveAlerts gates every sound, every voice line and most preference writes; nothing here ever
    /// clears it once set. automaticLaunch mirrors what the owner confirmed through
    /// SetAutoLaunchState, not the last button click.
    /// </summary>
    bool liveAlerts, automaticLaunch;
    /// <summary>
    /// Grid id handed to Targeting.Choose on every refresh so automatic selection can skip it;
    /// replaced on each UpdateSnapshot.
    /// </summary>
    long excludedGrid;
    Snapshot? snapshot;
    /// <summary>
    /// Id of the current target, with 0 meaning none. It changes through UpdateSnapshot, through
    /// automatic selection, or when a filter hides a manually chosen enemy.
    /// </summary>
    long selected;
    /// <summary>
    /// Computed once when a snapshot arrives. Callers that care about age at use time
    /// (AnnounceLaunch, HudContactIds) check the 3-second window again.
    /// </summary>
    bool fresh;
    /// <summary>
    /// Raised while RefreshContacts rewrites list selection, so the ItemSelectionChanged handler
    /// does not mistake a programmatic selection for a user click.
    /// </summary>
    bool updating;
    /// <summary>
    /// An argument of 0 means the target was cleared, either by automatic selection finding nothing
    /// or by a filter hiding the manual target.
    /// </summary>
    public event Action<long>? TargetChosen;
    public event Action<bool>? PinChanged;
    /// <summary>Визуальный радар, создаваемый владельцем справа от панели управления.</summary>
    internal RadarCanvas Canvas => canvas;
    public event Action<bool>? GameRequested;
    public event Action<bool, double, double>? AutoLaunchRequested;
    public event Action? AutomationChanged;
    /// <summary>
    /// Loaded from the "salvo-preferences" file in the constructor and kept equal to
    /// salvoSetting.Checked by its CheckedChanged handler.
    /// </summary>
    public bool SalvoEnabled { get; private set; }
    readonly CheckBox salvoSetting = new() { Text = "Общий ПУСК для всех готовых ракет", AutoSize = true, ForeColor = Color.White };

    /// <summary>
    /// Only flips the checkbox. Its CheckedChanged handler then updates SalvoEnabled, writes the
    /// file and raises AutomationChanged.
    /// </summary>
    public void ToggleSalvo() => salvoSetting.Checked = !salvoSetting.Checked;

    public event Action<bool>? AutoInterceptRequested;
    public bool AutoInterceptEnabled { get; private set; }
    readonly Button autoIntercept = new() { Text = "Автоперехват ракет: ВЫКЛ", AutoSize = true };
    public IReadOnlyList<IncomingThreat> IncomingThreats => incomingMissile.Threats;
    /// <summary>
    /// Automatic interception reuses the auto-launch interval field, so one value in seconds (0.5
    /// to 3600) drives both.
    /// </summary>
    public double InterceptInterval => (double)launchInterval.Value;

    /// <summary>
    /// Only asks the owner. AutoInterceptEnabled changes when the owner answers through
    /// SetAutoInterceptState.
    /// </summary>
    public void ToggleAutoIntercept() => AutoInterceptRequested?.Invoke(!AutoInterceptEnabled);

    /// <summary>
    /// Button text, colour and canvas flag are rewritten on every call, but speech and
    /// AutomationChanged fire only on a real change. The constructor passes announce: false so the
    /// first sync is always silent.
    /// </summary>
    public void SetAutoInterceptState(bool enabled, bool announce = true)
    {
        var changed = AutoInterceptEnabled != enabled;
        AutoInterceptEnabled = enabled;
        canvas.AutoIntercept = enabled;
        autoIntercept.Text = enabled ? "Автоперехват ракет: ВКЛ" : "Автоперехват ракет: ВЫКЛ";
        autoIntercept.BackColor = enabled ? Color.FromArgb(26, 130, 65) : Color.FromArgb(150, 35, 35);
        // Speech also needs live alerts and the voice checkbox, so a change made in preview mode
        // updates the UI without speaking.
        if (changed && announce && liveAlerts && voiceAlert.Checked)
            siren.SpeakAutoIntercept(enabled);
        if (changed)
            AutomationChanged?.Invoke();
    }

    public event Action? StopRequested;
    public event Action? QuickLaunchSettingsRequested;
    public event Action? CameraRequested;
    public event Action<bool>? CameraToggleRequested;
    /// <summary>
    /// Starts true and changes only through SetCameraState, which the owner calls after
    /// ToggleCamera's request.
    /// </summary>
    public bool CameraEnabled { get; private set; } = true;
    readonly Button powerOff = new() { Text = "Отключить питание цели", AutoSize = true };
    readonly Button powerOn = new() { Text = "Включить питание цели", AutoSize = true };
    readonly CheckBox enemyAlert = new() { Text = "Сирена при обнаружении врага", AutoSize = true, ForeColor = Color.White };
    readonly CheckBox voiceAlert = new() { Text = "Голосовые уведомления", AutoSize = true, ForeColor = Color.White };
    readonly NumericUpDown sirenDuck = new() { Minimum = 0, Maximum = 100, Increment = 5, Value = 70, Width = 60 };
    readonly VoiceAlertState voiceState = new();
    readonly CombatVoiceState combatVoice = new();
    readonly IncomingMissileAlert incomingMissile = new();
    readonly EnemySiren siren = new();
    /// <summary>
    /// Replaced as a whole object by SaveEnemyFilters whenever one of the three filter checkboxes
    /// changes; every filtering path in this class reads this field.
    /// </summary>
    EnemyContactFilters enemyFilters = EnemyContactFilters.Load();
    readonly CheckBox filterEnergy = new() { Text = "Есть энергия", AutoSize = true, ForeColor = Color.White };
    readonly CheckBox filterWeapons = new() { Text = "Есть оружие", AutoSize = true, ForeColor = Color.White };
    readonly CheckBox filterCharacter = new() { Text = "Есть персонаж", AutoSize = true, ForeColor = Color.White };
    readonly Button quickLaunchKey = new() { Text = "Быстрый пуск: Num1", AutoSize = true };
    /// <summary>
    /// Requests the opposite of the current camera state without changing it; the owner is expected
    /// to answer through SetCameraState.
    /// </summary>
    public void ToggleCamera() => CameraToggleRequested?.Invoke(!CameraEnabled);

    /// <summary>Отражает состояние, объявленное горячей клавишей радара.</summary>
    public void SetCameraState(bool enabled)
    {
        // Returning early on an unchanged value keeps repeated hotkey reports from raising
        // AutomationChanged again.
        if (CameraEnabled == enabled) return;
        CameraEnabled = enabled;
        AutomationChanged?.Invoke();
    }

    public event Action<bool>? TargetPowerRequested;
    public event Action? BlueprintExportRequested;
    /// <summary>
    /// Speech passes through the same live-alert and voice-checkbox gate as every other
    /// announcement here.
    /// </summary>
    internal void AnnounceFleetAction(string kind)
    {
        if (liveAlerts && voiceAlert.Checked)
            siren.SpeakFleetAction(kind);
    }

    public event Action<bool>? EnemyPresenceChanged;
    public bool EnemyPresent { get; private set; }

    /// <summary>
    /// Raises EnemyPresenceChanged only on a transition, although RefreshContacts calls this on
    /// every refresh.
    /// </summary>
    void SetEnemyPresence(bool present)
    {
        if (EnemyPresent == present) return;
        EnemyPresent = present;
        EnemyPresenceChanged?.Invoke(present);
    }

    /// <summary>Звук и диалоговые окна допускаются только при реальном сохранении и игре.</summary>
    public void EnableLiveAlerts() => liveAlerts = true;

    /// <summary>Объявляет только новые пуски последнего свежего состояния игры.</summary>
    public void AnnounceLaunch()
    {
        // Can be called from outside after disposal, so it bails out before touching the siren.
        if (IsDisposed) return;
        if (!liveAlerts || !voiceAlert.Checked || !fresh || snapshot is null) return;
        // Recomputes age at call time. For example, a snapshot stamped 4 s ago stays silent even
        // if fresh was still true when it arrived.
        if (Math.Abs((DateTime.UtcNow - snapshot.Utc).TotalSeconds) < 3) siren.SpeakLaunch();
    }
    public void SetQuickLaunchLabel(string label) => quickLaunchKey.Text = "Быстрый пуск: " + label;
    public bool CenterDepartureOnCarrier => centerDeparture.Checked;
    /// <summary>
    /// SelectedIndex is -1 when nothing is selected; Math.Max maps that to the first enum value
    /// instead of an undefined one. The same holds for the next two properties.
    /// </summary>
    public DepartureDirection DepartureDirection =>
        (DepartureDirection)Math.Max(0, departureDirection.SelectedIndex);
    public FlightMode FlightMode => (FlightMode)Math.Max(0, flightMode.SelectedIndex);
    public TargetAimMode AimMode => (TargetAimMode)Math.Max(0, aimMode.SelectedIndex);
    public bool AutoTargetEnabled => autoTarget.Checked;
    public bool AutomaticLaunchEnabled => automaticLaunch;
    public decimal LaunchDistance => launchDistance.Value;
    public void ToggleAutoTarget() => autoTarget.Checked = !autoTarget.Checked;
    /// <summary>
    /// Sends the negated confirmed state plus the current interval and distance; automaticLaunch
    /// itself changes only in SetAutoLaunchState.
    /// </summary>
    public void ToggleAutoLaunch() =>
        AutoLaunchRequested?.Invoke(!automaticLaunch, (double)launchInterval.Value, (double)launchDistance.Value);
    /// <summary>
    /// NumericUpDown throws when Value leaves its Minimum–Maximum range, so outside values are
    /// clamped to 10–10,000,000 first.
    /// </summary>
    public void SetLaunchDistance(decimal value) => launchDistance.Value = Math.Clamp(value, launchDistance.Minimum, launchDistance.Maximum);
    /// <summary>
    /// Starts true. The pinned checkbox sets it and raises PinChanged, including when saved
    /// preferences restore it in the constructor.
    /// </summary>
    public bool Pinned { get; private set; } = true;
    readonly CheckBox autoTarget = new() { Text = "Автовыбор цели", AutoSize = true, ForeColor = Color.White };
    readonly ComboBox targetMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 175 };
    readonly ComboBox aimMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 175 };
    readonly ComboBox departureDirection = new() { DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 175, AccessibleDescription = "Сторона относительно Remote Control торпеды" };
    readonly CheckBox centerDeparture = new()
    { Text = "Центрировать по кораблю", AutoSize = true, ForeColor = Color.White };
    readonly ComboBox flightMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 175 };
    readonly Button autoLaunch = new() { Text = "Автозапуск торпед: ВЫКЛ", AutoSize = true };
    /// <summary>
    /// Range 0.5–3600 s in steps of 0.5; these values go to AutoLaunchRequested as doubles.
    /// </summary>
    readonly NumericUpDown launchInterval = new() { Minimum = 0.5M, Maximum = 3600, DecimalPlaces = 1, Increment = .5M, Value = 10, Width = 75 };
    readonly NumericUpDown launchDistance = new() { Minimum = 10, Maximum = 10_000_000, Increment = 100, Value = 3000, Width = 90 };
    readonly Label autoStatus = new() { AutoSize = true, ForeColor = Color.Gold, MaximumSize = new(660, 0) };
    readonly Button startGame = new() { Text = "Запустить игру", AutoSize = true };
    readonly Button restartGame = new() { Text = "Перезапустить игру", AutoSize = true };
    readonly Label gameStatus = new() { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Color.LightSteelBlue };

    readonly RadarCanvas canvas = new() { Dock = DockStyle.Fill };
    readonly BufferedListView contacts = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
        MultiSelect = false, HideSelection = false };
    readonly NumericUpDown radius = new() { Minimum = 100, Maximum = 10_000_000, Increment = 500, Value = 5000, Width = 100 };

    readonly TextBox search = new() { Width = 130, PlaceholderText = "Поиск грида" };
    readonly Label status = new() { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Color.Gainsboro,
        Text = "Ожидание игрового мира" };
    readonly Label selection = new() { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Color.Gold,
        Text = "Щёлкните по метке или строке, чтобы выбрать цель" };
    /// <summary>
    /// Ids of listed grids that pass RadarHudRules.HasEquipment, rebuilt on every fresh refresh and
    /// emptied when data goes stale.
    /// </summary>
    long[] hudContacts = Array.Empty<long>();

    public RadarControls()
    {
        // Loaded and clamped before the radius ValueChanged handler is attached, so restoring it
        // neither saves nor refreshes.
        radius.Value = Math.Clamp(RadarViewSettings.Load().Radius, radius.Minimum, radius.Maximum);
        DoubleBuffered = true;
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(17, 24, 32);
        Font = new Font("Segoe UI", 9F);
        // Eight rows from top to bottom: options, target settings and launch controls sized to
        // content; two 44 px rows for status and selection; the contact list taking the remaining
        // height; two 60 px rows for the legend and game status.
        var root = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new(10) };
        root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Absolute, 44)); root.RowStyles.Add(new(SizeType.Absolute, 44)); root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 60)); root.RowStyles.Add(new(SizeType.Absolute, 60)); Controls.Add(root);

        var options = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        var pinned = new CheckBox { Text = "Радар поверх всех окон", Checked = true, AutoSize = true, ForeColor = Color.White };
        // Attached before the automation preferences load below, so a saved value of false raises
        // PinChanged during construction.
        pinned.CheckedChanged += (_, _) => { Pinned = pinned.Checked; PinChanged?.Invoke(Pinned); };
        options.Controls.AddRange(new Control[] { pinned, new Label { Text = "Радиус, м", AutoSize = true, ForeColor = Color.White, Margin = new(10, 6, 3, 3) }, radius, search });
        startGame.Click += (_, _) => GameRequested?.Invoke(false);
        restartGame.Click += (_, _) => GameRequested?.Invoke(true);
        // Shared flat styling. UseVisualStyleBackColor is turned off so the custom BackColor
        // shows.
        foreach (var button in new[] { startGame, restartGame, autoLaunch, autoIntercept, quickLaunchKey, powerOff, powerOn })
        {
            button.FlatStyle = FlatStyle.Flat; button.BackColor = Color.FromArgb(43, 60, 76);
            button.ForeColor = Color.White; button.UseVisualStyleBackColor = false;
        }
        var camera = new Button { Text = "Камера ↗", AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(43, 60, 76) };
        camera.Click += (_, _) => CameraRequested?.Invoke();
        options.Controls.AddRange(new Control[] { startGame, restartGame, quickLaunchKey, camera });
        var buildTimes = new Button { Text = "Время постройки торпед", AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(43, 60, 76) };
        // The dialog is modal, owned by the containing form, and disposed when it closes.
        buildTimes.Click += (_, _) => { using var form = new TorpedoBuildTimesForm(); form.ShowDialog(FindForm()); };
        options.Controls.Add(buildTimes);
        // Any read failure leaves SalvoEnabled false.
        try { SalvoEnabled = Files.Read<SalvoPreferences>("salvo-preferences").Enabled; } catch { }
        // Set before the handler is attached, so loading neither writes the file nor raises
        // AutomationChanged.
        salvoSetting.Checked = SalvoEnabled;
        salvoSetting.CheckedChanged += (_, _) =>
        {
            SalvoEnabled = salvoSetting.Checked;
            // Unlike the other settings, this write is not gated by liveAlerts. Only IO and access
            // errors are caught, and they are shown in the game status line.
            try { Files.Write("salvo-preferences", new SalvoPreferences { Enabled = SalvoEnabled }); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { gameStatus.Text = "Не удалось сохранить режим залпа: " + exception.Message; }
            AutomationChanged?.Invoke();
        };
        options.Controls.Add(salvoSetting);
        // Checkbox and ducking values are assigned before SaveAlertPreferences is attached, so
        // loading them does not write them back.
        var alert = RadarAlertPreferences.Load(); enemyAlert.Checked = alert.Enabled; voiceAlert.Checked = alert.VoiceEnabled;
        // The stored percent is clamped to the control's 0–100 range before assignment, because an
        // out-of-range Value would throw.
        sirenDuck.Value = Math.Clamp(alert.DuckPercent, 0, 100); siren.SetDucking((int)sirenDuck.Value);
        options.Controls.AddRange(new Control[] { enemyAlert, voiceAlert });
        var duck = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        duck.Controls.AddRange(new Control[] { new Label { Text = "Приглушение сирены во время речи, %", ForeColor = Color.White, AutoSize = true, Margin = new(3, 6, 3, 3) }, sirenDuck });
        options.Controls.Add(duck);
        options.Controls.Add(autoIntercept); autoIntercept.Click += (_, _) => ToggleAutoIntercept();
        // Brings button text, colour and canvas flag to the off state without speech;
        // AutomationChanged fires only if the state actually changed.
        SetAutoInterceptState(false, announce: false);
        // Shared by both alert checkboxes and the ducking field. The file write needs live mode,
        // but cancelling voice and re-applying ducking always happen. The closing refresh makes
        // the siren follow the enemy-alert checkbox at once.
        void SaveAlertPreferences(object? _, EventArgs args)
        {
            if (liveAlerts)
                try
                {
                    Files.Write("radar-alert", new RadarAlertPreferences
                    {
                        Enabled = enemyAlert.Checked,
                        VoiceEnabled = voiceAlert.Checked,
                        DuckPercent = (int)sirenDuck.Value
                    });
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                { gameStatus.Text = "Не удалось сохранить уведомления: " + exception.Message; }
            if (!voiceAlert.Checked) siren.CancelVoice();
            siren.SetDucking((int)sirenDuck.Value); RefreshContacts();
        }
        enemyAlert.CheckedChanged += SaveAlertPreferences;
        voiceAlert.CheckedChanged += SaveAlertPreferences;
        sirenDuck.ValueChanged += SaveAlertPreferences;
        quickLaunchKey.Click += (_, _) => QuickLaunchSettingsRequested?.Invoke();

        var targetLayout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2 };
        targetLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        targetLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Index 1 ("most dangerous") makes RefreshContacts and SuggestedTargetId pass true to
        // Targeting.Choose; index 0 passes false.
        targetMode.Items.AddRange(new object[] { "Ближайшая цель", "Опаснейшая" }); targetMode.SelectedIndex = 0;
        targetLayout.Controls.Add(autoTarget, 0, 0); targetLayout.Controls.Add(targetMode, 1, 0);
        targetLayout.RowCount = 7;
        // Seven rows: auto-target, aim, flight mode, departure, centring, power buttons and enemy
        // filters.
        for (var row = 0; row < 7; row++) targetLayout.RowStyles.Add(new(SizeType.AutoSize));
        // The item order must match TargetAimMode, because the index is cast straight to the enum
        // in AimMode.
        aimMode.Items.AddRange(new object[] { "Корпус (центр)", "Оружие", "Персонаж", "Энергия" });
        var savedAimMode = TargetAimMode.Hull;
        try { savedAimMode = Files.Read<AimPreferences>("aim-mode").Mode; } catch { }
        // Enum.IsDefined rejects a number stored in the file with no matching member; such values
        // fall back to the first item.
        aimMode.SelectedIndex = Enum.IsDefined(savedAimMode) ? (int)savedAimMode : 0;
        targetLayout.Controls.Add(new Label { Text = "Целиться в", AutoSize = true, ForeColor = Color.White,
            Margin = new(3, 6, 3, 3) }, 0, 1); targetLayout.Controls.Add(aimMode, 1, 1);
        // Only writes in live mode, so preview runs and the initial index assignment above leave
        // the file untouched.
        aimMode.SelectedIndexChanged += (_, _) => { if (!liveAlerts) return;
            try { Files.Write("aim-mode", new AimPreferences { Mode = AimMode }); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { gameStatus.Text = "Не удалось сохранить режим прицеливания: " + exception.Message; }};
        flightMode.Items.AddRange(new object[] { "Прямой перехват", "Спираль" });
        var savedFlightMode = FlightMode.Direct;
        try { savedFlightMode = Files.Read<FlightPreferences>("flight-mode").Mode; } catch { }
        // Same guard as aim mode: an undefined stored value falls back to index 0.
        flightMode.SelectedIndex = Enum.IsDefined(savedFlightMode) ? (int)savedFlightMode : 0;
        targetLayout.Controls.Add(new Label { Text = "Режим полёта", AutoSize = true, ForeColor = Color.White,
            Margin = new(3, 6, 3, 3) }, 0, 2);
        targetLayout.Controls.Add(flightMode, 1, 2);
        flightMode.SelectedIndexChanged += (_, _) =>
        {
            if (!liveAlerts) return;
            try { Files.Write("flight-mode", new FlightPreferences { Mode = FlightMode }); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { gameStatus.Text = "Не удалось сохранить режим полёта: " + exception.Message; }
        };
        // Writes direction and centring together, so either control's change saves both; in
        // preview mode it does nothing.
        void SaveDeparture(object? sender, EventArgs e)
        {
            if (!liveAlerts) return;
            try { Files.Write("launch-departure", new DeparturePreferences
            { Direction = DepartureDirection, CenterOnCarrier = CenterDepartureOnCarrier }); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { gameStatus.Text = exception.Message; }
        }
        // Six items whose order must match DepartureDirection. VerifyEnemyFilters checks that
        // every enum value round-trips through this index.
        departureDirection.Items.AddRange(new object[] { "Вперёд", "Назад", "Влево", "Вправо",
            "Вверх", "Вниз" });
        var departure = new DeparturePreferences();
        try { departure = Files.Read<DeparturePreferences>("launch-departure"); } catch { }
        departureDirection.SelectedIndex = Enum.IsDefined(departure.Direction) ? (int)departure.Direction : 0;
        // Both values are restored before SaveDeparture is attached, so loading does not write
        // them back.
        centerDeparture.Checked = departure.CenterOnCarrier;
        targetLayout.Controls.Add(new Label { Text = "Отлёт 1,5 с", AutoSize = true, ForeColor = Color.White,
            Margin = new(3, 6, 3, 3) }, 0, 3); targetLayout.Controls.Add(departureDirection, 1, 3);
        targetLayout.Controls.Add(centerDeparture, 0, 4); targetLayout.SetColumnSpan(centerDeparture, 2);
        departureDirection.SelectedIndexChanged += SaveDeparture;
        centerDeparture.CheckedChanged += SaveDeparture;
        var powerButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = Padding.Empty };
        powerButtons.Controls.AddRange(new Control[] { powerOff, powerOn });
        var blueprints = new Button { Text = "В чертежи", AutoSize = true, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(43, 60, 76), ForeColor = Color.White };
        blueprints.Click += (_, _) => BlueprintExportRequested?.Invoke();
        powerButtons.Controls.Add(blueprints);
        targetLayout.Controls.Add(powerButtons, 0, 5); targetLayout.SetColumnSpan(powerButtons, 2);
        powerOff.Click += (_, _) => TargetPowerRequested?.Invoke(false);
        powerOn.Click += (_, _) => TargetPowerRequested?.Invoke(true);
        // Rebuilds the filter object from all three boxes, so one box changing never leaves a
        // stale flag. Resetting the incoming-missile alert makes the next refresh judge threats
        // under the new filters. Refreshing drops any manual enemy target the filters now hide.
        void SaveEnemyFilters(object? _, EventArgs e)
        {
            enemyFilters = new EnemyContactFilters { Energy = filterEnergy.Checked,
                Weapons = filterWeapons.Checked, Character = filterCharacter.Checked };
            try { if (liveAlerts) Files.Write("radar-enemy-filters", enemyFilters); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { gameStatus.Text = exception.Message; }
            incomingMissile.Reset();
            RefreshContacts();
        }
        var filters = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
            WrapContents = true, Margin = Padding.Empty };
        filters.Controls.Add(new Label { Text = "Враги:", AutoSize = true, ForeColor = Color.LightSteelBlue,
            Margin = new(3, 3, 8, 3) });
        filters.Controls.AddRange(new Control[] { filterEnergy, filterWeapons, filterCharacter });
        targetLayout.Controls.Add(filters, 0, 6); targetLayout.SetColumnSpan(filters, 2);
        // Restored before the handlers are attached, so neither a write nor a refresh happens
        // during construction.
        filterEnergy.Checked = enemyFilters.Energy;
        filterWeapons.Checked = enemyFilters.Weapons;
        filterCharacter.Checked = enemyFilters.Character;
        filterEnergy.CheckedChanged += SaveEnemyFilters;
        filterWeapons.CheckedChanged += SaveEnemyFilters;
        filterCharacter.CheckedChanged += SaveEnemyFilters;
        var launch = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        var stop = new Button { Text = "СТОП все", AutoSize = true, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(95, 35, 35), ForeColor = Color.White };
        stop.Click += (_, _) => StopRequested?.Invoke();
        launch.Controls.AddRange(new Control[] { autoLaunch, new Label { Text = "Интервал, с", AutoSize = true,
            ForeColor = Color.White, Margin = new(8, 6, 3, 3) }, launchInterval,
            new Label { Text = "Дистанция пуска, м", AutoSize = true,
            ForeColor = Color.White, Margin = new(8, 6, 3, 3) }, launchDistance, stop, autoStatus });
        autoLaunch.Click += (_, _) => ToggleAutoLaunch();
        // Interval and distance changes re-send the request only while automatic launch is
        // confirmed on, so the owner can restart with new values. Distance also raises
        // AutomationChanged in every state.
        launchInterval.ValueChanged += (_, _) => { if (automaticLaunch) AutoLaunchRequested?.Invoke(
            true, (double)launchInterval.Value, (double)launchDistance.Value); };
        launchDistance.ValueChanged += (_, _) => { if (automaticLaunch) AutoLaunchRequested?.Invoke(
            true, (double)launchInterval.Value, (double)launchDistance.Value); AutomationChanged?.Invoke(); };
        // Speaks the new auto-target state when allowed, then refreshes so selection switches
        // between automatic and manual at once.
        autoTarget.CheckedChanged += (_, _) =>
        {
            if (liveAlerts && voiceAlert.Checked) siren.SpeakAutoTarget(autoTarget.Checked);
            RefreshContacts(); AutomationChanged?.Invoke();
        };
        targetMode.SelectedIndexChanged += (_, _) => RefreshContacts();
        root.Controls.Add(options, 0, 0); root.Controls.Add(targetLayout, 0, 1);
        root.Controls.Add(launch, 0, 2); root.Controls.Add(status, 0, 3);
        root.Controls.Add(selection, 0, 4);
        root.Controls.Add(contacts, 0, 5);
        root.Controls.Add(new Label { Dock = DockStyle.Fill, ForeColor = Color.Silver,
            Text = "Красный — враг · бирюзовый — свой / союзный · серый — нейтральный / без владельца\nАвтовыбор: сначала враги с пилотом в радиусе, затем выбранный режим. «Опаснейшая» — больше блоков." }, 0, 6);
        root.Controls.Add(gameStatus, 0, 7);

        contacts.Columns.Add("Грид", 240);
        contacts.Columns.Add("Дальность", 85);
        contacts.Columns.Add("Высота", 70);
        contacts.Columns.Add("Владелец", 130);
        contacts.Columns.Add("Блоков", 80);
        // The five proportions add up to 1.0. For example, a 600 px client with a 17 px scroll bar
        // leaves 579 px, giving the name column 220 px. Widths never fall below the 200 px floor.
        contacts.Resize += (_, _) =>
        {
            var width = Math.Max(200, contacts.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            double[] proportions = { .38, .16, .12, .21, .13 };
            for (var i = 0; i < contacts.Columns.Count; i++) contacts.Columns[i].Width = (int)(width * proportions[i]);
        };
        contacts.BackColor = Color.FromArgb(25, 34, 44);
        contacts.ForeColor = Color.White;
        // Radius changes save the view, when live, and refresh the contacts.
        radius.ValueChanged += (_, _) => { SaveRadius(); RefreshContacts(); };
        search.TextChanged += (_, _) => RefreshContacts();
        contacts.ItemSelectionChanged += (_, args) =>
        {
            // Selection events fired during RefreshContacts, and deselection events, are ignored;
            // only a real user pick goes through Choose's checks.
            if (!updating && args.IsSelected && args.Item.Tag is GridInfo grid) Choose(grid.Id);
        };
        // These assignments fire the handlers attached earlier (PinChanged, refresh,
        // AutomationChanged) but not the save handler, which is attached after them. Values are
        // clamped so a bad file cannot throw.
        var automationPreferences = new RadarAutomationPreferences();
        try { automationPreferences = Files.Read<RadarAutomationPreferences>("radar-automation"); } catch { }
        pinned.Checked = automationPreferences.Pinned;
        autoTarget.Checked = automationPreferences.AutoTarget;
        targetMode.SelectedIndex = Math.Clamp(automationPreferences.TargetPriority, 0, 1);
        launchInterval.Value = Math.Clamp(automationPreferences.IntervalSeconds, launchInterval.Minimum, launchInterval.Maximum);
        launchDistance.Value = Math.Clamp(automationPreferences.LaunchDistance, launchDistance.Minimum, launchDistance.Maximum);
        // Save failures are dropped silently here, unlike the other preference writes, which
        // report to the game status line.
        void SaveAutomationPreferences(object? sender, EventArgs e)
        {
            if (liveAlerts) try
            {
                Files.Write("radar-automation", new RadarAutomationPreferences
                {
                    Pinned = pinned.Checked,
                    AutoTarget = autoTarget.Checked,
                    TargetPriority = targetMode.SelectedIndex,
                    IntervalSeconds = launchInterval.Value,
                    LaunchDistance = launchDistance.Value
                });
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        pinned.CheckedChanged += SaveAutomationPreferences;
        autoTarget.CheckedChanged += SaveAutomationPreferences;
        targetMode.SelectedIndexChanged += SaveAutomationPreferences;
        launchInterval.ValueChanged += SaveAutomationPreferences;
        launchDistance.ValueChanged += SaveAutomationPreferences;
        // Canvas clicks take the same path as list clicks, so both face the same freshness and
        // filter checks.
        canvas.ContactClicked += Choose;
        // The sign is inverted: a positive zoom shrinks the radius (zooming in) and a negative one
        // enlarges it.
        canvas.ZoomRequested += direction => AdjustRadius(-direction);
    }

    /// <summary>
    /// Multiplies by 1.333333 when direction is positive and by 0.75 otherwise, zero included. From
    /// 5000, that gives 6666.665 or 3750, clamped to 100–10,000,000.
    /// </summary>
    public void AdjustRadius(int direction) => radius.Value = Math.Clamp(
        radius.Value * (direction > 0 ? 1.333333M : .75M), radius.Minimum, radius.Maximum);

    /// <summary>Идентификаторы грида на свежем радаре с модулями обнаружения.</summary>
    public List<long> HudContactIds
    {
        get
        {
            // Checks age again at call time and requires radar telemetry, so a snapshot that ages
            // past 3 s yields an empty list even while fresh is still true.
            if (!fresh || snapshot is null || !snapshot.HasRadarTelemetry ||
                Math.Abs((DateTime.UtcNow - snapshot.Utc).TotalSeconds) >= 3) return new();
            // Returns a new list each call, so callers cannot change the stored array.
            return hudContacts.ToList();
        }
    }

    /// <summary>
    /// Ignores fresh and applies its own map check rather than the range check RefreshContacts
    /// uses. It returns 0 without telemetry or without a candidate. An empty search string matches
    /// every name.
    /// </summary>
    public long SuggestedTargetId() => snapshot?.HasRadarTelemetry == true
        ? Targeting.Choose(snapshot.Grids.Where(g => !MainForm.IsWheel(g) &&
            RadarVisibility.IsOnMap(snapshot, g, (double)radius.Value, enemyFilters) &&
            g.Name.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)),
            targetMode.SelectedIndex == 1, excludedGrid, enemyFilters)?.Id ?? 0 : 0;

    public void SetGameState(bool busy, string message)
    {
        if (IsDisposed) return;
        // Disables both game buttons while the owner reports a start or restart in progress.
        startGame.Enabled = restartGame.Enabled = !busy;
        gameStatus.Text = message;
    }

    /// <summary>
    /// Called by the owner after AutoLaunchRequested to confirm the result. The message is always
    /// shown, but speech and AutomationChanged happen only on a real change.
    /// </summary>
    public void SetAutoLaunchState(bool enabled, string message)
    {
        if (IsDisposed) return;
        var changed = automaticLaunch != enabled;
        automaticLaunch = enabled;
        autoLaunch.Text = enabled ? "Автозапуск торпед: ВКЛ" : "Автозапуск торпед: ВЫКЛ";
        autoLaunch.BackColor = enabled ? Color.FromArgb(130, 45, 35) : Color.FromArgb(43, 60, 76);
        autoStatus.Text = message;
        if (changed && liveAlerts && voiceAlert.Checked) siren.SpeakAutoLaunch(enabled);
        if (changed) AutomationChanged?.Invoke();
    }

    /// <summary>
    /// Saves the ids before refreshing, so the selection the owner passes in wins unless automatic
    /// selection or a filter changes it. An empty Session or World, or a timestamp 3 s or more away
    /// from now, makes the data stale and clears the panel.
    /// </summary>
    public void UpdateSnapshot(Snapshot value, long selectedId, long excludedId = 0)
    {
        snapshot = value; selected = selectedId; excludedGrid = excludedId;
        fresh = value.Session.Length > 0 && value.World.Length > 0 &&
                Math.Abs((DateTime.UtcNow - value.Utc).TotalSeconds) < 3;
        RefreshContacts();
    }

    /// <summary>
    /// Keeps the last snapshot but treats it as stale, so the refresh clears the list, canvas,
    /// siren and HUD ids.
    /// </summary>
    public void MarkStale()
    {
        fresh = false;
        RefreshContacts();
    }

    void SaveRadius()
    {
        // Saved only in live mode, and errors are swallowed; a lost radius falls back to the
        // loaded or default value next time.
        if (!liveAlerts) return;
        try
        {
            Files.Write("radar-view", new RadarViewSettings { Radius = radius.Value });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Saves the radius while the controls are still alive, before base disposal tears them
        // down.
        if (disposing) SaveRadius();
        if (disposing) siren.Dispose();
        // The canvas is not among the children this constructor adds, so base disposal would not
        // reach it; the IsDisposed check avoids disposing it twice if its host already did.
        if (disposing && !canvas.IsDisposed) canvas.Dispose();
        base.Dispose(disposing);
    }

    void Choose(long id)
    {
        // Rejects clicks on stale data, unknown ids, or grids the current filters hide. On success
        // it only raises TargetChosen; selected changes when the owner's next UpdateSnapshot
        // passes the id back.
        if (!fresh || snapshot is null ||
            !snapshot.Grids.Any(g => g.Id == id && enemyFilters.Allows(g))) return;
        TargetChosen?.Invoke(id);
    }

    /// <summary>Offline проверка фильтров целей без слета МП и без звука.</summary>
    internal void VerifyEnemyFilters()
    {
        var centerSetting = centerDeparture.Checked;
        foreach (var center in new[] { false, true })
        {
            centerDeparture.Checked = center;
            if (CenterDepartureOnCarrier != center) throw new Exception("Carrier reference toggle mismatch");
        }
        centerDeparture.Checked = centerSetting;
        var departureSetting = departureDirection.SelectedIndex;
        foreach (DepartureDirection direction in Enum.GetValues(typeof(DepartureDirection)))
        {
            departureDirection.SelectedIndex = (int)direction;
            if (DepartureDirection != direction) throw new Exception("Departure selector mismatch");
        }
        departureDirection.SelectedIndex = departureSetting;
        // Refuses to run once alerts are live, so the test never writes preference files or makes
        // sound.
        if (liveAlerts) throw new InvalidOperationException("Test requires silent preview mode");
        // 500 m keeps the test grids at 100–107 m in range and the 600 m one out of range.
        radius.Value = 500; autoTarget.Checked = false;
        filterEnergy.Checked = filterWeapons.Checked = filterCharacter.Checked = false;
        var shot = new Snapshot { Session = "filter-test", World = "Filter test", HasRadarTelemetry = true,
            RightX = 1, ForwardZ = -1 };
        // Bits 1, 2 and 4 of i set power, weapons and pilot, so the eight grids cover every
        // combination; for example, i = 5 has power and a pilot but no weapons.
        for (var i = 0; i < 8; i++) shot.Grids.Add(new()
        { Id = 1000 + i, Name = "Enemy " + i, IsEnemy = true, HasPower = (i & 1) != 0,
          HasWeapons = (i & 2) != 0, HasPilot = (i & 4) != 0, X = 100 + i, Distance = 100 + i });
        long chosen = -1; TargetChosen += id => chosen = id;
        // For each of the eight filter combinations, the list must hold exactly the allowed grids.
        // With auto-target on, the chosen id must be allowed and must equal SuggestedTargetId.
        for (var mask = 0; mask < 8; mask++)
        {
            filterEnergy.Checked = (mask & 1) != 0; filterWeapons.Checked = (mask & 2) != 0;
            filterCharacter.Checked = (mask & 4) != 0;
            UpdateSnapshot(shot, 0, 0);
            var expected = shot.Grids.Count(enemyFilters.Allows);
            if (contacts.Items.Count != expected) throw new Exception("Enemy list filter mismatch");
            autoTarget.Checked = true; RefreshContacts();
            if (selected == 0 || !enemyFilters.Allows(shot.Grids.Single(g => g.Id == selected)) ||
                SuggestedTargetId() != selected) throw new Exception("Automatic selection bypassed enemy filter");
            autoTarget.Checked = false;
        }
        filterEnergy.Checked = filterWeapons.Checked = filterCharacter.Checked = false;
        // Grid 1000 has no flags. Turning on the energy filter hides it, so the refresh with
        // auto-target off must clear selected and raise TargetChosen(0).
        UpdateSnapshot(shot, 1000, 0); chosen = -1; filterEnergy.Checked = true;
        if (selected != 0 || chosen != 0 || contacts.Items.Cast<ListViewItem>()
            .Any(i => (i.Tag as GridInfo)?.Id == 1000)) throw new Exception("Hidden enemy lock was retained");
        // A stale click on the hidden grid must be rejected by Choose, leaving chosen at -1.
        chosen = -1; Choose(1000);
        if (chosen != -1) throw new Exception("Hidden enemy accepted by stale click");
        filterEnergy.Checked = filterWeapons.Checked = filterCharacter.Checked = false;
        shot.Grids = new()
        {
            new() { Id = 2001, Name = "Enemy", IsEnemy = true, HasPower = true, HasWeapons = true, X = 100, Distance = 100 },
            new() { Id = 2002, Name = "Ally", Ownership = "Союзный", HasPower = true, HasWeapons = true, X = 200, Distance = 200 },
            new() { Id = 2003, Name = "Unpowered", IsEnemy = true, HasPower = false, HasWeapons = true, X = 100, Distance = 100 },
            new() { Id = 2004, Name = "Unarmed", IsEnemy = true, HasPower = true, HasWeapons = false, X = 100, Distance = 100 },
            new() { Id = 2005, Name = "Far", IsEnemy = true, HasPower = true, HasWeapons = true, X = 600, Distance = 600 }
        };
        // The test expects the HUD to keep the enemy and the ally, drop 2003 and 2004 for missing
        // equipment, and drop 2005 for lying beyond 500 m.
        UpdateSnapshot(shot, 2001, 0);
        if (!HudContactIds.OrderBy(id => id).SequenceEqual(new long[] { 2001, 2002 }))
            throw new Exception("Game HUD does not match equipped radar contacts");
        // The enemy has no pilot, so the character filter hides it, while the ally is expected to
        // stay.
        filterCharacter.Checked = true;
        if (!HudContactIds.SequenceEqual(new long[] { 2002 }))
            throw new Exception("Game HUD ignores enemy radar filters");
        // The TextChanged handler refreshes, so the HUD list follows the search at once.
        search.Text = "missing";
        if (HudContactIds.Count != 0) throw new Exception("Game HUD ignores radar search");
        search.Text = "";
        // The snapshot is backdated but not re-pushed, so only HudContactIds' own age check can
        // empty the result.
        shot.Utc = DateTime.UtcNow.AddSeconds(-5);
        if (HudContactIds.Count != 0) throw new Exception("Stale HUD IDs remain eligible for lease");
    }

    /// <summary>
    /// The single place that turns snapshot plus control state into list rows, HUD ids, alerts,
    /// selection and canvas data. It runs on every snapshot and on nearly every control change.
    /// </summary>
    void RefreshContacts()
    {
        if (IsDisposed) return;
        // Stale or missing data resets the siren, voice, threat and combat state and clears the
        // list and canvas, so nothing is announced or targeted from old positions.
        if (!fresh || snapshot is null)
        {
            hudContacts = Array.Empty<long>();
            siren.SetActive(false); siren.CancelVoice();
            voiceState.Reset(); incomingMissile.Reset(); combatVoice.Reset(); SetEnemyPresence(false);
            status.Text = "Нет свежих данных — выбор цели отключён";
            canvas.SetData(null, Array.Empty<GridInfo>(), Array.Empty<PlayerInfo>(), (double)radius.Value, 0);
            contacts.Items.Clear(); selection.Text = "Ожидание связи с игрой"; return;
        }
        // With telemetry, range comes from RadarVisibility; without it, the raw Distance is
        // compared to the radius. Sorting by distance sets both list order and the candidates
        // passed to automatic targeting.
        var grids = snapshot.Grids.Where(g => !MainForm.IsWheel(g) && enemyFilters.Allows(g) &&
            (snapshot.HasRadarTelemetry ? RadarVisibility.IsWithinRange(snapshot, g, (double)radius.Value) : g.Distance <= (double)radius.Value) &&
            g.Name.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(g => g.Distance).ToArray();
        // Distinct guards against the same id appearing twice in the snapshot.
        hudContacts = grids.Where(RadarHudRules.HasEquipment).Select(g => g.Id).Distinct().ToArray();
        var observers = (snapshot.Players ?? new List<PlayerInfo>()).Where(
            p => RadarVisibility.IsPlayerOnMap(snapshot, p, (double)radius.Value)).ToArray();
        // Counts only enemies the map check accepts; this count drives presence, the siren and the
        // status text.
        var visibleEnemies = grids.Count(g => RadarVisibility.IsEnemyOnMap(snapshot,
            g, (double)radius.Value, enemyFilters));
        SetEnemyPresence(visibleEnemies > 0);
        siren.SetActive(liveAlerts && enemyAlert.Checked && visibleEnemies > 0);
        // In manual mode only an enemy target that the filters now hide is dropped; a missing,
        // friendly or neutral selection is kept.
        if (!autoTarget.Checked)
        {
            var current = snapshot.Grids.FirstOrDefault(g => g.Id == selected);
            if (current?.IsEnemy == true && !enemyFilters.Allows(current))
            {
                selected = 0; TargetChosen?.Invoke(0);
            }
        }
        if (autoTarget.Checked)
        {
            // Without radar telemetry automatic selection yields nothing, which clears the target.
            var automatic = snapshot.HasRadarTelemetry
                ? Targeting.Choose(grids, targetMode.SelectedIndex == 1, excludedGrid, enemyFilters) : null;
            var next = automatic?.Id ?? 0;
            // Raises TargetChosen only on a change, so steady refreshes don't re-send the same
            // target.
            if (next != selected) { selected = next; TargetChosen?.Invoke(next); }
        }
        // Voice lines mention the lock only when the selected grid is actually drawn on the map;
        // otherwise 0 is reported.
        var spokenSelected = grids.Any(g => g.Id == selected &&
            RadarVisibility.IsOnMap(snapshot, g, (double)radius.Value, enemyFilters)) ? selected : 0;
        var alert = voiceState.Update(snapshot.Session,
            grids.Where(g => RadarVisibility.IsEnemyOnMap(snapshot, g,
                (double)radius.Value, enemyFilters)).Select(g => g.Id), spokenSelected);
        // The threat check sees every filter-allowed grid, not just the search- and range-limited
        // list, with the radius passed separately.
        var missileChanged = incomingMissile.Update(snapshot.WithGrids(
            snapshot.Grids.Where(enemyFilters.Allows)), (double)radius.Value);
        var combat = combatVoice.Update(snapshot, (double)radius.Value);
        // All three updates above still run in silent mode, so their state stays current when
        // voice is turned on later.
        if (liveAlerts && voiceAlert.Checked)
        {
            if (missileChanged) siren.SpeakIncomingMissile();
            siren.Speak(alert.Enemy, alert.Lock);
            siren.SpeakCombat(combat.Caption, combat.Phrase);
        }
        var state = snapshot.HasRadarTelemetry
            ? $"{snapshot.World} · контактов: {grids.Length} · игроков: {observers.Length} · карта относительно персонажа · позиции обновляются раз в 2 с"
            : $"{snapshot.World} · контактов: {grids.Length} · пока доступен список; для карты обновите плагин и перезапустите игру";
        // A non-empty siren error replaces the enemy count in the status line.
        if (enemyAlert.Checked)
            state += siren.Error.Length > 0 ? " · Ошибка звука: " + siren.Error : $" · врагов на карте: {visibleEnemies}";
        status.Text = state;
        var selectedGrid = snapshot.Grids.FirstOrDefault(g => g.Id == selected);
        var selectedText = selectedGrid != null
            ? $"Цель следующего запуска: {selectedGrid.Name} · {selectedGrid.Distance:N0} м · блоков: {selectedGrid.BlockCount}" +
              (selectedGrid.HasPilot ? " · пилот на борту" : "")
            : autoTarget.Checked ? "Подходящих вражеских целей в радиусе нет" : "Щёлкните по метке или строке, чтобы выбрать цель";
        if (selectedGrid?.PowerSources > 0) selectedText += $" · питание: {selectedGrid.EnabledPowerSources}/{selectedGrid.PowerSources}";
        selection.Text = selectedText;

        // The top row index is kept so the scroll position survives the rebuild.
        var topIndex = contacts.TopItem?.Index ?? 0;
        updating = true;
        contacts.BeginUpdate();
        try
        {
            // Rows whose grid has left the filtered set, or which carry no grid, are removed
            // first, which makes the dictionary cast below always succeed.
            var present = grids.Select(g => g.Id).ToHashSet();
            foreach (var item in contacts.Items.Cast<ListViewItem>().Where(
                i => i.Tag is not GridInfo g || !present.Contains(g.Id)).ToArray())
                contacts.Items.Remove(item);
            var byId = contacts.Items.Cast<ListViewItem>()
                .ToDictionary(i => ((GridInfo)i.Tag!).Id);
            for (var i = 0; i < grids.Length; i++)
            {
                var grid = grids[i];
                byId.TryGetValue(grid.Id, out var item);
                if (item is null)
                {
                    item = new ListViewItem(new[] { "", "", "", "", "" });
                    // New rows are inserted at position i, so after the loop row order matches
                    // grids exactly.
                    contacts.Items.Insert(i, item);
                }
                else if (item.Index != i) { contacts.Items.Remove(item); contacts.Items.Insert(i, item); }

                item.Tag = grid;
                var values = new[]
                {
                    grid.Name + (grid.HasPilot ? " · пилот" : ""),
                    $"{grid.Distance:N0} м",
                    snapshot.HasRadarTelemetry ? $"{RadarMath.Project(snapshot, grid).Vertical:+0;-0;0} м" : "—",
                    grid.Ownership,
                    grid.BlockCount > 0 ? $"{grid.BlockCount:N0}" : "—"
                };
                // Only changed cells are rewritten, which limits repainting on the two-second
                // update cycle.
                for (var s = 0; s < values.Length; s++)
                    if (item.SubItems[s].Text != values[s]) item.SubItems[s].Text = values[s];
                var color = RadarCanvas.ContactColor(grid);
                if (item.ForeColor != color) item.ForeColor = color;
                // Selection is set while updating is true, so this does not loop back through
                // Choose.
                if (item.Selected != (grid.Id == selected)) item.Selected = grid.Id == selected;
            }
            // The saved top index is clamped to the last row when the list has shrunk.
            if (contacts.Items.Count > 0) contacts.TopItem = contacts.Items[Math.Min(topIndex, contacts.Items.Count - 1)];
        }
        finally { contacts.EndUpdate(); updating = false; }
        // The canvas gets the same filtered, distance-sorted grids as the list, so map and list
        // always agree.
        canvas.SetData(snapshot, grids, observers, (double)radius.Value, selected);
    }

}
