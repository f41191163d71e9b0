using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OreScope;

/// <summary>
/// Settings panel for block highlighting, area welding, part supply and turret refill. Every change
/// is written into the shared Settings object and then passed to the persist callback.
/// </summary>
sealed class BlockHighlightView : UserControl
{
    private readonly CheckBox enabled, own, enemy, neutral, area, unfinished, automatic, projections, supply, refill;
    private readonly Button selectAll, clearAll, resetRequests;
    private readonly ComboBox source;
    private readonly TextBox search;
    private readonly CheckedListBox list;
    private readonly Label status;
    private Settings settings = new();
    private Action save;
    /// <summary>
    /// True while the code fills controls itself. Change handlers check it, so a refill never saves
    /// half-updated settings or writes a combo selection back.
    /// </summary>
    private bool updating;
    private string[] available = Array.Empty<string>();

    /// <summary>
    /// Strips the builder prefix and maps known ids to display names. Several ids share one name
    /// (both connector ids, both tank ids), so the list can show the same text twice. Unknown ids
    /// show the stripped id.
    /// </summary>
    private static string TypeLabel(string id)
    {
        var value = id.Replace("MyObjectBuilder_", "");
        return value switch
        {
            "Reactor" => "Реакторы",
            "Thrust" => "Двигатели",
            "Gyro" => "Гироскопы",
            "BatteryBlock" => "Батареи",
            "CargoContainer" => "Контейнеры",
            "Conveyor" => "Конвейеры",
            "ConveyorConnector" => "Коннекторы",
            "ShipConnector" => "Коннекторы",
            "HydrogenEngine" => "Водородные двигатели",
            "GasTank" => "Баки",
            "OxygenTank" => "Баки",
            "OxygenGenerator" => "Генераторы O₂/H₂",
            "Assembler" => "Сборщики",
            "Refinery" => "Очистители",
            "CubeBlock" => "Броня и прочие обычные блоки",
            "Cockpit" => "Кабины",
            "RemoteControl" => "Удалённое управление",
            "ProgrammableBlock" => "Программные блоки",
            "Projector" => "Проекторы",
            "ShipWelder" => "Сварщики",
            "ShipGrinder" => "Резаки",
            "Drill" => "Буры",
            "JumpDrive" => "Прыжковые двигатели",
            _ => value
        };
    }

    public BlockHighlightView()
    {
        enabled = new CheckBox { Text = "Подсвечивать блоки", AutoSize = true };
        own = new CheckBox { Text = "Свои / союзники", AutoSize = true };
        enemy = new CheckBox { Text = "Вражеские", AutoSize = true };
        neutral = new CheckBox { Text = "Нейтральные / без владельца", AutoSize = true };
        area = new CheckBox { Text = "Сварка по области: свои/союзные блоки, предел дальности сервера", AutoSize = true };
        unfinished = new CheckBox { Text = "Только недоваренные блоки", AutoSize = true };
        automatic = new CheckBox { Text = "Автосварка без ЛКМ (экипирует сварщик)", AutoSize = true };
        projections = new CheckBox { Text = "Строить блоки проекций", AutoSize = true };
        supply = new CheckBox { Text = "Запоминать компоненты и брать с базы / корабля", AutoSize = true };
        refill = new CheckBox { Text = "Пополнять турели: из рюкзака, свои/союзные, до 200 м (% над турелями)", AutoSize = true };
        selectAll = new Button { Text = "Отметить все", AutoSize = true };
        clearAll = new Button { Text = "Снять все", AutoSize = true };
        resetRequests = new Button { Text = "Сбросить запросы", AutoSize = true };
        source = new ComboBox { Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
        search = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Фильтр типов блоков" };
        list = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            BackColor = Color.FromArgb(25, 35, 49),
            ForeColor = Color.Gainsboro
        };
        status = new Label { Dock = DockStyle.Bottom, Height = 120, ForeColor = Color.Gainsboro };

        Dock = DockStyle.Fill;
        Padding = new Padding(12);
        BackColor = Color.FromArgb(25, 35, 49);
        ForeColor = Color.Gainsboro;
        var flow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        flow.Controls.AddRange(new Control[] { enabled, own, enemy, neutral });
        var reactorsOnly = new Button { Text = "Только реакторы", AutoSize = true };
        reactorsOnly.Click += (_, _) =>
        {
            // Replaces the selection. It does not add to it.
            settings.HighlightTypes = new List<string> { "MyObjectBuilder_Reactor" };
            enabled.Checked = true;
            Rebuild();
            Save();
        };
        flow.Controls.Add(reactorsOnly);
        flow.Controls.Add(selectAll);
        flow.Controls.Add(clearAll);
        selectAll.Click += (_, _) =>
        {
            // Takes the union with the current selection, so types not reported right now stay
            // selected. The search filter is ignored here, so hidden types are selected too.
            settings.HighlightTypes = available.Concat(settings.HighlightTypes ?? new List<string>()).Distinct().ToList();
            Rebuild();
            Save();
        };
        clearAll.Click += (_, _) =>
        {
            // Clears hidden selections as well, not just the visible rows.
            settings.HighlightTypes = new List<string>();
            Rebuild();
            Save();
        };
        flow.SetFlowBreak(clearAll, true);
        flow.Controls.Add(unfinished);
        flow.Controls.Add(automatic);
        flow.SetFlowBreak(automatic, true);
        flow.Controls.Add(area);
        flow.Controls.Add(projections);
        flow.SetFlowBreak(projections, true);
        flow.Controls.Add(supply);
        flow.Controls.Add(source);
        flow.Controls.Add(resetRequests);
        flow.SetFlowBreak(resetRequests, true);
        flow.Controls.Add(refill);
        resetRequests.Click += (_, _) =>
        {
            // Each click stores a new value, so two resets in a row can still be told apart.
            settings.AreaWeldSupplyReset = Guid.NewGuid().ToString("N");
            Save();
        };
        // Docking runs from the last added control back to the first. The status label takes the
        // bottom, the flow panel takes the top, the search box goes under it, and the list fills
        // what remains.
        Controls.Add(list);
        Controls.Add(search);
        Controls.Add(flow);
        Controls.Add(status);
        foreach (var option in new[] { enabled, own, enemy, neutral, area, supply, unfinished, automatic, refill, projections })
            option.CheckedChanged += (_, _) => { if (!updating) Save(); };
        automatic.CheckedChanged += (_, _) =>
        {
            // Automatic welding needs area welding, so area is switched on as well. That fires a
            // second save through the area handler.
            if (!updating && automatic.Checked && !area.Checked) area.Checked = true;
        };
        source.SelectedIndexChanged += (_, _) =>
        {
            // An empty selection falls back to 0, the nearest own containers.
            if (!updating) { settings.AreaWeldSupplyGrid = (source.SelectedItem as BlockSupplyShipInfo)?.Id ?? 0; Save(); }
        };
        search.TextChanged += (_, _) => Rebuild();
        list.ItemCheck += (_, e) =>
        {
            if (updating) return;
            // Edits the stored set instead of rebuilding it from the visible rows. Selections
            // hidden by the search filter survive.
            var id = ((Item)list.Items[e.Index]).Id;
            var set = new HashSet<string>(settings.HighlightTypes ?? new List<string>());
            if (e.NewValue == CheckState.Checked) set.Add(id); else set.Remove(id);
            settings.HighlightTypes = set.ToList();
            Save();
        };
    }

    public void Configure(Settings value, Action persist)
    {
        updating = true;
        settings = value;
        projections.Checked = value.AreaWeldProjections;
        // Only null gets the reactor default. An empty list loaded from a file stays empty.
        settings.HighlightTypes ??= new List<string> { "MyObjectBuilder_Reactor" };
        save = persist;
        updating = true;
        enabled.Checked = value.HighlightBlocks;
        own.Checked = value.HighlightOwn;
        enemy.Checked = value.HighlightEnemies;
        neutral.Checked = value.HighlightNeutral;
        area.Checked = value.AreaWelding;
        supply.Checked = value.AreaWeldSupply;
        unfinished.Checked = value.HighlightUnfinishedOnly;
        automatic.Checked = value.AutoAreaWelding;
        refill.Checked = value.RefillTurrets;
        updating = false;
        Rebuild();
    }

    /// <summary>
    /// Copies every checkbox into settings, not just the one that changed, then persists.
    /// </summary>
    private void Save()
    {
        settings.AreaWeldProjections = projections.Checked;
        settings.HighlightBlocks = enabled.Checked;
        settings.HighlightOwn = own.Checked;
        settings.HighlightEnemies = enemy.Checked;
        settings.HighlightNeutral = neutral.Checked;
        settings.AreaWelding = area.Checked;
        settings.AreaWeldSupply = supply.Checked;
        settings.HighlightUnfinishedOnly = unfinished.Checked;
        settings.AutoAreaWelding = automatic.Checked;
        settings.RefillTurrets = refill.Checked;
        save?.Invoke();
    }

    /// <summary>
    /// Lists reported types plus selected types that are no longer reported, so a selection is
    /// never dropped from view. Search matches the display name ignoring culture case, or the raw
    /// id ignoring ordinal case.
    /// </summary>
    private void Rebuild()
    {
        updating = true;
        list.Items.Clear();
        var selected = new HashSet<string>(settings.HighlightTypes ?? new List<string>());
        foreach (var id in available.Concat(selected)
            .Distinct()
            .Where(id => TypeLabel(id).Contains(search.Text, StringComparison.CurrentCultureIgnoreCase) || id.Contains(search.Text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(TypeLabel))
            list.Items.Add(new Item { Id = id }, selected.Contains(id));
        updating = false;
    }

    public void Render(Snapshot snapshot, bool stale)
    {
        // The entry with id 0 always comes first.
        var ships = new List<BlockSupplyShipInfo> { new() { Id = 0, Name = "Ближайшие свои контейнеры (до 200 м)" } };
        ships.AddRange(snapshot.BlockSupplyShips);
        // A chosen grid that is no longer reported gets a placeholder entry. The selection and
        // AreaWeldSupplyGrid then stay as they are instead of switching to another source.
        if (settings.AreaWeldSupplyGrid != 0 && ships.All(s => s.Id != settings.AreaWeldSupplyGrid))
            ships.Add(new BlockSupplyShipInfo { Id = settings.AreaWeldSupplyGrid, Name = "Выбранная база / корабль сейчас недоступны" });
        // The combo is refilled only when ids or names change. This way repeated renders do not
        // reset an open dropdown. FindIndex always succeeds here: the id is 0, reported, or the
        // placeholder.
        var signature = string.Join("|", ships.Select(s => $"{s.Id}:{s.Name}"));
        if (!Equals(source.Tag, signature))
        {
            updating = true;
            source.Items.Clear();
            source.Items.AddRange(ships.ToArray());
            source.SelectedIndex = ships.FindIndex(s => s.Id == settings.AreaWeldSupplyGrid);
            source.Tag = signature;
            updating = false;
        }
        // Sorted, so the same types in another order do not trigger a Rebuild.
        var values = snapshot.BlockHighlightTypes.OrderBy(x => x).ToArray();
        if (!values.SequenceEqual(available)) { available = values; Rebuild(); }
        // Stale data takes priority over the unsupported-plugin message.
        status.Text = stale ? "Нет свежих данных из игры."
            : !snapshot.BlockHighlightSupported ? "Для подсветки обновите плагин и перезапустите игру через Pulsar."
            : snapshot.BlockHighlightStatus + "\nРамки видны сквозь корпус; до 128 ближайших блоков в радиусе 2 км. Типы появляются по мере чтения загруженных кораблей.";
        if (!stale && snapshot.BlockHighlightSupported) status.Text += "\n" + snapshot.AreaWeldingStatus;
        if (!stale && snapshot.BlockHighlightSupported) status.Text += "\n" + snapshot.TurretRefillStatus;
    }

    /// <summary>
    /// Self-test. It throws on the first broken behaviour and writes settings files and a
    /// screenshot to folder.
    /// </summary>
    internal static void Verify(string folder)
    {
        using var form = new Form { ClientSize = new Size(1100, 650) };
        var view = new BlockHighlightView();
        form.Controls.Add(view);
        var settings = new Settings();
        var saves = 0;
        view.Configure(settings, () => saves++);
        var snapshot = new Snapshot
        {
            BlockHighlightSupported = true,
            BlockHighlightTypes = new List<string> { "MyObjectBuilder_Reactor", "MyObjectBuilder_Gyro", "MyObjectBuilder_CargoContainer" },
            BlockHighlightStatus = "Подсветка: 4 ближайших блока • радиус 2 км",
            TurretRefillStatus = "Турели: запрошено 10 × Missile200mm в «Ракетная турель». Ожидание сервера",
            BlockSupplyShips = new List<BlockSupplyShipInfo>
            {
                new() { Id = 77, Name = "Корабль снабжения" }
            }
        };
        view.Render(snapshot, false);
        // Index 1 is ship 77. Then the ship is removed, and the next render must keep 77 through
        // the placeholder.
        view.source.SelectedIndex = 1;
        snapshot.BlockSupplyShips.Clear();
        view.Render(snapshot, false);
        if (settings.AreaWeldSupplyGrid != 77 || (view.source.SelectedItem as BlockSupplyShipInfo)?.Id != 77)
            throw new Exception("Missing supply ship silently switched to a different source");
        view.enabled.Checked = true;
        view.enemy.Checked = true;
        view.area.Checked = true;
        view.supply.Checked = true;
        view.unfinished.Checked = true;
        view.automatic.Checked = true;
        view.refill.Checked = true;
        view.projections.Checked = true;
        // The filter leaves only the gyro row at index 0. The default reactor selection must
        // survive while hidden.
        view.search.Text = "Гироскоп";
        view.list.SetItemChecked(0, true);
        if (!settings.HighlightTypes.Contains("MyObjectBuilder_Reactor") || !settings.HighlightTypes.Contains("MyObjectBuilder_Gyro") || !settings.HighlightEnemies || saves == 0) throw new Exception("Highlight type filtering lost hidden selections");
        form.Show();
        Application.DoEvents();
        var before = settings.AreaWeldSupplyReset;
        view.resetRequests.PerformClick();
        if (string.IsNullOrEmpty(settings.AreaWeldSupplyReset) || settings.AreaWeldSupplyReset == before)
            throw new Exception("Reset welding requests command not saved");
        before = settings.AreaWeldSupplyReset;
        view.resetRequests.PerformClick();
        if (settings.AreaWeldSupplyReset == before) throw new Exception("Repeated reset must issue a new command");
        view.selectAll.PerformClick();
        if (settings.HighlightTypes.Count != 3 || !settings.HighlightTypes.Contains("MyObjectBuilder_CargoContainer"))
            throw new Exception("Select all skipped types hidden by search");
        view.clearAll.PerformClick();
        if (settings.HighlightTypes.Count != 0 || view.list.CheckedItems.Count != 0)
            throw new Exception("Clear all retained hidden selections");
        // Round trip of an empty selection. It must not come back as the reactor default.
        var emptyPath = Path.Combine(folder, "block-highlight-empty-settings.xml");
        Files.Write(emptyPath, settings);
        var emptyLoaded = Files.Read<Settings>(emptyPath);
        view.Configure(emptyLoaded, () => saves++);
        if (emptyLoaded.HighlightTypes.Count != 0 || view.list.CheckedItems.Count != 0)
            throw new Exception("Empty highlight selection was reset after settings reload");
        view.Configure(settings, () => saves++);
        view.selectAll.PerformClick();
        var path = Path.Combine(folder, "block-highlight-settings.xml");
        Files.Write(path, settings);
        var loaded = Files.Read<Settings>(path);
        if (!loaded.AreaWeldProjections || loaded.AreaWeldSupplyReset != settings.AreaWeldSupplyReset ||
            !loaded.RefillTurrets || !loaded.AutoAreaWelding || !loaded.HighlightUnfinishedOnly ||
            loaded.AreaWeldSupplyGrid != 77 || !loaded.AreaWeldSupply || !loaded.AreaWelding || !loaded.HighlightBlocks ||
            !loaded.HighlightOwn || !loaded.HighlightEnemies || loaded.HighlightTypes.Count != 3)
            throw new Exception("Block highlight preferences did not persist");
        view.search.Clear();
        form.Show(); Application.DoEvents();
        using var bitmap = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bitmap, form.ClientRectangle);
        bitmap.Save(Path.Combine(folder, "block-highlights.png"));
    }

    /// <summary>
    /// CheckedListBox shows ToString, so rows display the label while keeping the raw id.
    /// </summary>
    private sealed class Item { public string Id; public override string ToString() => TypeLabel(Id); }
}
