/*
 * Shows how full the inventories of one chosen base or ship are, as a totals line plus a sortable
 * table whose fill column is painted as a coloured bar. A host calls Render with each new
 * snapshot. Render rebuilds the group drop-down only when the list of groups changes, and
 * RenderSelected filters the chosen group's inventories by the category mask and redraws the rows.
 * Category checkboxes and ConfigureCategories all go through SetCategories, which keeps the mask,
 * the checkboxes and the persisted value in step. Verify drives the whole control against built-in
 * data and throws on the first mismatch.
 */
namespace LorriTor;

sealed class InventoryFillView : UserControl
{
    readonly ComboBox groups = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly Label summary = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    readonly DataGridView table = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
        BackgroundColor = Color.FromArgb(25, 35, 49), BorderStyle = BorderStyle.None
    };
    Snapshot? latest;
    /// <summary>
    /// updating mutes the drop-down handler while Render refills its items; stale adds the
    /// outdated-data marker to the summary.
    /// </summary>
    bool updating, stale;
    /// <summary>
    /// Key of the group, timestamp and mask that the table rows were last built from; an empty
    /// string forces the next RenderSelected to rebuild the rows.
    /// </summary>
    string rendered = "";
    /// <summary>
    /// Bitmask of shown categories, one InventoryFilterRules.Bit per category; 0 hides every
    /// inventory.
    /// </summary>
    int categoryMask = InventoryFilterRules.All;
    /// <summary>
    /// Set while SetCategories syncs the checkboxes, so their CheckedChanged handlers do not feed
    /// the programmatic change back as a user edit.
    /// </summary>
    bool changingFilters;
    Action<int>? saveCategories;
    readonly CheckBox allTypes = new() { Text = "Все", AutoSize = true };
    readonly Dictionary<InventoryCategory, CheckBox> categories = [];
    readonly FlowLayoutPanel filters = new() { Dock = DockStyle.Fill, WrapContents = false };

    public InventoryFillView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(25, 35, 49);
        ForeColor = Color.Gainsboro;
        TableLayoutPanel panel = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(10)
        };
        // Three fixed-height rows for the drop-down, filters and summary; the table takes the
        // remaining height.
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        filters.Controls.Add(new Label { Text = "Типы:", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
        filters.Controls.Add(allTypes);
        allTypes.Margin = new(3, 5, 12, 0);
        foreach ((InventoryCategory category, string label) in new[]
        {
            (InventoryCategory.Refinery, "Очистители"), (InventoryCategory.Cargo, "Контейнеры"),
            (InventoryCategory.Generator, "Генераторы"), (InventoryCategory.Assembler, "Сборщики"),
            (InventoryCategory.Tank, "Баки"), (InventoryCategory.Reactor, "Реакторы"), (InventoryCategory.Other, "Прочее")
        })
        {
            CheckBox cb = new() { Text = label, AutoSize = true, Margin = new(3, 5, 12, 0) };
            categories.Add(category, cb);
            filters.Controls.Add(cb);
            // Rebuilds the mask from every checked box, e.g. Cargo and Reactor checked gives
            // Bit(Cargo) | Bit(Reactor), and saves it as a user choice.
            cb.CheckedChanged += (_, _) =>
            {
                if (changingFilters) return;
                SetCategories(categories
                    .Where(p => p.Value.Checked)
                    .Aggregate(0, (mask, p) => mask | InventoryFilterRules.Bit(p.Key)), persist: true);
            };
        }
        allTypes.CheckedChanged += (_, _) =>
        {
            // Checking the all box selects every category, unchecking it clears the mask to 0
            // rather than restoring a previous selection.
            if (!changingFilters)
                SetCategories(allTypes.Checked ? InventoryFilterRules.All : 0, persist: true);
        };
        panel.Controls.Add(groups, 0, 0);
        panel.Controls.Add(filters, 0, 1);
        panel.Controls.Add(summary, 0, 2);
        panel.Controls.Add(table, 0, 3);
        Controls.Add(panel);
        // Syncs the checkboxes to the full mask; latest is still null, so nothing renders yet and
        // no save callback exists.
        SetCategories(InventoryFilterRules.All, persist: false);
        foreach (string header in new[] { "Инвентарь", "Грид", "Занято, м³", "Свободно, м³", "Всего, м³", "Заполнено" })
            table.Columns.Add(header, header);
        table.Columns[0].FillWeight = 190;
        table.Columns[1].FillWeight = 140;
        table.Columns[5].FillWeight = 115;
        for (int i = 2; i <= 4; i++)
        {
            table.Columns[i].DefaultCellStyle.Format = "N2";
            table.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        // Quoting the percent sign makes it literal, so 94.8 shows as 95% instead of being
        // multiplied by 100 as an unquoted % would do.
        table.Columns[5].DefaultCellStyle.Format = @"0'%'";
        table.DefaultCellStyle.BackColor = BackColor;
        table.DefaultCellStyle.ForeColor = ForeColor;
        table.DefaultCellStyle.SelectionBackColor = Color.FromArgb(35, 83, 120);
        table.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(31, 45, 60);
        table.RowTemplate.Height = 30;
        table.CellPainting += PaintFill;
        // A user pick clears the cached key so the new group's rows are always rebuilt.
        groups.SelectedIndexChanged += (_, _) => { if (!updating) { rendered = ""; RenderSelected(); } };
    }

    /// <summary>
    /// Stores the save callback first, then applies the loaded mask without persisting, so loading
    /// a value does not write it straight back.
    /// </summary>
    public void ConfigureCategories(int mask, Action<int> save)
    {
        saveCategories = save;
        SetCategories(mask, persist: false);
    }

    void SetCategories(int mask, bool persist)
    {
        // Drops any bits outside InventoryFilterRules.All before the mask is stored or saved.
        categoryMask = mask & InventoryFilterRules.All;
        changingFilters = true;
        allTypes.Checked = categoryMask == InventoryFilterRules.All;
        foreach ((InventoryCategory category, CheckBox box) in categories)
            box.Checked = (categoryMask & InventoryFilterRules.Bit(category)) != 0;
        changingFilters = false;
        rendered = "";
        RenderSelected();
        // Rendering runs before the save, so a save error written to the summary is not
        // overwritten by the totals line.
        if (!persist) return;
        try { saveCategories?.Invoke(categoryMask); }
        catch (Exception e) { summary.Text = "Фильтр не сохранён: " + e.Message; }
    }

    public void Render(Snapshot snapshot, bool staleData)
    {
        latest = snapshot; stale = staleData;
        filters.Enabled = snapshot.InventoryCategoriesSupported;
        // The previous selection is read by id because the item objects are replaced when the list
        // is refilled.
        long selected = (groups.SelectedItem as InventoryGroup)?.Id ?? 0;
        // Key over id, name and station flag of every group; changed volumes alone leave the
        // drop-down untouched.
        string fingerprint = string.Join("|", snapshot.InventoryGroups.Select(g => $"{g.Id}:{g.Name}:{g.IsStation}"));
        if (!Equals(groups.Tag, fingerprint))
        {
            updating = true;
            groups.Items.Clear();
            foreach (InventoryGroup group in snapshot.InventoryGroups) groups.Items.Add(group);
            // Resets, then reselects the group with the remembered id, falling back to the first
            // group when it has disappeared.
            groups.SelectedIndex = -1;
            for (int i = 0; i < groups.Items.Count; i++)
                if (((InventoryGroup)groups.Items[i]).Id == selected) groups.SelectedIndex = i;
            if (groups.SelectedIndex < 0 && groups.Items.Count > 0) groups.SelectedIndex = 0;
            groups.Tag = fingerprint;
            updating = false;
            rendered = "";
        }
        RenderSelected();
    }

    void RenderSelected()
    {
        if (latest == null) return;
        // Looks up the group by id in the latest snapshot, because the drop-down may still hold
        // group objects from an earlier snapshot.
        InventoryGroup? group = latest.InventoryGroups.FirstOrDefault(g =>
            g.Id == ((groups.SelectedItem as InventoryGroup)?.Id ?? 0));
        if (!latest.InventoryFillSupported || group == null)
        {
            // Clearing the key makes the next supported render rebuild the rows instead of
            // matching an old key.
            table.Rows.Clear(); rendered = "";
            summary.Text = latest.InventoryFillSupported
                ? latest.InventoryFillStatus
                : "Для заполненности инвентарей обновите игровой плагин и перезапустите игру.";
            return;
        }
        InventoryFill[] visible = group.Inventories
            .Where(i => InventoryFilterRules.Includes(i,
                latest.InventoryCategoriesSupported ? categoryMask : InventoryFilterRules.All))
            .ToArray();
        double used = visible.Sum(i => i.UsedM3), capacity = visible.Sum(i => i.CapacityM3);
        // Totals cover only visible inventories; the sample base gives 419 / 441.875 m³, about
        // 94.8%, shown as 95%; zero capacity gives 0% instead of dividing by zero.
        double percent = capacity > 0 ? used / capacity * 100 : 0;
        summary.Text =
            $"Всего: {used:N2} / {capacity:N2} м³ • {percent:0}% • инвентарей: {visible.Length}" +
            (group.Errors > 0 ? $" • недоступно/ошибок: {group.Errors}" : "") +
            (stale ? " • данные устарели" : "");
        // The summary is rebuilt on every call, so the stale marker follows each Render even when
        // the rows below are reused.
        if (!latest.InventoryCategoriesSupported)
            summary.Text += " • для фильтра по типам перезапустите игру через Pulsar";
        // The group timestamp is part of the key, so new data for the same group and mask only
        // redraws rows if its Utc changed.
        string fingerprint = $"{group.Id}/{group.Utc.Ticks}/{categoryMask}";
        if (fingerprint == rendered) return;
        rendered = fingerprint;
        // The current row is remembered by block id plus inventory index, since one block such as
        // a refinery can own several inventories.
        long currentBlock = (table.CurrentRow?.Tag as InventoryFill)?.BlockId ?? 0;
        int currentIndex = (table.CurrentRow?.Tag as InventoryFill)?.Index ?? -1;
        table.Rows.Clear();
        foreach (InventoryFill item in visible.OrderByDescending(i => i.Percent).ThenBy(i => i.Name))
        {
            // Rows are ordered fullest first, then by name; free volume is clamped at 0, so 12 m³
            // used of 10 m³ shows 0 free.
            int row = table.Rows.Add(item.Name, item.GridName, item.UsedM3, Math.Max(0, item.CapacityM3 - item.UsedM3), item.CapacityM3, item.Percent);
            table.Rows[row].Tag = item;
            if (item.BlockId == currentBlock && item.Index == currentIndex)
                table.CurrentCell = table.Rows[row].Cells[0];
        }
    }

    void PaintFill(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Only data rows of the fill column holding a double are custom-painted; headers and other
        // cells keep default painting.
        if (e.RowIndex < 0 || e.ColumnIndex != 5 || e.Value is not double percent) return;
        e.PaintBackground(e.ClipBounds, true);
        // Shrinks the bar inside the cell, e.g. a 120×30 cell gets a 110×18 bar.
        Rectangle bounds = e.CellBounds; bounds.Inflate(-5, -6);
        using (var back = new SolidBrush(Color.FromArgb(46, 59, 72)))
            e.Graphics.FillRectangle(back, bounds);
        Rectangle fill = bounds;
        // Clamping keeps overfilled values at full width and negative ones at zero; a 110 px bar
        // at 94.8% is 104 px wide.
        fill.Width = (int)(bounds.Width * Math.Clamp(percent, 0, 100) / 100);
        // Colour bands: 95% and above, 80% up to 95%, and below 80%.
        using (var fg = new SolidBrush(percent >= 95
            ? Color.FromArgb(158, 64, 57) : percent >= 80
            ? Color.FromArgb(139, 109, 39) : Color.FromArgb(35, 115, 98)))
            e.Graphics.FillRectangle(fg, fill);
        TextRenderer.DrawText(e.Graphics, percent.ToString("0") + "%", e.CellStyle.Font, bounds,
            Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        // Marks the cell as painted so the grid does not draw its formatted text over the bar.
        e.Handled = true;
    }

    /// <summary>
    /// Self-check that writes an XML snapshot and two screenshots into folder and throws an
    /// exception naming the first failed expectation.
    /// </summary>
    internal void Verify(string folder)
    {
        Snapshot snapshot = new() { InventoryFillSupported = true, InventoryCategoriesSupported = true };
        snapshot.InventoryGroups.Add(new InventoryGroup
        {
            Id = 1, Name = "Главная база", IsStation = true, Utc = DateTime.UtcNow,
            Inventories =
            [
                new() { BlockId = 1, Category = InventoryCategory.Cargo, Name = "Большой контейнер", GridName = "Главная база", UsedM3 = 415, CapacityM3 = 421.875 },
                new() { BlockId = 2, Category = InventoryCategory.Refinery, Name = "Переработчик • 1", GridName = "Главная база", UsedM3 = 4, CapacityM3 = 10 },
                new() { BlockId = 2, Category = InventoryCategory.Refinery, Index = 1, Name = "Переработчик • 2", GridName = "Главная база", UsedM3 = 0, CapacityM3 = 10 }
            ]
        });
        snapshot.InventoryGroups.Add(new InventoryGroup { Id = 2, Name = "Бур", Utc = DateTime.UtcNow, Inventories = [new InventoryFill { BlockId = 3, Name = "Бур", UsedM3 = 0, CapacityM3 = 0 }] });
        string path = Path.Combine(folder, "inventory-snapshot.xml");
        Files.Write(path, snapshot);
        snapshot = Files.Read<Snapshot>(path);
        // The round trip must keep the odd 421.875 m³ capacity exactly and a fill of at least 98%
        // for the 415 m³ container.
        if (snapshot.InventoryGroups.Count != 2 || snapshot.InventoryGroups[0].Inventories[0].CapacityM3 != 421.875 || snapshot.InventoryGroups[0].Inventories[0].Percent < 98)
            throw new Exception("Inventory snapshot XML lost volumes");
        Render(snapshot, false);
        // 419 is the base total, 415 + 4 + 0 m³, over its three inventories.
        if (table.Rows.Count != 3 || !summary.Text.Contains("419"))
            throw new Exception("Inventory capacity UI missing");
        using (Bitmap image = new(Width, Height))
        {
            DrawToBitmap(image, ClientRectangle);
            image.Save(Path.Combine(folder, "inventory-fill.png"));
        }
        // Selecting the second group fires the drop-down handler and renders the drill whose zero
        // capacity must show 0%.
        groups.SelectedIndex = 1;
        if (table.Rows.Count != 1 || (double)table.Rows[0].Cells[5].Value != 0)
            throw new Exception("Ship selection / zero capacity failed");
        Render(snapshot, true);
        if (!summary.Text.Contains("устарели")) throw new Exception("Stale inventory data not marked");
        groups.SelectedIndex = 0;
        int savedMask = -1;
        ConfigureCategories(InventoryFilterRules.All, mask => savedMask = mask);
        foreach (InventoryCategory category in new[] { InventoryCategory.Generator, InventoryCategory.Assembler, InventoryCategory.Tank, InventoryCategory.Reactor, InventoryCategory.Other })
            snapshot.InventoryGroups[0].Inventories.Add(new InventoryFill { BlockId = 100 + (int)category, Category = category, Name = "Тест " + category, GridName = "Главная база", UsedM3 = 1, CapacityM3 = 10 });
        snapshot.InventoryGroups[0].Utc = DateTime.UtcNow;
        // Each category alone must show one row, except Refinery, whose block has two inventories,
        // and the callback must receive exactly that bit.
        foreach (InventoryCategory category in Enum.GetValues<InventoryCategory>())
        {
            SetCategories(InventoryFilterRules.Bit(category), persist: true);
            int expected = category == InventoryCategory.Refinery ? 2 : 1;
            if (table.Rows.Count != expected || savedMask != InventoryFilterRules.Bit(category))
                throw new Exception("Inventory category selection/persistence failed: " + category);
        }
        SetCategories(InventoryFilterRules.Bit(InventoryCategory.Cargo) | InventoryFilterRules.Bit(InventoryCategory.Reactor), persist: true);
        // Cargo plus Reactor gives 415 + 1 = 416 m³ used over two rows.
        if (table.Rows.Count != 2 || !summary.Text.Contains("416"))
            throw new Exception("Combined categories / filtered totals failed");
        SetCategories(0, persist: true);
        // The check expects an empty total formatted with a comma decimal separator.
        if (table.Rows.Count != 0 || !summary.Text.Contains("0,00"))
            throw new Exception("Empty category selection failed");
        SetCategories(InventoryFilterRules.All, persist: true);
        // Eight rows are the three original inventories plus the five added test ones.
        if (table.Rows.Count != 8 || !allTypes.Checked)
            throw new Exception("All categories failed");
        using (Bitmap image = new(Width, Height))
        {
            DrawToBitmap(image, ClientRectangle);
            image.Save(Path.Combine(folder, "inventory-filters.png"));
        }
        // With categories unsupported, the filter panel must be disabled while every inventory
        // stays visible.
        snapshot.InventoryCategoriesSupported = false;
        Render(snapshot, false);
        if (table.Rows.Count != 8 || filters.Enabled)
            throw new Exception("Older plugin category fallback hid inventory");
        // A bare snapshot is expected to report fill as unsupported, clearing the table and
        // showing the plugin-update message.
        Render(new Snapshot(), false);
        if (table.Rows.Count != 0 || !summary.Text.Contains("перезапустите"))
            throw new Exception("Old plugin fallback failed");
    }
}
