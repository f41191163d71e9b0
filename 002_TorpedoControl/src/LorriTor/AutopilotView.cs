/*
 * Builds the autopilot panel: a launch bar, a left column with the ship picker, mode tiles and
 * per-mode targets, and a right tab strip with settings, telemetry and help. Render is called with
 * each game Snapshot. It refreshes every list, enables controls only when data is fresh and the
 * game side reports support, and tracks acknowledgement of the last command. User actions build an
 * AutopilotCommand; Send stamps the backend and aim mode on it and writes it to
 * Files.AutopilotPath, or keeps it in testCommand in test mode. Saved choices come in through the
 * Configure methods, which detach their save callbacks while setting values.
 */
using System.Drawing;
using System.Windows.Forms;
using TorpedoControl;

namespace LorriTor;

/// <summary>
/// Mode tile indices 0 to 10 mean, in order: asteroid, tour, landing, mining, sun, coordinates,
/// return to base, welding, formation, group jump and own-ship weapons. Every visibility rule and
/// launch branch below keys off these numbers.
/// </summary>
sealed class AutopilotView : UserControl
{
    readonly ComboBox remoteController = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 650, DropDownWidth = 1000 };
    readonly Label remoteHelp = new() { AutoSize = true, MaximumSize = new(650, 0) };
    /// <summary>
    /// The saved ship choice and the world it was made in. RenderRemotes restores the choice only
    /// while the current world matches, so it never carries into another world.
    /// remoteSelectionSession holds the session in which SelectShip was last sent.
    /// </summary>
    long rememberedRemote;
    string rememberedRemoteWorld = "", remoteSelectionSession = "";
    /// <summary>
    /// Set while RenderRemotes rebuilds the combo, so that the SelectedIndexChanged events it
    /// causes are not treated as user picks.
    /// </summary>
    bool renderingRemotes;
    Action<string, long>? saveRemote;
    readonly ModeTiles mode = new();
    readonly ComboBox asteroidSort = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 276 };
    readonly ComboBox weldProjector = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 600, DropDownWidth = 950, Visible = false };
    readonly Label weldingHelp = new() { Text = "Выберите проектор с чертежом. Нужен начальный блок, связанный с проектором. При нехватке компонентов сварщик вернётся к сохранённой базе, загрузится и продолжит. Если на базе нет нужного — будет ждать. Сохраните стыковку перед вылетом. СТОП отключает управление и сварщики.", AutoSize = true, Visible = false, MaximumSize = new(650, 0) };
    readonly AsteroidTiles asteroid = new(false);
    readonly AsteroidTiles route = new(true);
    readonly TextBox gps = new() { Width = 650, PlaceholderText = "GPS:Место посадки:X:Y:Z:" };
    readonly TextBox coordinateInput = new() { Width = 650, PlaceholderText = "GPS:Точка:X:Y:Z: или X; Y; Z" };
    readonly Label coordinateHelp = new() { AutoSize = true, MaximumSize = new(850, 0), Text = "Вставьте GPS или три координаты через точку с запятой: 1000; -200; 350. Точка задаёт положение кабины; остановка в пределах 1,5 м. Для посадки используйте отдельный режим." };
    readonly SavedLandingView savedLanding;
    readonly SavedLandingView savedCoordinates;
    readonly Label baseHelp = new() { AutoSize = true, MaximumSize = new(850, 0), Text = "Возврат с автоматической стыковкой. Один раз пристыкуйтесь к стационарной базе вручную и нажмите «Запомнить базу». База сохраняется на диске для этого корабля и кабины. Перед вылетом отстыкуйтесь вручную." };
    readonly NumericUpDown miningDistance = new() { Minimum = 10, Maximum = 5000, Value = 500, Width = 90 };
    readonly NumericUpDown miningSpeed = new() { Minimum = 0.1M, Maximum = 100000, Value = 0.3M, DecimalPlaces = 1, Increment = 0.1M, Width = 80 };
    readonly NumericUpDown miningReturnSpeed = new() { Minimum = 0.1M, Maximum = 30, Value = 0.3M, DecimalPlaces = 1, Increment = 0.1M, Width = 90 };
    readonly CheckBox uncoveredMining = new() { Text = "Не перекрытые зоны", AutoSize = true };
    readonly RadioButton wholeAsteroid = new() { Text = "Бурить весь астероид", AutoSize = true };
    readonly RadioButton veinsOnly = new() { Text = "Бурить только жилы", AutoSize = true, Checked = true };
    Action<bool>? saveMiningTarget;
    /// <summary>
    /// The filter passed to the most recent Render. StartFlight sends it as the mining ore filter.
    /// </summary>
    string navigationOreFilter = "";
    readonly FlowLayoutPanel miningOptions = new() { AutoSize = true, WrapContents = false };
    readonly Label miningHelp = new() { AutoSize = true, MaximumSize = new(850, 0), Text = "Несколько проходов с возвратом по тоннелю и точной проверкой остатка. В режиме жил учитывается фильтр руды, в режиме астероида — вся порода. По умолчанию требуется полное перекрытие сечения бурами; галочка «Не перекрытые зоны» снимает эту проверку. При 95% груза — возврат. В режиме жил длина прохода выбирается автоматически. Минимальная длина задаётся для разбора всего астероида. Из стыковки с сохранённой базой корабль отсоединится и выйдет автоматически; шасси нужно освободить заранее." };
    readonly Label flightHelp = new() { AutoSize = true, MaximumSize = new(850, 0), Text = "Корабль обходит загруженные препятствия и останавливается с отступом от астероида." };
    readonly Label sunHelp = new() { AutoSize = true, MaximumSize = new(850, 0), Text = "Однократный разворот: нос к Солнцу, крен — по оси его движения. Солнце будет перемещаться по горизонтали кабины. Перед запуском остановите корабль и освободите место для вращения." };
    readonly CheckBox autoDock = new() { Text = "После бурения вернуться и пристыковаться к базе", AutoSize = true };
    readonly Button rememberDock = new() { Text = "Запомнить базу (в стыковке)", AutoSize = true };
    readonly ComboBox dockConnector = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 270, DropDownWidth = 600 };
    /// <summary>
    /// Ship grid id mapped to the locally chosen connector id. This takes precedence over the
    /// connector the game reports as saved.
    /// </summary>
    readonly Dictionary<long, long> connectorChoices = [];
    Action<long, long>? saveConnectorChoice;
    bool renderingConnectors;
    /// <summary>
    /// The grid whose connectors the combo currently lists, so that a user pick is stored under
    /// that ship. It stays 0 until the first rebuild.
    /// </summary>
    long connectorGrid;
    readonly Label dockInfo = new() { AutoSize = true, MaximumSize = new(850, 0) };
    readonly FlowLayoutPanel dockOptions = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    /// <summary>
    /// Id of a RecordDock command still waiting for confirmation; empty when there is none.
    /// </summary>
    string pendingDockSave = "";
    readonly NumericUpDown speed = new() { Minimum = 1, Maximum = 100000, Value = 100, Width = 90 };
    readonly NumericUpDown minimumBattery = new() { Minimum = 0, Maximum = 100, Value = 15, Width = 90 };
    readonly NumericUpDown minimumHydrogen = new() { Minimum = 0, Maximum = 100, Value = 85, Width = 90 };
    Action<double, double>? saveResourceSettings;
    Action<bool, bool>? saveMiningPreferences;
    readonly NumericUpDown clearance = new() { Minimum = 50, Maximum = 5000, Value = 200, Width = 90 };
    readonly CheckBox fastTravel = new() { Text = "Быстрый полёт и спуск: расчёт разгона и торможения", AutoSize = true, Checked = true };
    readonly CheckBox atmospheric = new() { Text = "Автовключение атмосферных двигателей при появлении тяги", Checked = true, AutoSize = true };
    readonly Label status = new() { AutoSize = true, MaximumSize = new(850, 0) };
    readonly Label telemetry = new() { AutoSize = true };
    readonly Label targetLabel = new() { Text = "Астероид", AutoSize = true };
    readonly Button start = new() { Text = "Запустить", AutoSize = true };

    /// <summary>
    /// Returns 0 for the leading "auto" item, which has no id, and for an empty combo. Commands
    /// treat 0 as "current ship or character".
    /// </summary>
    long SelectedRemoteId => (remoteController.SelectedItem as RemoteControllerInfo)?.Id ?? 0;

    /// <summary>
    /// When test is true, every file write is kept off, saved places go to unique temp files, and
    /// Send stores commands in testCommand instead of writing them.
    /// </summary>
    public AutopilotView(bool test)
    {
        this.test = test;
        Dock = DockStyle.Fill;
        AutoScroll = false;
        BackColor = Color.FromArgb(25, 35, 49);
        ForeColor = Color.Gainsboro;
        // Two rows: a fixed 48 px launch bar, and the body taking the remaining height.
        var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new(12) };
        outer.ColumnStyles.Add(new(SizeType.Percent, 100));
        outer.RowStyles.Add(new(SizeType.Absolute, 48)); outer.RowStyles.Add(new(SizeType.Percent, 100));
        Controls.Add(outer);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        bar.Controls.Add(new Label { Text = "АВТОПИЛОТ", AutoSize = true, Font = new("Segoe UI", 14, FontStyle.Bold), Margin = new(0, 5, 24, 0) });
        start.Text = "ЗАПУСК"; start.AutoSize = false; start.Size = new(112, 34);
        start.BackColor = Color.FromArgb(31, 91, 130); start.ForeColor = Color.White; start.FlatStyle = FlatStyle.Flat;
        bar.Controls.Add(start);
        var stop = new Button { Text = "СТОП", Size = new(112, 34), BackColor = Color.FromArgb(125, 42, 48), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        // Stop sends a bare command. Send still stamps the backend on it, and Stop is the one mode
        // allowed through even when the game lacks programmable-block support.
        stop.Click += (_, _) => Send(new() { Mode = AutopilotMode.Stop });
        start.Click += (_, _) => StartFlight();
        bar.Controls.Add(stop);
        flightBackend.Items.AddRange(["Программный блок", "Плагин"]); flightBackend.SelectedIndex = 1;
        // Uses the user's saved backend file if it exists, otherwise the factory default. Any read
        // error is swallowed and leaves the plugin selected.
        if (!test) try { flightBackend.SelectedIndex = (File.Exists(Path.Combine(Files.Folder, "flight-backend.xml")) ? Files.Read<FlightBackendPreferences>(Path.Combine(Files.Folder, "flight-backend.xml")) : FactoryDefaults.Read<FlightBackendPreferences>("flight-backend")).Backend == FlightBackend.ProgrammableBlock ? 0 : 1; } catch { }
        bar.Controls.Add(flightBackend);
        // Each change is written at once outside test mode. A write error is shown in the status
        // line instead of being thrown.
        flightBackend.SelectedIndexChanged += (_, _) => { if (!test) try { Files.Write(Path.Combine(Files.Folder, "flight-backend.xml"), new FlightBackendPreferences { Backend = flightBackend.SelectedIndex == 0 ? FlightBackend.ProgrammableBlock : FlightBackend.Plugin }); } catch (Exception ex) { status.Text = ex.Message; } };
        outer.Controls.Add(bar, 0, 0);
        // The left column fills the width; the tabs on the right keep a fixed 340 px.
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        body.ColumnStyles.Add(new(SizeType.Percent, 100));
        body.ColumnStyles.Add(new(SizeType.Absolute, 340));
        body.RowStyles.Add(new(SizeType.Percent, 100));
        outer.Controls.Add(body, 0, 1);

        var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        left.ColumnStyles.Add(new(SizeType.Percent, 100));
        // The scrolling control stack sits above the status label, which has a fixed 86 px strip.
        left.RowStyles.Add(new(SizeType.Percent, 100)); left.RowStyles.Add(new(SizeType.Absolute, 86));
        body.Controls.Add(left, 0, 0);
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(0, 0, 8, 0), Margin = Padding.Empty };
        left.Controls.Add(stack, 0, 0);
        status.Dock = DockStyle.Fill; status.AutoSize = false; status.Padding = new(4, 8, 4, 0); status.MaximumSize = Size.Empty;
        left.Controls.Add(status, 0, 1);
        var shipPickerLabel = new Label { Text = "Корабль / удалённое управление", AutoSize = true };
        stack.Controls.Add(shipPickerLabel);
        stack.Controls.Add(remoteController); stack.Controls.Add(remoteHelp);
        // A user pick, ignored before the first Snapshot and during rebuilds, is remembered
        // together with the current world, saved, and sent at once as a SelectShip command.
        remoteController.SelectedIndexChanged += (_, _) => { if (!renderingRemotes && latest != null) { rememberedRemote = SelectedRemoteId; rememberedRemoteWorld = latest.World; saveRemote?.Invoke(rememberedRemoteWorld, rememberedRemote); SelectRemote(); } };
        var modeAndTarget = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Height = 280 };
        modeAndTarget.ColumnStyles.Add(new(SizeType.Percent, 50));
        modeAndTarget.ColumnStyles.Add(new(SizeType.Percent, 50));
        modeAndTarget.RowStyles.Add(new(SizeType.Percent, 100));
        var targets = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Margin = new(8, 8, 0, 0) };
        mode.Dock = DockStyle.Top;
        var modeScroller = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        modeScroller.Controls.Add(mode);
        // The two section buttons are nested under the mode tiles and are only shown from index 9
        // on. Clicking one sets the mode index, which runs the mode handler.
        modeScroller.Controls.Add(shipSections);
        shipSections.Controls.AddRange([shipWeaponSection, shipJumpSection]);
        shipWeaponSection.Click += (_, _) => mode.SelectedIndex = 10;
        shipJumpSection.Click += (_, _) => mode.SelectedIndex = 9;
        modeAndTarget.Controls.Add(modeScroller, 0, 0);
        modeAndTarget.Controls.Add(targets, 1, 0);
        stack.Controls.Add(modeAndTarget);
        targets.Controls.Add(targetLabel);
        asteroidSort.Items.AddRange(["По расстоянию: ближние сначала", "По объёму ресурсов: больше сначала", "По названию астероида: А–Я", "По названию руды: А–Я"]);
        asteroidSort.SelectedIndex = 0;
        // The test relies on this sort order: 0 is distance, 1 is resource volume with the largest
        // first, 2 is asteroid name, and 3 is ore name.
        asteroidSort.SelectedIndexChanged += (_, _) => asteroid.SetSortOrder(asteroidSort.SelectedIndex);
        targets.Controls.Add(asteroidSort); targets.Controls.Add(asteroid); targets.Controls.Add(route);
        targets.Controls.Add(gps); targets.Controls.Add(coordinateInput); targets.Controls.Add(weldProjector); targets.Controls.Add(weldingHelp);
        // The saved-place list gets the current world through a callback, so it reads an empty
        // string before the first Snapshot.
        savedLanding = new(gps, () => latest?.World ?? "", test ? Path.Combine(Path.GetTempPath(), $"LorriTor-landing-test-{Guid.NewGuid()}.xml") : Path.Combine(Files.Folder, "landing-places.xml"));
        targets.Controls.Add(savedLanding);
        savedCoordinates = new(coordinateInput, () => latest?.World ?? "", test ? Path.Combine(Path.GetTempPath(), $"LorriTor-coordinate-test-{Guid.NewGuid()}.xml") : Path.Combine(Files.Folder, "coordinate-places.xml"), true);
        targets.Controls.Add(savedCoordinates);

        var tabs = new TabControl { Dock = DockStyle.Fill, Margin = new(8, 0, 0, 0) };
        body.Controls.Add(tabs, 1, 0);
        // Adds a tab page holding a top-down scrolling panel. Every layout pass refits the panel's
        // children to its width minus 8 px, but never below 100 px.
        FlowLayoutPanel Tab(string title)
        {
            var page = new TabPage(title) { BackColor = BackColor, ForeColor = ForeColor, Padding = new(8) };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            panel.Layout += (_, _) => FitControls(panel, Math.Max(100, panel.ClientSize.Width - 8));
            page.Controls.Add(panel);
            tabs.TabPages.Add(page);
            return panel;
        }
        var settingsTab = Tab("Настройки"); var telemetryTab = Tab("Состояние"); var helpTab = Tab("Справка");
        var options = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        options.Controls.Add(new Label { Text = "Макс. скорость, м/с", AutoSize = true }); options.Controls.Add(speed);
        options.Controls.Add(new Label { Text = "Отступ от астероида, м", AutoSize = true }); options.Controls.Add(clearance);
        options.Controls.Add(new Label { Text = "Минимальный заряд батарей, %", AutoSize = true }); options.Controls.Add(minimumBattery);
        options.Controls.Add(new Label { Text = "Минимальный запас водорода, %", AutoSize = true }); options.Controls.Add(minimumHydrogen);
        // Both thresholds are saved together whenever either one changes.
        // ConfigureResourceSettings nulls the callback while it loads values, so loading does not
        // save them back.
        minimumBattery.ValueChanged += (_, _) => saveResourceSettings?.Invoke((double)minimumBattery.Value, (double)minimumHydrogen.Value);
        minimumHydrogen.ValueChanged += (_, _) => saveResourceSettings?.Invoke((double)minimumBattery.Value, (double)minimumHydrogen.Value);
        miningOptions.FlowDirection = FlowDirection.TopDown;
        var miningModes = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        miningModes.Controls.Add(wholeAsteroid); miningModes.Controls.Add(veinsOnly);
        miningOptions.Controls.Add(miningModes);
        // The minimum pass length only applies to whole-asteroid mining, so it is disabled while
        // vein mode is checked. The choice is saved on every change.
        veinsOnly.CheckedChanged += (_, _) => { miningDistance.Enabled = !veinsOnly.Checked; saveMiningTarget?.Invoke(veinsOnly.Checked); };
        miningOptions.Controls.Add(new Label { Text = "Жилы выбираются по фильтру руды. При пустом фильтре — все типы руды.", AutoSize = true, MaximumSize = new(290, 0), ForeColor = Color.Silver });
        miningDistance.Enabled = !veinsOnly.Checked;
        miningOptions.Controls.Add(new Label { Text = "Мин. проход (весь астероид), м", AutoSize = true }); miningOptions.Controls.Add(miningDistance);
        miningOptions.Controls.Add(new Label { Text = "Подача, м/с", AutoSize = true }); miningOptions.Controls.Add(miningSpeed);
        miningOptions.Controls.Add(new Label { Text = "Скорость возврата из тоннеля, м/с", AutoSize = true }); miningOptions.Controls.Add(miningReturnSpeed);
        // The uncovered-zones box and the after-mining dock box are saved as a pair by both
        // handlers, so either change stores the current state of both.
        miningOptions.Controls.Add(uncoveredMining); uncoveredMining.CheckedChanged += (_, _) => saveMiningPreferences?.Invoke(uncoveredMining.Checked, autoDock.Checked);
        autoDock.CheckedChanged += (_, _) => saveMiningPreferences?.Invoke(uncoveredMining.Checked, autoDock.Checked);
        miningOptions.Controls.Add(new Label { Text = "Разрешить неполное перекрытие сечения бурами. Проверка свободного прохода остаётся включена.", AutoSize = true, MaximumSize = new(290, 0), ForeColor = Color.Silver });
        dockOptions.Controls.Add(autoDock);
        dockOptions.Controls.Add(new Label { Text = "Коннектор корабля для стыковки", AutoSize = true });
        dockOptions.Controls.Add(dockConnector);
        dockConnector.SelectedIndexChanged += (_, _) => {
            // Skips rebuild-time events, lists not yet tied to a ship, and the placeholder entry
            // with Id 0. Because of that last case, picking the placeholder does not erase a
            // stored choice.
            if (renderingConnectors || connectorGrid == 0 || dockConnector.SelectedItem is not DockConnectorInfo selected || selected.Id == 0)
                return;
            connectorChoices[connectorGrid] = selected.Id;
            saveConnectorChoice?.Invoke(connectorGrid, selected.Id);
        };
        dockOptions.Controls.Add(rememberDock); dockOptions.Controls.Add(dockInfo);
        rememberDock.Click += (_, _) => SaveDock();
        settingsTab.Controls.Add(options); settingsTab.Controls.Add(fastTravel); settingsTab.Controls.Add(atmospheric); settingsTab.Controls.Add(miningOptions); settingsTab.Controls.Add(dockOptions);
        BuildFleetUi(targets, settingsTab);
        BuildShipControlUi(targets, settingsTab);
        // Caps the wrapping texts at 290 px, the width of the tab column. FitControls widens them
        // again once the tab panel lays out.
        foreach (Control c in new Control[] { fastTravel, atmospheric, autoDock, dockInfo, miningHelp, flightHelp, sunHelp, baseHelp, coordinateHelp }) c.MaximumSize = new(290, 0);
        // These checkboxes get a fixed 290×42 box with top-left alignment so that long text wraps
        // onto two lines. FitControls keeps the 42 px height when it changes the width.
        foreach (var checkbox in new CheckBox[] { fastTravel, atmospheric, autoDock })
        {
            checkbox.AutoSize = false;
            checkbox.Size = new(290, 42);
            checkbox.CheckAlign = ContentAlignment.TopLeft;
            checkbox.TextAlign = ContentAlignment.TopLeft;
        }
        telemetryTab.Controls.Add(telemetry); telemetry.MaximumSize = new(290, 0);
        helpTab.Controls.Add(new Label { Text = "Сядьте в кабину. Для перелётов нужны двигатели по всем осям и гироскопы. Remote Control не требуется. Посадка: GPS на поверхности; подлёт из космоса автоматический.", AutoSize = true, MaximumSize = new(290, 0) });
        helpTab.Controls.Add(miningHelp); helpTab.Controls.Add(flightHelp); helpTab.Controls.Add(sunHelp); helpTab.Controls.Add(baseHelp); helpTab.Controls.Add(coordinateHelp);
        // Recomputes widths after the stack resizes or the mode changes. From index 8 on, the mode
        // column is fixed at 240 px and the target column takes the rest. Other modes split the
        // two columns 50/50 by percentage.
        void Layout()
        {
            int width = Math.Max(320, stack.ClientSize.Width - 28);
            bool fleetMode = mode.SelectedIndex >= 8;
            modeAndTarget.ColumnStyles[0].SizeType = fleetMode ? SizeType.Absolute : SizeType.Percent;
            modeAndTarget.ColumnStyles[0].Width = fleetMode ? 240 : 50;
            modeAndTarget.ColumnStyles[1].Width = fleetMode ? 100 : 50;
            modeAndTarget.Width = width;
            // The height is at least the mode tiles plus 20 px; otherwise it is the stack height
            // minus 100 px.
            modeAndTarget.Height = Math.Max(mode.Height + 20, stack.ClientSize.Height - 100);
            modeAndTarget.PerformLayout();
            int listWidth = Math.Max(140, targets.ClientSize.Width - 24);
            asteroid.Width = listWidth;
            route.Width = listWidth;
            asteroidSort.Width = listWidth;
            remoteController.Width = Math.Min(650, width);
            remoteHelp.MaximumSize = new(width, 0);
            targetLabel.MaximumSize = new(listWidth, 0);
            weldProjector.Width = listWidth;
            weldingHelp.MaximumSize = new(listWidth, 0);
            fleetShips.Width = listWidth;
            // Example: a target column 500 px tall gives 424, which is clamped to 320. Anything
            // under 176 px gives the 100 px floor.
            int listHeight = Math.Clamp(targets.ClientSize.Height - 76, 100, 320);
            asteroid.SetViewportHeight(listHeight); route.SetViewportHeight(listHeight);
            gps.Width = coordinateInput.Width = Math.Min(650, listWidth);
            savedLanding.FitWidth(listWidth); savedCoordinates.FitWidth(listWidth);
        }
        stack.SizeChanged += (_, _) => Layout();
        Layout();
        // Applies the per-mode visibility rules in a fixed order. The welding, fleet and
        // ship-control overrides come after the general assignments, so they win over them.
        mode.SelectedIndexChanged += (_, _) =>
        {
            weldProjector.Visible = weldingHelp.Visible = mode.SelectedIndex == 7;
            // The asteroid list and its sort box serve both flying to an asteroid (0) and mining
            // it (3).
            asteroidSort.Visible = asteroid.Visible = mode.SelectedIndex is 0 or 3;
            route.Visible = mode.SelectedIndex == 1; gps.Visible = mode.SelectedIndex == 2; savedLanding.Visible = mode.SelectedIndex == 2;
            // The options block is hidden for sun (4) and group jump (9). options.Controls[2] is
            // the standoff caption; it is hidden together with the standoff box from index 8 on.
            options.Visible = mode.SelectedIndex != 4 && mode.SelectedIndex != 9; options.Controls[2].Visible = clearance.Visible = mode.SelectedIndex < 8; fastTravel.Visible = atmospheric.Visible = mode.SelectedIndex != 4;
            targetLabel.Visible = mode.SelectedIndex != 4; sunHelp.Visible = mode.SelectedIndex == 4; flightHelp.Visible = mode.SelectedIndex != 4;
            coordinateInput.Visible = coordinateHelp.Visible = savedCoordinates.Visible = mode.SelectedIndex == 5;
            baseHelp.Visible = mode.SelectedIndex == 6; if (mode.SelectedIndex == 6) { targetLabel.Visible = false; flightHelp.Visible = false; }
            dockOptions.Visible = mode.SelectedIndex == 3 || mode.SelectedIndex == 6; autoDock.Visible = mode.SelectedIndex == 3;
            flightHelp.Text = mode.SelectedIndex == 5 ? "Полёт к точке с обходом загруженных препятствий и торможением перед прибытием." : "Корабль обходит загруженные препятствия и останавливается с отступом от астероида.";
            // Standoff can be edited only for asteroid (0) and tour (1). Mining still shows the
            // box, but disabled.
            clearance.Enabled = mode.SelectedIndex < 2; miningOptions.Visible = miningHelp.Visible = mode.SelectedIndex == 3;
            targetLabel.Text = mode.SelectedIndex == 5 ? "Координаты назначения" : mode.SelectedIndex == 2 ? "GPS посадки" : mode.SelectedIndex == 1 ? "Отметьте астероиды для обхода" : "Астероид";
            // Welding reuses the dock options to choose the base connector, but hides the
            // after-mining checkbox.
            if (mode.SelectedIndex == 7) { targetLabel.Text = "Проектор"; flightHelp.Visible = false; fastTravel.Visible = false; dockOptions.Visible = true; autoDock.Visible = false; }
            shipSections.Visible = mode.SelectedIndex >= 9;
            shipWeaponSection.BackColor = mode.SelectedIndex == 10 ? Color.FromArgb(31, 91, 130) : Color.FromArgb(36, 49, 66);
            shipJumpSection.BackColor = mode.SelectedIndex == 9 ? Color.FromArgb(31, 91, 130) : Color.FromArgb(36, 49, 66);
            // FleetVisibility runs after the rules above and then re-renders the fleet. The
            // ship-control block after it hides the remaining flight controls for index 10.
            FleetVisibility();
            bool shipControl = mode.SelectedIndex == 10;
            shipPickerLabel.Visible = remoteController.Visible = remoteHelp.Visible = !shipControl;
            shipControlPanel.Visible = shipControlHelp.Visible = shipControl;
            if (shipControl) { options.Visible = fastTravel.Visible = atmospheric.Visible = targetLabel.Visible = flightHelp.Visible = false; }
            // Re-renders ship control at once so that the start button reflects index 10 without
            // waiting for the next Snapshot.
            if (latest != null) RenderShipControl(latest.Autopilot, fleetStale);
            Layout();
        };
        // Opens on formation with start disabled. The first Render decides whether launching is
        // possible.
        mode.SelectedIndex = 8; start.Enabled = false;
    }

    /// <summary>
    /// The last Snapshot passed to Render. Until it is set, most actions return early.
    /// </summary>
    Snapshot? latest;
    readonly bool test;
    readonly Button targetDrone = new() { Text = "Взять цель-мишень", Size = new(180, 34), FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(43, 60, 76), Enabled = false };
    readonly ComboBox flightBackend = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 185, Margin = new(8, 4, 0, 0) };
    /// <summary>
    /// testCommand holds the last command in test mode. pendingId and pendingAt track the last sent
    /// command until its Id comes back as CommandId.
    /// </summary>
    AutopilotCommand? testCommand; string pendingId = ""; DateTime pendingAt;
    /// <summary>
    /// Given distinct grid ids of the chosen ships. The fleet test checks that an export does not
    /// send a flight command.
    /// </summary>
    internal Action<long[]>? BlueprintExportRequested;
    /// <summary>
    /// Returns the current radar target id, or 0 when none is chosen. A missing delegate also
    /// yields 0.
    /// </summary>
    internal Func<long>? AttackTarget;
    internal Func<int>? AttackAimMode;
    /// <summary>
    /// Starts true, so bulk selection, blueprint export and the bulk attack toggle are refused
    /// until the first fresh Render.
    /// </summary>
    bool fleetStale = true;
    internal Action<string>? FleetAnnouncement;
    readonly FleetVoiceState fleetVoice = new();
    /// <summary>
    /// The earliest time the fleet attack target file may be written again.
    /// </summary>
    DateTime fleetTargetSentAt;
    /// <summary>
    /// Id of the last bulk attack command. Together with pendingId, it makes repeated presses
    /// within 3 s do nothing until the game acknowledges.
    /// </summary>
    string bulkAttackPending = "";
    /// <summary>
    /// Called before a bulk command is sent, with true when arming and false when cancelling, and
    /// the member remote ids.
    /// </summary>
    internal Action<bool, long[]>? AttackBatchSending;
    /// <summary>
    /// Never added to the layout. It keeps the order and check state of the followers, while the
    /// tiles in fleetTiles are what the user sees. Since no parent disposes it, the view's Disposed
    /// handler does.
    /// </summary>
    readonly CheckedListBox fleetShips = new() { CheckOnClick = true, Height = 125, Width = 650, BackColor = Color.FromArgb(25, 35, 49), ForeColor = Color.Gainsboro };
    readonly FlowLayoutPanel fleetTiles = new() { Height = 300, Width = 650, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    readonly Button fleetSelectAll = new() { Text = "Выбрать все", AutoSize = true }, fleetClearAll = new() { Text = "Снять все", AutoSize = true };
    readonly Button fleetBlueprints = new() { Text = "В чертежи", AutoSize = true };
    readonly Label fleetBlueprintStatus = new() { AutoSize = true, MaximumSize = new(620, 0), ForeColor = Color.LightSteelBlue, Visible = false };
    readonly FlowLayoutPanel fleetPanel = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false };
    readonly Label fleetHelp = new() { AutoSize = true, MaximumSize = new(290, 0), Visible = false };
    readonly Label jumpCoordinatesLabel = new() { Text = "Координаты общего прыжка", AutoSize = true, Visible = false };
    readonly FlowLayoutPanel fleetSettings = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false };
    readonly ComboBox fleetPattern = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    readonly NumericUpDown fleetGap = new() { Minimum = 10, Maximum = 2000, Value = 50, Width = 100 };
    /// <summary>
    /// Remote ids of the chosen followers, valid for fleetWorld only. Checks and tile outlines are
    /// applied only while fleetWorld equals the current Snapshot's world.
    /// </summary>
    HashSet<long> rememberedFleet = [];
    string fleetWorld = "";
    /// <summary>
    /// Receives the world, the sorted member ids, the pattern and the gap.
    /// </summary>
    Action<string, List<long>, FleetPattern, double>? saveFleet;
    /// <summary>
    /// An empty message hides the label. Its visibility and size change handlers then recompute the
    /// fleet list height.
    /// </summary>
    internal void SetBlueprintStatus(string message)
    {
        fleetBlueprintStatus.MaximumSize = new(Math.Max(240, fleetTiles.Width), 0);
        fleetBlueprintStatus.Text = message;
        fleetBlueprintStatus.Visible = message.Length > 0;
    }
    /// <summary>
    /// Arms or cancels attack for the whole visible fleet with one command, for example from the
    /// Num2 key.
    /// </summary>
    internal void ToggleAllAttacks()
    {
        // Math.Abs makes a snapshot dated more than 3 s in the future count as stale, just like
        // one more than 3 s old.
        if (latest == null || fleetStale || Math.Abs((DateTime.UtcNow - latest.Utc).TotalSeconds) >= 3)
        {
            status.Text = "Num2: нет свежих данных из игры.";
            return;
        }
        var state = latest.Autopilot;
        if (!state.AttackBatchSupported)
        {
            status.Text = "Для Num2 перезапустите игру с обновлённым плагином.";
            return;
        }
        // Debounce: while the last bulk command is still the unacknowledged pending one and under
        // 3 s old, further presses are ignored.
        if (pendingId == bulkAttackPending && bulkAttackPending.Length > 0 && (DateTime.UtcNow - pendingAt).TotalSeconds < 3) return;
        // Visible followers, minus the target drone's grid while it is active. The fleet test
        // expects the drone ship to be left out.
        var visible = fleetShips.Items.Cast<FleetShipInfo>()
            .Where(s => !state.TargetDroneActive || s.GridId != state.TargetDroneGridId)
            .Select(s => s.RemoteId).Distinct().ToArray();
        // With no visible ships, the toggle cancels if anything is attacking. The fleet test
        // expects it to cancel when every visible ship is already attacking, and to arm when only
        // some are.
        bool cancel = visible.Length == 0
            ? state.AttackingRemotes.Count > 0
            : FleetRules.AllAttackEnabled(visible, state.AttackingRemotes);
        // Cancelling targets whatever is attacking now, even ships no longer listed. Arming
        // targets the visible list.
        var members = cancel ? state.AttackingRemotes.Distinct().ToList() : visible.ToList();
        if (members.Count == 0)
        {
            status.Text = "Num2: нет доступных кораблей для переключения.";
            return;
        }
        // When cancelling, the target is 0. When arming, it is the radar target, or 0 if none,
        // which the test accepts. The attack standoff is fixed at 800 m regardless of the standoff
        // control.
        var command = new AutopilotCommand
        {
            Mode = AutopilotMode.Formation,
            Session = state.Session,
            RemoteControllerId = SelectedRemoteId,
            FleetMembers = members,
            FleetPattern = (FleetPattern)fleetPattern.SelectedIndex,
            FleetGap = (double)fleetGap.Value,
            AttackBatch = true,
            CancelAttack = cancel,
            AttackTargetId = cancel ? 0 : AttackTarget?.Invoke() ?? 0,
            StandOff = 800,
            Speed = (double)speed.Value,
            MinimumBatteryPercent = (double)minimumBattery.Value,
            MinimumHydrogenPercent = (double)minimumHydrogen.Value
        };
        bulkAttackPending = command.Id;
        AttackBatchSending?.Invoke(!cancel, members.ToArray());
        Send(command);
    }
    void BuildFleetUi(FlowLayoutPanel targets, FlowLayoutPanel settings)
    {
        var selectionBar = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(0) };
        selectionBar.Controls.AddRange([fleetSelectAll, fleetClearAll, fleetBlueprints]);
        fleetPanel.Controls.Add(selectionBar);
        fleetPanel.Controls.Add(fleetBlueprintStatus);
        // Exports the checked ships. If none are checked and autopilot is active, it falls back to
        // the ships currently attacking. With neither, it invokes the export with an empty array.
        fleetBlueprints.Click += (_, _) =>
        {
            if (latest == null || fleetStale)
                return;
            var selected = fleetShips.CheckedItems.Cast<FleetShipInfo>().ToArray();
            if (selected.Length == 0 && latest.Autopilot.Active)
                selected = fleetShips.Items.Cast<FleetShipInfo>().Where(s => latest.Autopilot.AttackingRemotes.Contains(s.RemoteId)).ToArray();
            BlueprintExportRequested?.Invoke(selected.Select(s => s.GridId).Distinct().ToArray());
        };
        fleetSelectAll.Click += (_, _) => SelectFleet(true);
        fleetClearAll.Click += (_, _) => SelectFleet(false);
        fleetPanel.Controls.Add(fleetTiles);
        targets.Controls.Add(fleetPanel);
        // Places the fleet tiles right under the target caption.
        targets.Controls.SetChildIndex(fleetPanel, targets.Controls.IndexOf(targetLabel) + 1);
        // fleetShips has no parent control, so it would not be disposed with the view otherwise.
        Disposed += (_, _) => fleetShips.Dispose();
        targets.Controls.Add(jumpCoordinatesLabel);
        // Inserts the jump caption at the index coordinateInput held, which puts it just before
        // the coordinate box.
        targets.Controls.SetChildIndex(jumpCoordinatesLabel, targets.Controls.IndexOf(coordinateInput));
        // ItemCheck fires before the check state changes. That is why the set is rebuilt from
        // CheckedItems and then corrected with e.NewValue.
        fleetShips.ItemCheck += (_, e) =>
        {
            if (renderingFleet) return;
            var members = fleetShips.CheckedItems.Cast<FleetShipInfo>().Select(s => s.RemoteId).ToHashSet();
            long member = ((FleetShipInfo)fleetShips.Items[e.Index]).RemoteId;
            if (e.NewValue == CheckState.Checked) members.Add(member); else members.Remove(member);
            rememberedFleet = members;
            SaveFleet(); RefreshFleetBorders();
            // Newly checked ships are written as a preparation list for the current session, but
            // only with data under 3 s old and outside test mode.
            if (e.NewValue == CheckState.Checked && !test && latest != null && DateTime.UtcNow - latest.Utc < TimeSpan.FromSeconds(3))
                try { Files.Write(Files.FleetPreparationPath, new FleetPreparation { Session = latest.Autopilot.Session, Remotes = members.ToList() }); }
                catch (Exception ex) { status.Text = "Подготовка скрипта: " + ex.Message; }
        };
        // The combo index is cast to FleetPattern, so these items must keep the enum's order.
        fleetPattern.Items.AddRange(["Клин", "Линия", "Колонна", "Кольцо"]); fleetPattern.SelectedIndex = 0;
        fleetSettings.Controls.Add(new Label { Text = "Форма боевого построения", AutoSize = true });
        fleetSettings.Controls.Add(fleetPattern);
        fleetSettings.Controls.Add(new Label { Text = "Запас между корпусами, м", AutoSize = true });
        fleetSettings.Controls.Add(fleetGap);
        fleetSettings.Controls.Add(new Label { Text = "Интервал автоматически увеличивается с учётом габаритов. Ведущий остаётся под вашим управлением; СТОП освобождает управление ведомыми.", AutoSize = true, MaximumSize = new(290, 0) });
        settings.Controls.Add(fleetSettings); settings.Controls.Add(fleetHelp);
        // Pattern and gap are saved on user change but not while ConfigureFleet or RenderFleet
        // sets them.
        fleetPattern.SelectedIndexChanged += (_, _) => { if (!renderingFleet) SaveFleet(); };
        fleetGap.ValueChanged += (_, _) => { if (!renderingFleet) SaveFleet(); };
        // Stretches every tile to the panel's client width minus 2 px, with at least 240 px.
        void UpdateTiles()
        {
            foreach (Control c in fleetTiles.Controls) c.Width = Math.Max(240, fleetTiles.ClientSize.Width - 2);
        }
        fleetTiles.ClientSizeChanged += (_, _) => UpdateTiles();
        void LayoutFleetList()
        {
            // Example: in formation mode, with a target column 600 px high, a 29 px selection bar
            // and no status label, the height is 600 − 40 − 29 = 531. Group jump subtracts 100 px
            // instead of 40 to leave room for the coordinate box.
            fleetTiles.Height = Math.Max(120, targets.ClientSize.Height - (mode.SelectedIndex == 9 ? 100 : 40) - selectionBar.Height - selectionBar.Margin.Vertical - (fleetBlueprintStatus.Visible ? fleetBlueprintStatus.Height + 6 : 0));
        }
        targets.SizeChanged += (_, _) => { fleetTiles.Width = Math.Max(260, targets.ClientSize.Width - 24); fleetBlueprintStatus.MaximumSize = new(fleetTiles.Width, 0); LayoutFleetList(); UpdateTiles(); };
        fleetBlueprintStatus.SizeChanged += (_, _) => LayoutFleetList();
        fleetBlueprintStatus.VisibleChanged += (_, _) => LayoutFleetList();
        // Another handler on the ship picker: a different leader changes which ship is left out of
        // the follower list.
        remoteController.SelectedIndexChanged += (_, _) => { if (!renderingRemotes && latest != null) RenderFleet(latest.Autopilot, false); };
    }
    /// <summary>
    /// Sets the values with renderingFleet true so that the change handlers do not save them back.
    /// The gap is clamped to the control's 10–2000 range, because NumericUpDown throws outside it,
    /// and an undefined pattern falls back to wedge.
    /// </summary>
    internal void ConfigureFleet(string world, IEnumerable<long> members, FleetPattern pattern, double gap, Action<string, List<long>, FleetPattern, double> save)
    { renderingFleet = true; fleetWorld = world; rememberedFleet = members?.ToHashSet() ?? []; fleetPattern.SelectedIndex = Enum.IsDefined(pattern) ? (int)pattern : 0; fleetGap.Value = (decimal)Math.Clamp(gap, 10, 2000); saveFleet = save; renderingFleet = false; }
    /// <summary>
    /// Tags the saved members with the current world. Save errors go to the status line instead of
    /// being thrown.
    /// </summary>
    void SaveFleet() { if (latest == null) return; fleetWorld = latest.World; try { saveFleet?.Invoke(fleetWorld, rememberedFleet.OrderBy(x => x).ToList(), (FleetPattern)fleetPattern.SelectedIndex, (double)fleetGap.Value); } catch (Exception e) { status.Text = "Не удалось сохранить группу: " + e.Message; } }
    /// <summary>
    /// Bulk select or clear. It is refused while a formation is active or data is stale, so that
    /// the members of a running group are not changed.
    /// </summary>
    void SelectFleet(bool selected)
    {
        if (latest == null || fleetStale || latest.Autopilot.Active || Math.Abs((DateTime.UtcNow - latest.Utc).TotalSeconds) >= 3) return;
        renderingFleet = true;
        // Checks each item with renderingFleet set, so that ItemCheck does not save once per ship.
        // The finally block clears the flag even if a check throws.
        try { for (int i = 0; i < fleetShips.Items.Count; i++) fleetShips.SetItemChecked(i, selected); }
        finally { renderingFleet = false; }
        rememberedFleet = fleetShips.CheckedItems.Cast<FleetShipInfo>().Select(s => s.RemoteId).ToHashSet();
        SaveFleet(); RefreshFleetBorders();
        // Only selecting all writes a preparation list, and only when at least one ship exists.
        if (selected && !test && rememberedFleet.Count > 0)
            try { Files.Write(Files.FleetPreparationPath, new FleetPreparation { Session = latest.Autopilot.Session, Remotes = rememberedFleet.ToList() }); }
            catch (Exception e) { status.Text = "Подготовка скрипта: " + e.Message; }
    }
    /// <summary>
    /// Refreshes the follower list, the tiles, their enabled states and the help text. It also
    /// forwards fleet announcements and the radar target to the game side.
    /// </summary>
    void RenderFleet(AutopilotStatus state, bool stale)
    {
        if (mode.SelectedIndex == 8) remoteHelp.Text = "Авто: текущий корабль, а вне кабины — персонаж. Плагин управляет выбранными ведомыми.";
        if (mode.SelectedIndex == 9) remoteHelp.Text = "Выберите главный корабль группы. Плагин переключает УУ и запускает прыжки по очереди.";
        var selected = remoteController.SelectedItem as RemoteControllerInfo;
        // Leader grid to hide from the follower list. A picked remote's grid comes first. With the
        // character leader supported: 0 when the character leads, so no ship is hidden; the
        // reported ship while active; otherwise the ship the player occupies. Older game sides
        // always use ShipGridId.
        long leaderGrid = selected?.GridId > 0 ? selected.GridId : state.FleetCharacterLeaderSupported ? (state.FleetCharacterLeader ? 0 : state.Active ? state.ShipGridId : state.CurrentControlledGridId) : state.ShipGridId;
        fleetStale = stale;
        // The announcement is forwarded only when it is non-empty and the view is not in test
        // mode. A stale snapshot is passed in as not fresh.
        string announcement = fleetVoice.Observe(state.Session, state.FleetActionId, state.FleetActionKind, !stale);
        if (announcement.Length > 0 && !test)
            FleetAnnouncement?.Invoke(announcement);
        // While drones wait for a target, the current target and aim mode are rewritten at most
        // every 400 ms.
        if (!test && !stale && state.FleetAttackWaitingSupported && DateTime.UtcNow >= fleetTargetSentAt)
        {
            fleetTargetSentAt = DateTime.UtcNow.AddMilliseconds(400);
            try { Files.Write(Files.FleetAttackTargetPath, new FleetAttackTarget { Session = state.Session, TargetId = AttackTarget?.Invoke() ?? 0, AimMode = AttackAimMode?.Invoke() ?? 0 }); }
            catch (Exception e) { status.Text = "Не удалось передать цель дронам: " + e.Message; }
        }
        // Followers are every fleet ship except the leader grid and MiningStatus entries.
        var displayed = state.FleetShips.Where(s => s.GridId != leaderGrid && s.Role != FleetRole.MiningStatus).ToArray();
        // The rebuild key. Tiles are recreated only when membership, names or the listed counters
        // change, so a normal telemetry refresh keeps scroll and focus.
        string tag = string.Join("|", displayed.Select(s => s.RemoteId + ":" + s.Name + ":" + s.ChargedDrives + ":" + s.JumpDrives + ":" + s.Railguns + ":" + s.Welders + ":" + s.Weapons));
        if (!Equals(fleetShips.Tag, tag))
        {
            int topIndex = fleetShips.TopIndex;
            renderingFleet = true; fleetShips.Items.Clear();
            // Items are re-added checked from rememberedFleet, but only in the world the selection
            // was made in.
            foreach (var ship in displayed) fleetShips.Items.Add(ship, fleetWorld == latest?.World && rememberedFleet.Contains(ship.RemoteId));
            // Saves both scroll positions across the rebuild and restores them afterwards,
            // clamping the list's top index to the new count.
            int tilesScroll = fleetTiles.VerticalScroll.Value;
            foreach (var control in fleetTiles.Controls.Cast<Control>().ToArray()) control.Dispose();
            foreach (var ship in displayed)
            {
                var tile = new FleetShipTile(ship) { Width = Math.Max(240, fleetTiles.ClientSize.Width - 2) };
                // A tile click flips the hidden list item. That goes through ItemCheck, which
                // saves and redraws the outlines.
                tile.Toggle += () =>
                {
                    int index = fleetShips.Items.IndexOf(ship);
                    fleetShips.SetItemChecked(index, !fleetShips.GetItemChecked(index));
                };
                tile.Attack.Click += (_, _) => AttackShip(ship);
                fleetTiles.Controls.Add(tile);
            }
            fleetTiles.AutoScrollPosition = new(0, tilesScroll);
            if (topIndex >= 0 && topIndex < fleetShips.Items.Count) fleetShips.TopIndex = topIndex;
            fleetShips.Tag = tag; renderingFleet = false;
        }
        // Formation settings and membership are locked while autopilot is active or data is stale.
        // Select-all and clear-all also need at least one ship.
        fleetPattern.Enabled = fleetGap.Enabled = fleetShips.Enabled = !stale && !state.Active;
        fleetSelectAll.Enabled = fleetClearAll.Enabled = !stale && !state.Active && fleetShips.Items.Count > 0;
        fleetBlueprints.Enabled = !stale;
        RefreshFleetBorders();
        foreach (FleetShipTile tile in fleetTiles.Controls.Cast<FleetShipTile>())
        {
            tile.SelectionEnabled = !stale && !state.Active;
            tile.Attack.Enabled = !stale && state.FleetAttackWaitingSupported;
            tile.AttackActive = !stale && state.Active && state.AttackingRemotes.Contains(tile.Ship.RemoteId);
        }
        // Help text in order of priority: missing remote-jump support in jump mode, then missing
        // fleet support, then usage text for the current mode.
        if (mode.SelectedIndex == 9 && !state.RemoteFleetJumpSupported)
            fleetHelp.Text = "Для удалённых прыжков отдельных гридов обновите плагин и перезапустите игру через Pulsar.";
        else if (!state.FleetSupported) fleetHelp.Text = "Для группового управления обновите плагин и перезапустите игру через Pulsar.";
        else fleetHelp.Text = mode.SelectedIndex == 9
            ? "Отметьте корабли сопровождения и задайте GPS. Каждый отдельный грид прыгает своим двигателем; корабль без двигателя — в сцепке с носителем. Плагин по очереди берёт УУ, ждёт подтверждения прыжка и запускает следующий грид. Нужны антенны и права на управление. Прибытие сохраняет исходные смещения группы, с поправками игры. СТОП прекращает очередь; выполненные прыжки не отменяются."
            : "Отметьте ведомых с удалённым управлением. Они займут места и будут следовать за выбранным главным кораблём. Управляйте ведущим сами. Для сбора строя снизьте скорость ведущего.";
        if (mode.SelectedIndex == 9 && state.FleetSupported)
        {
            // Jump mode appends the leader's charged and total drive counts and its range in
            // kilometres, with one decimal; for example, 125000 m shows as 125.0 km.
            var leader = state.FleetShips.FirstOrDefault(s => s.GridId == leaderGrid);
            if (leader != null)
                fleetHelp.Text += "\n\nНа выбранном корабле заряжено: " + leader.ChargedDrives + " / " + leader.JumpDrives + "\nДоступная дальность: " + (leader.JumpRange / 1000).ToString("N1") + " км. Игра может сместить точку прибытия к свободному месту.";
        }
    }
    /// <summary>
    /// Outlines follow rememberedFleet in the matching world, not the hidden list's check state.
    /// </summary>
    void RefreshFleetBorders()
    {
        foreach (FleetShipTile tile in fleetTiles.Controls.Cast<FleetShipTile>())
        {
            tile.Selected = fleetWorld == latest?.World && rememberedFleet.Contains(tile.Ship.RemoteId);
            tile.Invalidate();
        }
    }
    /// <summary>
    /// Toggles attack for one ship. It cancels if autopilot is active and the ship is already
    /// attacking; otherwise it arms, with the radar target or 0.
    /// </summary>
    void AttackShip(FleetShipInfo ship)
    {
        // This action accepts data up to 5 s old, while the bulk toggle requires 3 s.
        if (fleetStale || latest == null || DateTime.UtcNow - latest.Utc > TimeSpan.FromSeconds(5)) { status.Text = "Нет свежих данных из игры."; return; }
        if (!latest.Autopilot.FleetAttackWaitingSupported) { status.Text = "Для атаки перезапустите игру с обновлённым плагином."; return; }
        bool cancel = latest.Autopilot.Active && latest.Autopilot.AttackingRemotes.Contains(ship.RemoteId);
        long target = cancel ? 0 : AttackTarget?.Invoke() ?? 0;
        Send(new AutopilotCommand { Mode = AutopilotMode.Formation, Session = latest.Autopilot.Session, RemoteControllerId = SelectedRemoteId, FleetMembers = [ship.RemoteId], AttackRemoteId = ship.RemoteId, AttackTargetId = target, CancelAttack = cancel, StandOff = 800, Speed = (double)speed.Value, MinimumBatteryPercent = (double)minimumBattery.Value, MinimumHydrogenPercent = (double)minimumHydrogen.Value });
    }
    /// <summary>
    /// Fills the fleet fields of a launch command and returns false with a status message when the
    /// launch must not proceed. It relies on StartFlight having already checked that latest is set.
    /// </summary>
    bool FleetCommand(AutopilotCommand c)
    {
        if (!latest!.Autopilot.FleetSupported) { status.Text = "Для групповых режимов нужен обновлённый плагин."; return false; }
        if (mode.SelectedIndex == 9 && !latest.Autopilot.RemoteFleetJumpSupported) { status.Text = "Нужен новый плагин для удалённых прыжков отдельных гридов."; return false; }
        // Members are the checked hidden-list items, in list order.
        c.FleetMembers = fleetShips.CheckedItems.Cast<FleetShipInfo>().Select(s => s.RemoteId).ToList();
        if (c.FleetMembers.Count < 1) { status.Text = "Выберите хотя бы одного участника группы."; return false; }
        c.FleetPattern = (FleetPattern)fleetPattern.SelectedIndex; c.FleetGap = (double)fleetGap.Value;
        c.Mode = mode.SelectedIndex == 8 ? AutopilotMode.Formation : AutopilotMode.GroupJump;
        // Group jump reads its destination from the same box as the coordinates mode, in either
        // GPS or "X; Y; Z" form.
        if (c.Mode == AutopilotMode.GroupJump && !NavigationRules.TryCoordinates(coordinateInput.Text, out c.X, out c.Y, out c.Z)) { status.Text = "Введите GPS или координаты назначения группы."; return false; }
        return true;
    }
    /// <summary>
    /// Shows the fleet panel for modes 8 and 9 and overrides the caption, coordinate box and flight
    /// options set by the mode handler.
    /// </summary>
    void FleetVisibility()
    {
        bool fleet = mode.SelectedIndex is 8 or 9;
        fleetPanel.Visible = fleetHelp.Visible = fleet; fleetSettings.Visible = mode.SelectedIndex == 8; jumpCoordinatesLabel.Visible = mode.SelectedIndex == 9;
        if (!fleet) return;
        targetLabel.Visible = true; targetLabel.Text = mode.SelectedIndex == 8 ? "Ведомые корабли" : "Корабли общей прыжковой группы";
        coordinateInput.Visible = mode.SelectedIndex == 9; coordinateHelp.Visible = false; savedCoordinates.Visible = false; flightHelp.Visible = false; fastTravel.Visible = atmospheric.Visible = false;
        // Re-renders the fleet without the stale flag, even if the last Render was stale; the next
        // Render corrects that.
        if (latest != null) RenderFleet(latest.Autopilot, false);
    }
    /// <summary>
    /// Self-test of the fleet and ship-control UI. It drives the view with a synthetic snapshot,
    /// throws on the first mismatch, and saves screenshots to the folder.
    /// </summary>
    internal void VerifyFleetAndCapture(string folder)
    {
        // Remote 901 on grid 900 is the leader; 902 on grid 910 and 903 on grid 920 are the
        // followers.
        var latestSnapshot = new Snapshot { World = "Fleet world", Autopilot = new AutopilotStatus { Supported = true, UnattendedSupported = true, DepartureResourcesSupported = true, FleetSupported = true, RemoteFleetJumpSupported = true, FleetAttackSupported = true, FleetAttackWaitingSupported = true, Session = "fleet-session", SelectedRemoteId = 901, ShipGridId = 900, State = "Боевое построение • готово к сбору группы" } };
        latestSnapshot.Autopilot.RemoteControllers.AddRange([new() { Id = 901, GridId = 900, Name = "Главный корабль" }, new() { Id = 902, GridId = 910, Name = "Эскорт" }, new() { Id = 903, GridId = 920, Name = "Прыжковый корабль" }]);
        latestSnapshot.Autopilot.FleetShips.AddRange([new() { RemoteId = 901, GridId = 900, Name = "Главный корабль", Weapons = 4 }, new() { RemoteId = 902, GridId = 910, Name = "Эскорт", Railguns = 2, Weapons = 2 }, new() { RemoteId = 903, GridId = 920, Name = "Прыжковый корабль", Welders = 8, JumpDrives = 2, ChargedDrives = 2 }]);
        ConfigureRemoteController(latestSnapshot.World, 901, null);
        var prefs = new Settings();
        // The save callback writes into a Settings object, so the test can check what would be
        // stored.
        ConfigureFleet(latestSnapshot.World, [902], FleetPattern.Wedge, 75, (world, ids, pattern, gap) => { prefs.FleetWorld = world; prefs.FleetMembers = ids; prefs.FleetPattern = pattern; prefs.FleetGap = gap; });
        Render(latestSnapshot, false); mode.SelectedIndex = 8;
        // Two tiles are expected because the leader is left out, and the hidden list must have no
        // parent.
        if (fleetTiles.Controls.Count != 2 || fleetShips.Parent != null) throw new Exception("Fleet tiles not substituted for checkboxes");
        var tile = (FleetShipTile)fleetTiles.Controls[0];
        if (!tile.Selected || tile.Ship.Role != FleetRole.Railgun) throw new Exception("Fleet outline or railgun role lost");
        tile.ToggleSelection(); if (tile.Selected || rememberedFleet.Contains(902)) throw new Exception("Tile click failed to remove member");
        tile.ToggleSelection(); if (!tile.Selected || !rememberedFleet.Contains(902)) throw new Exception("Tile click failed to add member");
        // Select-all must not send a command, so testCommand has to stay the same object.
        var bulkCommand = testCommand;
        fleetSelectAll.PerformClick();
        if (!rememberedFleet.SetEquals([902, 903]) || prefs.FleetMembers.Count != 2 || fleetTiles.Controls.Cast<FleetShipTile>().Any(t => !t.Selected) || !ReferenceEquals(testCommand, bulkCommand)) throw new Exception("Select all lost visible followers, outlines or changed attack mode");
        fleetClearAll.PerformClick();
        if (rememberedFleet.Count != 0 || prefs.FleetMembers.Count != 0 || fleetShips.CheckedItems.Count != 0 || fleetTiles.Controls.Cast<FleetShipTile>().Any(t => t.Selected)) throw new Exception("Clear all did not clear saved selection and outlines");
        tile.ToggleSelection();
        // Only remote 902 is checked here, so the export must contain exactly its grid, 910.
        long[]? exportedGrids = null;
        BlueprintExportRequested = ids => exportedGrids = ids;
        fleetBlueprints.PerformClick();
        if (exportedGrids == null || !exportedGrids.SequenceEqual(new long[] { 910 }) || !ReferenceEquals(testCommand, bulkCommand)) throw new Exception("Blueprint export must use selected ship grid without changing flight command");
        BlueprintExportRequested = null;
        // A tile attack must carry the aim mode stamped by Send, the radar target and the leader
        // remote.
        AttackAimMode = () => 3;
        AttackTarget = () => 777;
        tile.Attack.PerformClick();
        if (testCommand?.AimMode != 3) throw new Exception("Module aim mode missing from attack command");
        if (testCommand?.AttackRemoteId != 902 || testCommand.AttackTargetId != 777 || testCommand.RemoteControllerId != 901) throw new Exception("Attack tile lost ship, target or leader");
        AttackTarget = () => 0;
        var launchCommand = testCommand;
        tile.Attack.PerformClick();
        // With no radar target, the tile still arms instead of cancelling.
        if (ReferenceEquals(testCommand, launchCommand) || testCommand.AttackRemoteId != 902 || testCommand.AttackTargetId != 0 || testCommand.CancelAttack) throw new Exception("Attack mode must enable without radar target");
        if (tile.NameTile.Text != "Эскорт" || tile.TypeTile.Text != "РЕЙЛГАН" || !ReferenceEquals(tile.NameTile.Parent, tile.Attack.Parent) || !ReferenceEquals(tile.TypeTile.Parent, tile.Attack.Parent)) throw new Exception("Three separate fleet tiles missing");
        // While active and attacking, bulk clear is refused and both the selection and attack
        // outlines are drawn at width 3.
        latestSnapshot.Autopilot.Active = true;
        latestSnapshot.Autopilot.AttackingRemotes.Add(902); Render(latestSnapshot, false);
        SelectFleet(false);
        if (fleetSelectAll.Enabled || fleetClearAll.Enabled || !rememberedFleet.SetEquals([902])) throw new Exception("Bulk selection changed active formation");
        if (!tile.AttackActive || !tile.Selected || tile.Attack.FlatAppearance.BorderSize != 3 || tile.NameTile.FlatAppearance.BorderSize != 3) throw new Exception("Independent fleet and attack outlines missing");
        tile.Attack.PerformClick();
        if (!testCommand!.CancelAttack || testCommand.AttackRemoteId != 902 || testCommand.AttackTargetId != 0) throw new Exception("Attack toggle must cancel without radar target");
        Application.DoEvents();
        using (var shot = new Bitmap(Width, Height)) { DrawToBitmap(shot, ClientRectangle); shot.Save(Path.Combine(folder, "fleet-attack-tiles-test.png")); }
        // Turning attack off drops the attack outline to width 1 but keeps the selection outline.
        latestSnapshot.Autopilot.AttackingRemotes.Clear(); latestSnapshot.Autopilot.Active = false;
        Render(latestSnapshot, false);
        if (tile.AttackActive || tile.Attack.FlatAppearance.BorderSize != 1 || tile.NameTile.FlatAppearance.BorderSize != 3) throw new Exception("Attack off changed ship selection or retained outline");
        // The first bulk toggle arms both visible followers with target 0. The command then
        // survives an XML round trip.
        latestSnapshot.Autopilot.AttackBatchSupported = true;
        Render(latestSnapshot, false);
        ToggleAllAttacks();
        if (!testCommand!.AttackBatch || testCommand.CancelAttack || testCommand.AttackTargetId != 0 || !testCommand.FleetMembers.SequenceEqual(new long[] { 902, 903 })) throw new Exception("Bulk attack must select all visible ships without leader and need no target");
        Files.Write(Path.Combine(folder, "attack-batch.xml"), testCommand);
        var restoredBulk = Files.Read<AutopilotCommand>(Path.Combine(folder, "attack-batch.xml"));
        if (!restoredBulk.AttackBatch || !restoredBulk.FleetMembers.SequenceEqual(new long[] { 902, 903 })) throw new Exception("Attack batch protocol roundtrip lost members");
        // All attacking makes the next toggle cancel; only 902 attacking makes it arm all again.
        // CommandId is set each time to clear the debounce.
        latestSnapshot.Autopilot.Active = true;
        latestSnapshot.Autopilot.AttackingRemotes = [902, 903];
        latestSnapshot.Autopilot.CommandId = testCommand.Id;
        Render(latestSnapshot, false);
        ToggleAllAttacks();
        if (!testCommand!.AttackBatch || !testCommand.CancelAttack || testCommand.FleetMembers.Count != 2) throw new Exception("Second bulk toggle must disable all attacks");
        latestSnapshot.Autopilot.AttackingRemotes = [902];
        latestSnapshot.Autopilot.CommandId = testCommand.Id;
        Render(latestSnapshot, false);
        ToggleAllAttacks();
        if (testCommand!.CancelAttack || testCommand.FleetMembers.Count != 2) throw new Exception("Mixed attack modes must toggle all on");
        // The active target drone on grid 920 removes remote 903 from the bulk members.
        latestSnapshot.Autopilot.TargetDroneActive = true;
        latestSnapshot.Autopilot.TargetDroneGridId = 920;
        latestSnapshot.Autopilot.AttackingRemotes.Clear();
        latestSnapshot.Autopilot.CommandId = testCommand.Id;
        Render(latestSnapshot, false);
        ToggleAllAttacks();
        if (!testCommand!.FleetMembers.SequenceEqual(new long[] { 902 })) throw new Exception("Bulk attack took circular target under command");
        latestSnapshot.Autopilot.TargetDroneActive = false;
        latestSnapshot.Autopilot.Active = false;
        latestSnapshot.Autopilot.CommandId = testCommand.Id;
        Render(latestSnapshot, false);
        if (targetDrone.Parent != null) throw new Exception("Target drone button remains in UI");
        latestSnapshot.Autopilot.TargetDroneActive = false;
        Render(latestSnapshot, false);
        // Launch formation with the member and 75 m gap restored by ConfigureFleet.
        StartFlight();
        if (testCommand?.Mode != AutopilotMode.Formation || testCommand.RemoteControllerId != 901 || testCommand.FleetMembers.Count != 1 || testCommand.FleetMembers[0] != 902 || testCommand.FleetGap != 75) throw new Exception("Formation command lost leader, followers or spacing");
        // Checking a ship and changing the pattern must reach the save callback. The stored
        // settings then go through an XML round trip.
        fleetShips.SetItemChecked(1, true); fleetPattern.SelectedIndex = 2;
        if (prefs.FleetMembers.Count != 2 || prefs.FleetPattern != FleetPattern.Column) throw new Exception("Fleet selection/settings not saved");
        Files.Write(Path.Combine(folder, "fleet-settings.xml"), prefs);
        var savedPrefs = Files.Read<Settings>(Path.Combine(folder, "fleet-settings.xml"));
        if (savedPrefs.FleetMembers.Count != 2 || savedPrefs.FleetGap != 75) throw new Exception("Fleet settings XML failed");
        Render(latestSnapshot, false); Application.DoEvents();
        using (var shot = new Bitmap(Width, Height)) { DrawToBitmap(shot, ClientRectangle); shot.Save(Path.Combine(folder, "formation-test.png")); }
        // Switches the leader to 903, so 901 and 902 become the followers of the group jump.
        for (int i = 0; i < remoteController.Items.Count; i++)
            if ((remoteController.Items[i] as RemoteControllerInfo)?.Id == 903) remoteController.SelectedIndex = i;
        latestSnapshot.Autopilot.SelectedRemoteId = 903;
        latestSnapshot.Autopilot.ShipGridId = 920;
        latestSnapshot.Autopilot.State = "Общий прыжок • выберите сцепленную группу";
        Render(latestSnapshot, false);
        mode.SelectedIndex = 9;
        coordinateInput.Text = "GPS:Групповой прыжок:500000:12000:-8000:";
        for (int i = 0; i < fleetShips.Items.Count; i++) fleetShips.SetItemChecked(i, true);
        StartFlight();
        if (testCommand?.Mode != AutopilotMode.GroupJump || testCommand.RemoteControllerId != 903 || testCommand.FleetMembers.Count != 2 || testCommand.X != 500000) throw new Exception("Group jump command lost carrier, group or GPS");
        Files.Write(Path.Combine(folder, "fleet-command.xml"), testCommand);
        var restored = Files.Read<AutopilotCommand>(Path.Combine(folder, "fleet-command.xml"));
        if (restored.Mode != AutopilotMode.GroupJump || restored.FleetMembers.Count != 2) throw new Exception("Fleet command XML failed");
        Render(latestSnapshot, false); Application.DoEvents();
        using (var shot = new Bitmap(Width, Height)) { DrawToBitmap(shot, ClientRectangle); shot.Save(Path.Combine(folder, "group-jump-test.png")); }
        // Команду общего перехода можно будет отправить сразу, даже если исполнение запущено режимом боя.
        latestSnapshot.Autopilot.Active = true;
        latestSnapshot.Autopilot.Target = "Боевое построение";
        Render(latestSnapshot, false);
        // While a formation is active, start must still allow the direct switch to group jump, but
        // not when remote-jump support is missing.
        if (!start.Enabled) throw new Exception("Cannot transition formation group directly to remote jump");
        latestSnapshot.Autopilot.RemoteFleetJumpSupported = false;
        Render(latestSnapshot, false);
        if (start.Enabled) throw new Exception("Old plugin allows active formation transition");
        latestSnapshot.Autopilot.RemoteFleetJumpSupported = true;
        // A stale render must disable every fleet control, including each tile's attack and
        // selection.
        Render(latestSnapshot, true);
        if (start.Enabled || fleetShips.Enabled || fleetSelectAll.Enabled || fleetClearAll.Enabled || fleetBlueprints.Enabled || targetDrone.Enabled || fleetTiles.Controls.Cast<FleetShipTile>().Any(t => t.Attack.Enabled || t.SelectionEnabled)) throw new Exception("Stale group controls enabled");
        latestSnapshot.Autopilot.Active = false;
        latestSnapshot.Autopilot.TargetDroneActive = false;
        latestSnapshot.Autopilot.AttackingRemotes.Clear();
        latestSnapshot.Autopilot.CommandId = testCommand.Id;
        // Проверяем пакетную атаку на полном лимите корабля, а не только на трёх кораблях.
        latestSnapshot.Autopilot.FleetShips.Clear();
        // 32 followers with fresh remote and grid ids.
        latestSnapshot.Autopilot.FleetShips.AddRange(Enumerable.Range(0, 32).Select(i => new FleetShipInfo { RemoteId = 2000 + i, GridId = 3000 + i, Name = "Эскорт " + i, Railguns = 1, Weapons = 1 }));
        Render(latestSnapshot, false);
        mode.SelectedIndex = 8;
        fleetSelectAll.PerformClick();
        StartFlight();
        // Select-all, launch and both bulk toggles must keep all 32 members.
        if (rememberedFleet.Count != 32 || testCommand.FleetMembers.Count != 32) throw new Exception("Large formation selection was truncated");
        latestSnapshot.Autopilot.CommandId = testCommand.Id;
        Render(latestSnapshot, false);
        ToggleAllAttacks();
        if (!testCommand.AttackBatch || testCommand.CancelAttack || testCommand.FleetMembers.Count != 32) throw new Exception("Num2 did not arm all 32 ships");
        latestSnapshot.Autopilot.Active = true;
        latestSnapshot.Autopilot.CommandId = testCommand.Id;
        latestSnapshot.Autopilot.AttackingRemotes = [.. testCommand.FleetMembers];
        Render(latestSnapshot, false);
        ToggleAllAttacks();
        if (!testCommand.CancelAttack || testCommand.FleetMembers.Count != 32) throw new Exception("Num2 did not disarm all 32 ships");
        // Проверяем фиксацию роли ведущего, когда игрок стоит пешком в командном пункте.
        latestSnapshot.Autopilot.Active = false;
        // Auto leader without a picked remote. Without character-leader support, grid 900 is
        // hidden as the leader.
        latestSnapshot.Autopilot.SelectedRemoteId = 0;
        latestSnapshot.Autopilot.ShipGridId = 900;
        ConfigureRemoteController(latestSnapshot.World, 0, null);
        latestSnapshot.Autopilot.FleetShips.Add(new() { RemoteId = 901, GridId = 900, Name = "Текущий ведущий", Railguns = 1, Weapons = 1 });
        Render(latestSnapshot, false);
        if (fleetShips.Items.Cast<FleetShipInfo>().Any(s => s.GridId == 900)) throw new Exception("Current-cockpit leader leaked into follower list");
        // With character-leader support and no occupied ship, grid 900 is shown and can join. Once
        // the player occupies it, it is hidden again.
        latestSnapshot.Autopilot.FleetCharacterLeaderSupported = true;
        latestSnapshot.Autopilot.CurrentControlledGridId = 0;
        Render(latestSnapshot, false);
        if (!fleetShips.Items.Cast<FleetShipInfo>().Any(s => s.GridId == 900)) throw new Exception("On-foot auto mode hid previous leader");
        fleetSelectAll.PerformClick();
        StartFlight();
        if (testCommand.RemoteControllerId != 0 || testCommand.Mode != AutopilotMode.Formation || !testCommand.FleetMembers.Contains(901)) throw new Exception("Character-led formation requires a ship");
        latestSnapshot.Autopilot.CommandId = testCommand.Id;
        latestSnapshot.Autopilot.CurrentControlledGridId = 900;
        Render(latestSnapshot, false);
        if (fleetShips.Items.Cast<FleetShipInfo>().Any(s => s.GridId == 900)) throw new Exception("Auto leader did not switch to occupied ship");
        // The backend combo must reach the command, and it must be locked while active.
        latestSnapshot.Autopilot.FlightBackendSupported = true;
        latestSnapshot.Autopilot.Active = false;
        latestSnapshot.Autopilot.TargetDroneActive = false;
        Render(latestSnapshot, false);
        flightBackend.SelectedIndex = 0;
        Send(new AutopilotCommand { Mode = AutopilotMode.Coordinates });
        if (testCommand.Backend != FlightBackend.ProgrammableBlock) throw new Exception("PB backend not included in command");
        latestSnapshot.Autopilot.Active = true; Render(latestSnapshot, false);
        if (flightBackend.Enabled) throw new Exception("Backend can change during active flight");
        latestSnapshot.Autopilot.Active = false; Render(latestSnapshot, false);
        flightBackend.SelectedIndex = 1;
        Send(new AutopilotCommand { Mode = AutopilotMode.Stop });
        if (testCommand.Backend != FlightBackend.Plugin) throw new Exception("Plugin backend not included in command");
        // The mode tiles hold two controls. The nested jump button must select index 9.
        if (mode.Controls.Count != 2) throw new Exception("Combat menu must contain only two main tiles");
        mode.SelectedIndex = 10;
        shipJumpSection.PerformClick();
        if (mode.SelectedIndex != 9) throw new Exception("Nested group jump button did not select jump mode");
        // Own weapons: a launch must send ShipControl with the radar target and no remote or fleet
        // members.
        latestSnapshot.Autopilot.ShipWeaponsSupported = true;
        latestSnapshot.Autopilot.CurrentControlledGridId = 900;
        latestSnapshot.Autopilot.ShipWeaponsShip = "Мой корабль";
        latestSnapshot.Autopilot.ShipWeaponsMounts = ["Рельсотрон 1 · осей: 2"];
        latestSnapshot.Autopilot.Active = true;
        latestSnapshot.Autopilot.Target = "Боевое построение";
        // Fresh again, since the checks above may take longer than the 3 s a launch accepts.
        latestSnapshot.Utc = DateTime.UtcNow;
        AttackTarget = () => 777;
        mode.SelectedIndex = 10;
        Render(latestSnapshot, false);
        if (!start.Enabled || !shipControlPanel.Visible || fleetPanel.Visible) throw new Exception("Ship control page hidden or incorrectly blocks coexistence with fleet");
        StartFlight();
        // A second press while active must send the dedicated stop flag.
        if (testCommand.Mode != AutopilotMode.ShipControl || testCommand.ShipWeaponsStop || testCommand.ShipWeaponTargetId != 777 || testCommand.RemoteControllerId != 0 || testCommand.FleetMembers.Count != 0) throw new Exception("Own weapon control emitted flight or fleet takeover");
        latestSnapshot.Autopilot.ShipWeaponsActive = true;
        Render(latestSnapshot, false);
        shipControlToggle.PerformClick();
        if (!testCommand.ShipWeaponsStop) throw new Exception("Ship weapon stop did not use dedicated command");
        latestSnapshot.Autopilot.ShipWeaponsActive = false;
        latestSnapshot.Autopilot.Active = false;
        // Stale data disables both start and the toggle.
        Render(latestSnapshot, true);
        if (start.Enabled || shipControlToggle.Enabled) throw new Exception("Stale own weapons controls enabled");
        Render(latestSnapshot, false);
        using var shipShot = new Bitmap(Width, Height);
        DrawToBitmap(shipShot, ClientRectangle);
        shipShot.Save(Path.Combine(folder, "ship-control-test.png"));
    }
    /// <summary>
    /// Set while fleet controls are changed by code, so that their change handlers do not save or
    /// write preparation files.
    /// </summary>
    bool renderingFleet;
    readonly Button shipWeaponSection = new() { Text = "Вооружение", Width = 220, Height = 34 };
    readonly Button shipJumpSection = new() { Text = "Общий прыжок", Width = 220, Height = 34 };
    /// <summary>
    /// Holds the two section buttons, shown only from mode 9 on.
    /// </summary>
    readonly FlowLayoutPanel shipSections = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false };
    /// <summary>
    /// Holds the weapons title, the mount list, the toggle and the state text, shown only in mode
    /// 10.
    /// </summary>
    readonly FlowLayoutPanel shipControlPanel = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false };
    readonly Label shipControlHelp = new() { AutoSize = true, MaximumSize = new(290, 0), Visible = false, Text = "Управляется вооружение текущего пилотируемого корабля. VELLANIA поворачивает шарниры и роторы и стреляет по цели радара. Полёт остаётся ручным. Фиксированные пушки стреляют только при ручном совмещении корабля с прицелом. При выходе из кабины управление вооружением выключается." };
    readonly Label shipControlTitle = new() { AutoSize = true, Text = "Вооружение текущего корабля" };
    readonly ListBox shipControlMounts = new() { Width = 300, Height = 180, HorizontalScrollbar = true };
    readonly Button shipControlToggle = new() { Text = "Включить наведение и автоогонь", Width = 300, Height = 42 };
    readonly Label shipControlState = new() { AutoSize = true, MaximumSize = new(300, 0) };
    /// <summary>
    /// Builds the weapons page inside the target column and keeps its widths in step with that
    /// column, at least 140 px.
    /// </summary>
    void BuildShipControlUi(FlowLayoutPanel targets, FlowLayoutPanel settings)
    {
        shipControlPanel.Controls.AddRange([shipControlTitle, shipControlMounts, shipControlToggle, shipControlState]);
        targets.Controls.Add(shipControlPanel); settings.Controls.Add(shipControlHelp);
        shipControlToggle.Click += (_, _) => SendShipControl();
        targets.SizeChanged += (_, _) => { int width = Math.Max(140, targets.ClientSize.Width - 24); shipControlMounts.Width = shipControlToggle.Width = shipControlPanel.Width = width; shipControlTitle.MaximumSize = shipControlState.MaximumSize = new(width, 0); };
    }
    /// <summary>
    /// Toggles automatic aiming and firing on the player's own ship. It sends a stop when the
    /// weapons are active, and otherwise a start with the radar target.
    /// </summary>
    void SendShipControl()
    {
        if (latest == null || Math.Abs((DateTime.UtcNow - latest.Utc).TotalSeconds) > 3) { status.Text = "Нет свежих данных игры"; return; }
        var state = latest.Autopilot;
        if (!state.ShipWeaponsSupported) { status.Text = "Для управления вооружением перезапустите игру с обновлённым плагином"; return; }
        // Starting requires a ship the player controls; stopping does not.
        if (!state.ShipWeaponsActive && state.CurrentControlledGridId == 0) { status.Text = "Сядьте в кабину своего корабля"; return; }
        // RemoteControllerId is always 0 here, so this command never takes over another ship. The
        // fleet test checks this.
        Send(new AutopilotCommand { Mode = AutopilotMode.ShipControl, Session = state.Session, RemoteControllerId = 0, ShipWeaponsStop = state.ShipWeaponsActive, ShipWeaponTargetId = AttackTarget?.Invoke() ?? 0 });
    }
    /// <summary>
    /// Updates the weapons page. In mode 10 it also drives the start button and the status line,
    /// overriding what Render set.
    /// </summary>
    void RenderShipControl(AutopilotStatus state, bool stale)
    {
        // The mount list is rebuilt only when the joined mount texts change.
        string tag = string.Join("|", state.ShipWeaponsMounts ?? []);
        if (!Equals(shipControlMounts.Tag, tag)) { shipControlMounts.Items.Clear(); shipControlMounts.Items.AddRange((state.ShipWeaponsMounts ?? []).Cast<object>().ToArray()); shipControlMounts.Tag = tag; }
        shipControlTitle.Text = state.ShipWeaponsShip.Length > 0 ? state.ShipWeaponsShip : "Вооружение текущего корабля";
        shipControlState.Text = stale ? "Нет свежей связи с игрой" : state.ShipWeaponsState.Length > 0 ? state.ShipWeaponsState : "Выберите цель на радаре и включите наведение и автоогонь";
        shipControlToggle.Text = state.ShipWeaponsActive ? "Выключить наведение и автоогонь" : "Включить наведение и автоогонь";
        // Enabled when fresh and supported, and either something is running to stop or a ship is
        // occupied to start on.
        shipControlToggle.Enabled = !stale && state.ShipWeaponsSupported && (state.ShipWeaponsActive || state.CurrentControlledGridId != 0);
        if (mode.SelectedIndex == 10)
        {
            start.Enabled = shipControlToggle.Enabled; start.Text = state.ShipWeaponsActive ? "ВЫКЛЮЧИТЬ" : "ВКЛЮЧИТЬ";
            status.Text = shipControlState.Text;
        }
    }
    /// <summary>
    /// Clamps the values to the controls' 0–100 range, because NumericUpDown throws outside it. The
    /// save callback is attached only after the values are set.
    /// </summary>
    internal void ConfigureResourceSettings(double battery, double hydrogen, Action<double, double> save)
    {
        saveResourceSettings = null;
        minimumBattery.Value = (decimal)Math.Clamp(battery, 0, 100);
        minimumHydrogen.Value = (decimal)Math.Clamp(hydrogen, 0, 100);
        saveResourceSettings = save;
    }
    /// <summary>
    /// The save callbacks are cleared while the checkboxes are set, so loading does not write the
    /// preferences back.
    /// </summary>
    internal void ConfigureMiningPreferences(bool uncovered, bool dock, Action<bool, bool> save)
    { saveMiningPreferences = null; uncoveredMining.Checked = uncovered; autoDock.Checked = dock; saveMiningPreferences = save; }
    /// <summary>
    /// Sets both radio buttons explicitly. The veins handler also updates whether the pass length
    /// can be edited.
    /// </summary>
    internal void ConfigureMiningTarget(bool veins, Action<bool> save)
    { saveMiningTarget = null; veinsOnly.Checked = veins; wholeAsteroid.Checked = !veins; saveMiningTarget = save; }
    /// <summary>
    /// Replaces the local connector choices. Because the chosen id is part of the combo tag, any
    /// change shows up on the next Render.
    /// </summary>
    internal void ConfigureDockConnectors(IEnumerable<DockConnectorChoice> choices, Action<long, long> save)
    {
        connectorChoices.Clear();
        foreach (var choice in choices ?? [])
            connectorChoices[choice.ShipGridId] = choice.ConnectorId;
        saveConnectorChoice = save;
    }

    /// <summary>
    /// Lists the ship's connectors behind a placeholder and selects the saved one without ever
    /// silently substituting another.
    /// </summary>
    void RenderDockConnectors(AutopilotStatus state, bool stale)
    {
        var connectors = state.ShipConnectors ?? [];
        // Priority: the local choice for this grid, then the connector the game reports as saved.
        var saved = connectorChoices.TryGetValue(state.ShipGridId, out long local)
            ? local
            : state.SavedShipConnectorId;
        // A ship with exactly one connector and no saved choice gets that connector selected.
        if (saved == 0 && connectors.Count == 1) saved = connectors[0].Id;
        // The key includes the grid and the chosen id, so a ship change or a new choice forces a
        // rebuild even with identical connector lists.
        string tag = string.Join("|", connectors.Select(c => c.Id + ":" + c.Name + ":" + c.State)) + "/" + state.ShipGridId + "/" + saved;
        if (!Equals(dockConnector.Tag, tag))
        {
            renderingConnectors = true;
            dockConnector.BeginUpdate();
            dockConnector.Items.Clear();
            // The placeholder has Id 0, which the launch sends as "no connector chosen".
            dockConnector.Items.Add(new DockConnectorInfo { Name = "Выберите коннектор" });
            foreach (var connector in connectors)
                dockConnector.Items.Add(connector);
            // A saved connector that the ship no longer lists stays selectable as an unavailable
            // entry instead of being replaced. The test checks both this and a reorder.
            if (saved != 0 && !connectors.Any(c => c.Id == saved))
                dockConnector.Items.Add(new DockConnectorInfo
                {
                    Id = saved,
                    Name = "Недоступен на этом корабле"
                });
            // Starts on the placeholder. The loop below moves the selection to the saved id when
            // it is present, so another ship's connectors are never picked automatically.
            dockConnector.SelectedIndex = 0;
            for (int i = 1; i < dockConnector.Items.Count; i++)
                if (((DockConnectorInfo)dockConnector.Items[i]).Id == saved)
                    dockConnector.SelectedIndex = i;
            // Records which ship this list belongs to, so a later user pick is stored under the
            // right grid.
            connectorGrid = state.ShipGridId;
            dockConnector.Tag = tag;
            dockConnector.EndUpdate();
            renderingConnectors = false;
        }
        // Locked while active, stale, or unsupported by the game side.
        dockConnector.Enabled = !stale && !state.Active && state.ConnectorSelectionSupported;
    }
    /// <summary>
    /// Only stores the values and the callback; nothing is saved or sent until a user pick or the
    /// next render.
    /// </summary>
    internal void ConfigureRemoteController(string world, long id, Action<string, long> save)
    { rememberedRemoteWorld = world; rememberedRemote = id; saveRemote = save; }
    /// <summary>
    /// Tells the game side which remote to report telemetry from. It is not sent while active, with
    /// data over 5 s old, or without unattended support.
    /// </summary>
    void SelectRemote()
    {
        if (latest == null || DateTime.UtcNow - latest.Utc > TimeSpan.FromSeconds(5) || !latest.Autopilot.UnattendedSupported || latest.Autopilot.Active) return;
        Send(new AutopilotCommand { Mode = AutopilotMode.SelectShip, Session = latest.Autopilot.Session, RemoteControllerId = SelectedRemoteId });
        // Remembers the session, so RenderRemotes sends SelectShip again only after the session
        // changes.
        remoteSelectionSession = latest.Autopilot.Session;
    }
    /// <summary>
    /// Rebuilds the ship picker: the "auto" item, the reported remotes, and if needed the saved one
    /// marked unavailable.
    /// </summary>
    void RenderRemotes(AutopilotStatus state, bool stale)
    {
        // The remembered remote applies only in the world it was saved in. In any other world the
        // picker falls back to "auto".
        long selected = rememberedRemoteWorld == latest!.World ? rememberedRemote : 0;
        // While active, the picker shows the remote actually in use instead of the remembered
        // choice.
        if (state.Active) selected = state.SelectedRemoteId;
        string tag = latest.World + "/" + state.Session + "/" + selected + "/" + string.Join("|", state.RemoteControllers.Select(r => r.Id + ":" + r.Name + ":" + r.Available));
        // Never rebuilds while the list is dropped down, so an open list is not reset under the
        // user.
        if (!remoteController.DroppedDown && !Equals(remoteController.Tag, tag))
        {
            renderingRemotes = true; remoteController.Items.Clear();
            remoteController.Items.Add(new RemoteControllerInfo { Name = "Авто: текущий корабль / персонаж" });
            foreach (var r in state.RemoteControllers) remoteController.Items.Add(r);
            // A saved remote missing from the report stays selected as unavailable instead of
            // switching to another ship.
            if (selected != 0 && !state.RemoteControllers.Any(r => r.Id == selected)) remoteController.Items.Add(new RemoteControllerInfo { Id = selected, Name = "Сохранённый блок", Available = false });
            remoteController.SelectedIndex = 0;
            for (int i = 1; i < remoteController.Items.Count; i++) if (((RemoteControllerInfo)remoteController.Items[i]).Id == selected) remoteController.SelectedIndex = i;
            remoteController.Tag = tag; renderingRemotes = false;
        }
        remoteController.Enabled = !stale && !state.Active && state.UnattendedSupported;
        remoteHelp.Text = SelectedRemoteId == 0 ? "Управляйте кораблём из кабины или через блок УУ. WASD отключает автопилот." : "Можно оставаться персонажем. Остановка: СТОП или ручной перехват корабля. Движение персонажа не мешает.";
        // Also sends SelectShip on the first usable render and after a session change, because
        // remoteSelectionSession no longer matches.
        if (!stale && !state.Active && state.UnattendedSupported && remoteSelectionSession != state.Session) SelectRemote();
    }
    /// <summary>
    /// The main refresh, called for every Snapshot. stale means the data is old, and it disables
    /// every launching control. filter is the ore or name filter applied to the asteroid lists.
    /// </summary>
    public void Render(Snapshot snapshot, bool stale, string filter = "")
    {
        latest = snapshot; navigationOreFilter = filter ?? "";
        var state = snapshot.Autopilot ?? new AutopilotStatus();
        // The backend cannot change while a flight, a target drone or the weapon control is
        // running.
        flightBackend.Enabled = !stale && !state.Active && !state.TargetDroneActive && !state.ShipWeaponsActive;
        targetDrone.Enabled = !stale && state.TargetDroneSupported;
        targetDrone.Text = state.TargetDroneActive ? "Остановить мишень" : "Взять цель-мишень";
        targetDrone.BackColor = state.TargetDroneActive ? Color.FromArgb(125, 42, 48) : Color.FromArgb(43, 60, 76);
        RenderRemotes(state, stale);
        RenderFleet(state, stale);
        // The projector list is rebuilt only when ids, names or remaining/total counts change, and
        // never while it is open.
        string tag = string.Join("|", state.WeldingProjectors.Select(p => p.Id + ":" + p.Name + ":" + p.Remaining + ":" + p.Total));
        if (!weldProjector.DroppedDown && !Equals(weldProjector.Tag, tag))
        {
            var selected = weldProjector.SelectedItem as WeldingProjectorInfo;
            weldProjector.Items.Clear(); foreach (var p in state.WeldingProjectors) weldProjector.Items.Add(p);
            // A selected projector that disappeared from the report is kept so that the selection
            // does not jump. The test checks that a reorder keeps projector 711.
            if (selected != null && !state.WeldingProjectors.Any(p => p.Id == selected.Id)) weldProjector.Items.Add(selected);
            if (weldProjector.Items.Count > 0) weldProjector.SelectedIndex = 0;
            for (int i = 0; i < weldProjector.Items.Count; i++) if (((WeldingProjectorInfo)weldProjector.Items[i]).Id == selected?.Id) weldProjector.SelectedIndex = i;
            weldProjector.Tag = tag;
        }
        weldProjector.Enabled = !stale && !state.Active;
        RenderDockConnectors(state, stale);
        rememberDock.Enabled = !stale && state.DockingSupported && !state.Active;
        dockInfo.Text = state.DockSaved ? "Сохранённая база: " + state.DockName : state.AutomaticDockSaveSupported ? "База сохранится автоматически при запуске автобурения или автосварки из стыковки." : "База не сохранена. Пристыкуйтесь вручную и нажмите «Запомнить базу».";
        // Confirms a dock save. Once the pending RecordDock command is acknowledged, autoDock is
        // checked only if the recorded dock carries that command's Id. The pending id is then
        // cleared either way.
        if (pendingDockSave != "" && state.CommandId == pendingDockSave)
        {
            if (state.DockSaved && state.DockRecordId == pendingDockSave) autoDock.Checked = true;
            pendingDockSave = "";
        }
        // Launch needs fresh data, support and a session. While active it is allowed only to
        // switch a running formation ("Боевое построение") to group jump, since && binds tighter
        // than || here.
        start.Enabled = !stale && state.Supported
            && (!state.Active || mode.SelectedIndex == 9 && state.Target == "Боевое построение" && state.RemoteFleetJumpSupported)
            && !string.IsNullOrEmpty(state.Session);
        // An asteroid passes the filter if the filter is blank, if it has a matching ore, or if
        // its name contains the trimmed filter, ignoring case.
        var matchingOres = snapshot.Ores.Where(o => OreRules.Matches(o, filter)).Select(o => o.AsteroidId).ToHashSet();
        var navigationAsteroids = snapshot.Asteroids.Where(a => string.IsNullOrWhiteSpace(filter)
            || matchingOres.Contains(a.Id)
            || a.Name.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        asteroid.Render(navigationAsteroids, snapshot, filter);
        // The tour list gets the already filtered asteroids, so route ids hidden by the filter are
        // dropped from its checked set, as the test expects.
        route.Render(navigationAsteroids, snapshot, "");
        string pendingNotice = "";
        // After 5 s without acknowledgement, the notice changes to "not confirmed". The command is
        // not resent.
        if (pendingId != "")
        {
            if (state.CommandId == pendingId) pendingId = "";
            else pendingNotice = DateTime.UtcNow - pendingAt < TimeSpan.FromSeconds(5) ? "\nКоманда отправлена, ожидание подтверждения…" : "\nКоманда не подтверждена. Проверьте плагин; запуск автоматически не повторяется.";
        }
        // The full report is built in status only so that it can be copied into the telemetry tab.
        // The status line is replaced with a compact form below.
        status.Text = (stale ? "Нет свежих данных — запуск недоступен.\n" : "") + state.State + (string.IsNullOrEmpty(state.TargetDroneState) ? "" : "\n" + state.TargetDroneState) + "\nКорабль: " + state.Ship + " • Цель: " + state.Target + "\nРасстояние: " + state.Distance.ToString("N0") + " м • Скорость: " + state.Speed.ToString("N1") + " м/с • Пройдено: " + state.Visited + "/" + state.Total + "\nУскорение: " + state.Acceleration.ToString("N2") + " м/с² • Доступный разгон: " + state.ForwardAcceleration.ToString("N2") + " • Торможение: " + state.BrakeAcceleration.ToString("N2") + " м/с²\nТормозной путь с запасом: " + (state.BrakingDistance < 0 ? "нет тормозной тяги" : state.BrakingDistance.ToString("N0") + " м") + " • Предел скорости: " + state.PlannedSpeed.ToString("N1") + " м/с\nЛимит скорости мира: " + state.WorldSpeedLimit.ToString("N0") + " м/с\nВысота до корпуса: " + state.Height.ToString("N1") + " м • Гравитация: " + state.Gravity.ToString("N2") + " м/с² • Скорость вниз: " + state.VerticalSpeed.ToString("N1") + " м/с\nАвтобурение: " + state.Drills + " буров • Сечение: " + state.TunnelWidth.ToString("N1") + " × " + state.TunnelHeight.ToString("N1") + " м • Пройдено: " + state.MiningProgress.ToString("N1") + " м • Груз: " + state.CargoPercent.ToString("N0") + "%\nАтмосферники: установлено " + state.AtmosphericInstalled + " • готовы " + state.AtmosphericAvailable + " • дают тягу " + state.AtmosphericFiring + "\nДоступная атмосферная тяга: " + (state.AtmosphericThrust / 1000).ToString("N1") + " кН • Вверх: " + (state.AtmosphericLift / 1000).ToString("N1") + " кН • Вес: " + (state.Weight / 1000).ToString("N1") + " кН" + pendingNotice;
        telemetry.Text = status.Text;
        if (!string.IsNullOrEmpty(state.FleetState)) telemetry.Text += "\n" + state.FleetState;
        // The ETA is shown only while active and when the game reports ETA support. Stale data
        // shows "unavailable" instead of an old estimate.
        string eta = state.CoordinatesEtaSupported && state.Active ? "\nДо прибытия: " + (stale ? "расчёт недоступен" : EtaText(state.EstimatedArrivalSeconds)) : "";
        telemetry.Text += eta;
        if (!string.IsNullOrEmpty(state.MiningMissionState)) telemetry.Text += "\n" + state.MiningMissionState + "\nПроходов: " + state.MiningPasses + " • Остаток по сканированию: " + state.MiningRemainingVolume.ToString("N1") + " м³";
        telemetry.Text += "\nБатареи: " + (state.Batteries > 0 ? state.BatteryPercent.ToString("N1") + "% (" + state.Batteries + ")" : "не установлены") +
            "\nВодород: " + (state.HydrogenTanks > 0 ? state.HydrogenPercent.ToString("N1") + "% (баков: " + state.HydrogenTanks + ")" : "баки не установлены");
        if (state.FlightBackendSupported) telemetry.Text += "\nИсполнитель: " + state.FlightBackendState;
        // Reset on every render; in mode 10, RenderShipControl then relabels it.
        start.Text = "ЗАПУСК";
        // The compact status line: state, distance, speed, ETA and the pending notice.
        status.Text = (stale ? "Нет свежих данных — запуск недоступен.\n" : "") + state.State + "\nРасстояние: " + state.Distance.ToString("N0") + " м • Скорость: " + state.Speed.ToString("N1") + " м/с" + eta + pendingNotice;
        RenderShipControl(state, stale);
    }
    /// <summary>
    /// Formats seconds as an approximate duration, rounded up to whole seconds.
    /// </summary>
    static string EtaText(double seconds)
    {
        // NaN, infinity and negative values mean no estimate is available.
        if (!double.IsFinite(seconds) || seconds < 0) return "расчёт недоступен";
        // 31,536,000 s is 365 days.
        if (seconds > 31_536_000) return "больше года";
        var eta = TimeSpan.FromSeconds(Math.Ceiling(seconds));
        // Example: 90,061 s gives 1 d 1 h 1 min. Seconds are shown only below one hour, as in
        // 45,751 s → "≈ 12 ч 42 мин".
        if (eta.TotalDays >= 1) return "≈ " + eta.Days + " д " + eta.Hours + " ч " + eta.Minutes + " мин";
        if (eta.TotalHours >= 1) return "≈ " + eta.Hours + " ч " + eta.Minutes + " мин";
        return "≈ " + eta.Minutes + " мин " + eta.Seconds + " с";
    }
    /// <summary>
    /// Validates the chosen mode and builds its command. Every refusal shows a message and returns
    /// without sending.
    /// </summary>
    void StartFlight()
    {
        // Does nothing with no data, with data more than 5 s old, or when autopilot is
        // unsupported.
        if (latest == null || DateTime.UtcNow - latest.Utc > TimeSpan.FromSeconds(5) || !latest.Autopilot.Supported) return;
        if (mode.SelectedIndex == 10) { SendShipControl(); return; }
        // Every mode except the sun turn needs the battery and hydrogen departure checks on the
        // game side.
        if (mode.SelectedIndex != 4 && !latest.Autopilot.DepartureResourcesSupported) { MessageBox.Show(this, "Для проверки батарей и водорода обновите плагин и перезапустите игру."); return; }
        // Common settings go into every command whatever the mode. For example, a welding command
        // also carries the mining values.
        var c = new AutopilotCommand { Session = latest.Autopilot.Session, Speed = (double)speed.Value, StandOff = (double)clearance.Value, FastTravel = fastTravel.Checked, UseAtmospheric = atmospheric.Checked, MiningDistance = (double)miningDistance.Value, MiningSpeed = (double)miningSpeed.Value, MiningReturnSpeed = (double)miningReturnSpeed.Value, DockAfterMining = autoDock.Checked, AllowUncoveredMining = uncoveredMining.Checked };
        c.RemoteControllerId = SelectedRemoteId;
        // A picked remote is used only once the game reports that same remote as selected and its
        // telemetry comes from that remote's grid. Otherwise the launch waits for matching data.
        if (c.RemoteControllerId > 0 && (!latest.Autopilot.UnattendedSupported || latest.Autopilot.SelectedRemoteId != c.RemoteControllerId || latest.Autopilot.ShipGridId != (remoteController.SelectedItem as RemoteControllerInfo)?.GridId)) { status.Text = "Ожидание данных выбранного корабля. Если блок недоступен — приблизьтесь к кораблю и включите его."; return; }
        // A connector id of 0 comes from the placeholder or an empty list.
        c.ShipConnectorId = (dockConnector.SelectedItem as DockConnectorInfo)?.Id ?? 0;
        c.MinimumBatteryPercent = (double)minimumBattery.Value;
        c.MinimumHydrogenPercent = (double)minimumHydrogen.Value;
        c.MiningTarget = veinsOnly.Checked ? MiningTargetMode.Veins : MiningTargetMode.WholeAsteroid;
        c.MiningOreFilter = navigationOreFilter;
        // Modes 8 and 9 go through FleetCommand. Mode 10 has already returned above.
        if (mode.SelectedIndex >= 8) { if (!FleetCommand(c)) return; }
        else if (mode.SelectedIndex == 7)
        {
            // Welding needs game support and a projector chosen in the list.
            if (!latest.Autopilot.WeldingSupported) { MessageBox.Show(this, "Для автосварки обновите плагин и перезапустите игру."); return; }
            var projector = weldProjector.SelectedItem as WeldingProjectorInfo;
            if (projector == null) { MessageBox.Show(this, "Загрузите чертёж в проектор и выберите его в списке."); return; }
            c.Mode = AutopilotMode.Welding; c.WeldProjectorId = projector.Id;
        }
        else if (mode.SelectedIndex == 6)
        {
            if (!latest.Autopilot.ReturnBaseSupported) { MessageBox.Show(this, "Для возврата на базу обновите плагин и перезапустите игру."); return; }
            // Return to base needs a dock saved on the game side.
            if (!latest.Autopilot.DockSaved) { MessageBox.Show(this, "Сначала пристыкуйтесь к базе вручную и нажмите «Запомнить базу»."); return; }
            c.Mode = AutopilotMode.ReturnBase;
        }
        else if (mode.SelectedIndex == 5)
        {
            if (!latest.Autopilot.CoordinatesSupported) { MessageBox.Show(this, "Для полёта к координатам обновите плагин и перезапустите игру."); return; }
            c.Mode = AutopilotMode.Coordinates;
            // Accepts either a GPS string or "X; Y; Z", writing straight into the command's
            // coordinate fields.
            if (!NavigationRules.TryCoordinates(coordinateInput.Text, out c.X, out c.Y, out c.Z)) { MessageBox.Show(this, "Введите GPS-строку либо три координаты X; Y; Z."); return; }
        }
        else if (mode.SelectedIndex == 4)
        {
            if (!latest.Autopilot.SunSupported) { MessageBox.Show(this, "Для разворота к Солнцу обновите плагин и перезапустите игру."); return; }
            c.Mode = AutopilotMode.Sun;
        }
        else if (mode.SelectedIndex == 2)
        {
            c.Mode = AutopilotMode.Landing;
            // Landing accepts only a GPS string.
            if (!NavigationRules.TryGps(gps.Text, out c.X, out c.Y, out c.Z)) { MessageBox.Show(this, "Вставьте GPS из игры: GPS:Название:X:Y:Z:"); return; }
        }
        else if (mode.SelectedIndex == 1)
        {
            // Copies the checked tour ids; an empty route is refused.
            c.Mode = AutopilotMode.Tour; c.Route = [.. route.CheckedIds];
            if (c.Route.Count == 0) { MessageBox.Show(this, "Отметьте астероиды для обхода."); return; }
        }
        else
        {
            // Mining checks run in order: basic support, multi-pass support, then the optional
            // features the user switched on.
            if (mode.SelectedIndex == 3 && !latest.Autopilot.MiningSupported) { MessageBox.Show(this, "Для автобурения обновите плагин и перезапустите игру."); return; }
            if (mode.SelectedIndex == 3 && !latest.Autopilot.MultiPassMiningSupported) { MessageBox.Show(this, "Для добычи жил и нескольких проходов обновите плагин и перезапустите игру."); return; }
            if (mode.SelectedIndex == 3 && uncoveredMining.Checked && !latest.Autopilot.UncoveredMiningSupported) { MessageBox.Show(this, "Для режима «Не перекрытые зоны» обновите плагин и перезапустите игру."); return; }
            // A return speed other than the 0.3 m/s default requires a game side that supports it.
            if (mode.SelectedIndex == 3 && miningReturnSpeed.Value != 0.3M && !latest.Autopilot.MiningAirTravelSupported) { MessageBox.Show(this, "Для регулировки скорости возврата обновите плагин и перезапустите игру."); return; }
            // Docking after mining needs docking support, plus either a saved dock or automatic
            // dock saving.
            if (mode.SelectedIndex == 3 && autoDock.Checked && (!latest.Autopilot.DockingSupported || (!latest.Autopilot.DockSaved && !latest.Autopilot.AutomaticDockSaveSupported))) { MessageBox.Show(this, "Сначала запомните стыковку с базой либо обновите плагин для автоматического сохранения базы."); return; }
            c.Mode = mode.SelectedIndex == 3 ? AutopilotMode.Mining : AutopilotMode.Asteroid;
            // Both asteroid and mining modes need a selected asteroid tile.
            if (asteroid.SelectedId is not long id) { MessageBox.Show(this, "Выберите астероид."); return; }
            c.AsteroidId = id;
        }
        Send(c);
    }
    /// <summary>
    /// Asks the game side to record the current dock. Render confirms it once the same Id comes
    /// back.
    /// </summary>
    void SaveDock()
    {
        // Refused while active, with data over 5 s old, or without docking support.
        if (latest == null || DateTime.UtcNow - latest.Utc > TimeSpan.FromSeconds(5) || latest.Autopilot.Active || !latest.Autopilot.DockingSupported) return;
        var c = new AutopilotCommand { Mode = AutopilotMode.RecordDock, Session = latest.Autopilot.Session, RemoteControllerId = SelectedRemoteId, ShipConnectorId = (dockConnector.SelectedItem as DockConnectorInfo)?.Id ?? 0 };
        // Remembered so that Render can switch on after-mining docking once this exact save is
        // confirmed.
        pendingDockSave = c.Id;
        Send(c);
    }
    /// <summary>
    /// The single exit for every command. It stamps aim mode and backend, checks backend support,
    /// writes or stores the command, and starts acknowledgement tracking.
    /// </summary>
    void Send(AutopilotCommand command)
    {
        try
        {
            // Every command carries the current aim mode, which is 0 without a provider.
            command.AimMode = AttackAimMode?.Invoke() ?? 0;
            command.Backend = flightBackend.SelectedIndex == 0 ? FlightBackend.ProgrammableBlock : FlightBackend.Plugin;
            // A programmable-block command is refused when the game lacks support, except Stop,
            // and except before the first Snapshot, when there is nothing to check.
            if (command.Backend == FlightBackend.ProgrammableBlock && command.Mode != AutopilotMode.Stop && latest != null && !latest.Autopilot.FlightBackendSupported)
            {
                status.Text = "Для исполнителя ПБ обновите плагин и перезапустите игру.";
                return;
            }
            // In test mode the command is only kept in testCommand, and nothing is written.
            if (!test) Files.Write(Files.AutopilotPath, command); else testCommand = command;
            // Every sent command replaces the pending one, so only the latest is tracked for
            // acknowledgement.
            pendingId = command.Id; pendingAt = DateTime.UtcNow;
            status.Text = command.Mode == AutopilotMode.Stop ? "Отправлена команда остановки и включения гасителей." : "Команда отправлена, ожидание подтверждения…";
        }
        catch (Exception ex) { status.Text = "Команда не отправлена: " + ex.Message; }
    }
    /// <summary>
    /// Self-test of the single-ship modes. It uses the view's own controls, throws on the first
    /// mismatch, and saves screenshots.
    /// </summary>
    internal void VerifyAndCapture(string folder)
    {
        // Must run in test mode so that no command reaches the real command file.
        if (!test) throw new Exception("UI verification must use test mode");
        string miningPreferencePath = Path.Combine(folder, "mining-preferences-test.xml");
        var preferences = new Settings();
        // Separate test views check that mining preferences written through the callbacks are
        // restored by a fresh view read from the same file.
        using (var miningUi = new AutopilotView(true))
        {
            miningUi.ConfigureMiningPreferences(false, false, (uncovered, dock) =>
            {
                preferences.MiningAllowUncovered = uncovered;
                preferences.MiningAutoDock = dock;
                Files.Write(miningPreferencePath, preferences);
            });
            miningUi.uncoveredMining.Checked = true;
            miningUi.autoDock.Checked = true;
            miningUi.ConfigureMiningTarget(true, veins =>
            {
                preferences.MiningVeinsOnly = veins;
                Files.Write(miningPreferencePath, preferences);
            });
            // Checking "whole asteroid" fires the veins handler, which writes the veins-only flag
            // as false.
            miningUi.wholeAsteroid.Checked = true;

            Settings restoredMining = Files.Read<Settings>(miningPreferencePath);
            using (var restoredMiningUi = new AutopilotView(true))
            {
                restoredMiningUi.ConfigureMiningPreferences(restoredMining.MiningAllowUncovered,
                    restoredMining.MiningAutoDock, null);
                restoredMiningUi.ConfigureMiningTarget(restoredMining.MiningVeinsOnly, null);
                if (!restoredMiningUi.wholeAsteroid.Checked || restoredMiningUi.veinsOnly.Checked)
                    throw new Exception("Mining target selector not restored after reload");
                if (!restoredMiningUi.uncoveredMining.Checked || !restoredMiningUi.autoDock.Checked)
                    throw new Exception("Mining checkboxes not restored after reload");
            }
            // Unchecking must also be written, so the stored flags go back to false.
            miningUi.uncoveredMining.Checked = false;
            miningUi.autoDock.Checked = false;
            restoredMining = Files.Read<Settings>(miningPreferencePath);
            if (restoredMining.MiningAllowUncovered || restoredMining.MiningAutoDock)
                throw new Exception("Unchecked mining preferences not persisted");
        }
        // Two asteroids at 1000 m and 2000 m, with departure support.
        var snapshot = new Snapshot { Autopilot = new() { Supported = true, DepartureResourcesSupported = true, Session = "test-session", State = "Готов к полёту", Ship = "Корабль (тест)" } };
        snapshot.Asteroids.Add(new() { Id = 1, Name = "Asteroid_01", DistanceMeters = 1000 });
        snapshot.Asteroids.Add(new() { Id = 2, Name = "Asteroid_02", DistanceMeters = 2000 });
        Render(snapshot, false);
        // A checked tour asteroid must survive a re-render, and start must be enabled.
        mode.SelectedIndex = 1; route.SetItemChecked(0, true);
        Render(snapshot, false);
        if (route.CheckedIds.Length != 1 || !start.Enabled) throw new Exception("Autopilot route selection/state lost");
        // Filter checks: titanium keeps only asteroid 1 and drops the hidden route id; uranium
        // empties both lists; a two-ore filter keeps both asteroids.
        snapshot.Ores.Add(new() { AsteroidId = 1, Asteroid = "Asteroid_01", Ore = "Titanium", VolumeM3 = 12_400, ScanLod = 2 });
        snapshot.Ores.Add(new() { AsteroidId = 2, Asteroid = "Asteroid_02", Ore = "Iron", VolumeM3 = 56_000, ScanLod = 2 });
        route.SetItemChecked(1, true);
        Render(snapshot, false, "Titanium");
        if (asteroid.Count != 1 || asteroid.Ids[0] != 1 || route.Count != 1 || route.CheckedIds.Length != 1) throw new Exception("Autopilot ore filter failed or hidden route retained");
        Render(snapshot, false, "Uranium");
        if (asteroid.Count != 0 || route.CheckedIds.Length != 0) throw new Exception("No-match filter retained navigation targets");
        Render(snapshot, false, "железо, Titanium");
        if (asteroid.Count != 2) throw new Exception("Navigation multi-ore filter failed");
        Render(snapshot, false);
        mode.SelectedIndex = 0;
        // Tiles must show new distance and volume, and a clicked tile must stay selected across a
        // refresh.
        snapshot.Asteroids[0].DistanceMeters = 840;
        snapshot.Ores[0].VolumeM3 = 13_000;
        Render(snapshot, false);
        if (!asteroid.Controls[0].AccessibleName.Contains("840 м") || !asteroid.Controls[0].AccessibleName.Contains("Titanium") || !asteroid.Controls[0].AccessibleName.Contains("13")) throw new Exception("Asteroid tile telemetry did not update");
        ((Button)asteroid.Controls[1]).PerformClick();
        Render(snapshot, false);
        StartFlight();
        if (testCommand?.AsteroidId != 2) throw new Exception("Clicked asteroid tile selection lost on telemetry refresh");
        ((Button)asteroid.Controls[0]).PerformClick();
        StartFlight();
        if (testCommand?.Mode != AutopilotMode.Asteroid || testCommand.AsteroidId != 1) throw new Exception("Asteroid tile flight target missing");
        // The default thresholds go out as 15 % and 90 %... 85 %; changed values go out as
        // entered.
        if (testCommand.MinimumBatteryPercent != 15 || testCommand.MinimumHydrogenPercent != 85)
            throw new Exception("Default resource thresholds not transmitted");
        minimumBattery.Value = 25;
        minimumHydrogen.Value = 90;
        StartFlight();
        if (testCommand.MinimumBatteryPercent != 25 || testCommand.MinimumHydrogenPercent != 90)
            throw new Exception("Configured resource thresholds not transmitted");
        minimumBattery.Value = 15;
        minimumHydrogen.Value = 85;
        // Volume sort puts the richer asteroid first without changing the selection, and it
        // re-sorts after a scan update.
        asteroidSort.SelectedIndex = 1;
        if (!asteroid.Ids.SequenceEqual([2, 1]) || asteroid.SelectedId != 1) throw new Exception("Volume sorting changed selection or did not put the richest asteroid first");
        snapshot.Ores[0].VolumeM3 = 60_000;
        Render(snapshot, false);
        if (asteroid.Ids[0] != 1) throw new Exception("Resource volume order did not refresh after scan update");
        snapshot.Ores[0].VolumeM3 = 13_000;
        asteroidSort.SelectedIndex = 2;
        if (!asteroid.Ids.SequenceEqual([1, 2])) throw new Exception("Asteroid name ordering failed");
        asteroidSort.SelectedIndex = 3;
        if (!asteroid.Ids.SequenceEqual(snapshot.Ores.OrderBy(o => OreRules.Name(o.Ore), StringComparer.CurrentCultureIgnoreCase).Select(o => o.AsteroidId))) throw new Exception("Localized resource name ordering failed");
        asteroidSort.SelectedIndex = 0;
        Render(snapshot, false);
        using (var tileShot = new Bitmap(Width, Height))
        {
            DrawToBitmap(tileShot, new(Point.Empty, tileShot.Size));
            tileShot.Save(Path.Combine(folder, "asteroid-tiles-test.png"));
        }
        // A tour of both asteroids sends their ids in tile order.
        mode.SelectedIndex = 1; route.SetItemChecked(0, true); route.SetItemChecked(1, true);
        Render(snapshot, false); StartFlight();
        if (testCommand?.Mode != AutopilotMode.Tour || !testCommand.Route.SequenceEqual([1, 2])) throw new Exception("Asteroid tile tour targets lost");
        // Stale data must disable start.
        Render(snapshot, true);
        if (start.Enabled) throw new Exception("Stale autopilot launch enabled");
        Render(snapshot, false);
        mode.SelectedIndex = 2;
        // Deletes old test files first, so the saved-place persistence checks start empty.
        string landingPath = Path.Combine(folder, "landing-places-test.xml");
        if (File.Exists(landingPath)) File.Delete(landingPath);
        using (var landing = new SavedLandingView(gps, () => "Тестовый мир", landingPath))
            landing.VerifyPersistence();
        gps.Text = "GPS:Посадочная площадка:123.5:456:789:";
        StartFlight();
        if (pendingId == "") throw new Exception("Landing command missing");
        if (!test) throw new Exception("UI verification must use test mode");
        // Mining sends the default 0.3 m/s feed and the 500 m pass; a 10 m/s feed must also go
        // through.
        snapshot.Autopilot.MiningSupported = snapshot.Autopilot.MultiPassMiningSupported = true;
        Render(snapshot, false); mode.SelectedIndex = 3;
        StartFlight();
        if (testCommand?.Mode != AutopilotMode.Mining || testCommand.AsteroidId != 1 || testCommand.MiningSpeed != .3 || testCommand.MiningDistance != 500)
            throw new Exception("Mining command parameters missing");
        miningSpeed.Value = 10;
        StartFlight();
        if (testCommand.MiningSpeed != 10) throw new Exception("Mining feed above 1 m/s cannot be entered or transmitted");
        miningSpeed.Value = 0.3M;
        // Connector checks: the saved choice is sent, survives a reorder, stays when removed from
        // the ship, and is not carried to another ship.
        snapshot.Autopilot.ShipGridId = 100;
        snapshot.Autopilot.ConnectorSelectionSupported = true;
        snapshot.Autopilot.ShipConnectors =
        [
            new DockConnectorInfo { Id = 11, Name = "Коннектор" },
            new DockConnectorInfo { Id = 12, Name = "Коннектор" }
        ];
        ConfigureDockConnectors([new() { ShipGridId = 100, ConnectorId = 12 }], null);
        Render(snapshot, false);
        StartFlight();
        if (testCommand.ShipConnectorId != 12) throw new Exception("Saved connector choice not sent with flight command");
        snapshot.Autopilot.ShipConnectors.Reverse();
        Render(snapshot, false);
        if (((DockConnectorInfo?)dockConnector.SelectedItem)?.Id != 12)
            throw new Exception("Connector choice changed after list reorder");
        snapshot.Autopilot.ShipConnectors.RemoveAll(c => c.Id == 12);
        Render(snapshot, false);
        if (((DockConnectorInfo?)dockConnector.SelectedItem)?.Id != 12)
            throw new Exception("Removed connector was silently replaced by another connector");
        snapshot.Autopilot.ShipGridId = 101;
        snapshot.Autopilot.ShipConnectors =
        [
            new DockConnectorInfo { Id = 21 },
            new DockConnectorInfo { Id = 22 }
        ];
        Render(snapshot, false);
        var selectedConnector = dockConnector.SelectedItem as DockConnectorInfo;
        if (selectedConnector?.Id != 0)
            throw new Exception("Connector from another ship was selected automatically");
        snapshot.Autopilot.ShipGridId = 0;
        snapshot.Autopilot.ShipConnectors.Clear();
        // Clears the choices so that the mining launches below send connector 0.
        ConfigureDockConnectors([], null);
        Render(snapshot, false);
        // Vein mode sends the titanium filter; whole-asteroid mode is sent when its button is
        // checked.
        Render(snapshot, false, "Titanium");
        StartFlight();
        if (testCommand.MiningTarget != MiningTargetMode.Veins || testCommand.MiningOreFilter != "Titanium")
            throw new Exception("Vein mode must carry the selected ore filter");
        wholeAsteroid.Checked = true;
        StartFlight();
        if (testCommand.MiningTarget != MiningTargetMode.WholeAsteroid)
            throw new Exception("Whole asteroid selector not transmitted");
        veinsOnly.Checked = true;
        Render(snapshot, false);
        // After-mining docking may launch without a saved dock when the game can save one
        // automatically.
        snapshot.Autopilot.DockingSupported = true; snapshot.Autopilot.AutomaticDockSaveSupported = true; snapshot.Autopilot.DockSaved = false; autoDock.Checked = true;
        Render(snapshot, false);
        StartFlight();
        if (testCommand?.Mode != AutopilotMode.Mining || !testCommand.DockAfterMining) throw new Exception("Automatic base capture launch blocked by absent old profile");
        autoDock.Checked = false;
        if (testCommand.AllowUncoveredMining) throw new Exception("Incomplete drill coverage must be opt-in");
        // Uncovered mining and the return speed reach the command only once the game reports
        // support for them.
        snapshot.Autopilot.UncoveredMiningSupported = true;
        uncoveredMining.Checked = true;
        Render(snapshot, false); StartFlight();
        if (testCommand?.Mode != AutopilotMode.Mining || !testCommand.AllowUncoveredMining) throw new Exception("Uncovered mining checkbox not transmitted");
        uncoveredMining.Checked = false; StartFlight();
        if (testCommand.AllowUncoveredMining) throw new Exception("Uncovered mining option cannot be disabled");
        snapshot.Autopilot.MiningAirTravelSupported = true; miningReturnSpeed.Value = 5;
        Render(snapshot, false); StartFlight();
        if (testCommand.MiningReturnSpeed != 5) throw new Exception("Mining return speed not transmitted");
        miningReturnSpeed.Value = 0.3M;
        snapshot.Autopilot.SunSupported = true;
        Render(snapshot, false); mode.SelectedIndex = 4; StartFlight();
        if (testCommand?.Mode != AutopilotMode.Sun) throw new Exception("Sun command missing");
        snapshot.Autopilot.DockingSupported = true;
        // A confirmed dock save whose record Id matches the command switches on after-mining
        // docking.
        Render(snapshot, false); mode.SelectedIndex = 3; SaveDock();
        if (testCommand?.Mode != AutopilotMode.RecordDock || testCommand.Session != "test-session") throw new Exception("Dock capture command missing");
        snapshot.Autopilot.CommandId = testCommand.Id;
        snapshot.Autopilot.DockRecordId = testCommand.Id;
        snapshot.Autopilot.DockSaved = true; snapshot.Autopilot.DockName = "База / Коннектор (тест)";
        Render(snapshot, false);
        if (!autoDock.Checked) throw new Exception("Dock capture acknowledgement did not enable mining return");
        StartFlight();
        if (testCommand?.Mode != AutopilotMode.Mining || !testCommand.DockAfterMining) throw new Exception("Mining docking command missing");
        using (var shot = new Bitmap(Width, Height)) { DrawToBitmap(shot, new(Point.Empty, shot.Size)); shot.Save(Path.Combine(folder, "mining-docking-test.png")); }
        mode.SelectedIndex = 4;
        // Coordinates accept both the "X; Y; Z" and the GPS form.
        snapshot.Autopilot.CoordinatesSupported = true; Render(snapshot, false); mode.SelectedIndex = 5;
        coordinateInput.Text = "1000; -200; 350";
        StartFlight();
        if (testCommand?.Mode != AutopilotMode.Coordinates || testCommand.X != 1000 || testCommand.Y != -200 || testCommand.Z != 350)
            throw new Exception("Manual coordinate command missing");
        coordinateInput.Text = "GPS:Точка:10.5:-20:30:";
        StartFlight();
        if (testCommand?.Mode != AutopilotMode.Coordinates || testCommand.X != 10.5 || testCommand.Y != -20 || testCommand.Z != 30)
            throw new Exception("GPS coordinate command missing");
        string coordinatePath = Path.Combine(folder, "coordinate-places-test.xml");
        if (File.Exists(coordinatePath)) File.Delete(coordinatePath);
        using (var saved = new SavedLandingView(coordinateInput, () => "Тестовый мир", coordinatePath, true))
            saved.VerifyPersistence();
        // Return to base needs a saved dock, which the steps above set.
        snapshot.Autopilot.ReturnBaseSupported = true;
        Render(snapshot, false); mode.SelectedIndex = 6; StartFlight();
        if (testCommand?.Mode != AutopilotMode.ReturnBase || testCommand.Session != "test-session") throw new Exception("Return to base command missing");
        using (var shot = new Bitmap(Width, Height)) { DrawToBitmap(shot, new(Point.Empty, shot.Size)); shot.Save(Path.Combine(folder, "return-base-test.png")); }
        // The chosen projector must be sent and must stay selected after the list is reversed.
        snapshot.Autopilot.WeldingSupported = true;
        snapshot.Autopilot.WeldingProjectors =
        [
            new() { Id = 710, Name = "База / Проектор", Remaining = 80, Total = 100 },
            new() { Id = 711, Name = "Второй проектор", Remaining = 10, Total = 20 }
        ];
        Render(snapshot, false);
        mode.SelectedIndex = 7; weldProjector.SelectedIndex = 1; StartFlight();
        if (testCommand?.Mode != AutopilotMode.Welding || testCommand.WeldProjectorId != 711)
            throw new Exception("Welding projector selection not sent");
        snapshot.Autopilot.WeldingProjectors.Reverse();
        Render(snapshot, false);
        if (((WeldingProjectorInfo?)weldProjector.SelectedItem)?.Id != 711)
            throw new Exception("Welding projector changed after refresh");
        // Remote checks: the saved choice is restored and sent as SelectShip, survives a reorder
        // and a missing report, is dropped in another world, and comes back in the original world.
        snapshot.Autopilot.UnattendedSupported = true;
        snapshot.Autopilot.RemoteControllers =
        [
            new() { Id = 901, GridId = 100, Name = "Assembler 1 / УУ" },
            new() { Id = 902, GridId = 101, Name = "Другой корабль / УУ" }
        ];
        ConfigureRemoteController(snapshot.World, 901, null);
        Render(snapshot, false);
        if (SelectedRemoteId != 901 || testCommand?.Mode != AutopilotMode.SelectShip || testCommand.RemoteControllerId != 901)
            throw new Exception("Saved independent ship selection not restored");
        snapshot.Autopilot.SelectedRemoteId = 901;
        snapshot.Autopilot.ShipGridId = 100;
        Render(snapshot, false);
        StartFlight();
        if (testCommand?.Mode != AutopilotMode.Welding || testCommand.RemoteControllerId != 901 || testCommand.WeldProjectorId != 711)
            throw new Exception("Independent welding command lost ship or projector");
        snapshot.Autopilot.RemoteControllers.Reverse();
        Render(snapshot, false);
        if (SelectedRemoteId != 901) throw new Exception("Remote selection changed after reorder");
        snapshot.Autopilot.RemoteControllers.Clear();
        Render(snapshot, false);
        if (SelectedRemoteId != 901 || ((RemoteControllerInfo)remoteController.SelectedItem!).Available)
            throw new Exception("Missing remote silently switched to another ship");
        snapshot.Autopilot.RemoteControllers = [new() { Id = 901, GridId = 100, Name = "Assembler 1 / УУ" }];
        Render(snapshot, false);
        string worldBackup = snapshot.World;
        snapshot.World = "Другой мир";
        Render(snapshot, false);
        if (SelectedRemoteId != 0) throw new Exception("Remote choice leaked into another world");
        snapshot.World = worldBackup;
        Render(snapshot, false);
        if (SelectedRemoteId != 901) throw new Exception("Remote choice lost after world change");
        string remotePath = Path.Combine(folder, "remote-settings-test.xml");
        Files.Write(remotePath, new Settings { RemoteControllerWorld = snapshot.World, RemoteControllerId = 901 });
        var remoteSettings = Files.Read<Settings>(remotePath);
        if (remoteSettings.RemoteControllerWorld != snapshot.World || remoteSettings.RemoteControllerId != 901) throw new Exception("Remote selection persistence failed");
        string remoteCommandPath = Path.Combine(folder, "remote-command-test.xml");
        Files.Write(remoteCommandPath, testCommand);
        if (Files.Read<AutopilotCommand>(remoteCommandPath).RemoteControllerId != 901) throw new Exception("Remote command serialization failed");
        Application.DoEvents();
        using (var shot = new Bitmap(Width, Height)) { DrawToBitmap(shot, new(Point.Empty, shot.Size)); shot.Save(Path.Combine(folder, "welding-test.png")); }
        mode.SelectedIndex = 5;
        // 45,751 s must show as 12 h 42 min, and −1 as unavailable.
        snapshot.Autopilot.Active = true;
        snapshot.Autopilot.CoordinatesEtaSupported = true;
        snapshot.Autopilot.EstimatedArrivalSeconds = 45_751;
        Render(snapshot, false);
        if (!status.Text.Contains("До прибытия: ≈ 12 ч 42 мин") || !telemetry.Text.Contains("До прибытия:"))
            throw new Exception("Coordinate ETA not displayed in compact and detailed information");
        snapshot.Autopilot.EstimatedArrivalSeconds = -1;
        Render(snapshot, false);
        if (!status.Text.Contains("расчёт недоступен")) throw new Exception("Blocked coordinate ETA should not show zero arrival time");
        snapshot.Autopilot.EstimatedArrivalSeconds = 45_751;
        Render(snapshot, false);
        using (var shot = new Bitmap(Width, Height)) { DrawToBitmap(shot, new(Point.Empty, shot.Size)); shot.Save(Path.Combine(folder, "autopilot-test.png")); }
    }
    /// <summary>
    /// Caps the width of wrapping children so that their text wraps inside the given width, and
    /// recurses into nested flow panels.
    /// </summary>
    internal static void FitControls(Control parent, int width)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is Label or CheckBox or RadioButton or FlowLayoutPanel)
            {
                Size size = new(width, 0);
                // Assigns the size only when it differs, so repeated layout passes do not keep
                // setting the same value.
                if (child.MaximumSize != size) child.MaximumSize = size;
                // Checkboxes with a fixed size keep their 42 px two-line height and take the new
                // width.
                if (child is CheckBox checkbox && !checkbox.AutoSize && checkbox.Size != new Size(width, 42))
                    checkbox.Size = new(width, 42);
            }
            // Nested panels get 6 px less, but never under 100 px.
            if (child is FlowLayoutPanel flow) FitControls(flow, Math.Max(100, width - 6));
        }
    }
}
