/*
 * Reads a snapshot file from the in-game plugin once a second and shows it in an asteroid tree, an
 * ore grid and several tab views. It also writes user settings to a settings file. Each timer tick
 * runs ReadSnapshot, then Render, then RefreshGroups, RefreshRows and RefreshProgress. Tree nodes
 * and grid rows are cached by asteroid id and by (asteroid, ore), so a refresh edits them in place
 * and the user's selection, scroll, sort and expansion survive. The `rebuilding` flag keeps the
 * tree's own events from overwriting that state while code changes it. Test mode skips all file
 * access and the timer. EmbedAutopilot reuses the form as a borderless child that shows only the
 * autopilot tab.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace LorriTor;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Shared palette for the form, buttons, grid headers, tree and text boxes.
    /// </summary>
    static readonly Color Back = Color.FromArgb(17, 24, 35), PanelColor = Color.FromArgb(25, 35, 49), Accent = Color.FromArgb(93, 225, 190);
    /// <summary>
    /// Depth-first search in pre-order: returns the first TabControl that owns a page titled
    /// "Автопилот", checking the control itself before its children, or null if there is none.
    /// </summary>
    internal static TabControl? FindAutopilotTabs(Control root)
    {
        if (root is TabControl tabs && tabs.TabPages.Cast<TabPage>().Any(p => p.Text == "Автопилот"))
            return tabs;
        foreach (Control child in root.Controls)
            if (FindAutopilotTabs(child) is { } found) return found;
        return null;
    }
    /// <summary>
    /// Same pre-order search, but for a TabPage titled "Настройки". EmbedAutopilot runs it inside
    /// the autopilot view.
    /// </summary>
    internal static TabPage? FindSettingsTab(Control root)
    {
        if (root is TabPage page && page.Text == "Настройки") return page;
        foreach (Control child in root.Controls)
            if (FindSettingsTab(child) is { } found) return found;
        return null;
    }
    readonly PrinterView printerView;
    readonly Label connection = new(), footer = new();
    readonly AutopilotView autopilotView;
    readonly StableGrid grid = new();
    readonly TreeView groups = new();
    /// <summary>
    /// One grid row per (asteroid id, ore name), so RefreshRows can reuse the same row object
    /// instead of recreating it.
    /// </summary>
    readonly Dictionary<(long Asteroid, string Ore), DataGridViewRow> rows = new();
    readonly Dictionary<long, TreeNode> asteroidNodes = new();
    readonly Dictionary<(long Asteroid, string Ore), TreeNode> oreNodes = new();
    /// <summary>
    /// The user's expand or collapse choice per asteroid id. Entries outlive the nodes, so an
    /// asteroid that a filter hid and then shows again comes back in the state the user left it.
    /// </summary>
    readonly Dictionary<long, bool> expanded = new();
    readonly Label progress = new();
    readonly TextBox filter = new();
    readonly NumericUpDown radius = new(), count = new(), budget = new();
    readonly RadioButton fast = new(), balanced = new(), full = new();
    readonly CheckBox esp = new(), oreEsp = new(), espFilterOnly = new(), showResources = new(), scanShips = new();
    readonly ShipView shipView = new();
    readonly BlockHighlightView blockHighlightView = new();
    readonly OreCalculatorView oreCalculatorView = new();
    readonly InventoryFillView inventoryFillView = new();
    readonly CheckBox top = new(), enabled = new(), allAsteroids = new();
    /// <summary>
    /// A Forms timer raises Tick on the UI thread, so ReadSnapshot can touch controls directly.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new();
    /// <summary>
    /// Replaced in the constructor by the loaded file. Every save callback changes this one
    /// instance and then writes it out whole.
    /// </summary>
    Settings settings = new();
    /// <summary>
    /// Last rendered snapshot. The Refresh methods return early while it is null.
    /// </summary>
    Snapshot? latest;
    /// <summary>
    /// Starts as an empty lookup, so indexing it before the first Render gives an empty sequence
    /// instead of failing.
    /// </summary>
    ILookup<long, OreInfo> oreByAsteroid = Enumerable.Empty<OreInfo>().ToLookup(o => o.AsteroidId);
    /// <summary>
    /// The "Все астероиды" entry, created on the first RefreshGroups and kept as the first root
    /// node.
    /// </summary>
    TreeNode? allNode;
    readonly bool test;
    /// <summary>
    /// Set while RefreshGroups edits the tree, so selection and expand events raised by code are
    /// ignored.
    /// </summary>
    bool rebuilding;
    /// <summary>
    /// Null means the grid shows every asteroid.
    /// </summary>
    long? selectedAsteroid;
    /// <summary>
    /// Set by EmbedAutopilot. Render then feeds only the autopilot view.
    /// </summary>
    bool embeddedCombat;
    /// <summary>
    /// Set by Render from the snapshot's age and by ReadSnapshot on any read error.
    /// </summary>
    public bool IsStale { get; private set; }
    public int RowCount => grid.Rows.Count;
    /// <summary>
    /// Leaves out the "all" node; for example, 61 root nodes give 60. The "empty" placeholders are
    /// child nodes, so they are not counted.
    /// </summary>
    public int GroupCount => groups.Nodes.Count > 0 ? groups.Nodes.Count - 1 : 0;

    /// <summary>
    /// Order matters: controls are built and wired first, then settings are loaded into them, then
    /// the views get their save callbacks. Handlers wired before loading, such as the filter and
    /// "all asteroids" ones, run while the saved values are applied.
    /// </summary>
    public MainForm(bool test = false, bool showAutopilot = false, string showTab = "")
    {
        this.test = test;
        autopilotView = new(test);
        printerView = new(test);
        DoubleBuffered = true;
        Text = "LorriTor — Space Engineers";
        ClientSize = new(1343, 1034); MinimumSize = new(1180, 650); StartPosition = FormStartPosition.CenterScreen; BackColor = Back; ForeColor = Color.Gainsboro; Font = new("Segoe UI", 10);
        // Seven rows: 0, 1, 4 and 5 have zero height, row 2 holds the scan controls (later
        // hidden), row 3 the tabs, which take the remaining space, and row 6 the footer.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(24), ColumnCount = 1, RowCount = 7 };
        foreach (var h in new[] { 0f, 0f, 128 }) root.RowStyles.Add(new(SizeType.Absolute, h));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 0));
        root.RowStyles.Add(new(SizeType.Absolute, 0));
        root.RowStyles.Add(new(SizeType.Absolute, 48));
        Controls.Add(root);
        var restartGame = new Button { Text = "Перезапустить игру", AutoSize = true, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = PanelColor, ForeColor = Accent, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        restartGame.Anchor = AnchorStyles.None;
        // Reads `latest` when clicked, not when wired. The progress callback checks IsDisposed
        // because the awaited work can finish after the form has closed.
        restartGame.Click += async (_, _) =>
            await GameRestart.Run(this, restartGame, message => { if (!IsDisposed) footer.Text = message; }, latest);
        // The helper is given a no-op action; the real work is the async handler added next.
        var startGame = Button("Запустить игру", () => { });
        startGame.Click += async (_, _) =>
        {
            // Both game buttons stay disabled while a launch runs. The finally block re-enables
            // each one that still exists, whether the launch succeeded or failed.
            startGame.Enabled = restartGame.Enabled = false;
            try
            {
                footer.Text = await TorpedoControl.GameLauncher.RunAsync(false, message => { if (!IsDisposed) footer.Text = message; });
            }
            catch (Exception ex) { if (!IsDisposed) footer.Text = "Запуск не выполнен: " + ex.Message; }
            finally { if (!startGame.IsDisposed) startGame.Enabled = true; if (!restartGame.IsDisposed) restartGame.Enabled = true; }
        };
        // Three rows of scan settings. They are hidden in the stand-alone window, and
        // EmbedAutopilot moves their controls into the autopilot settings tab.
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        actions.RowStyles.Add(new(SizeType.Percent, 33f));
        actions.RowStyles.Add(new(SizeType.Percent, 33f));
        actions.RowStyles.Add(new(SizeType.Percent, 34f));

        var row1 = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(0, 10, 0, 0), WrapContents = false };
        row1.Controls.Add(new Label { Text = "Радиус, км", AutoSize = true, Margin = new(0, 5, 5, 0) });
        // Kilometres from 0.1 to 50; SaveSettings stores the value in metres.
        radius.Minimum = .1M; radius.Maximum = 50; radius.DecimalPlaces = 1; radius.Value = 5; radius.Width = 65; row1.Controls.Add(radius);
        row1.Controls.Add(new Label { Text = "Астероидов", AutoSize = true, Margin = new(10, 5, 5, 0) });
        // Ignored while "Все" is checked; SaveSettings then stores 0 for every asteroid.
        count.Minimum = 1; count.Maximum = int.MaxValue; count.Value = 8; count.Width = 60;
        allAsteroids.Text = "Все"; allAsteroids.AutoSize = true; allAsteroids.Checked = true; count.Enabled = false;
        allAsteroids.CheckedChanged += (_, _) => count.Enabled = !allAsteroids.Checked;
        row1.Controls.Add(allAsteroids); row1.Controls.Add(count);
        enabled.Text = "Сканировать"; enabled.Checked = true; enabled.AutoSize = true; row1.Controls.Add(enabled);
        row1.Controls.Add(Button("Применить", () => SaveSettings(false)));
        row1.Controls.Add(Button("Пересканировать", () => SaveSettings(true)));
        top.Text = "Поверх окон"; top.AutoSize = true;
        top.CheckedChanged += (_, _) => TopMost = top.Checked; row1.Controls.Add(top);
        filter.Width = 175; filter.BackColor = PanelColor; filter.ForeColor = Color.White; filter.PlaceholderText = "Фильтр: уран, золото…";
        // Each edit refreshes the tree, the grid and the autopilot view. SaveEspFilter writes only
        // when the trimmed text or the checkbox differs from what is stored.
        filter.TextChanged += (_, _) => { RefreshGroups(); RefreshRows(); if (latest is not null) autopilotView.Render(latest, IsStale, filter.Text); SaveEspFilter(); };
        row1.Controls.Add(filter);
        actions.Controls.Add(row1, 0, 0);

        var row2 = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(0, 6, 0, 0), WrapContents = false };
        row2.Controls.Add(new Label { Text = "Режим", AutoSize = true, Margin = new(0, 4, 6, 0) });
        var modes = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        // Radio buttons map to scan LOD: fast is 2, balanced is 1, full is 0.
        fast.Text = "Быстрый LOD2"; balanced.Text = "Средний LOD1"; full.Text = "Полный LOD0"; fast.Checked = true;
        foreach (var b in new RadioButton[] { fast, balanced, full }) { b.AutoSize = true; modes.Controls.Add(b); }
        row2.Controls.Add(modes);
        row2.Controls.Add(new Label { Text = "Бюджет, мс", AutoSize = true, Margin = new(12, 4, 6, 0) });
        // From 0.25 to 5 ms in steps of 0.25.
        budget.Minimum = .25M; budget.Maximum = 5; budget.DecimalPlaces = 2; budget.Increment = .25M; budget.Value = 2; budget.Width = 65; row2.Controls.Add(budget);
        esp.Text = "ESP в игре"; esp.AutoSize = true; esp.Checked = true; row2.Controls.Add(esp);
        oreEsp.Text = "Метки руды"; oreEsp.AutoSize = true; row2.Controls.Add(oreEsp);
        espFilterOnly.Text = "В игре только по фильтру"; espFilterOnly.AutoSize = true;
        scanShips.Text = "Корабли"; scanShips.Checked = true; scanShips.AutoSize = true;

        var row3 = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(0, 6, 0, 0), WrapContents = false };
        showResources.Text = "Показать ресурсы"; showResources.AutoSize = true;
        row3.Controls.Add(showResources);
        row3.Controls.Add(new Label { Text = "3D-кружки при расстоянии <800 м", AutoSize = true, Margin = new(8, 4, 16, 0) });
        row3.Controls.Add(espFilterOnly);
        row3.Controls.Add(scanShips);

        actions.Controls.Add(row3, 0, 2);
        actions.Controls.Add(row2, 0, 1);
        actions.Visible = false; root.Controls.Add(actions, 0, 2);
        // Collapses row 2, so the scan controls take no space even though they stay in the layout.
        root.RowStyles[2].SizeType = SizeType.Absolute; root.RowStyles[2].Height = 0;
        grid.Dock = DockStyle.Fill; grid.BackgroundColor = PanelColor; grid.BorderStyle = BorderStyle.None; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = false; grid.ReadOnly = true; grid.RowHeadersVisible = false; grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersHeight = 42; grid.ColumnHeadersDefaultCellStyle = new() { BackColor = Color.FromArgb(34, 48, 65), ForeColor = Color.White, Font = new(Font, FontStyle.Bold) };
        // Mono, unlike .NET, does not fall back to the grid's font, so the cell style names it.
        grid.DefaultCellStyle = new() { BackColor = PanelColor, ForeColor = Color.Gainsboro, SelectionBackColor = Color.FromArgb(40, 85, 85), SelectionForeColor = Color.White, Padding = new(5), Font = Font };
        grid.RowTemplate.Height = 37; grid.GridColor = Color.FromArgb(40, 52, 68);
        grid.Columns.Add("asteroid", "Астероид"); grid.Columns.Add("ore", "Руда"); grid.Columns.Add("distance", "≈ до руды, м"); grid.Columns.Add("volume", "Объём, м³"); grid.Columns.Add("state", "Статус");
        grid.Columns[0].FillWeight = 105; grid.Columns[4].FillWeight = 115;
        // A numeric value type makes the columns sort as numbers rather than text. N0 and N1 add
        // thousands separators.
        grid.Columns[2].ValueType = typeof(double); grid.Columns[2].DefaultCellStyle.Format = "N0";
        grid.Columns[3].ValueType = typeof(double); grid.Columns[3].DefaultCellStyle.Format = "N1";
        // Compares cell values first. Ties fall back to asteroid id, then to ordinal ore name, so
        // equal rows keep a fixed order between refreshes. For example, two rows at 500 m on
        // asteroids 3 and 7 put asteroid 3 first when ascending.
        grid.SortCompare += (_, e) =>
        {
            e.SortResult = Comparer.Default.Compare(e.CellValue1, e.CellValue2);
            if (e.SortResult == 0 && grid.Rows[e.RowIndex1].Tag is OreInfo row1 && grid.Rows[e.RowIndex2].Tag is OreInfo row2)
                e.SortResult = row1.AsteroidId.CompareTo(row2.AsteroidId) is var i && i != 0 ? i : string.CompareOrdinal(row1.Ore, row2.Ore);
            e.Handled = true;
        };
        // Volumes from a coarse scan (ScanLod above 0) show "≈" before the N1 number. Only the
        // display text changes; the cell still holds a double, so sorting stays numeric.
        grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == 3 && grid.Rows[e.RowIndex].Tag is OreInfo row && row.ScanLod > 0)
            {
                e.Value = "≈" + row.VolumeM3.ToString("N1");
                e.FormattingApplied = true;
            }
        };
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        content.ColumnStyles.Add(new(SizeType.Percent, 34)); content.ColumnStyles.Add(new(SizeType.Percent, 66));
        groups.Dock = DockStyle.Fill; groups.BackColor = PanelColor; groups.ForeColor = Color.Gainsboro; groups.BorderStyle = BorderStyle.None; groups.HideSelection = false; groups.FullRowSelect = true; groups.ShowLines = true; groups.ShowNodeToolTips = true; groups.LineColor = Accent; groups.ItemHeight = 29;
        // An asteroid node or an ore node selects that asteroid; the "all" node and the "empty"
        // placeholders carry no matching Tag and select null, which shows all asteroids.
        groups.AfterSelect += (_, e) =>
        {
            if (rebuilding) return;
            selectedAsteroid = e.Node.Tag is AsteroidInfo a ? a.Id : e.Node.Tag is OreInfo o ? o.AsteroidId : null;
            RefreshRows(); RefreshProgress();
        };
        // Only the user's own expand and collapse actions are recorded, not those made while
        // rebuilding.
        groups.AfterExpand += (_, e) => { if (!rebuilding && e.Node.Tag is AsteroidInfo a) expanded[a.Id] = true; };
        groups.AfterCollapse += (_, e) => { if (!rebuilding && e.Node.Tag is AsteroidInfo a) expanded[a.Id] = false; };
        content.Controls.Add(groups, 0, 0); content.Controls.Add(grid, 1, 0);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var asteroidTab = new TabPage("Астероиды"); asteroidTab.Controls.Add(content); tabs.TabPages.Add(asteroidTab);
        var shipTab = new TabPage("Корабли / Tech"); shipTab.Controls.Add(shipView); tabs.TabPages.Add(shipTab);
        var highlightTab = new TabPage("Подсветка блоков"); highlightTab.Controls.Add(blockHighlightView); tabs.TabPages.Add(highlightTab);
        var autopilotTab = new TabPage("Автопилот"); autopilotTab.Controls.Add(autopilotView); tabs.TabPages.Add(autopilotTab);
        var calculatorTab = new TabPage("Калькулятор руд"); calculatorTab.Controls.Add(oreCalculatorView); tabs.TabPages.Add(calculatorTab);
        var printerTab = new TabPage("Принтер"); printerTab.Controls.Add(printerView); tabs.TabPages.Add(printerTab);
        var inventoryTab = new TabPage("Заполненность инвентарей"); inventoryTab.Controls.Add(inventoryFillView); tabs.TabPages.Add(inventoryTab);
        // showTab runs after showAutopilot, so a matching tab name wins. An unknown name leaves
        // the earlier choice.
        if (showAutopilot) tabs.SelectedTab = autopilotTab;
        if (!string.IsNullOrEmpty(showTab))
            foreach (TabPage page in tabs.TabPages) if (page.Text == showTab) tabs.SelectedTab = page;
        root.Controls.Add(tabs, 0, 3);
        var footerRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, Margin = Padding.Empty };
        footerRow.ColumnStyles.Add(new(SizeType.Percent, 100));
        // The label column takes the spare width; the four buttons get 180 px each.
        for (var i = 0; i < 4; i++) footerRow.ColumnStyles.Add(new(SizeType.Absolute, 180));
        footerRow.RowStyles.Add(new(SizeType.Percent, 100));
        footer.Text = ""; footer.Dock = DockStyle.Fill; footer.Padding = new(0, 10, 0, 0);
        footerRow.Controls.Add(footer, 0, 0);
        foreach (var (button, column) in new[] { (startGame, 1), (restartGame, 2), (Button("Скопировать GPS", CopyGps), 3), (Button("Выгрузить все GPS", ExportAllGps), 4) })
        {
            button.AutoSize = false; button.Size = new(168, 32); button.Anchor = AnchorStyles.None; button.Margin = new(6, 0, 6, 0);
            footerRow.Controls.Add(button, column, 0);
        }
        root.Controls.Add(footerRow, 0, 6);
        if (!test)
        {
            try
            {
                // Uses the settings file if it exists, otherwise the factory defaults, which are
                // then written so the next start reads the file. Any failure falls back to a new
                // Settings that is not written.
                settings = File.Exists(Files.SettingsPath) ? Files.Read<Settings>(Files.SettingsPath) : TorpedoControl.FactoryDefaults.Read<Settings>("orescope-settings");
                settings.Validate();
                if (!File.Exists(Files.SettingsPath)) Files.Write(Files.SettingsPath, settings);
            }
            catch { settings = new Settings(); }
            // Metres become kilometres for display; for example, 5000 shows as 5.0.
            radius.Value = (decimal)(settings.RadiusMeters / 1000d);
            // MaxAsteroids 0 means every asteroid; the count box then shows 8.
            count.Value = settings.MaxAsteroids == 0 ? 8 : settings.MaxAsteroids; allAsteroids.Checked = settings.MaxAsteroids == 0; enabled.Checked = settings.Enabled;
            // A ScanLod outside 0–2 unchecks all three buttons, and SaveSettings then stores 2.
            fast.Checked = settings.ScanLod == 2; balanced.Checked = settings.ScanLod == 1; full.Checked = settings.ScanLod == 0; budget.Value = (decimal)settings.BudgetMilliseconds;
            esp.Checked = settings.EspEnabled; oreEsp.Checked = settings.EspOreMarkers; scanShips.Checked = settings.ShipsEnabled; showResources.Checked = settings.ShowResources; espFilterOnly.Checked = settings.EspFilterOnly; filter.Text = settings.EspFilter;
            // Reads once when the form first appears, so data shows without waiting a full second
            // for the first tick.
            timer.Interval = 1000; timer.Tick += (_, _) => ReadSnapshot(); timer.Start(); Shown += (_, _) => ReadSnapshot();
        }
        // Each Configure call passes the current values and a callback that updates `settings` and
        // writes the whole file, except in test mode. In test mode these values come from a
        // default Settings.
        autopilotView.ConfigureFleet(settings.FleetWorld, settings.FleetMembers, settings.FleetPattern, settings.FleetGap, (world, ids, pattern, gap) => { settings.FleetWorld = world; settings.FleetMembers = ids; settings.FleetPattern = pattern; settings.FleetGap = gap; if (!test) Files.Write(Files.SettingsPath, settings); });
        inventoryFillView.ConfigureCategories(settings.InventoryCategoryMask, mask => { settings.InventoryCategoryMask = mask; if (!test) Files.Write(Files.SettingsPath, settings); });
        printerView.Configure(settings, () => { if (!test) Files.Write(Files.SettingsPath, settings); });
        blockHighlightView.Configure(settings, () => { if (!test) Files.Write(Files.SettingsPath, settings); });
        // Unlike the calls above, this callback catches write errors and reports them in the
        // footer.
        autopilotView.ConfigureResourceSettings(settings.MinimumBatteryPercent, settings.MinimumHydrogenPercent, (battery, hydrogen) => { settings.MinimumBatteryPercent = battery; settings.MinimumHydrogenPercent = hydrogen;
            try { if (!test) Files.Write(Files.SettingsPath, settings); } catch (Exception ex) { footer.Text = "Не удалось сохранить пороги вылета: " + ex.Message; } });
        autopilotView.ConfigureMiningPreferences(
            settings.MiningAllowUncovered,
            settings.MiningAutoDock,
            (uncovered, dock) =>
            {
                settings.MiningAllowUncovered = uncovered;
                settings.MiningAutoDock = dock;
                try { if (!test) Files.Write(Files.SettingsPath, settings); }
                catch (Exception ex) { footer.Text = "Не удалось сохранить настройки бурения: " + ex.Message; }
            });
        autopilotView.ConfigureMiningTarget(settings.MiningVeinsOnly, v => { settings.MiningVeinsOnly = v;
            try { if (!test) Files.Write(Files.SettingsPath, settings); } catch (Exception ex) { footer.Text = "Не удалось сохранить режим добычи: " + ex.Message; } });
        oreCalculatorView.ConfigureColumns(settings.OreCalculatorColumns, v => { settings.OreCalculatorColumns = v;
            try { if (!test) Files.Write(Files.SettingsPath, settings); } catch (Exception ex) { footer.Text = "Не удалось сохранить число колонок: " + ex.Message; } });
        // Keeps at most one connector choice per ship grid: old entries for that ship are removed
        // before the new one is added. A null list is created first.
        autopilotView.ConfigureDockConnectors(settings.DockConnectors, (ship, connector) =>
        {
            settings.DockConnectors ??= new();
            settings.DockConnectors.RemoveAll(choice => choice.ShipGridId == ship);
            settings.DockConnectors.Add(new() { ShipGridId = ship, ConnectorId = connector });
            try { if (!test) Files.Write(Files.SettingsPath, settings); }
            catch (Exception ex) { footer.Text = "Не удалось сохранить выбор коннектора: " + ex.Message; }
        });
        autopilotView.ConfigureRemoteController(settings.RemoteControllerWorld, settings.RemoteControllerId, (world, id) =>
        {
            settings.RemoteControllerWorld = world; settings.RemoteControllerId = id;
            try { if (!test) Files.Write(Files.SettingsPath, settings); }
            catch (Exception ex) { footer.Text = "Не удалось сохранить выбор корабля: " + ex.Message; }
        });
        // Wired after loading, so applying the saved values does not trigger a write.
        showResources.CheckedChanged += (_, _) => SaveResourceVisibility();
        espFilterOnly.CheckedChanged += (_, _) => SaveEspFilter();
        FormClosed += (_, _) => timer.Dispose();
    }

    /// <summary>
    /// Flat accent-coloured button that runs the given action on each click.
    /// </summary>
    static Button Button(string text, Action action)
    {
        var b = new Button { Text = text, AutoSize = true, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = PanelColor, ForeColor = Accent, Margin = new(5, 0, 5, 0) };
        b.Click += (_, _) => action();
        return b;
    }
    /// <summary>
    /// Copies every scan control into `settings` and writes the file. A rescan also stamps
    /// RescanToken with the current UTC ticks, so its value differs from any earlier save; a plain
    /// apply leaves the token as it is.
    /// </summary>
    void SaveSettings(bool rescan)
    {
        // For example, 2.5 km is stored as 2500 m; a checked "Все" stores 0.
        settings.RadiusMeters = (double)radius.Value * 1000; settings.MaxAsteroids = allAsteroids.Checked ? 0 : (int)count.Value; settings.Enabled = enabled.Checked;
        settings.ScanLod = full.Checked ? 0 : balanced.Checked ? 1 : 2; settings.BudgetMilliseconds = (double)budget.Value;
        settings.EspEnabled = esp.Checked; settings.EspOreMarkers = oreEsp.Checked; settings.ShipsEnabled = scanShips.Checked; settings.ShowResources = showResources.Checked; settings.EspFilterOnly = espFilterOnly.Checked; settings.EspFilter = filter.Text.Trim();
        if (rescan) settings.RescanToken = DateTime.UtcNow.Ticks;
        try
        {
            if (!test) Files.Write(Files.SettingsPath, settings);
            footer.Text = "Настройки сохранены. Плагин применит их в течение 2 секунд.";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Не удалось сохранить настройки"); }
    }
    /// <summary>
    /// Saves only this flag. Edits to other scan controls that have not been applied are not
    /// included, because `settings` still holds their last saved values.
    /// </summary>
    void SaveResourceVisibility()
    {
        settings.ShowResources = showResources.Checked;
        try
        {
            if (!test) Files.Write(Files.SettingsPath, settings);
            footer.Text = showResources.Checked ? "3D-кружки ресурсов включены: расстояние меньше 800 м." : "3D-кружки ресурсов выключены.";
        }
        catch (Exception ex) { footer.Text = "Не удалось сохранить показ ресурсов: " + ex.Message; }
    }
    /// <summary>
    /// Self-check: toggles the checkbox and confirms that its handler updated `settings` both ways.
    /// It throws on a mismatch and leaves the box checked.
    /// </summary>
    internal void VerifyResourceSetting()
    {
        showResources.Checked = true;
        if (!settings.ShowResources) throw new("Resource checkbox not saved");
        showResources.Checked = false;
        if (settings.ShowResources) throw new("Resource checkbox not cleared");
        showResources.Checked = true;
    }
    /// <summary>
    /// For example, with "уран" stored, typing "уран " trims to the same text and nothing is
    /// written.
    /// </summary>
    void SaveEspFilter()
    {
        var text = filter.Text.Trim();
        if (settings.EspFilterOnly == espFilterOnly.Checked && settings.EspFilter == text) return;
        settings.EspFilterOnly = espFilterOnly.Checked; settings.EspFilter = text;
        try { if (!test) Files.Write(Files.SettingsPath, settings); }
        catch (Exception ex) { footer.Text = "Фильтр для игры не сохранён: " + ex.Message; }
    }
    /// <summary>
    /// A missing file only sets a message and does not mark the data stale. Any other failure, such
    /// as a read or parse error, the wrong protocol version or an exception in Render, marks the
    /// data stale and disables the grid while keeping the old rows on screen.
    /// </summary>
    void ReadSnapshot()
    {
        try
        {
            if (!File.Exists(Files.SnapshotPath)) { connection.Text = "Нет данных. Включи LorriTor в Pulsar (Interim) и войди в мир."; return; }
            var snapshot = Files.Read<Snapshot>(Files.SnapshotPath);
            if (snapshot.Version != 3) throw new InvalidDataException("Обнови плагин LorriTor и перезапусти игру: ожидается версия протокола 3");
            Render(snapshot);
        }
        catch (Exception ex)
        {
            IsStale = true; grid.Enabled = false; connection.ForeColor = Color.Salmon; connection.Text = "Ошибка получения данных: " + ex.Message;
        }
    }

    /// <summary>
    /// `latest` is set first because every Refresh method and the GPS actions read it. In embedded
    /// mode only the autopilot view is rendered, with the same 5-second staleness test and no
    /// filter.
    /// </summary>
    public void Render(Snapshot snapshot)
    {
        latest = snapshot;
        if (embeddedCombat) { autopilotView.Render(snapshot, Math.Abs((DateTime.UtcNow - snapshot.Utc).TotalSeconds) > 5, ""); return; }
        if (!test) GameRestart.RememberServer(snapshot);
        // Rebuilt for each snapshot from the entries OreRules.IsOre accepts. The tree and the
        // single-asteroid grid view read from it.
        oreByAsteroid = snapshot.Ores.Where(o => OreRules.IsOre(o.Ore)).ToLookup(o => o.AsteroidId);
        // The age counts in both directions, so a timestamp more than 5 s in the future is stale
        // too. For example, 7 s old is stale and 3 s old is fresh.
        var age = (DateTime.UtcNow - snapshot.Utc.ToUniversalTime()).TotalSeconds;
        IsStale = age > 5 || age < -5;
        connection.ForeColor = IsStale ? Color.Salmon : Accent;
        connection.Text = IsStale
            ? "НЕТ СВЕЖИХ ДАННЫХ • последнее обновление " + snapshot.Utc.ToLocalTime().ToString("HH:mm:ss")
            : snapshot.Status;
        grid.Enabled = !IsStale;
        shipView.Render(snapshot, IsStale);
        blockHighlightView.Render(snapshot, IsStale);
        oreCalculatorView.Render(snapshot, IsStale);
        inventoryFillView.Render(snapshot, IsStale);
        printerView.Render(snapshot, IsStale);
        autopilotView.Render(snapshot, IsStale, filter.Text);
        // If the selected asteroid has disappeared, the grid falls back to showing all asteroids.
        if (selectedAsteroid is not null && !snapshot.Asteroids.Any(a => a.Id == selectedAsteroid.Value)) selectedAsteroid = null;
        // The tree is refreshed first because its selection restore reads selectedAsteroid, which
        // was just checked.
        RefreshGroups();
        RefreshRows();
        RefreshProgress();
    }
    /// <summary>
    /// Builds the mode and counts line from the asteroids in view. The status of a single asteroid
    /// is appended only when exactly one is visible.
    /// </summary>
    void RefreshProgress()
    {
        if (latest is null) return;
        var visibleAsteroids = latest.Asteroids.Where(a => selectedAsteroid is null || a.Id == selectedAsteroid).ToArray();
        progress.Text = OreRules.Mode(latest.ScanLod) + " • пропущено участков без руды: " +
            visibleAsteroids.Sum(a => a.SkippedChunks).ToString("N0") +
            " • прочитано: " + visibleAsteroids.Sum(a => a.SamplesRead).ToString("N0") + "\n" + latest.EspStatus;
        if (visibleAsteroids.Length == 1) progress.Text += " • " + visibleAsteroids[0].Status;
        else if (latest.Asteroids.Count == 0) progress.Text += " • Нет астероидов. Подлети ближе или дождись пересканирования.";
        else progress.Text += " • Выбери астероид для статуса.";
    }
    public void SetFilter(string text) => filter.Text = text;
    /// <summary>
    /// Changes only the grid; the tree selection is left as it is.
    /// </summary>
    public void SelectAsteroid(long? id) { selectedAsteroid = id; RefreshRows(); }
    bool Matches(OreInfo ore) => OreRules.Matches(ore, filter.Text);
    /// <summary>
    /// Reuses cached nodes by id. New asteroids are appended in distance order, but existing nodes
    /// keep their place even when distances change, so the tree does not jump. The selected and top
    /// nodes are saved first and restored at the end.
    /// </summary>
    void RefreshGroups()
    {
        if (latest is null) return;
        var selectedNode = groups.SelectedNode;
        var scroll = groups.TopNode;
        rebuilding = true;
        groups.BeginUpdate();
        try
        {
            allNode ??= groups.Nodes.Add("Все астероиды");
            var visibleAsteroids = new HashSet<long>();
            var visibleOres = new HashSet<(long, string)>();
            foreach (var asteroid in latest.Asteroids.OrderBy(a => a.DistanceMeters))
            {
                var ores = oreByAsteroid[asteroid.Id].Where(Matches).OrderBy(o => o.Ore).ToArray();
                // With a non-empty filter, an asteroid stays only if one of its ores matches or
                // its name contains the filter text, ignoring case. An empty filter keeps every
                // asteroid.
                if (filter.Text.Trim().Length > 0 && ores.Length == 0 && !asteroid.Name.Contains(filter.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                visibleAsteroids.Add(asteroid.Id);

                var isNew = !asteroidNodes.TryGetValue(asteroid.Id, out var parent);
                if (isNew)
                {
                    parent = new TreeNode();
                    groups.Nodes.Add(parent);
                    asteroidNodes.Add(asteroid.Id, parent);
                }
                // For example, 2345 m at 47.6 % shows as "2.3 км" and "48%", formatted in the
                // current culture.
                var asteroidText = asteroid.Name + "  ·  " + (asteroid.DistanceMeters / 1000).ToString("F1") + " км  ·  " + asteroid.Progress.ToString("F0") + "%";
                // Assigns only when the text changed, so unchanged nodes are not redrawn.
                if (parent!.Text != asteroidText) parent.Text = asteroidText;
                parent.Tag = asteroid;
                parent.ToolTipText = asteroid.Status;
                foreach (var ore in ores)
                {
                    var key = (ore.AsteroidId, ore.Ore);
                    visibleOres.Add(key);
                    if (!oreNodes.TryGetValue(key, out var child))
                    {
                        child = parent.Nodes.Add("");
                        oreNodes.Add(key, child);
                    }
                    var childText = OreRules.Name(ore.Ore) + "  " + (ore.ScanLod > 0 ? "≈" : "") + ore.VolumeM3.ToString("N0") + " м³";
                    if (child.Text != childText) child.Text = childText;
                    child.Tag = ore;
                }
                // The child keyed "empty" is a placeholder that exists only while no ore matches.
                // It reads "not found" once progress reaches 100 and "searching" before that.
                var empty = parent.Nodes["empty"];
                if (ores.Length == 0)
                {
                    if (empty is null) empty = parent.Nodes.Add("empty", "");
                    var emptyText = asteroid.Progress >= 100 ? "Руда не обнаружена" : "Поиск руды…";
                    if (empty.Text != emptyText) empty.Text = emptyText;
                }
                else empty?.Remove();
                // Only a newly created node is expanded, and only if the user has never collapsed
                // that asteroid. Existing nodes keep whatever state they have.
                if (isNew && (!expanded.TryGetValue(asteroid.Id, out var was) || was)) parent.Expand();
            }
            // ToArray takes a copy of the keys, so entries can be removed from the dictionary
            // while looping.
            foreach (var dead in oreNodes.Keys.Where(k => !visibleOres.Contains(k)).ToArray())
            {
                oreNodes[dead].Remove();
                oreNodes.Remove(dead);
            }
            // Removing an asteroid node also removes its children; their oreNodes entries were
            // already dropped above because their keys were not visible.
            foreach (var dead in asteroidNodes.Keys.Where(id => !visibleAsteroids.Contains(id)).ToArray())
            {
                asteroidNodes[dead].Remove();
                asteroidNodes.Remove(dead);
            }
            // Reselects the old node if it is still in the tree. Otherwise it selects the node for
            // selectedAsteroid, and failing that the "all" node.
            if (selectedNode?.TreeView == groups)
            {
                if (groups.SelectedNode != selectedNode) groups.SelectedNode = selectedNode;
            }
            else if (selectedAsteroid is not null && asteroidNodes.TryGetValue(selectedAsteroid.Value, out var selected))
                groups.SelectedNode = selected;
            else if (groups.SelectedNode is null)
                groups.SelectedNode = allNode;
            if (scroll?.TreeView == groups && groups.TopNode != scroll) groups.TopNode = scroll;
        }
        finally { groups.EndUpdate(); rebuilding = false; }
    }
    /// <summary>
    /// Saves the current row, current column, first visible row, horizontal scroll and sort, then
    /// updates rows in place. It re-sorts only when a row was added or a value in the sorted column
    /// changed.
    /// </summary>
    void RefreshRows()
    {
        if (latest is null) return;
        var current = grid.CurrentRow;
        var currentColumn = grid.CurrentCell?.ColumnIndex ?? 0;
        // Is -1 when no row is displayed (Mono gives 0 on an empty grid).
        var firstIndex = grid.FirstDisplayedScrollingRowIndex;
        // Keeps the row object, not its index, so the viewport can follow that row after a sort.
        var firstRow = firstIndex >= 0 && firstIndex < grid.Rows.Count ? grid.Rows[firstIndex] : null;
        var horizontal = grid.HorizontalScrollingOffset;
        var sortedColumn = grid.SortedColumn;
        var direction = grid.SortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        var structuralChange = false;
        grid.BeginUpdate();
        try
        {
            var present = new HashSet<(long, string)>();
            // Sorting by asteroid and then distance sets the order in which new rows are appended.
            foreach (var ore in (selectedAsteroid is null ? latest.Ores.AsEnumerable() : oreByAsteroid[selectedAsteroid.Value])
                .Where(Matches).OrderBy(o => o.AsteroidId).ThenBy(o => o.DistanceMeters))
            {
                var key = (ore.AsteroidId, ore.Ore);
                present.Add(key);
                // For example, a complete LOD1 scan shows "100% / LOD1", and an incomplete one at
                // 42.3 % shows "42% • частично".
                var status = ore.Complete ? "100% / LOD" + ore.ScanLod : ore.Progress.ToString("F0") + "% • частично";
                var values = new object[] { ore.Asteroid, OreName(ore.Ore), ore.DistanceMeters, ore.VolumeM3, status };
                if (!rows.TryGetValue(key, out var row))
                {
                    row = grid.Rows[grid.Rows.Add(values)];
                    rows.Add(key, row);
                    structuralChange = true;
                }
                else
                {
                    // Update in place so the user's scroll position, focus, selection and column sort survive live data.
                    for (var c = 0; c < values.Length; c++)
                        if (!Equals(row.Cells[c].Value, values[c]))
                        {
                            row.Cells[c].Value = values[c];
                            // Only a change in the sorted column can move a row, so changes to
                            // other columns do not force a re-sort.
                            if (sortedColumn?.Index == c) structuralChange = true;
                        }
                }
                // Refreshed every time so CopyGps, volume formatting and tie-breaking read the
                // newest data.
                row.Tag = ore;
            }
            foreach (var key in rows.Keys.Where(k => !present.Contains(k)).ToArray())
            {
                grid.Rows.Remove(rows[key]);
                rows.Remove(key);
            }
            // Uses the SortCompare handler above, which keeps rows with equal values in a fixed
            // order.
            if (sortedColumn is not null && structuralChange) grid.Sort(sortedColumn, direction);
            // Setting CurrentCell can scroll the grid, so the viewport is restored after it.
            if (current?.DataGridView == grid && grid.CurrentRow != current) grid.CurrentCell = current.Cells[currentColumn];
            if (firstRow?.DataGridView == grid) grid.FirstDisplayedScrollingRowIndex = firstRow.Index;
            else if (firstIndex >= 0 && grid.Rows.Count > 0) grid.FirstDisplayedScrollingRowIndex = Math.Min(firstIndex, grid.Rows.Count - 1);
            if (grid.HorizontalScrollingOffset != horizontal) grid.HorizontalScrollingOffset = horizontal;
        }
        finally { grid.EndUpdate(); }
    }
    /// <summary>
    /// Copies the GPS line of the current row. Stale data and clipboard errors are reported in the
    /// footer instead.
    /// </summary>
    void CopyGps()
    {
        if (IsStale) { footer.Text = "GPS недоступен: дождись свежих данных."; return; }
        if (grid.CurrentRow?.Tag is not OreInfo ore) return;
        try
        {
            Clipboard.SetText(Gps(ore));
            footer.Text = "GPS скопирован. В игре: GPS → создать из буфера обмена.";
        }
        catch (Exception ex) { footer.Text = "Буфер обмена недоступен: " + ex.Message; }
    }
    void ExportAllGps()
    {
        // IsStale reflects the age at the last Render. The extra age check also refuses a snapshot
        // that has aged past 5 s since then.
        if (latest is null || IsStale || (DateTime.UtcNow - latest.Utc.ToUniversalTime()).TotalSeconds > 5)
        { footer.Text = "Дождись свежих данных перед экспортом GPS."; return; }
        var text = GpsExport.Build(latest);
        if (text.Length == 0) { footer.Text = "Обнаруженной руды для экспорта пока нет."; return; }
        using var dialog = new SaveFileDialog
        {
            Title = "GPS всей обнаруженной руды",
            Filter = "GPS текст (*.txt)|*.txt",
            FileName = "LorriTor-GPS-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt",
            DefaultExt = "txt"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // UTF-8 without a byte-order mark.
            File.WriteAllText(dialog.FileName, text, new UTF8Encoding(false));
            // Reports the number of newline characters in the text as the count of exported lines.
            footer.Text = "Выгружено GPS: " + text.Count(c => c == '\n') + ". Импорт: текст → буфер → GPS в игре.";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Ошибка экспорта GPS"); }
    }
    /// <summary>
    /// Self-test: 60 asteroids with two ores each must give 120 rows and 60 groups. It then
    /// collapses, scrolls, selects and sorts by volume, descending. A reversed snapshot with Nickel
    /// on asteroid 25 raised to 100000 must keep every row and node object, move that row to the
    /// top, and keep the viewport and column width. Removing asteroid 1 (two rows) and adding
    /// asteroid 61 (one row) must give 119 rows and 60 groups.
    /// </summary>
    internal void VerifyStableUpdates()
    {
        var snapshot = new Snapshot { World = "Stability test" };
        for (var id = 1L; id <= 60; id++)
        {
            snapshot.Asteroids.Add(new() { Id = id, Name = "Asteroid_" + id, DistanceMeters = id * 100, Progress = 50 });
            snapshot.Ores.Add(new() { AsteroidId = id, Asteroid = "Asteroid_" + id, Ore = "Iron", DistanceMeters = id * 100, VolumeM3 = id * 10 });
            snapshot.Ores.Add(new() { AsteroidId = id, Asteroid = "Asteroid_" + id, Ore = "Nickel", DistanceMeters = id * 100 + 10, VolumeM3 = id * 5 });
        }
        SetFilter(""); SelectAsteroid(null); Render(snapshot);
        if (RowCount != 120 || GroupCount != 60) throw new("More than 16 asteroids failed");
        var collapsed = asteroidNodes[30]; collapsed.Collapse();
        var scrolled = asteroidNodes[20]; groups.TopNode = scrolled;
        // Setting SelectedNode raises AfterSelect, which narrows the grid to asteroid 25.
        // SelectAsteroid(null) brings back all 120 rows.
        var selectedNode = oreNodes[(25, "Nickel")]; groups.SelectedNode = selectedNode; SelectAsteroid(null);
        grid.Sort(grid.Columns[3], ListSortDirection.Descending);
        var selectedRow = rows[(25, "Nickel")]; grid.CurrentCell = selectedRow.Cells[3];
        grid.FirstDisplayedScrollingRowIndex = 25; var displayedRow = grid.Rows[grid.FirstDisplayedScrollingRowIndex];
        groups.TopNode = scrolled;
        var width = grid.Columns[2].Width;
        snapshot.Ores.Reverse(); snapshot.Asteroids.Reverse();
        snapshot.Ores.First(o => o.AsteroidId == 25 && o.Ore == "Nickel").VolumeM3 = 100000;
        // A fresh Utc keeps the snapshot from counting as stale. DoEvents handles pending messages
        // before the checks run.
        snapshot.Utc = DateTime.UtcNow; Render(snapshot); Application.DoEvents();
        if (!ReferenceEquals(rows[(25, "Nickel")], selectedRow) || !ReferenceEquals(grid.CurrentRow, selectedRow) || grid.CurrentCell.ColumnIndex != 3)
            throw new("Row identity/selection lost");
        if (!ReferenceEquals(grid.SortedColumn, grid.Columns[3]) || grid.SortOrder != SortOrder.Descending || !ReferenceEquals(grid.Rows[0], selectedRow))
            throw new("Sort not preserved/applied to changed values");
        if (!ReferenceEquals(grid.Rows[grid.FirstDisplayedScrollingRowIndex], displayedRow)) throw new("Grid viewport jumped");
        if (!ReferenceEquals(groups.SelectedNode, selectedNode) || !ReferenceEquals(groups.TopNode, scrolled) || !ReferenceEquals(asteroidNodes[30], collapsed) || collapsed.IsExpanded)
            throw new("Tree selection/viewport/expansion/identity lost");
        if (grid.Columns[2].Width != width) throw new("Column width changed");
        snapshot.Ores.RemoveAll(o => o.AsteroidId == 1);
        snapshot.Asteroids.RemoveAll(a => a.Id == 1);
        snapshot.Asteroids.Add(new() { Id = 61, Name = "New", Progress = 10 });
        snapshot.Ores.Add(new() { AsteroidId = 61, Asteroid = "New", Ore = "Gold", VolumeM3 = 100 });
        Render(snapshot);
        if (RowCount != 119 || GroupCount != 60 || rows.ContainsKey((1, "Iron")) || !rows.ContainsKey((61, "Gold")))
            throw new("Incremental insertion/removal failed");
        if (!ReferenceEquals(grid.CurrentRow, selectedRow) || !ReferenceEquals(groups.SelectedNode, selectedNode)) throw new("Selection lost on structural update");
        // Filtering by Nickel hides asteroid 61, which has only Gold, and clearing the filter
        // shows it again. Asteroid 30 stays in the tree the whole time and must still be
        // collapsed.
        SetFilter("Nickel"); SetFilter(""); if (asteroidNodes[30].IsExpanded) throw new("Collapsed state lost on filter");
    }
    /// <summary>
    /// Invariant culture keeps "." as the decimal mark, and colons in the ore name become "_"
    /// because ":" separates fields. Example: Iron at (1, 2.5, −3) gives "GPS:LorriTor
    /// Iron:1.00:2.50:-3.00:".
    /// </summary>
    internal static string Gps(OreInfo ore) => string.Format(CultureInfo.InvariantCulture, "GPS:LorriTor {0}:{1:F2}:{2:F2}:{3:F2}:", ore.Ore.Replace(':', '_'), ore.X, ore.Y, ore.Z);
    static string OreName(string ore) => OreRules.Name(ore);
    /// <summary>
    /// These members forward callbacks and commands from the host to the autopilot view.
    /// </summary>
    internal void ConfigureAttackAimMode(Func<int> mode) => autopilotView.AttackAimMode = mode;
    internal void ConfigureAttackTarget(Func<long> target) => autopilotView.AttackTarget = target;
    internal void ConfigureFleetAnnouncements(Action<string> announce) => autopilotView.FleetAnnouncement = announce;
    internal void ConfigureBlueprintExport(Action<long[]> export) => autopilotView.BlueprintExportRequested = export;
    internal void SetBlueprintStatus(string message) => autopilotView.SetBlueprintStatus(message);
    internal void ToggleAllAttacks() => autopilotView.ToggleAllAttacks();
    internal void ConfigureAttackBatch(Action<bool, long[]> sending) => autopilotView.AttackBatchSending = sending;
    /// <summary>
    /// Empty unless the autopilot is active and the snapshot is less than 3 s from now in either
    /// direction.
    /// </summary>
    internal long[] AttackBuilders => latest?.Autopilot?.Active == true && Math.Abs((DateTime.UtcNow - latest.Utc).TotalSeconds) < 3
        ? latest.Autopilot.AttackingBuilders.ToArray() : Array.Empty<long>();
    /// <summary>
    /// Returns 0 under the same conditions in which AttackBuilders is empty.
    /// </summary>
    internal long ConfirmedAttackTarget => latest?.Autopilot?.Active == true && Math.Abs((DateTime.UtcNow - latest.Utc).TotalSeconds) < 3
        ? latest.Autopilot.FleetAttackTargetId : 0;
    /// <summary>
    /// Builds the form as a borderless child control, moves the scan controls into the autopilot
    /// view's settings tab, and hides every other tab. Without a settings tab, the scan controls
    /// stay hidden in row 2.
    /// </summary>
    internal static MainForm EmbedAutopilot(bool test)
    {
        var form = new MainForm(test, true) { embeddedCombat = true, TopLevel = false, FormBorderStyle = FormBorderStyle.None, MinimumSize = Size.Empty, Dock = DockStyle.Fill };
        var tabs = FindAutopilotTabs(form);
        var root = form.Controls.OfType<TableLayoutPanel>().First();
        // The scan panel sits in column 0, row 2 of the root layout.
        var actions = root.GetControlFromPosition(0, 2) as TableLayoutPanel;
        var settingsTab = FindSettingsTab(form.autopilotView);
        if (actions is not null)
        {
            var content = settingsTab?.Controls.OfType<FlowLayoutPanel>().FirstOrDefault();
            if (content is not null)
            {
                content.Controls.Add(new Label { Text = "Сканирование и отображение", AutoSize = true, Margin = new(3, 18, 3, 8), Font = new(form.Font, FontStyle.Bold) });
                // ToArray copies each row's controls first, because adding a control to `content`
                // removes it from the row while the loop runs.
                for (var i = 0; i < 3; i++)
                    if (actions.GetControlFromPosition(0, i) is FlowLayoutPanel row)
                        foreach (Control control in row.Controls.Cast<Control>().ToArray()) { control.Dock = DockStyle.None; control.Margin = new(3, 4, 3, 4); content.Controls.Add(control); }
                root.Controls.Remove(actions); actions.Dispose();
                root.RowStyles[2].SizeType = SizeType.Absolute; root.RowStyles[2].Height = 0;
            }
        }
        if (tabs is not null)
        {
            var removed = tabs.TabPages.Cast<TabPage>().Where(p => p.Text != "Автопилот").ToArray();
            foreach (var page in removed) tabs.TabPages.Remove(page);
            // Fixed 1×1 flat tab headers practically hide the tab strip, leaving only the
            // autopilot page's content.
            tabs.Appearance = TabAppearance.FlatButtons; tabs.SizeMode = TabSizeMode.Fixed; tabs.ItemSize = new(1, 1);
            // Removed pages no longer belong to the tab control, so they are disposed explicitly
            // along with the form.
            form.Disposed += (_, _) => { foreach (var page in removed) page.Dispose(); };
        }
        return form;
    }
    /// <summary>
    /// Disposes the timer with the form, including the embedded case, where FormClosed is never
    /// raised.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
