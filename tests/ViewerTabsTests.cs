/*
 * Drives the viewer's MainForm and an embedded autopilot panel through real WinForms controls and
 * checks what lands in the XML files. Each test object points Files at its own temp folder through
 * FolderResolver, disposes every form it opened and then clears the resolver. Helpers find
 * controls by type and predicate with a depth-first search, click buttons by text and pump
 * messages so handlers run before any assertion. Tests render hand-built snapshots, change
 * controls, and read back settings, commands and exported GPS text.
 */
using LorriTor;
using Xunit;

namespace Tests;

// The viewer as LorriTor.Program builds it (test: false), writing into a temp folder.
public class ViewerTabsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder and files from one
    /// test never satisfy another's reads.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "viewer-tabs-" + Guid.NewGuid().ToString("N"));
    readonly List<Form> forms = [];
    public ViewerTabsTests() => Files.FolderResolver = () => folder;
    /// <summary>
    /// Setting the resolver back to null undoes the constructor's redirection once this test's
    /// forms are gone.
    /// </summary>
    public void Dispose() { forms.ForEach(f => f.Dispose()); Files.FolderResolver = null; }

    /// <summary>
    /// Returns root itself if it is a T passing match (a missing match accepts any T). Otherwise it
    /// returns the first non-null result from the children in order, and null when nothing matches
    /// despite the non-null annotation.
    /// </summary>
    static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        root is T found && (match?.Invoke(found) ?? true) ? found : root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c is not null)!;
    /// <summary>
    /// DoEvents lets messages queued by the click be handled before the caller reads files or
    /// controls.
    /// </summary>
    static void Click(Control root, string text) { Find<Button>(root, b => b.Text == text).PerformClick(); Application.DoEvents(); }
    T Read<T>(string name) => Files.Read<T>(Path.Combine(folder, name));
    MainForm Open(string tab = "", bool autopilot = false)
    {
        // Forms are tracked right away so Dispose closes them even when a later assertion fails.
        var form = new MainForm(test: false, showAutopilot: autopilot, tab); forms.Add(form);
        form.Show(); Application.DoEvents();
        return form;
    }

    [Fact]
    public void AsteroidsTabListsOresFilterReachesSettingsAndGpsExportWritesOneLinePerOre()
    {
        var form = Open();
        // The tab order is compared exactly, so adding or reordering a tab fails this test.
        Assert.Equal(["Астероиды", "Корабли / Tech", "Подсветка блоков", "Автопилот", "Калькулятор руд", "Принтер", "Заполненность инвентарей"], Find<TabControl>(form).TabPages.Cast<TabPage>().Select(p => p.Text));
        var snapshot = new Snapshot { Asteroids = [new() { Id = 1, Name = "A1" }, new() { Id = 2, Name = "A2" }] };
        snapshot.Ores.AddRange([new() { AsteroidId = 1, Asteroid = "A1", Ore = "Iron", X = 1 }, new() { AsteroidId = 2, Asteroid = "A2", Ore = "Uranium" }, new() { AsteroidId = 2, Asteroid = "A2", Ore = "Stone" }]);
        form.Render(snapshot);
        var grid = Find<DataGridView>(Find<TabPage>(form, p => p.Text == "Астероиды"));
        Assert.Equal(2, grid.Rows.Count);
        // Typing into the filter box narrows the grid from two rows to one, and the text is saved
        // to settings.xml as typed.
        Find<TextBox>(form, t => t.PlaceholderText == "Фильтр: уран, золото…").Text = "уран";
        Assert.Equal(1, grid.Rows.Count);
        Assert.Equal("уран", Read<Settings>("settings.xml").EspFilter);
        // The save dialog is modal: a timer running inside its loop types the path and accepts.
        var path = Path.Combine(folder, "gps.txt");
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // Each tick does nothing until a modal form with an accept button is open, then stops
            // the timer so it acts only once.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.AcceptButton is not null) is not { } dialog) return;
            // The file name box is found by its suggested name prefix; the null-conditional skips
            // typing the path when no such box exists.
            timer.Stop(); Find<ComboBox>(dialog, c => c.Text.StartsWith("LorriTor-GPS-"))?.Text = path; ((Button)dialog.AcceptButton).PerformClick();
        };
        timer.Start(); Click(form, "Выгрузить все GPS");
        // The stone entry gets no line, as GpsExport leaves stone out, so the three ores give two
        // lines.
        Assert.Equal(2, File.ReadAllLines(path).Length);
    }

    [Fact]
    public void EmbeddedAutopilotSettingsTabCarriesScanAndDepartureSettingsToTheSettingsFile()
    {
        var embedded = MainForm.EmbedAutopilot(false);
        // The returned control is added to a host form large enough for its layout, and only the
        // host is tracked for disposal.
        var host = new Form { ClientSize = new(1300, 900) }; forms.Add(host);
        host.Controls.Add(embedded); embedded.Show(); host.Show(); Application.DoEvents();
        var settingsTab = Find<TabPage>(embedded, p => p.Text == "Настройки");
        // The radius box is the one-decimal field with a maximum of 50; 7 is saved as 7000 metres,
        // so the box works in kilometres.
        Find<NumericUpDown>(settingsTab, n => n.DecimalPlaces == 1 && n.Maximum == 50).Value = 7;
        // Rescanning must leave RescanToken at a non-zero value.
        Click(settingsTab, "Пересканировать");
        // Found by a maximum of 100 and a current value of 15, so this relies on the box showing
        // 15 when the tab opens.
        Find<NumericUpDown>(settingsTab, n => n.Maximum == 100 && n.Value == 15).Value = 40; // minimum battery
        var saved = Read<Settings>("settings.xml");
        Assert.Equal((7000d, 40d), (saved.RadiusMeters, saved.MinimumBatteryPercent));
        Assert.NotEqual(0, saved.RescanToken);
    }

    [Fact]
    public void AutopilotCommandsAndTheAttackTargetReachTheirFiles()
    {
        // Fleet membership is saved before the form opens, so ship 902 is already a chosen member
        // for world W.
        Files.Write(Files.SettingsPath, new Settings { FleetWorld = "W", FleetMembers = [902] });
        var form = Open(autopilot: true);
        // The callback yields 777, which is written to fleet-attack-target.xml once the snapshot
        // renders.
        form.ConfigureAttackTarget(() => 777);
        var snapshot = new Snapshot { World = "W", Autopilot = new() { Supported = true, UnattendedSupported = true, DepartureResourcesSupported = true, FleetSupported = true, RemoteFleetJumpSupported = true, FleetAttackWaitingSupported = true, DockingSupported = true, ShipWeaponsSupported = true, CurrentControlledGridId = 900, Session = "s" } };
        snapshot.Autopilot.RemoteControllers.Add(new() { Id = 901, GridId = 900, Name = "Ведущий" });
        snapshot.Autopilot.FleetShips.Add(new() { RemoteId = 902, GridId = 910, Name = "Эскорт", Weapons = 1 });
        snapshot.Autopilot.FleetShips.Add(new() { RemoteId = 903, GridId = 920, Name = "Без вооружения" });
        form.Render(snapshot);
        // A ship with no role (no railgun, welder or weapon) is not listed.
        Assert.Null(Find<FleetShipTile>(form, t => t.Ship.RemoteId == 903));
        Assert.Equal(777, Read<FleetAttackTarget>("fleet-attack-target.xml").TargetId);
        AutopilotCommand Sent() => Read<AutopilotCommand>("autopilot.xml");
        var start = Find<Button>(form, b => b.Text == "ЗАПУСК");
        start.PerformClick();
        // Formation sends only the saved member 902, not the unlisted 903.
        Assert.Equal((AutopilotMode.Formation, 902L), (Sent().Mode, Sent().FleetMembers.Single()));
        Find<FleetShipTile>(form).Attack.PerformClick();
        Assert.Equal((902L, 777L), (Sent().AttackRemoteId, Sent().AttackTargetId));
        Click(form, "Управление кораблём"); Click(form, "Общий прыжок");
        Find<TextBox>(form, t => t.PlaceholderText == "GPS:Точка:X:Y:Z: или X; Y; Z").Text = "1; 2; 3";
        start.PerformClick();
        // The typed "1; 2; 3" reaches the command as X = 1 together with the group-jump mode.
        Assert.Equal((AutopilotMode.GroupJump, 1d), (Sent().Mode, Sent().X));
        Click(form, "Вооружение"); start.PerformClick();
        Assert.Equal(AutopilotMode.ShipControl, Sent().Mode);
        // Record dock sits in the base-return mode, whose tile the menu keeps hidden.
        Find<ModeTiles>(form).SelectedIndex = 6; Click(form, "Запомнить базу (в стыковке)");
        Assert.Equal(AutopilotMode.RecordDock, Sent().Mode);
        Click(form, "СТОП");
        Assert.Equal(AutopilotMode.Stop, Sent().Mode);
        // The selector is found by holding a RemoteControllerInfo at index 1; choosing it sends
        // SelectShip with that controller's Id, 901.
        Find<ComboBox>(form, c => c.Items.Count > 1 && c.Items[1] is RemoteControllerInfo).SelectedIndex = 1;
        Assert.Equal((AutopilotMode.SelectShip, 901L), (Sent().Mode, Sent().RemoteControllerId));
    }

    [Fact]
    public void PrinterCommandAndChoiceReachTheirFiles()
    {
        var form = Open("Принтер");
        var snapshot = new Snapshot { World = "W", Printer = new() { Supported = true, LocalAlignmentSupported = true, Session = "p" } };
        snapshot.Autopilot.RemoteControllers.Add(new() { Id = 11, GridId = 12, Name = "Буксир" });
        snapshot.Printer.Projectors.Add(new() { Id = 21, GridId = 12, Name = "Проектор" });
        snapshot.Printer.Walls.Add(new() { Id = 31, GridId = 32, Name = "Стенка" });
        form.Render(snapshot);
        Click(form, "Выровнять рядом");
        var command = Read<PrinterCommand>("printer-command.xml");
        // Aligning near sends the controller, projector and wall ids, and the projector choice is
        // also kept in settings.
        Assert.Equal((PrinterAction.AlignNear, 11L, 21L, 31L), (command.Action, command.RemoteId, command.ProjectorId, command.WallId));
        Assert.Equal(21, Read<Settings>("settings.xml").PrinterProjectorId);
    }

    [Fact]
    public void HighlightAndProjectionWeldingChoicesReachSettingsAndComeBack()
    {
        var form = Open("Подсветка блоков");
        Find<CheckBox>(form, c => c.Text == "Подсвечивать блоки").Checked = true;
        Find<CheckBox>(form, c => c.Text == "Строить блоки проекций").Checked = true;
        var saved = Read<Settings>("settings.xml");
        Assert.True(saved.HighlightBlocks && saved.AreaWeldProjections);
        // A newly opened form reads the saved settings, so its welding box shows checked.
        Assert.True(Find<CheckBox>(Open(), c => c.Text == "Строить блоки проекций").Checked);
    }

    [Fact]
    public void InventoryShipTechAndRefiningPlanShowFromASnapshot()
    {
        var form = Open();
        var snapshot = new Snapshot { InventoryFillSupported = true, InventoryCategoriesSupported = true, OreCalculatorSupported = true };
        snapshot.InventoryGroups.Add(new() { Id = 5, Name = "База", Inventories = [new() { BlockId = 1, Name = "Контейнер", Category = InventoryCategory.Cargo, UsedM3 = 1, CapacityM3 = 2 }, new() { BlockId = 2, Name = "Бак", Category = InventoryCategory.Tank, CapacityM3 = 1 }] });
        var ship = new ShipInfo { Id = 500, Name = "Корабль" }; ship.Inventory.Add("Tech4x", 3); snapshot.Ships.Add(ship);
        snapshot.Bases.Add(new() { Id = 7, Name = "База", Utc = DateTime.UtcNow, Stock = [new() { Id = "Ore/Iron", Kind = "Ore", Amount = 1000 }],
            Recipes = [new() { Id = "Iron", Seconds = 1, Inputs = [new() { Id = "Ore/Iron", Kind = "Ore", Amount = 1 }], Outputs = [new() { Id = "Ingot/Iron", Kind = "Ingot", Amount = .7 }] }],
            Machines = [new() { Name = "Очиститель", Speed = 1, Efficiency = 1, Recipes = ["Iron"] }] });
        form.Render(snapshot);
        var inventories = Find<InventoryFillView>(form);
        Assert.Equal(2, Find<DataGridView>(inventories).Rows.Count);
        // Unchecking the tank category drops the tank row from the two inventories and stores the
        // new mask.
        Find<CheckBox>(inventories, c => c.Text == "Баки").Checked = false;
        Assert.Equal(1, Find<DataGridView>(inventories).Rows.Count);
        // 127 holds the seven category bits; clearing the tank bit gives the stored mask.
        Assert.Equal(127 & ~InventoryFilterRules.Bit(InventoryCategory.Tank), Read<Settings>("settings.xml").InventoryCategoryMask);
        // The ship holding Tech4x gives one ship row, and one recipe with one machine gives one
        // plan item.
        Assert.Equal(1, Find<ShipView>(form).RowCount);
        Assert.Equal(1, Find<RefiningPlanPanel>(form).ItemCount);
    }
}
