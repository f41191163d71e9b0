/*
 * A WinForms control for driving a tug-based printer: the user picks a remote controller, a
 * projector, a welding wall, a backend and optionally a programmable block, and sees status and
 * component stock from the latest Snapshot. Render is the main entry point; it stores the
 * snapshot, rebuilds the choice lists only when their contents change, fills the labels and
 * progress bar, then calls UpdateButtons and RenderSupplies. The updating flag stops the selection
 * handlers from saving or acting while the code itself changes selections. Configure must run
 * first so Remember has settings and a save callback. Button clicks go through Send, which writes
 * a PrinterCommand file; in test mode, Send and RequestSupplies only record LastCommand or
 * LastSupplyRequest, and Verify drives the control with fixtures.
 */
using System.Drawing.Drawing2D;
using IOPath = System.IO.Path;

namespace LorriTor;

internal sealed class PrinterView : UserControl
{
    private readonly ComboBox remote = Choice();
    private readonly ComboBox projector = Choice();
    private readonly ComboBox wall = Choice();
    private readonly ComboBox backend = Choice();
    private readonly ComboBox program = Choice();
    /// <summary>
    /// The range 0.01–5 matches the clamp in Configure, because assigning a NumericUpDown Value
    /// outside Minimum and Maximum throws.
    /// </summary>
    private readonly NumericUpDown feed = new()
    {
        Minimum = 0.01M, Maximum = 5M, DecimalPlaces = 2, Increment = 0.1M,
        Value = 0.2M, Width = 110
    };
    private readonly Label state = new()
    {
        Dock = DockStyle.Fill, Padding = new(12), Font = new("Segoe UI", 12F), AutoEllipsis = true
    };
    private readonly Label values = new()
    {
        Dock = DockStyle.Fill, Padding = new(12), Font = new("Segoe UI", 11F)
    };
    /// <summary>
    /// The initial Maximum is replaced on every Render by the printer's Total, with a floor of 1.
    /// </summary>
    private readonly ProgressBar progress = new()
    {
        Dock = DockStyle.Fill, Minimum = 0, Maximum = PrinterRules.BlueprintBlockCount, Height = 20
    };
    private readonly Label supplySummary = new()
    {
        Dock = DockStyle.Fill, AutoEllipsis = true
    };
    private readonly Button supplyRefresh = new()
    {
        Text = "Обновить компоненты", AutoSize = true, FlatStyle = FlatStyle.Flat
    };
    private readonly DataGridView supplyTable = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
        AllowUserToDeleteRows = false, RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
        BorderStyle = BorderStyle.None
    };
    /// <summary>
    /// Configure replaces this object, and Remember writes the current selection into it before
    /// calling save.
    /// </summary>
    private Settings preferences = new();
    /// <summary>
    /// While this is true, the combo-box and feed change handlers do nothing, so rebuilding the
    /// lists from a snapshot is neither saved nor sent as a command.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Set by Render. When it is true, every command except Pause is refused, and supply data is
    /// shown as outdated.
    /// </summary>
    private bool stale;
    /// <summary>
    /// Null until the first Render. UpdateProjectors and UpdatePrograms return early while it is
    /// null.
    /// </summary>
    private Snapshot? latest;
    private Action? save;
    /// <summary>
    /// When this is true, Send and RequestSupplies skip Files.Write but still set LastCommand and
    /// LastSupplyRequest, which Verify inspects.
    /// </summary>
    private readonly bool test;
    internal PrinterCommand LastCommand;
    internal PrinterSupplyRequest LastSupplyRequest;
    /// <summary>
    /// Holds the "session/projector/wall" key of the last supply request that was written. Requests
    /// with the same key are skipped unless they are forced.
    /// </summary>
    private string supplySelection = "";
    /// <summary>
    /// Holds the key of the table now shown. It is reset to empty whenever the grid is cleared, so
    /// the next matching data forces a redraw.
    /// </summary>
    private string supplyRendered = "";
    /// <summary>
    /// These are assigned in the constructor through the Button helper, which wires each one to
    /// Send.
    /// </summary>
    private readonly Button start, stop, align, zero, check, resume, skip, home, autoApproach;

    /// <summary>
    /// Builds the left-hand panel from three rows: a header with the refresh button, a two-line
    /// summary label, and a grid that fills the rest.
    /// </summary>
    private Control BuildSupplies()
    {
        TableLayoutPanel supplyLayout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new(4)
        };
        supplyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        supplyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        supplyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        FlowLayoutPanel top = new()
        {
            Dock = DockStyle.Fill,
            WrapContents = false
        };
        top.Controls.Add(new Label
        {
            Text = "Компоненты",
            Font = new("Segoe UI", 12, FontStyle.Bold),
            AutoSize = true,
            Margin = new(0, 7, 14, 0)
        });
        top.Controls.Add(supplyRefresh);
        supplyRefresh.Text = "Обновить";
        supplyLayout.Controls.Add(top, 0, 0);
        supplyLayout.Controls.Add(supplySummary, 0, 1);
        supplyLayout.Controls.Add(supplyTable, 0, 2);

        // This runs from the constructor after BackColor is set to the dark theme, so the grid
        // background and cells take that colour.
        supplyTable.BackgroundColor = supplyTable.DefaultCellStyle.BackColor = BackColor;
        supplyTable.DefaultCellStyle.ForeColor = ForeColor;
        supplyTable.DefaultCellStyle.SelectionBackColor = Color.FromArgb(35, 83, 120);
        supplyTable.AlternatingRowsDefaultCellStyle.BackColor =
            Color.FromArgb(31, 45, 60);
        supplyTable.RowTemplate.Height = 24;
        // There are five columns. Column 0 holds the name, columns 1–3 hold counts, and column 4
        // holds the percentage drawn as a bar below.
        foreach (string text in new[] { "Компонент", "Нужно", "Есть", "Нет", "Запас" })
            supplyTable.Columns.Add(text, text);
        // Fill weights are relative: 210 + 3 × 75 + 85 = 520, so the name column gets about 40% of
        // the width.
        supplyTable.Columns[0].FillWeight = 210;
        supplyTable.Columns[4].FillWeight = 85;
        for (int column = 1; column <= 3; column++)
            supplyTable.Columns[column].FillWeight = 75;
        for (int column = 1; column <= 3; column++)
        {
            supplyTable.Columns[column].DefaultCellStyle.Format = "N0";
            supplyTable.Columns[column].DefaultCellStyle.Alignment =
                DataGridViewContentAlignment.MiddleRight;
        }
        // Paints only column 4 data cells whose value is a double. Header rows (RowIndex −1) and
        // other cells fall through to default painting.
        supplyTable.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 4 || e.Value is not double percent)
                return;
            e.PaintBackground(e.ClipBounds, true);
            Rectangle outer = e.CellBounds;
            outer.Inflate(-4, -4);
            using (SolidBrush back = new(Color.FromArgb(46, 59, 72)))
                e.Graphics.FillRectangle(back, outer);
            Rectangle fill = outer;
            // The percentage is clamped to 0–100 before scaling. For example, a 200-pixel bar at
            // 40% fills 80 pixels, while 150% fills the whole bar.
            fill.Width = (int)(outer.Width * Math.Clamp(percent, 0, 100) / 100);
            // There are three fill colours: one at 100% or more, one from 50% up to 100%, and one
            // below 50%.
            using (SolidBrush brush = new(percent >= 100
                ? Color.FromArgb(35, 115, 98)
                : percent >= 50
                    ? Color.FromArgb(139, 109, 39)
                    : Color.FromArgb(158, 64, 57)))
                e.Graphics.FillRectangle(brush, fill);
            // The text is rounded to a whole number, so 33.3 is drawn as "33%".
            TextRenderer.DrawText(e.Graphics, percent.ToString("0") + "%",
                e.CellStyle.Font, outer, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Marking the event handled keeps the grid from painting the plain value over the bar.
            e.Handled = true;
        };
        // The button forces a new request even if the same projector and wall were already
        // requested.
        supplyRefresh.Click += (_, _) => RequestSupplies(true);
        return supplyLayout;
    }

    /// <summary>
    /// Writes a request for component stock for the selected projector and wall. It only acts when
    /// data is fresh, the plugin reports supply support, and both are selected.
    /// </summary>
    private void RequestSupplies(bool force = false)
    {
        if (stale || latest?.Printer.Supply.Supported != true ||
            Projector == 0 || Wall == 0)
            return;
        // For example, session "printer-test" with projector 21 and wall 31 gives
        // "printer-test/21/31". A new session or selection therefore produces a new request.
        string identity = latest.Printer.Session + "/" + Projector + "/" + Wall;
        if (!force && identity == supplySelection)
            return;
        PrinterSupplyRequest request = new()
        {
            Session = latest.Printer.Session,
            ProjectorId = Projector,
            WallId = Wall
        };
        // supplySelection is updated only after a successful write, so a failed write is retried
        // on the next render.
        try
        {
            if (!test)
                Files.Write(Files.PrinterSupplyPath, request);
            LastSupplyRequest = request;
            supplySelection = identity;
        }
        catch (Exception error)
        {
            supplySummary.Text = "Не удалось запросить компоненты: " + error.Message;
        }
    }

    /// <summary>
    /// Called at the end of every Render. It chooses one of several summary messages and rebuilds
    /// the grid only when the stock data has changed.
    /// </summary>
    private void RenderSupplies()
    {
        // With no snapshot, a fresh status object stands in, so the Supported check below decides
        // the message.
        PrinterSupplyStatus supply = latest?.Printer.Supply ?? new();
        supplyRefresh.Enabled = supply.Supported && !stale && Projector != 0 && Wall != 0;
        if (!supply.Supported)
        {
            supplySummary.Text = "Для проверки компонентов обновите плагин и перезапустите игру через Pulsar.";
            supplyTable.Rows.Clear();
            supplyRendered = "";
            return;
        }
        if (Projector == 0 || Wall == 0)
        {
            supplySummary.Text = "Выберите проектор и стенку. Запас считается на базе выбранной стенки.";
            supplyTable.Rows.Clear();
            supplyRendered = "";
            return;
        }
        // This is called on each render, but the identity check inside RequestSupplies makes it
        // write only when the session or selection changes.
        RequestSupplies();
        // The game answers asynchronously. Until the reported ids match the current selection,
        // older rows are hidden rather than shown under the wrong projection.
        if (supply.ProjectorId != Projector || supply.WallId != Wall)
        {
            supplySummary.Text = "Ожидание данных выбранной проекции и базы…";
            supplyTable.Rows.Clear();
            supplyRendered = "";
            return;
        }
        // Data counts as outdated when the snapshot is stale or the report is more than 15 seconds
        // old. A report whose Utc is MinValue is not treated as old.
        bool oldSupply = stale || (supply.Utc != DateTime.MinValue &&
            DateTime.UtcNow - supply.Utc > TimeSpan.FromSeconds(15));
        supplySummary.Text = (oldSupply ? "Данные устарели • " : "") +
            supply.State + (supply.Checking ? " • обновление…" : "") +
            "\n" + (string.IsNullOrEmpty(supply.Base) ? "" : "База: " + supply.Base + " • ") +
            "Только информация; конвейеры не проверяются.";
        // For example, "21/31/<ticks>/3". Rows are rebuilt only when the ids, the report time or
        // the number of components differ from what is shown.
        string stamp = supply.ProjectorId + "/" + supply.WallId + "/" +
            supply.Utc.Ticks + "/" + supply.Components.Count;
        if (supplyRendered == stamp)
            return;
        supplyRendered = stamp;
        // The row Tag holds the component Id, so the selected row and scroll offset survive the
        // rebuild.
        string? selected = supplyTable.CurrentRow?.Tag as string;
        int scroll = supplyTable.FirstDisplayedScrollingRowIndex;
        supplyTable.Rows.Clear();
        // Ordering by ascending Percent puts the largest shortfalls at the top, with ties broken
        // by name.
        foreach (PrinterComponentStock item in supply.Components
            .OrderBy(x => x.Percent).ThenBy(x => x.Name))
        {
            int row = supplyTable.Rows.Add(item.Name, item.Needed, item.Available,
                item.Missing, item.Percent);
            supplyTable.Rows[row].Tag = item.Id;
            if (item.Id == selected)
                supplyTable.CurrentCell = supplyTable.Rows[row].Cells[0];
        }
        // The old scroll index is restored only if it still falls within the new row count.
        if (scroll >= 0 && scroll < supplyTable.Rows.Count)
            supplyTable.FirstDisplayedScrollingRowIndex = scroll;
    }

    /// <summary>
    /// Self-check for the supply panel, called from Verify with its fixture. It throws with a
    /// message when the control behaves differently than expected, and saves XML and a screenshot
    /// into folder.
    /// </summary>
    private void VerifySupplies(string folder, Snapshot fixture)
    {
        // An inactive printer lets the check confirm that a shortage leaves Start enabled.
        fixture.Printer.Active = false;
        fixture.Printer.Inspecting = false;
        // Ids 21 and 31 match the projector and wall that Verify added, so RenderSupplies shows
        // the rows instead of waiting.
        fixture.Printer.Supply = new()
        {
            Supported = true,
            ProjectorId = 21,
            WallId = 31,
            Utc = DateTime.UtcNow,
            Complete = true,
            Base = "Главная база",
            State = "Компонентов не хватает",
            Components = new()
            {
                new() { Id = "SteelPlate", Name = "Стальная пластина", Needed = 1000, Available = 400 },
                new() { Id = "Computer", Name = "Компьютер", Needed = 100, Available = 200 },
                new() { Id = "ModComponent", Name = "Модовый компонент", Needed = 20, Available = 0 }
            }
        };
        Render(fixture, false);
        // The Render above must have sent a supply request for 21/31 through RequestSupplies.
        if (supplyTable.Rows.Count != 3 || !start.Enabled ||
            LastSupplyRequest.ProjectorId != 21 || LastSupplyRequest.WallId != 31)
            throw new("Informational shortage blocks printing or loses supply selection");
        PrinterCommand before = LastCommand;
        // Refreshing supplies must not go through Send, so LastCommand has to remain the same
        // object.
        supplyRefresh.PerformClick();
        if (!ReferenceEquals(before, LastCommand))
            throw new("Supply refresh issued a printer flight command");
        Files.Write(IOPath.Combine(folder, "printer-supplies.xml"), fixture);
        Snapshot reloaded = Files.Read<Snapshot>(IOPath.Combine(folder, "printer-supplies.xml"));
        // The round trip is expected to keep Missing 1000 − 400 = 600, and Percent for 200
        // available of 100 needed should read 100.
        if (reloaded.Printer.Supply.Components[0].Missing != 600 ||
            reloaded.Printer.Supply.Components[1].Percent != 100)
            throw new("Supply XML lost shortage or capped percent");
        // Lets pending layout and paint messages run before the control is drawn to the bitmap.
        Application.DoEvents();
        using (Bitmap image = new(Width, Height))
        {
            DrawToBitmap(image, ClientRectangle);
            image.Save(IOPath.Combine(folder, "printer-components.png"));
        }

        // While a job is active, Start must be disabled but supply refresh must stay usable.
        fixture.Printer.Active = true;
        Render(fixture, false);
        if (!supplyRefresh.Enabled || start.Enabled)
            throw new("Informational refresh is not independent of active printing");
        // Thirty seconds ago is past the 15-second limit in RenderSupplies, so the summary must
        // carry the outdated prefix.
        fixture.Printer.Supply.Utc = DateTime.UtcNow.AddSeconds(-30);
        Render(fixture, false);
        if (!supplySummary.Text.Contains("устарели"))
            throw new("Stale supply data appears current");
        fixture.Printer.Active = false;
        fixture.Printer.Supply.State = "Данные частичные";
        fixture.Printer.Supply.Complete = false;
        Render(fixture, false);
        if (!start.Enabled)
            throw new("Partial supply report blocks launch");
        // A report for another projector must clear the table through the id-mismatch branch.
        fixture.Printer.Supply.ProjectorId = 999;
        Render(fixture, false);
        if (supplyTable.Rows.Count != 0)
            throw new("Old projection stock remains visible after selection changes");
        fixture.Printer.Supply.Supported = false;
        Render(fixture, false);
        if (!start.Enabled || supplyRefresh.Enabled)
            throw new("Missing optional supply capability blocks existing printer");
    }

    /// <summary>
    /// Lays out two equal columns: the supply panel on the left and the printer controls on the
    /// right.
    /// </summary>
    public PrinterView(bool test = false)
    {
        this.test = test;
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(25, 35, 49);
        ForeColor = Color.Gainsboro;
        Padding = new(12);

        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        Controls.Add(layout);

        // This has to come after the colours are set, because BuildSupplies copies BackColor and
        // ForeColor into the grid.
        Control supplies = BuildSupplies();
        supplies.Margin = new(0, 0, 8, 0);
        layout.Controls.Add(supplies, 0, 0);

        TableLayoutPanel controls = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8,
            Margin = new(8, 0, 0, 0)
        };
        // Six fixed-height rows are followed by a fill row for the values label and a fixed
        // 72-pixel row for the help text, matching RowCount = 8.
        foreach (int height in new[] { 40, 175, 36, 110, 24, 86 })
            controls.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        controls.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.Controls.Add(controls, 1, 0);

        // The title column takes the leftover width, and the two auto-sized columns hold Start and
        // Stop.
        TableLayoutPanel toolbar = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1
        };
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.Controls.Add(new Label
        {
            Text = "Принтер • буксир", Dock = DockStyle.Fill,
            Font = new("Segoe UI", 12, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        start = Button("Начать печать", PrinterAction.Start);
        stop = Button("СТОП / гасители", PrinterAction.Pause);
        stop.ForeColor = Color.Salmon;
        toolbar.Controls.Add(start, 1, 0);
        toolbar.Controls.Add(stop, 2, 0);
        controls.Controls.Add(toolbar, 0, 0);

        TableLayoutPanel selection = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5 };
        selection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
        selection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int row = 0; row < 5; row++)
            selection.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
        AddChoice(selection, "Буксир", remote, 0);
        AddChoice(selection, "Проектор", projector, 1);
        AddChoice(selection, "Стенка", wall, 2);
        controls.Controls.Add(selection, 0, 1);

        // Index 0 is the plugin and index 1 is the programmable block. The Backend property,
        // Configure and Render all rely on this order.
        backend.Items.AddRange(new object[] { "Плагин", "Программный блок" });
        backend.SelectedIndex = 0;
        AddChoice(selection, "Режим", backend, 3);
        TableLayoutPanel programRow = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
            Margin = Padding.Empty
        };
        programRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        programRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        programRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        programRow.Controls.Add(program, 0, 0);
        Button copyScript = new()
        {
            Text = "Скрипт", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(93, 225, 190), BackColor = BackColor,
            Margin = new(3)
        };
        // Copies the embedded script resource to the clipboard. If the resource is not found,
        // nothing happens.
        copyScript.Click += (_, _) =>
        {
            using Stream? resource = typeof(PrinterView).Assembly.GetManifestResourceStream(
                "LorriTor.PrinterController.txt");
            if (resource == null) return;
            using StreamReader text = new(resource);
            Clipboard.SetText(text.ReadToEnd());
            state.Text = "Скрипт скопирован. Вставьте его в отдельный программный блок буксира и скомпилируйте.";
        };
        programRow.Controls.Add(copyScript, 1, 0);
        selection.Controls.Add(new Label
        {
            Text = "Блок ПБ", AutoSize = true, Anchor = AnchorStyles.Left
        }, 0, 4);
        selection.Controls.Add(programRow, 1, 4);

        remote.FormattingEnabled = true;
        // The remote list shows each controller's Name through the Format event.
        remote.Format += (_, e) =>
        {
            if (e.ListItem is RemoteControllerInfo item)
                e.Value = item.Name;
        };

        FlowLayoutPanel feedRow = new() { Dock = DockStyle.Fill, WrapContents = false };
        feedRow.Controls.Add(new Label
        {
            Text = "Подача, м/с", AutoSize = true, Margin = new(0, 7, 12, 0)
        });
        feedRow.Controls.Add(feed);
        Button copyTarget = new()
        {
            Text = "GPS цели", AutoSize = true, FlatStyle = FlatStyle.Flat,
            Margin = new(12, 2, 3, 3)
        };
        // Copies the target GPS from the latest snapshot only when it is non-empty.
        copyTarget.Click += (_, _) =>
        {
            string? gps = latest?.Printer.TargetGps;
            if (!string.IsNullOrEmpty(gps))
                Clipboard.SetText(gps);
        };
        feedRow.Controls.Add(copyTarget);
        feed.Margin = new(3, 4, 3, 3);
        controls.Controls.Add(feedRow, 0, 2);

        // Six buttons fill the first two rows by index % 3 and index / 3; for example, index 4
        // (skip) lands in column 1, row 1. The auto-approach button spans the third row.
        TableLayoutPanel actions = new() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3 };
        for (int column = 0; column < 3; column++)
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
        for (int row = 0; row < 3; row++)
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33F));
        align = Button("Выровнять рядом", PrinterAction.AlignNear);
        autoApproach = Button("Автоподлёт издалека", PrinterAction.Align);
        zero = Button("Запомнить ноль", PrinterAction.RecordZero);
        check = Button("Проверить", PrinterAction.Check);
        resume = Button("Продолжить", PrinterAction.Resume);
        skip = Button("Пропустить слой", PrinterAction.Skip);
        home = Button("В ноль", PrinterAction.Home);
        Button[] buttons = { align, zero, check, resume, skip, home };
        for (int index = 0; index < buttons.Length; index++)
        {
            buttons[index].AutoSize = false;
            buttons[index].Dock = DockStyle.Fill;
            actions.Controls.Add(buttons[index], index % 3, index / 3);
        }
        autoApproach.AutoSize = false;
        autoApproach.Dock = DockStyle.Fill;
        actions.Controls.Add(autoApproach, 0, 2);
        actions.SetColumnSpan(autoApproach, 3);
        controls.Controls.Add(actions, 0, 3);
        controls.Controls.Add(progress, 0, 4);
        state.Font = new("Segoe UI", 10);
        values.Font = new("Segoe UI", 10);
        state.Padding = values.Padding = new(5);
        controls.Controls.Add(state, 0, 5);
        controls.Controls.Add(values, 0, 6);
        controls.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, Padding = new(5), AutoEllipsis = true,
            Text = "Выбрать буксир, проектор и стенку → Выровнять → Начать печать.\nПроекция: P3D Predator Print Clean, поворот 0;0;0.\n«Выровнять рядом» — малая коррекция без вылета.\n«Автоподлёт издалека» — отдельная команда."
        }, 0, 7);

        // Projectors and programs are filtered by the selected remote's grid, so they are rebuilt
        // before the selection is saved and the buttons are updated.
        remote.SelectedIndexChanged += (_, _) =>
        {
            if (!updating) { UpdateProjectors(); UpdatePrograms(); Remember(); UpdateButtons(); }
        };
        backend.SelectedIndexChanged += (_, _) =>
        {
            if (!updating) { Remember(); UpdateButtons(); }
        };
        program.SelectedIndexChanged += (_, _) =>
        {
            if (!updating) { Remember(); UpdateButtons(); }
        };
        projector.SelectedIndexChanged += (_, _) =>
        {
            if (!updating) { Remember(); UpdateButtons(); }
        };
        wall.SelectedIndexChanged += (_, _) =>
        {
            if (!updating) { Remember(); UpdateButtons(); }
        };
        // Changing the feed while a job is active sends a Speed command at once. Otherwise the
        // value is only saved.
        feed.ValueChanged += (_, _) =>
        {
            if (!updating)
            {
                Remember();
                if (latest?.Printer.Active == true)
                    Send(PrinterAction.Speed);
            }
        };
    }

    /// <summary>
    /// DropDownList stops free text, so SelectedItem is always one of the typed info objects or
    /// null.
    /// </summary>
    private static ComboBox Choice() => new()
    {
        Dock = DockStyle.Fill,
        DropDownStyle = ComboBoxStyle.DropDownList,
        DropDownWidth = 600,
        Margin = new(3, 5, 8, 5)
    };

    private static void AddChoice(TableLayoutPanel panel, string text, ComboBox combo, int row)
    {
        panel.Controls.Add(new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        panel.Controls.Add(combo, 1, row);
    }

    /// <summary>
    /// Creates a flat themed button whose click sends the given action. It uses the control's
    /// BackColor at the time of the call.
    /// </summary>
    private Button Button(string text, PrinterAction action)
    {
        Button item = new()
        {
            Text = text, AutoSize = true, Height = 32, Margin = new(3, 3, 8, 3),
            FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(93, 225, 190),
            BackColor = BackColor
        };
        item.Click += (_, _) => Send(action);
        return item;
    }

    /// <summary>
    /// Sets the controls from settings with updating raised, so the feed and backend handlers do
    /// not save these values back straight away.
    /// </summary>
    public void Configure(Settings settings, Action saveSettings)
    {
        preferences = settings;
        save = saveSettings;
        updating = true;
        feed.Value = (decimal)Math.Clamp(settings.PrinterFeed, 0.01, 5);
        backend.SelectedIndex = settings.PrinterBackend == PrinterBackend.ProgrammableBlock ? 1 : 0;
        updating = false;
    }

    private PrinterBackend Backend => backend.SelectedIndex == 1
        ? PrinterBackend.ProgrammableBlock
        : PrinterBackend.Plugin;

    /// <summary>
    /// Each id is 0 when nothing is selected or the item has another type. Code throughout treats 0
    /// as "none chosen".
    /// </summary>
    private long ProgramId => (program.SelectedItem as PrinterProgramInfo)?.Id ?? 0;
    private long Remote => (remote.SelectedItem as RemoteControllerInfo)?.Id ?? 0;
    private long Projector => (projector.SelectedItem as PrinterProjectorInfo)?.Id ?? 0;
    private long Wall => (wall.SelectedItem as PrinterWallInfo)?.Id ?? 0;

    /// <summary>
    /// Stores the world with the ids, so Render and the Update methods reuse saved ids only in the
    /// same world. A failing save is shown in the state label instead of being thrown.
    /// </summary>
    private void Remember()
    {
        preferences.PrinterWorld = latest?.World ?? "";
        preferences.PrinterRemoteId = Remote;
        preferences.PrinterProjectorId = Projector;
        preferences.PrinterWallId = Wall;
        preferences.PrinterFeed = (double)feed.Value;
        preferences.PrinterBackend = Backend;
        preferences.PrinterProgramId = ProgramId;
        try { save?.Invoke(); }
        catch (Exception error) { state.Text = "Не удалось сохранить выбор: " + error.Message; }
    }

    /// <summary>
    /// Chooses the projector to select in this order: the current selection, then the running job's
    /// projector if a job is active or inspecting, then the saved id if still 0 and in the same
    /// world. Only projectors on the selected remote's grid are offered.
    /// </summary>
    private void UpdateProjectors()
    {
        if (latest == null) return;
        long selected = Projector;
        if (latest.Printer.Active || latest.Printer.Inspecting)
            selected = latest.Printer.ProjectorId;
        if (selected == 0 && preferences.PrinterWorld == latest.World)
            selected = preferences.PrinterProjectorId;
        long selectedGrid = (remote.SelectedItem as RemoteControllerInfo)?.GridId ?? 0;
        PrinterProjectorInfo[] shown = latest.Printer.Projectors
            .Where(p => p.GridId == selectedGrid)
            .ToArray();
        // The marker lists id, name and total. When it matches the stored Tag, the list is left
        // alone, so an unchanged list keeps its selection.
        string marker = string.Join("|", shown.Select(p => p.Id + ":" + p.Name + ":" + p.Total));
        if (Equals(projector.Tag, marker)) return;
        // The previous flag is restored rather than cleared, because this runs both inside Render
        // (flag already set) and from the remote handler (flag clear).
        bool previous = updating;
        updating = true;
        projector.Items.Clear();
        projector.Items.AddRange(shown);
        // FindIndex returns −1 when the id is absent, which leaves nothing selected. A lone
        // candidate is then selected automatically.
        projector.SelectedIndex = Array.FindIndex(shown, p => p.Id == selected);
        if (projector.SelectedIndex < 0 && shown.Length == 1)
            projector.SelectedIndex = 0;
        projector.Tag = marker;
        updating = previous;
    }

    /// <summary>
    /// Works like UpdateProjectors but for programmable blocks: it filters by the remote's grid and
    /// uses the same priority of current, running and saved ids.
    /// </summary>
    private void UpdatePrograms()
    {
        if (latest == null) return;
        long selected = ProgramId;
        if (latest.Printer.Active || latest.Printer.Inspecting)
            selected = latest.Printer.ProgramId;
        if (selected == 0 && preferences.PrinterWorld == latest.World)
            selected = preferences.PrinterProgramId;
        long selectedGrid = (remote.SelectedItem as RemoteControllerInfo)?.GridId ?? 0;
        PrinterProgramInfo[] shown = latest.Printer.Programs
            .Where(p => p.GridId == selectedGrid)
            .ToArray();
        string marker = string.Join("|", shown.Select(p => p.Id + ":" + p.Name));
        if (Equals(program.Tag, marker)) return;
        bool previous = updating;
        updating = true;
        program.Items.Clear();
        program.Items.AddRange(shown);
        program.SelectedIndex = Array.FindIndex(shown, p => p.Id == selected);
        if (program.SelectedIndex < 0 && shown.Length == 1)
            program.SelectedIndex = 0;
        program.Tag = marker;
        updating = previous;
    }

    /// <summary>
    /// Call this for every new snapshot; staleData marks data that is no longer fresh. The remote
    /// and wall lists are rebuilt before UpdateProjectors and UpdatePrograms, because those filter
    /// by the selected remote.
    /// </summary>
    public void Render(Snapshot snapshot, bool staleData)
    {
        latest = snapshot;
        stale = staleData;
        PrinterStatus printer = snapshot.Printer ?? new();
        updating = true;
        long selectedRemote = Remote;
        long selectedWall = Wall;
        // An active or inspecting job pins the remote and wall to the ones the game reports,
        // overriding the user's choice.
        if (printer.Active || printer.Inspecting)
        {
            selectedRemote = printer.RemoteId;
            selectedWall = printer.WallId;
        }
        if (preferences.PrinterWorld == snapshot.World)
        {
            if (selectedRemote == 0) selectedRemote = preferences.PrinterRemoteId;
            if (selectedWall == 0) selectedWall = preferences.PrinterWallId;
        }
        RemoteControllerInfo[] remotes = snapshot.Autopilot.RemoteControllers.ToArray();
        // For example, "11:Tug". The remote list is rebuilt only when this id-and-name marker
        // changes, so repeated renders do not reset the user's selection.
        string remoteMarker = string.Join("|", remotes.Select(
            r => r.Id + ":" + r.Name));
        if (!Equals(remote.Tag, remoteMarker))
        {
            remote.Items.Clear();
            remote.Items.AddRange(remotes);
            remote.SelectedIndex = Array.FindIndex(remotes,
                r => r.Id == selectedRemote);
            if (remote.SelectedIndex < 0 && remotes.Length == 1)
                remote.SelectedIndex = 0;
            remote.Tag = remoteMarker;
        }
        string wallMarker = string.Join("|", printer.Walls.Select(
            w => w.Id + ":" + w.Name));
        if (!Equals(wall.Tag, wallMarker))
        {
            wall.Items.Clear();
            wall.Items.AddRange(printer.Walls.ToArray());
            wall.SelectedIndex = printer.Walls.FindIndex(w => w.Id == selectedWall);
            if (wall.SelectedIndex < 0 && printer.Walls.Count == 1)
                wall.SelectedIndex = 0;
            wall.Tag = wallMarker;
        }
        // While a job runs, the backend shown follows the job's backend rather than the user's
        // choice.
        if (printer.Active || printer.Inspecting)
            backend.SelectedIndex = printer.Backend == PrinterBackend.ProgrammableBlock ? 1 : 0;
        UpdateProjectors();
        UpdatePrograms();
        // Cleared before UpdateButtons and RenderSupplies, which do not depend on the flag.
        updating = false;
        // Priority: a plugin without printer support gets the update hint, stale data gets the
        // no-data message, and otherwise the game's own state text is shown.
        state.Text = !printer.Supported
            ? "Перезапустите игру через Pulsar, чтобы загрузить обновлённый плагин с принтером."
            : stale
                ? "Нет свежих данных из игры. Управление недоступно."
                : printer.State;
        // Choosing the programmable-block backend on a plugin without that support replaces the
        // state text while idle and fresh.
        if (!stale && !printer.Active && Backend == PrinterBackend.ProgrammableBlock &&
            !printer.ProgrammableBlockSupported)
            state.Text = "Обновите плагин и перезапустите игру через Pulsar для управления программным блоком.";
        values.Text =
            $"Слой: {printer.Layer} / {printer.Layers}\n" +
            $"Сварено: {printer.Complete:N0} / {printer.Total:N0}\n" +
            $"Путь: {printer.Position:N2} м • скорость: {printer.Speed:N2} м/с\n" +
            $"Ось: {printer.Lateral:N3} м • угол: {printer.Angle:N2}°\n" +
            $"Масса: {printer.Mass:N0} кг";
        // Approach stages ("APPROACH…" or "LOCAL_…") swap the layer summary for distance-to-point
        // details.
        if (printer.Stage.StartsWith("APPROACH") || printer.Stage.StartsWith("LOCAL_"))
        {
            values.Text =
                "Автоподлёт • до точки: " + printer.ToPoint.ToString("N1") + " м\n" +
                "Скорость: " + printer.Speed.ToString("N2") + " м/с\n" +
                "Боковое смещение от оси: " + printer.Lateral.ToString("N1") + " м\n" +
                "Цель можно скопировать кнопкой «GPS цели».";
        }
        // This is checked after the approach branch, so "LOCAL_TURN" first gets the approach text
        // and then the turn text with the remaining angle. Verify relies on this.
        if (printer.Stage.EndsWith("TURN"))
        {
            values.Text =
                "Разворот на месте • осталось: " +
                printer.Angle.ToString("N1") + "°\n" +
                "Вращение: " + printer.AngularSpeed.ToString("N2") + "°/с\n" +
                "Смещение от точки поворота: " + printer.ToPoint.ToString("N2") + " м\n" +
                "Боковое смещение от оси: " + printer.Lateral.ToString("N1") + " м";
        }
        // A floor of 1 keeps Maximum positive. For example, Total 0 gives Maximum 1, and Complete
        // is clamped into 0..1.
        progress.Maximum = Math.Max(1, printer.Total);
        progress.Value = Math.Clamp(printer.Complete, 0, progress.Maximum);
        UpdateButtons();
        RenderSupplies();
    }

    /// <summary>
    /// Enables controls from the latest snapshot and the current selection. It is called from
    /// Render and after each selection change.
    /// </summary>
    private void UpdateButtons()
    {
        PrinterStatus? printer = latest?.Printer;
        // Commands need a supported printer, fresh data, and non-zero remote, projector and wall.
        bool controls = printer is { Supported: true } && !stale && Remote != 0 && Projector != 0 && Wall != 0;
        // The programmable-block backend also needs plugin support for it and a selected block.
        if (Backend == PrinterBackend.ProgrammableBlock)
            controls = controls && printer!.ProgrammableBlockSupported && ProgramId != 0;
        // Inspecting counts as active: selections are locked and start-type buttons are disabled.
        bool active = printer is { Active: true } || printer?.Inspecting == true;
        remote.Enabled = projector.Enabled = wall.Enabled = !active;
        start.Enabled = align.Enabled = zero.Enabled = resume.Enabled =
            check.Enabled = home.Enabled = controls && !active;
        // Align is assigned again here, so it and auto-approach also require
        // LocalAlignmentSupported.
        align.Enabled = autoApproach.Enabled = controls && !active && printer!.LocalAlignmentSupported;
        backend.Enabled = !active;
        program.Enabled = !active && Backend == PrinterBackend.ProgrammableBlock;
        // Skip is enabled only during an active PRINT stage with Layer below 46.
        skip.Enabled = controls && printer!.Active && printer.Stage == "PRINT" && printer.Layer < 46;
        // Stop depends only on plugin support, so it stays usable with stale data or an incomplete
        // selection.
        stop.Enabled = printer is { Supported: true };
        feed.Enabled = printer is { Supported: true } && !stale;
    }

    /// <summary>
    /// Builds a PrinterCommand from the current selection and writes it, or only records it in test
    /// mode. Pause skips the freshness and selection checks so it can always be sent.
    /// </summary>
    private void Send(PrinterAction action)
    {
        // Both alignment actions are refused with a message when the plugin lacks local alignment
        // support.
        if ((action == PrinterAction.AlignNear || action == PrinterAction.Align) &&
            latest?.Printer.LocalAlignmentSupported != true)
        {
            state.Text = "Для местного выравнивания обновите плагин и перезапустите игру.";
            return;
        }
        // Apart from Pause, commands are dropped silently when the data is stale, the plugin is
        // unsupported, or any of the three ids is 0.
        if (action != PrinterAction.Pause &&
            (stale || latest?.Printer.Supported != true || Remote == 0 || Projector == 0 || Wall == 0)) return;
        if (action != PrinterAction.Pause && Backend == PrinterBackend.ProgrammableBlock &&
            (!latest!.Printer.ProgrammableBlockSupported || ProgramId == 0))
        {
            state.Text = "Выберите программный блок и обновите плагин.";
            return;
        }
        // Without a snapshot, Session is empty. A Pause sent then may carry zero ids.
        PrinterCommand command = new()
        {
            Session = latest?.Printer.Session ?? "", Action = action,
            RemoteId = Remote, ProjectorId = Projector, WallId = Wall,
            Feed = (double)feed.Value, Backend = Backend, ProgramId = ProgramId
        };
        try
        {
            // LastCommand is set before the write, so it records the attempt even if the write
            // throws.
            LastCommand = command;
            if (!test) Files.Write(Files.PrinterPath, command);
            state.Text = action == PrinterAction.Pause
                ? "Команда остановки отправлена"
                : "Команда принтеру отправлена";
            // The selection is saved only after the command was written.
            Remember();
        }
        catch (Exception error) { state.Text = "Команда не отправлена: " + error.Message; }
    }

    /// <summary>
    /// Self-check that runs the control through fixtures: XML round trips, selection and command
    /// contents, programmable-block filtering, locking during a job, turn display, live feed, stale
    /// data and emergency stop. It throws on the first mismatch and leaves XML and PNG files in
    /// folder.
    /// </summary>
    internal void Verify(string folder)
    {
        Snapshot fixture = new()
        {
            World = "Printer test",
            Printer = new()
            {
                Supported = true, LocalAlignmentSupported = true, Session = "printer-test", State = "Слой 22 / 46 • ожидание доварки",
                Layer = 22, Complete = 2200, Position = 52.5,
                Mass = 1500000, WallWelders = 228
            }
        };
        // The remote's GridId 12 matches the projector's, so the projector passes the grid filter.
        // Walls are not filtered by grid.
        fixture.Autopilot.RemoteControllers.Add(new()
        {
            Id = 11, GridId = 12, Name = "Буксир / Удалённое управление"
        });
        fixture.Printer.Projectors.Add(new()
        {
            Id = 21, GridId = 12, Name = "Буксир / Проектор", Total = PrinterRules.BlueprintBlockCount
        });
        fixture.Printer.Walls.Add(new()
        {
            Id = 31, GridId = 32, Name = "База / Сварочная стенка", Welders = 228
        });
        string path = IOPath.Combine(folder, "printer-snapshot.xml");
        Files.Write(path, fixture);
        fixture = Files.Read<Snapshot>(path);
        if (fixture.Printer.Projectors.Count != 1 || fixture.Printer.Walls[0].Id != 31 ||
            fixture.Printer.Layer != 22)
            throw new("Printer snapshot XML lost selections/status");
        // Empty settings with a no-op save; Render needs these before the first Remember.
        Configure(new(), () => { });
        Render(fixture, false);
        if (!start.Enabled || !align.Enabled || !stop.Enabled)
            throw new("Printer selection UI unavailable");
        align.PerformClick();
        if (LastCommand.Action != PrinterAction.AlignNear || LastCommand.RemoteId != 11 ||
            LastCommand.ProjectorId != 21 || LastCommand.WallId != 31 ||
            LastCommand.Session != "printer-test")
            throw new("Printer selection lost in command");
        fixture.Printer.ProgrammableBlockSupported = true;
        // Only block 41 is on the remote's grid 12, so it is the single candidate and is selected
        // automatically.
        fixture.Printer.Programs.Add(new()
        {
            Id = 41, GridId = 12, Name = "Буксир / OSPR1"
        });
        fixture.Printer.Programs.Add(new()
        {
            Id = 42, GridId = 99, Name = "Другой корабль"
        });
        Render(fixture, false);
        // This runs with updating clear, so the backend handler saves preferences and updates the
        // buttons.
        backend.SelectedIndex = 1;
        if (program.Items.Count != 1 || ProgramId != 41 || !align.Enabled)
            throw new("PB selection must be limited to the selected tug");
        align.PerformClick();
        if (LastCommand.Backend != PrinterBackend.ProgrammableBlock ||
            LastCommand.ProgramId != 41 ||
            preferences.PrinterBackend != PrinterBackend.ProgrammableBlock ||
            preferences.PrinterProgramId != 41)
            throw new("PB command/preferences lost backend or selected block");
        string settingsPath = IOPath.Combine(folder, "printer-backend-settings.xml");
        Files.Write(settingsPath, preferences);
        Settings reloaded = Files.Read<Settings>(settingsPath);
        if (reloaded.PrinterBackend != PrinterBackend.ProgrammableBlock ||
            reloaded.PrinterProgramId != 41)
            throw new("Printer backend preferences did not survive restart");
        // An active programmable-block job must lock the selection lists and the backend while
        // enabling Skip in the PRINT stage.
        fixture.Printer.Backend = PrinterBackend.ProgrammableBlock;
        fixture.Printer.ProgramId = 41;
        fixture.Printer.Active = true;
        fixture.Printer.Stage = "PRINT";
        Render(fixture, false);
        if (remote.Enabled || start.Enabled || !skip.Enabled)
            throw new("Active printer allows selection changes");
        if (backend.Enabled || program.Enabled)
            throw new("Active backend switch must be locked");
        skip.PerformClick();
        if (LastCommand.Action != PrinterAction.Skip) throw new("Skip layer command missing");
        // "LOCAL_TURN" matches both the approach and turn branches in Render; the turn text must
        // win and show 175.9°.
        fixture.Printer.Stage = "LOCAL_TURN";
        fixture.Printer.Angle = 175.8757;
        fixture.Printer.ToPoint = 0;
        Render(fixture, false);
        if (!values.Text.Contains("Разворот на месте") ||
            !values.Text.Contains(175.8757.ToString("N1")) ||
            values.Text.Contains("Автоподлёт"))
            throw new("Turn UI hides the remaining angle behind zero distance");
        fixture.Printer.Stage = "PRINT";
        fixture.Printer.Angle = 0;
        // With the job active, this assignment makes the feed handler send Speed with Feed 1.25.
        feed.Value = 1.25M;
        if (LastCommand.Action != PrinterAction.Speed || LastCommand.Feed != 1.25)
            throw new("Live feed update missing");
        Render(fixture, false);
        Application.DoEvents();
        using (Bitmap image = new(Width, Height))
        {
            DrawToBitmap(image, ClientRectangle);
            image.Save(IOPath.Combine(folder, "printer-tab.png"));
        }
        // Stale data must disable Skip and Start while Stop stays enabled and still sends Pause.
        Render(fixture, true);
        if (skip.Enabled || start.Enabled || !stop.Enabled)
            throw new("Stale printer commands enabled");
        stop.PerformClick();
        if (LastCommand.Action != PrinterAction.Pause) throw new("Emergency stop unavailable");
        VerifySupplies(folder, fixture);
        // A default Snapshot must leave Start disabled and show the plugin-restart hint.
        Render(new Snapshot(), false);
        if (start.Enabled || !state.Text.Contains("Pulsar"))
            throw new("Older plugin fallback missing");
        // Saves the last command as XML next to the other test outputs.
        Files.Write(IOPath.Combine(folder, "printer-command.xml"), LastCommand);
    }
}
