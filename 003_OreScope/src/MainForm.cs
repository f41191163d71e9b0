/*
 * Polls a snapshot file once a second and shows its asteroid and ore data in a tree and a sortable
 * grid. It also passes each snapshot to the ship, block highlight, ore calculator, inventory,
 * printer and autopilot views, and saves control and view choices to the settings file. Render
 * must run first: it stores the snapshot in latest and builds the per-asteroid ore lookup, and
 * RefreshGroups, RefreshRows and RefreshProgress return early until latest is set. Tree nodes and
 * grid rows are kept in dictionaries keyed by asteroid id and ore name, so later snapshots update
 * them in place. This keeps the user's selection, sort, scroll position and expanded branches. In
 * test mode nothing is read from or written to disk and no timer runs, so the Verify methods can
 * drive the form with hand-built snapshots.
 */
using System.Linq.Expressions;
using System.Linq;

namespace OreScope;

internal sealed class MainForm : Form
{
    private static readonly Color Back = Color.FromArgb(17, 24, 35), PanelColor = Color.FromArgb(25, 35, 49), Accent = Color.FromArgb(93, 225, 190);
    private readonly PrinterView printerView;
    private readonly AutopilotView autopilotView;
    /// <summary>
    /// Starts as an empty lookup, so indexing it by any asteroid id yields an empty sequence before
    /// the first snapshot arrives. Render replaces it with only the entries OreRules.IsOre accepts.
    /// </summary>
    private ILookup<long, OreInfo> oreByAsteroid = Enumerable.Empty<OreInfo>().ToLookup(o => o.AsteroidId);
    /// <summary>
    /// Assigned on the first RefreshGroups through ??=. It is always the first node in the tree,
    /// which is why GroupCount subtracts one.
    /// </summary>
    private TreeNode allNode = null!;

    private readonly Label connection = new(), footer = new();
    private readonly StableGrid grid = new();
    private readonly TreeView groups = new();
    private readonly Label progress = new();
    private readonly TextBox filter = new();
    private readonly NumericUpDown radius = new(), count = new(), budget = new();
    private readonly RadioButton fast = new(), balanced = new(), full = new();
    private readonly CheckBox esp = new(), oreEsp = new(), espFilterOnly = new(), showResources = new(), scanShips = new();
    private readonly ShipView shipView = new ShipView();
    private readonly BlockHighlightView blockHighlightView = new BlockHighlightView();
    private readonly OreCalculatorView oreCalculatorView = new OreCalculatorView();
    private readonly InventoryFillView inventoryFillView = new InventoryFillView();
    private readonly CheckBox top = new(), enabled = new(), allAsteroids = new();
    /// <summary>
    /// Keyed by (asteroid id, ore name), so each ore of each asteroid has at most one row. Reusing
    /// the row object is what lets selection and scroll position survive an update.
    /// </summary>
    private readonly Dictionary<(long, string), DataGridViewRow> rows = [];
    /// <summary>
    /// Both node maps hold the nodes currently in the tree. Entries are removed together with their
    /// nodes when a filter or a new snapshot hides them.
    /// </summary>
    private readonly Dictionary<long, TreeNode> asteroidNodes = [];
    private readonly Dictionary<(long, string), TreeNode> oreNodes = [];
    /// <summary>
    /// Remembers the user's expand or collapse choice per asteroid id, and is never cleared. An
    /// asteroid hidden by the filter and shown again comes back in the state the user left it in.
    /// </summary>
    private readonly Dictionary<long, bool> expanded = [];
    private readonly System.Windows.Forms.Timer timer = new();
    private Settings settings = new();
    private Snapshot? latest;
    /// <summary>
    /// When true, settings are never loaded or written and the polling timer is not started.
    /// </summary>
    private readonly bool test;
    /// <summary>
    /// Set while RefreshGroups edits the tree, so the AfterSelect, AfterExpand and AfterCollapse
    /// handlers ignore changes the code makes itself.
    /// </summary>
    private bool rebuilding;
    /// <summary>
    /// Null means all asteroids. It narrows the grid rows and the progress totals.
    /// </summary>
    private long? selectedAsteroid;

    public bool IsStale { get; private set; }
    public int RowCount => grid.Rows.Count;
    /// <summary>
    /// Subtracts the "all asteroids" node, so an empty or not-yet-built tree reports zero.
    /// </summary>
    public int GroupCount => groups.Nodes.Count > 0 ? groups.Nodes.Count - 1 : 0;

    /// <summary>
    /// Builds the whole layout, then loads settings and starts polling only outside test mode.
    /// Last, it hands each view a callback that writes its choices back into the shared settings
    /// object.
    /// </summary>
    public MainForm(bool test = false, bool showAutopilot = false, string showTab = "")
    {
        this.test = test;
        autopilotView = new AutopilotView(test);
        printerView = new PrinterView(test);
        DoubleBuffered = true;
        Text = "OreScope — Space Engineers";
        ClientSize = new(1343, 1034);
        MinimumSize = new(1180, 650);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Back; ForeColor = Color.Gainsboro; Font = new("Segoe UI", 10);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(24), ColumnCount = 1, RowCount = 7 };
        // Rows 0 and 1 are collapsed to zero height, row 2 holds the 128-pixel control strip, and
        // row 3 takes all remaining space for the tabs. Rows 4 and 5 are also zero height, and row
        // 6 is the 48-pixel footer bar.
        foreach (var h in new[] { 0f, 0f, 128f }) root.RowStyles.Add(new(SizeType.Absolute, h));
        root.RowStyles.Add(new(SizeType.Percent, 100)); root.RowStyles.Add(new(SizeType.Absolute, 0)); root.RowStyles.Add(new(SizeType.Absolute, 0)); root.RowStyles.Add(new(SizeType.Absolute, 48));
        Controls.Add(root);

        Button restartGame = new() { Text = "Перезапустить игру", AutoSize = true, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = PanelColor, ForeColor = Accent, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        // The status callback checks IsDisposed because the restart runs asynchronously and may
        // report after the form has closed. latest may still be null if no snapshot has been read
        // yet.
        restartGame.Anchor = AnchorStyles.None; restartGame.Click += async (_, _) => await GameRestart.Run(this, restartGame, message => { if (!IsDisposed) footer.Text = message; }, latest);

        var controls = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        controls.RowStyles.Add(new(SizeType.Percent, 33)); controls.RowStyles.Add(new(SizeType.Percent, 33)); controls.RowStyles.Add(new(SizeType.Percent, 34));
        var first = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(0, 10, 0, 0), WrapContents = false };
    first.Controls.Add(new Label { Text = "Радиус, км", AutoSize = true, Margin = new(0, 5, 5, 0) });
    // The radius is entered in kilometres from 0.1 to 50 and stored in metres. For example, 5 km
    // becomes 5000 in SaveSettings.
    radius.Minimum = .1M; radius.Maximum = 50; radius.DecimalPlaces = 1; radius.Value = 5; radius.Width = 65;
    first.Controls.Add(radius);
    first.Controls.Add(new Label { Text = "Астероидов", AutoSize = true, Margin = new(10, 5, 5, 0) });
    count.Minimum = 1; count.Maximum = int.MaxValue; count.Value = 8; count.Width = 60;
    // "All" starts checked and disables the count box. SaveSettings then stores MaxAsteroids as 0,
    // which stands for no limit.
    allAsteroids.Text = "Все"; allAsteroids.AutoSize = true; allAsteroids.Checked = true; count.Enabled = false;
    allAsteroids.CheckedChanged += (_, _) => count.Enabled = !allAsteroids.Checked;
    first.Controls.Add(allAsteroids);
    first.Controls.Add(count);
    enabled.Text = "Сканировать"; enabled.Checked = true; enabled.AutoSize = true;
    first.Controls.Add(enabled);
    first.Controls.Add(Button("Применить", () => SaveSettings(false)));
    first.Controls.Add(Button("Пересканировать", () => SaveSettings(true)));
    top.Text = "Поверх окон"; top.AutoSize = true; top.CheckedChanged += (_, _) => TopMost = top.Checked;
    first.Controls.Add(top);
    filter.Width = 175; filter.BackColor = PanelColor; filter.ForeColor = Color.White; filter.PlaceholderText = "Фильтр: уран, золото…";
    // Runs on every keystroke: it rebuilds the tree and grid against the new filter and re-renders
    // the autopilot view with it. SaveEspFilter then writes only when the trimmed text or the
    // checkbox actually differ from the stored settings.
    filter.TextChanged += (_, _) => { RefreshGroups(); RefreshRows(); if (latest is not null) autopilotView.Render(latest, IsStale, filter.Text); SaveEspFilter(); };
    first.Controls.Add(filter);
    controls.Controls.Add(first, 0, 0);
        var second = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(0, 6, 0, 0), WrapContents = false };
        second.Controls.Add(new Label { Text = "Режим", AutoSize = true, Margin = new(0, 4, 6, 0) });
        var mode = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        fast.Text = "Быстрый LOD2"; balanced.Text = "Средний LOD1"; full.Text = "Полный LOD0";
        foreach (RadioButton b in new[] { fast, balanced, full }) { b.AutoSize = true; mode.Controls.Add(b); }
        fast.Checked = true; second.Controls.Add(mode);
        second.Controls.Add(new Label { Text = "Бюджет, мс", AutoSize = true, Margin = new(12, 4, 6, 0) });
        budget.Minimum = .25M; budget.Maximum = 5; budget.DecimalPlaces = 2; budget.Increment = .25M; budget.Value = 2; budget.Width = 65; second.Controls.Add(budget);
        esp.Text = "ESP в игре"; esp.AutoSize = true; esp.Checked = true; second.Controls.Add(esp);
    oreEsp.Text = "Метки руды"; oreEsp.AutoSize = true; second.Controls.Add(oreEsp);
    espFilterOnly.Text = "В игре только по фильтру"; espFilterOnly.AutoSize = true;
    scanShips.Text = "Корабли"; scanShips.Checked = true; scanShips.AutoSize = true;
    var resources = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(0, 6, 0, 0), WrapContents = false };
    showResources.Text = "Показать ресурсы"; showResources.AutoSize = true;
    resources.Controls.Add(showResources);
    resources.Controls.Add(new Label { Text = "3D-кружки при расстоянии <800 м", AutoSize = true, Margin = new(8, 4, 16, 0) });
    resources.Controls.Add(espFilterOnly);
    resources.Controls.Add(scanShips);
    controls.Controls.Add(resources, 0, 2);
    controls.Controls.Add(second, 0, 1);
    root.Controls.Add(controls, 0, 2);

    grid.Dock = DockStyle.Fill; grid.BackgroundColor = PanelColor; grid.BorderStyle = BorderStyle.None; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = false; grid.ReadOnly = true; grid.RowHeadersVisible = false; grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.EnableHeadersVisualStyles = false;
    grid.ColumnHeadersHeight = 42; grid.ColumnHeadersDefaultCellStyle = new() { BackColor = Color.FromArgb(34, 48, 65), ForeColor = Color.White, Font = new(Font, FontStyle.Bold) };
    grid.DefaultCellStyle = new() { BackColor = PanelColor, ForeColor = Color.Gainsboro, SelectionBackColor = Color.FromArgb(40, 85, 85), SelectionForeColor = Color.White, Padding = new(5) }; grid.RowTemplate.Height = 37; grid.GridColor = Color.FromArgb(40, 52, 68);
    grid.Columns.Add("asteroid", "Астероид"); grid.Columns.Add("ore", "Руда"); grid.Columns.Add("distance", "≈ до руды, м"); grid.Columns.Add("volume", "Объём, м³"); grid.Columns.Add("state", "Статус");
    grid.Columns[0].FillWeight = 105; grid.Columns[4].FillWeight = 115; grid.Columns[2].ValueType = typeof(double); grid.Columns[2].DefaultCellStyle.Format = "N0"; grid.Columns[3].ValueType = typeof(double); grid.Columns[3].DefaultCellStyle.Format = "N1";
    // Compares the raw cell values, such as doubles for distance and volume. Ties are broken by
    // asteroid id and then by ordinal ore name, so equal values always come out in the same order
    // across re-sorts. Handled must be true, or the grid ignores SortResult and uses its own
    // comparison.
    grid.SortCompare += (_, e) => {
        e.SortResult = Comparer<object?>.Default.Compare(e.CellValue1, e.CellValue2);
        if (e.SortResult == 0 && grid.Rows[e.RowIndex1].Tag is OreInfo a && grid.Rows[e.RowIndex2].Tag is OreInfo b) { e.SortResult = a.AsteroidId.CompareTo(b.AsteroidId); if (e.SortResult == 0) e.SortResult = string.CompareOrdinal(a.Ore, b.Ore); }
        e.Handled = true;
    };
    // Volumes from a reduced-detail scan (ScanLod above 0) are shown with a leading "≈". For
    // example, 1234.56 at LOD2 displays as "≈1,234.6" using the current culture's separators; a
    // full LOD0 scan keeps the plain N1 format.
    grid.CellFormatting += (_, e) => {
        if (e.RowIndex >= 0 && e.ColumnIndex == 3 && grid.Rows[e.RowIndex].Tag is OreInfo ore && ore.ScanLod > 0)
        {
            e.Value = "≈" + ore.VolumeM3.ToString("N1");
            e.FormattingApplied = true;
        }
    };
    var tables = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
    tables.ColumnStyles.Add(new(SizeType.Percent, 34)); tables.ColumnStyles.Add(new(SizeType.Percent, 66));
    groups.Dock = DockStyle.Fill; groups.BackColor = PanelColor; groups.ForeColor = Color.Gainsboro; groups.BorderStyle = BorderStyle.None; groups.HideSelection = false; groups.FullRowSelect = true; groups.ShowLines = true; groups.ShowNodeToolTips = true; groups.LineColor = Accent; groups.ItemHeight = 29;
    // An asteroid node selects its own id, and an ore node selects its parent asteroid. The "all"
    // node has no tag, so both casts fail and the selection becomes null, meaning all asteroids.
    groups.AfterSelect += (_, e) => {
        if (rebuilding) return;
        selectedAsteroid = e.Node.Tag is AsteroidInfo a ? a.Id : (e.Node.Tag as OreInfo)?.AsteroidId;
        RefreshRows();
        RefreshProgress();
    };
    // Only user actions are recorded; expansions done during a rebuild are skipped through the
    // rebuilding flag.
    groups.AfterExpand += (_, e) => { if (!rebuilding && e.Node.Tag is AsteroidInfo a) expanded[a.Id] = true; };
    groups.AfterCollapse += (_, e) => { if (!rebuilding && e.Node.Tag is AsteroidInfo a) expanded[a.Id] = false; };
    tables.Controls.Add(groups, 0, 0);
    tables.Controls.Add(grid, 1, 0);
    var tabs = new TabControl { Dock = DockStyle.Fill };
    var asteroidTab = new TabPage("Астероиды");
    asteroidTab.Controls.Add(tables);
    var shipTab = new TabPage("Корабли / Tech");
    shipTab.Controls.Add(shipView);
    tabs.TabPages.Add(asteroidTab);
    tabs.TabPages.Add(shipTab);
    var blockHighlightTab = new TabPage("Подсветка блоков");
    blockHighlightTab.Controls.Add(blockHighlightView);
    tabs.TabPages.Add(blockHighlightTab);
    var autopilotTab = new TabPage("Автопилот");
    autopilotTab.Controls.Add(autopilotView);
    tabs.TabPages.Add(autopilotTab);
    var oreTab = new TabPage("Калькулятор руд");
    oreTab.Controls.Add(oreCalculatorView);
    tabs.TabPages.Add(oreTab);
    var printerTab = new TabPage("Принтер");
    printerTab.Controls.Add(printerView);
    tabs.TabPages.Add(printerTab);
    var inventoryFillTab = new TabPage("Заполненность инвентарей");
    inventoryFillTab.Controls.Add(inventoryFillView);
    tabs.TabPages.Add(inventoryFillTab);
    if (showAutopilot) tabs.SelectedTab = autopilotTab;
    // Matches the tab caption exactly and can override the autopilot choice above; if captions
    // repeat, the last match wins.
    if (showTab != "") { foreach (TabPage tp in tabs.TabPages) if (tp.Text == showTab) tabs.SelectedTab = tp; }
    root.Controls.Add(tabs, 0, 3);

    var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4 };
    bottom.ColumnStyles.Add(new(SizeType.Percent, 100)); bottom.ColumnStyles.Add(new(SizeType.Absolute, 180)); bottom.ColumnStyles.Add(new(SizeType.Absolute, 180)); bottom.ColumnStyles.Add(new(SizeType.Absolute, 180));
    footer.Text = "До 100% объём частичный. Быстрые режимы могут пропускать мелкие залежи."; footer.Dock = DockStyle.Fill; footer.Padding = new(0, 10, 0, 0); bottom.Controls.Add(footer, 0, 0); bottom.Controls.Add(restartGame, 1, 0); bottom.Controls.Add(Button("Скопировать GPS", CopyGps), 2, 0);
    root.Controls.Add(bottom, 0, 6);
    // Added after the bottom panel is already placed in the root layout. The cell position (3, 0)
    // still puts it in the fourth column.
    bottom.Controls.Add(Button("Выгрузить все GPS", ExportAllGps), 3, 0);
    if (!test)
    {
        // Any failure, whether reading the file or in Validate, falls back to default settings
        // instead of stopping the form from opening.
        try { if (File.Exists(Files.SettingsPath)) settings = Files.Read<Settings>(Files.SettingsPath); settings.Validate(); }
        catch { settings = new(); }
        // Converts stored metres back to kilometres for the radius box; for example, 5000 becomes
        // 5.0.
        radius.Value = (decimal)(settings.RadiusMeters / 1000);
        // A stored 0 (no limit) shows the default count of 8 in the disabled box, with "All"
        // checked.
        count.Value = settings.MaxAsteroids == 0 ? 8 : settings.MaxAsteroids;
        allAsteroids.Checked = settings.MaxAsteroids == 0;
        enabled.Checked = settings.Enabled;
        // ScanLod 2, 1 and 0 map to the fast, balanced and full radio buttons.
        fast.Checked = settings.ScanLod == 2; balanced.Checked = settings.ScanLod == 1; full.Checked = settings.ScanLod == 0;
        // Setting filter.Text here raises TextChanged, but latest is still null, so the refresh
        // calls return immediately. The espFilterOnly and showResources handlers are attached
        // further down, so loading these values does not trigger a save.
        budget.Value = (decimal)settings.BudgetMilliseconds; esp.Checked = settings.EspEnabled; oreEsp.Checked = settings.EspOreMarkers; scanShips.Checked = settings.ShipsEnabled; showResources.Checked = settings.ShowResources; espFilterOnly.Checked = settings.EspFilterOnly; filter.Text = settings.EspFilter;
        // Polls once a second. The extra read on Shown fills the window at once instead of after
        // the first tick.
        timer.Interval = 1000; timer.Tick += (_, _) => ReadSnapshot(); timer.Start();
        Shown += (_, _) => ReadSnapshot();
    }
    // Each view callback writes into the same settings object that SaveSettings later writes as a
    // whole. A view's change is therefore kept even when another control triggers the next save.
    autopilotView.ConfigureFleet(settings.FleetWorld, settings.FleetMembers, settings.FleetPattern, settings.FleetGap, (world, ids, pattern, gap) => { settings.FleetWorld = world; settings.FleetMembers = ids; settings.FleetPattern = pattern; settings.FleetGap = gap; if (!test) Files.Write(Files.SettingsPath, settings); });
    inventoryFillView.ConfigureCategories(settings.InventoryCategoryMask, mask => { settings.InventoryCategoryMask = mask; if (!test) Files.Write(Files.SettingsPath, settings); });
    printerView.Configure(settings, () => { if (!test) Files.Write(Files.SettingsPath, settings); });
    blockHighlightView.Configure(settings, () => { if (!test) Files.Write(Files.SettingsPath, settings); });
    // Unlike the four callbacks above, this one and the ones after it catch write failures and
    // report them in the footer.
    autopilotView.ConfigureResourceSettings(settings.MinimumBatteryPercent, settings.MinimumHydrogenPercent, (b, h) => { settings.MinimumBatteryPercent = b; settings.MinimumHydrogenPercent = h; try { if (!test) Files.Write(Files.SettingsPath, settings); } catch (Exception e) { footer.Text = "Не удалось сохранить пороги вылета: " + e.Message; } });
    autopilotView.ConfigureMiningPreferences(settings.MiningAllowUncovered, settings.MiningAutoDock, (u, d) => { settings.MiningAllowUncovered = u; settings.MiningAutoDock = d; try { if (!test) Files.Write(Files.SettingsPath, settings); } catch (Exception e) { footer.Text = "Не удалось сохранить настройки бурения: " + e.Message; } });
    autopilotView.ConfigureMiningTarget(settings.MiningVeinsOnly, veins => { settings.MiningVeinsOnly = veins; try { if (!test) Files.Write(Files.SettingsPath, settings); } catch (Exception e) { footer.Text = "Не удалось сохранить режим добычи: " + e.Message; } });
    oreCalculatorView.ConfigureColumns(settings.OreCalculatorColumns, value => {
        settings.OreCalculatorColumns = value;
        try { if (!test) Files.Write(Files.SettingsPath, settings); }
        catch (Exception e) { footer.Text = "Не удалось сохранить число колонок: " + e.Message; }
    });
    autopilotView.ConfigureDockConnectors(settings.DockConnectors, (ship, connector) =>
    {
        // Keeps at most one connector choice per ship grid: any earlier entry for that ship is
        // removed before the new one is added.
        settings.DockConnectors ??= [];
        settings.DockConnectors.RemoveAll(c => c.ShipGridId == ship);
        settings.DockConnectors.Add(new DockConnectorChoice { ShipGridId = ship, ConnectorId = connector });
        try { if (!test) Files.Write(Files.SettingsPath, settings); }
        catch (Exception e) { footer.Text = "Не удалось сохранить выбор коннектора: " + e.Message; }
    });
    autopilotView.ConfigureRemoteController(settings.RemoteControllerWorld, settings.RemoteControllerId, (world, id) =>
    {
        settings.RemoteControllerWorld = world; settings.RemoteControllerId = id;
        try { if (!test) Files.Write(Files.SettingsPath, settings); } catch (Exception e) { footer.Text = "Не удалось сохранить выбор корабля: " + e.Message; }
    });
    showResources.CheckedChanged += (_, _) => SaveResourceVisibility();
    espFilterOnly.CheckedChanged += (_, _) => SaveEspFilter();
    // Stops the polling timer when the form closes, so ReadSnapshot cannot fire on a closed form.
    FormClosed += (_, _) => timer.Dispose();
    }

    /// <summary>
    /// Local helper that builds a flat, accent-coloured button running the given action on click.
    /// </summary>
    private static Button Button(string text, Action action) { var b = new Button { Text = text, AutoSize = true, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = PanelColor, ForeColor = Accent, Margin = new(5, 0, 5, 0) }; b.Click += (_, _) => action(); return b; }
    /// <summary>
    /// Copies every control in the top strip into settings and writes the file. With rescan set,
    /// RescanToken gets the current UTC tick count, so each press stores a value different from the
    /// one before.
    /// </summary>
    private void SaveSettings(bool rescan)
    {
        settings.RadiusMeters = (double)radius.Value * 1000;
        settings.MaxAsteroids = allAsteroids.Checked ? 0 : (int)count.Value;
        settings.Enabled = enabled.Checked;
        settings.ScanLod = full.Checked ? 0 : balanced.Checked ? 1 : 2;
        settings.BudgetMilliseconds = (double)budget.Value;
        settings.EspEnabled = esp.Checked;
        settings.EspOreMarkers = oreEsp.Checked;
        settings.ShipsEnabled = scanShips.Checked;
        settings.ShowResources = showResources.Checked;
        settings.EspFilterOnly = espFilterOnly.Checked;
        settings.EspFilter = filter.Text.Trim();
        if (rescan) settings.RescanToken = DateTime.UtcNow.Ticks;
        try { if (!test) Files.Write(Files.SettingsPath, settings); footer.Text = "Настройки сохранены. Плагин применит их в течение 2 секунд."; }
        catch (Exception e) { MessageBox.Show(this, e.Message, "Не удалось сохранить настройки"); }
    }

    /// <summary>
    /// Updates and saves only the ShowResources flag, leaving other unsaved control values out of
    /// the file.
    /// </summary>
    private void SaveResourceVisibility()
    {
        settings.ShowResources = showResources.Checked;
        try { if (!test) Files.Write(Files.SettingsPath, settings);
            footer.Text = showResources.Checked ? "3D-кружки ресурсов включены: расстояние меньше 800 м." : "3D-кружки ресурсов выключены.";
        }
        catch (Exception e) { footer.Text = "Не удалось сохранить показ ресурсов: " + e.Message; }
    }

    /// <summary>
    /// Test check that toggling the checkbox goes through its CheckedChanged handler into settings.
    /// It leaves the box checked at the end.
    /// </summary>
    internal void VerifyResourceSetting()
    {
        showResources.Checked = true;
        if (!settings.ShowResources) throw new Exception("Resource checkbox not saved");
        showResources.Checked = false;
        if (settings.ShowResources) throw new Exception("Resource checkbox not cleared");
        showResources.Checked = true;
    }

    /// <summary>
    /// The early return matters because the filter box calls this on every keystroke; unchanged
    /// input causes no file write.
    /// </summary>
    private void SaveEspFilter()
    {
        var text = filter.Text.Trim();
        if (settings.EspFilterOnly == espFilterOnly.Checked && settings.EspFilter == text) return;
        settings.EspFilterOnly = espFilterOnly.Checked; settings.EspFilter = text;
        try { if (!test) Files.Write(Files.SettingsPath, settings); }
        catch (Exception e) { footer.Text = "Фильтр для игры не сохранён: " + e.Message; }
    }
    /// <summary>
    /// A missing file only sets the connection text and leaves the current display and IsStale as
    /// they are. Any other failure, including a protocol version other than 3, marks the data stale
    /// and disables the grid.
    /// </summary>
    private void ReadSnapshot()
    {
        try
        {
            if (!File.Exists(Files.SnapshotPath)) { connection.Text = "Нет данных. Включи OreScope в Pulsar (Interim) и войди в мир."; return; }
            var snapshot = Files.Read<Snapshot>(Files.SnapshotPath);
            if (snapshot.Version != 3) throw new InvalidDataException("Обнови плагин OreScope и перезапусти игру: ожидается версия протокола 3");
            Render(snapshot);
        }
        catch (Exception e)
        {
            IsStale = true; grid.Enabled = false; connection.ForeColor = Color.Salmon; connection.Text = "Ошибка получения данных: " + e.Message;
        }
    }

    /// <summary>
    /// Every view receives the same snapshot and staleness flag. The tree, grid and progress text
    /// are refreshed last, after latest and oreByAsteroid have been replaced.
    /// </summary>
    public void Render(Snapshot snapshot)
    {
        latest = snapshot;
        if (!test) GameRestart.RememberServer(snapshot);
        oreByAsteroid = snapshot.Ores.Where(o => OreRules.IsOre(o.Ore)).ToLookup(o => o.AsteroidId);
        // The snapshot's age in seconds, against its timestamp converted to UTC. Anything more
        // than 5 seconds off in either direction counts as stale, including a timestamp ahead of
        // this clock. For example, a 7-second-old snapshot disables the grid, and the header shows
        // the local time of that last update.
        var lag = (DateTime.UtcNow - snapshot.Utc.ToUniversalTime()).TotalSeconds;
        IsStale = lag is > 5 or < -5; connection.ForeColor = IsStale ? Color.Salmon : Accent;
        connection.Text = IsStale ? "НЕТ СВЕЖИХ ДАННЫХ • последнее обновление " + snapshot.Utc.ToLocalTime().ToString("HH:mm:ss") : snapshot.Status;
        grid.Enabled = !IsStale;
        shipView.Render(snapshot, IsStale);
        blockHighlightView.Render(snapshot, IsStale);
        oreCalculatorView.Render(snapshot, IsStale);
        inventoryFillView.Render(snapshot, IsStale);
        printerView.Render(snapshot, IsStale);
        autopilotView.Render(snapshot, IsStale, filter.Text);
        // Clears the selection if the selected asteroid is gone, so the grid falls back to all
        // ores instead of showing an empty list.
        if (selectedAsteroid is not null && !snapshot.Asteroids.Any(a => a.Id == selectedAsteroid)) selectedAsteroid = null;
        RefreshGroups();
        RefreshRows();
        RefreshProgress();
    }

    /// <summary>
    /// Totals skipped chunks and samples read over the selected asteroid, or over every asteroid
    /// when none is selected. The asteroid's own status is added only when exactly one asteroid is
    /// counted.
    /// </summary>
    private void RefreshProgress()
    {
        if (latest is null) return;
        var selected = latest.Asteroids.Where(a => selectedAsteroid is null || a.Id == selectedAsteroid.Value).ToArray();
        progress.Text = OreRules.Mode(latest.ScanLod) + " • пропущено участков без руды: " + selected.Sum(a => a.SkippedChunks).ToString("N0") + " • прочитано: " + selected.Sum(a => a.SamplesRead).ToString("N0") + "\n" + latest.EspStatus;
        if (selected.Length == 1) progress.Text += " • " + selected[0].Status;
        else if (latest.Asteroids.Count == 0) progress.Text += " • Нет астероидов. Подлети ближе или дождись пересканирования.";
        else progress.Text += " • Выбери астероид для статуса.";
    }
    public void SetFilter(string text) => filter.Text = text;
    /// <summary>
    /// Refreshes only the grid; the tree selection and progress text are left as they are.
    /// </summary>
    public void SelectAsteroid(long? id) { selectedAsteroid = id; RefreshRows(); }
    private bool Matches(OreInfo ore) => OreRules.Matches(ore, filter.Text);

    /// <summary>
    /// Updates the tree in place instead of clearing it. Existing nodes keep their position and new
    /// asteroid nodes are appended, so tree order follows first appearance rather than the current
    /// distance order. The selected node and the scroll top are captured first and restored at the
    /// end, because removing and re-adding nodes would otherwise move both.
    /// </summary>
    private void RefreshGroups()
    {
        if (latest is null) return;
        var selected = groups.SelectedNode; var topNode = groups.TopNode;
        rebuilding = true; groups.BeginUpdate();
        try
        {
            allNode ??= groups.Nodes.Add("Все астероиды");
            var visibleAsteroids = new HashSet<long>(); var visibleOres = new HashSet<(long, string)>();
            foreach (var a in latest.Asteroids.OrderBy(a => a.DistanceMeters))
            {
                var oresForAsteroid = oreByAsteroid[a.Id].Where(Matches).OrderBy(o => o.Ore).ToArray();
                // With a non-empty filter, an asteroid stays visible if any of its ores match or
                // its name contains the filter text, ignoring case.
                if (filter.Text.Trim().Length > 0 && oresForAsteroid.Length == 0 && !a.Name.Contains(filter.Text.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                visibleAsteroids.Add(a.Id);
                var fresh = !asteroidNodes.TryGetValue(a.Id, out var asteroidNode); if (fresh) { asteroidNode = new(); groups.Nodes.Add(asteroidNode); asteroidNodes.Add(a.Id, asteroidNode); }
                // For example, an asteroid 2345 m away at 37.6% progress reads "name  ·  2.3 км  ·
                // 38%", using the current culture's decimal separator.
                var name = a.Name + "  ·  " + (a.DistanceMeters / 1000).ToString("F1") + " км  ·  " + a.Progress.ToString("F0") + "%";
                // Text is assigned only when it differs, so unchanged nodes are not touched on
                // every one-second poll.
                if (asteroidNode.Text != name) asteroidNode.Text = name;
                asteroidNode.Tag = a; asteroidNode.ToolTipText = a.Status;
                foreach (var ore in oresForAsteroid)
                {
                    var key = (ore.AsteroidId, ore.Ore); visibleOres.Add(key);
                    if (!oreNodes.TryGetValue(key, out var n)) { n = asteroidNode.Nodes.Add(""); oreNodes.Add(key, n); }
                    // Shows the ore's display name and whole cubic metres, prefixed with "≈" when
                    // the volume comes from a reduced-detail scan.
                    var text = OreRules.Name(ore.Ore) + "  " + (ore.ScanLod > 0 ? "≈" : "") + ore.VolumeM3.ToString("N0") + " м³";
                    if (n.Text != text) n.Text = text;
                    n.Tag = ore;
                }
                // A placeholder child with the key "empty" stands in while an asteroid has no
                // matching ores. It reads "no ore found" once scan progress reaches 100% and
                // "searching" before that, and is removed as soon as ores appear.
                var empty = asteroidNode.Nodes["empty"];
                if (oresForAsteroid.Length == 0) { empty ??= asteroidNode.Nodes.Add("empty", ""); var text = a.Progress >= 100 ? "Руда не обнаружена" : "Поиск руды…"; if (empty.Text != text) empty.Text = text; } else empty?.Remove();
                // Only newly created nodes are expanded, and only if the user never collapsed that
                // asteroid. An existing node keeps whatever state it already has.
                if (fresh && (!expanded.TryGetValue(a.Id, out var wasExpanded) || wasExpanded)) asteroidNode.Expand();
            }
            // Ore nodes go first. That includes all ores of asteroids hidden above, because those
            // ores never reach visibleOres, so no stale entry is left in oreNodes when the parent
            // asteroid node is removed next.
            foreach (var key in oreNodes.Keys.Where(k => !visibleOres.Contains(k)).ToArray()) { oreNodes[key].Remove(); oreNodes.Remove(key); }
            foreach (var id in asteroidNodes.Keys.Where(id => !visibleAsteroids.Contains(id)).ToArray()) { asteroidNodes[id].Remove(); asteroidNodes.Remove(id); }
            // Prefers the previously selected node if it is still in the tree; a removed node has
            // a null TreeView. Otherwise the code selects the remembered asteroid's node, and
            // falls back to the "all" node.
            if (selected?.TreeView == groups) { if (groups.SelectedNode != selected) groups.SelectedNode = selected; }
            else if (selectedAsteroid is not null && asteroidNodes.TryGetValue(selectedAsteroid.Value, out var chosen)) groups.SelectedNode = chosen;
            else if (groups.SelectedNode is null) groups.SelectedNode = allNode;
            if (topNode?.TreeView == groups && groups.TopNode != topNode) groups.TopNode = topNode;
        }
        finally { groups.EndUpdate(); rebuilding = false; }
    }
    /// <summary>
    /// Captures the current row and column, the first visible row (both as an object and as an
    /// index), the horizontal offset and the sort column and direction. This happens before any row
    /// changes, so all of them can be restored afterwards.
    /// </summary>
    private void RefreshRows()
    {
        if (latest is null) return;
        var selected = grid.CurrentRow; var selectedColumn = grid.CurrentCell?.ColumnIndex ?? 0; var firstIndex = grid.FirstDisplayedScrollingRowIndex;
        var firstRow = firstIndex >= 0 ? grid.Rows[firstIndex] : null; var horizontal = grid.HorizontalScrollingOffset; var sortedColumn = grid.SortedColumn; var direction = grid.SortOrder == SortOrder.Descending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
        var changedSortedValue = false;
        grid.BeginUpdate();
        try
        {
            var present = new HashSet<(long, string)>();
            // With no asteroid selected, all ores in the snapshot are listed. Otherwise only that
            // asteroid's entries from the lookup built in Render are listed.
            var source = selectedAsteroid is null ? latest.Ores : oreByAsteroid[selectedAsteroid.Value];
            // New rows are appended in asteroid-id, then distance order. Existing rows keep their
            // place until the grid is re-sorted.
            foreach (var ore in source.Where(Matches).OrderBy(o => o.AsteroidId).ThenBy(o => o.DistanceMeters))
            {
                var key = (ore.AsteroidId, ore.Ore); present.Add(key);
                // For example, a complete LOD1 scan reads "100% / LOD1", and an ore at 42.4%
                // progress reads "42% • частично".
                var state = ore.Complete ? "100% / LOD" + ore.ScanLod : ore.Progress.ToString("F0") + "% • частично";
                object[] values = [ore.Asteroid, OreName(ore.Ore), ore.DistanceMeters, ore.VolumeM3, state];
                // A new row is appended unsorted, so it always forces a re-sort. For an existing
                // row, only cells whose boxed value differs are written, and a re-sort is needed
                // only if one of them is in the sorted column.
                if (!rows.TryGetValue(key, out var row)) { row = grid.Rows[grid.Rows.Add(values)]; rows.Add(key, row); changedSortedValue = true; }
                else for (var i = 0; i < values.Length; i++) if (!Equals(row.Cells[i].Value, values[i])) { row.Cells[i].Value = values[i]; if (sortedColumn?.Index == i) changedSortedValue = true; }
                row.Tag = ore;
            }
            foreach (var key in rows.Keys.Where(k => !present.Contains(k)).ToArray()) { grid.Rows.Remove(rows[key]); rows.Remove(key); }
            // Re-applies the earlier sort column and direction only when the order could have
            // changed, so an idle update does not re-sort the grid.
            if (sortedColumn != null && changedSortedValue) grid.Sort(sortedColumn, direction);
            // Restores the current cell only if its row is still in the grid.
            if (selected?.DataGridView == grid && grid.CurrentRow != selected) grid.CurrentCell = selected.Cells[selectedColumn];
            // Scrolls back to the same row object when it still exists. If not, the old index is
            // clamped to the new row count; for example, index 40 with 30 rows becomes 29.
            if (firstRow?.DataGridView == grid) grid.FirstDisplayedScrollingRowIndex = firstRow.Index;
            else if (firstIndex >= 0 && grid.Rows.Count > 0) grid.FirstDisplayedScrollingRowIndex = Math.Min(firstIndex, grid.Rows.Count - 1);
            if (grid.HorizontalScrollingOffset != horizontal) grid.HorizontalScrollingOffset = horizontal;
        }
        finally { grid.EndUpdate(); }
    }

    /// <summary>
    /// Copies a GPS line for the current grid row. It refuses while the data is stale and does
    /// nothing when no ore row is current.
    /// </summary>
    private void CopyGps()
    {
        if (IsStale) { footer.Text = "GPS недоступен: дождись свежих данных."; return; }
        if (grid.CurrentRow?.Tag is not OreInfo ore) return;
        try { Clipboard.SetText(Gps(ore)); footer.Text = "GPS скопирован. В игре: GPS → создать из буфера обмена."; }
        catch (Exception e) { footer.Text = "Буфер обмена недоступен: " + e.Message; }
    }

    /// <summary>
    /// Checks the snapshot's age again at click time, because IsStale only changes when a snapshot
    /// is rendered.
    /// </summary>
    private void ExportAllGps()
    {
        if (latest is null || IsStale || (DateTime.UtcNow - latest.Utc.ToUniversalTime()).TotalSeconds > 5)
        { footer.Text = "Дождись свежих данных перед экспортом GPS."; return; }
        var content = GpsExport.Build(latest);
        if (content.Length == 0) { footer.Text = "Обнаруженной руды для экспорта пока нет."; return; }
        // The default file name carries a local-time stamp, such as
        // "OreScope-GPS-20240101-120000.txt" for noon.
        using var dialog = new SaveFileDialog { Title = "GPS всей обнаруженной руды", Filter = "GPS текст (*.txt)|*.txt", FileName = "OreScope-GPS-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt", DefaultExt = "txt" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Written as UTF-8 without a byte-order mark. The count shown afterwards is the number
            // of newline characters in the content.
            File.WriteAllText(dialog.FileName, content, new System.Text.UTF8Encoding(false));
            footer.Text = "Выгружено GPS: " + content.Count(c => c == '\n') + ". Импорт: текст → буфер → GPS в игре.";
        }
        catch (Exception e) { MessageBox.Show(this, e.Message, "Ошибка экспорта GPS"); }
    }
    /// <summary>
    /// Self-test for incremental updates. It builds 60 asteroids with iron and nickel each (120
    /// rows, 60 groups) and sets up a selection, sort, scroll position and collapsed node. It then
    /// renders a reordered copy and checks that the same row and node objects and the same view
    /// state survive.
    /// </summary>
    internal void VerifyStableUpdates()
    {
        var one = new Snapshot { World = "Stability test" };
        for (var id = 1; id <= 60; id++)
        {
            one.Asteroids.Add(new() { Id = id, Name = "Asteroid_" + id, DistanceMeters = id * 100, Progress = 50 });
            one.Ores.Add(new() { AsteroidId = id, Asteroid = "Asteroid_" + id, Ore = "Iron", DistanceMeters = id * 100, VolumeM3 = id * 10 });
            one.Ores.Add(new() { AsteroidId = id, Asteroid = "Asteroid_" + id, Ore = "Nickel", DistanceMeters = id * 100 + 10, VolumeM3 = id * 5 });
        }
        SetFilter(""); SelectAsteroid(null); Render(one);
        if (RowCount != 120 || GroupCount != 60) throw new Exception("More than 16 asteroids failed");
        var collapsed = asteroidNodes[30]; collapsed.Collapse();
        var topNode = asteroidNodes[20]; groups.TopNode = topNode;
        // Selecting the tree node sets selectedAsteroid to 25 through AfterSelect.
        // SelectAsteroid(null) then clears it, so the grid again shows all 120 rows.
        var selectedTree = oreNodes[(25, "Nickel")]; groups.SelectedNode = selectedTree; SelectAsteroid(null);
        grid.Sort(grid.Columns[3], System.ComponentModel.ListSortDirection.Descending);
        var selectedRow = rows[(25, "Nickel")]; grid.CurrentCell = selectedRow.Cells[3];
        grid.FirstDisplayedScrollingRowIndex = 25; var firstRow = grid.Rows[grid.FirstDisplayedScrollingRowIndex]; groups.TopNode = topNode;
        var width = grid.Columns[2].Width;
        one.Ores.Reverse(); one.Asteroids.Reverse();
        // With a volume of 100000, this row must move to the top of the descending volume sort.
        // That proves a changed value in the sorted column triggers a re-sort.
        one.Ores.First(o => o.AsteroidId == 25 && o.Ore == "Nickel").VolumeM3 = 100_000;
        one.Utc = DateTime.UtcNow; Render(one); Application.DoEvents();
        if (!ReferenceEquals(rows[(25, "Nickel")], selectedRow) || !ReferenceEquals(grid.CurrentRow, selectedRow) || grid.CurrentCell.ColumnIndex != 3) throw new Exception("Row identity/selection lost");
        if (!ReferenceEquals(grid.SortedColumn, grid.Columns[3]) || grid.SortOrder != SortOrder.Descending || !ReferenceEquals(grid.Rows[0], selectedRow)) throw new Exception("Sort not preserved/applied to changed values");
        if (!ReferenceEquals(grid.Rows[grid.FirstDisplayedScrollingRowIndex], firstRow)) throw new Exception("Grid viewport jumped");
        if (!ReferenceEquals(groups.SelectedNode, selectedTree) || !ReferenceEquals(groups.TopNode, topNode) || !ReferenceEquals(asteroidNodes[30], collapsed) || collapsed.IsExpanded) throw new Exception("Tree selection/viewport/expansion/identity lost");
        if (grid.Columns[2].Width != width) throw new Exception("Column width changed");

        // Removing asteroid 1 drops its two rows, and adding asteroid 61 with one ore adds a row:
        // 120 - 2 + 1 = 119 rows, still 60 groups.
        one.Ores.RemoveAll(o => o.AsteroidId == 1); one.Asteroids.RemoveAll(a => a.Id == 1);
        one.Asteroids.Add(new() { Id = 61, Name = "New", Progress = 10 }); one.Ores.Add(new() { AsteroidId = 61, Asteroid = "New", Ore = "Gold", VolumeM3 = 100 });
        Render(one);
        if (RowCount != 119 || GroupCount != 60 || rows.ContainsKey((1, "Iron")) || !rows.ContainsKey((61, "Gold"))) throw new Exception("Incremental insertion/removal failed");
        if (!ReferenceEquals(grid.CurrentRow, selectedRow) || !ReferenceEquals(groups.SelectedNode, selectedTree)) throw new Exception("Selection lost on structural update");
        // Asteroid 30 has nickel, so its node survives this filter. The check confirms that the
        // round trip does not re-expand the node the user collapsed.
        SetFilter("Nickel"); SetFilter("");
        if (asteroidNodes[30].IsExpanded) throw new Exception("Collapsed state lost on filter");
    }
    /// <summary>
    /// Uses the invariant culture so coordinates always use '.' as the decimal point. Colons in the
    /// ore name become '_' because ':' separates the GPS fields. For example, Iron at (1.5, -2,
    /// 3.456) gives "GPS:OreScope Iron:1.50:-2.00:3.46:".
    /// </summary>
    internal static string Gps(OreInfo ore)
    {
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        return string.Format(culture, "GPS:OreScope {0}:{1:F2}:{2:F2}:{3:F2}:", ore.Ore.Replace(':', '_'), ore.X, ore.Y, ore.Z);
    }
    private static string OreName(string ore) => OreRules.Name(ore);
}
