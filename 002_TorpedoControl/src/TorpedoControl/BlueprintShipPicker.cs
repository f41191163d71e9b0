/*
 * Keeps a checked list of ship ids to send as blueprint requests. Fill rebuilds the rows from the
 * snapshot through the filters, and its rows also include any chosen id. The ItemCheck handler
 * edits chosen, which outlives rebuilds. Save hands every chosen id to the request callback and
 * closes with OK. Outside preview, a one-second timer repeats Fill until the form closes.
 */
namespace TorpedoControl;

/// <summary>
/// Chooses loaded ships to save as local blueprints. The list follows the live snapshot through
/// BlueprintShipFilters; checked ships stay listed whatever the filters, and the suggested ones
/// start checked.
/// </summary>
public sealed class BlueprintShipPicker : Form
{
    readonly Func<Snapshot?> snapshot;
    readonly Action<long[]> request;
    /// <summary>
    /// Ids checked by the user or suggested. It can hold ids the current snapshot no longer lists,
    /// and those still count and are still sent.
    /// </summary>
    readonly HashSet<long> chosen;
    readonly BlueprintShipFilters filters = new();
    readonly CheckedListBox ships = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    readonly Label status = new() { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
    readonly Button save = new() { Text = "Сохранить в чертежи", AutoSize = true };
    readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    readonly List<CheckBox> filterBoxes = [];
    /// <summary>
    /// Set while Fill rebuilds the rows, so the ItemCheck handler ignores checks raised by adding
    /// items.
    /// </summary>
    bool filling;

    /// <summary>In preview the list is filled once and not refreshed from the game.</summary>
    public BlueprintShipPicker(Func<Snapshot?> snapshot, long[] suggested, Action<long[]> request, bool preview)
    {
        this.snapshot = snapshot; this.request = request;
        // A zero id is never preselected.
        chosen = suggested.Where(id => id != 0).ToHashSet();
        Text = "Корабли в чертежи"; ClientSize = new Size(560, 520); MinimumSize = new Size(420, 320);
        StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; ShowInTaskbar = false; Font = new Font("Segoe UI", 10F);
        var filterRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        filterRow.Controls.Add(new Label { Text = "Показывать:", AutoSize = true, Margin = new Padding(3, 6, 3, 3) });
        foreach (var (text, get, set) in new (string, Func<bool>, Action<bool>)[] {
            ("есть энергия", () => filters.Energy, v => filters.Energy = v), ("есть оружие", () => filters.Weapons, v => filters.Weapons = v),
            ("есть кокпит", () => filters.Cockpit, v => filters.Cockpit = v), ("только враги", () => filters.Enemy, v => filters.Enemy = v) })
        {
            var box = new CheckBox { Text = text, AutoSize = true, Checked = get() };
            // Each box starts from the current filter value, writes its new state back and refills
            // at once.
            box.CheckedChanged += (_, _) => { set(box.Checked); Fill(); };
            filterRow.Controls.Add(box); filterBoxes.Add(box);
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var cancel = new Button { Text = "Отмена", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([cancel, save]);
        Controls.Add(ships); Controls.Add(filterRow); Controls.Add(status); Controls.Add(buttons);
        CancelButton = cancel;
        ships.ItemCheck += (_, e) =>
        {
            if (filling || ships.Items[e.Index] is not GridInfo grid) return;
            if (e.NewValue == CheckState.Checked) chosen.Add(grid.Id); else chosen.Remove(grid.Id);
            // WinForms raises ItemCheck before the new state is applied, so the status refresh is
            // queued to run after the handler.
            BeginInvoke(new Action(ShowCount));
        };
        // The callback gets a new array of the chosen ids, in set order.
        save.Click += (_, _) => { request([.. chosen]); DialogResult = DialogResult.OK; };
        Fill();
        // A preview gets no timer, so its list stays as the first Fill left it.
        if (preview) return;
        timer.Tick += (_, _) => Fill(); timer.Start();
        FormClosed += (_, _) => timer.Stop();
    }

    /// <summary>Loaded ships, nearest first, without wheels; rows are rebuilt only when the list changes.</summary>
    void Fill()
    {
        var shot = snapshot();
        // Wheels are always hidden, and a chosen ship passes even when the filters reject it. Rows
        // are sorted by distance, with id breaking ties.
        var rows = (shot?.Grids ?? []).Where(g => !MainForm.IsWheel(g) && (filters.Allows(g) || chosen.Contains(g.Id)))
            .OrderBy(g => g.Distance).ThenBy(g => g.Id).ToArray();
        // Only the id order is compared. If distances change without reordering, the rows keep the
        // earlier GridInfo objects.
        if (!ships.Items.Cast<GridInfo>().Select(g => g.Id).SequenceEqual(rows.Select(g => g.Id)))
        {
            // The finally clears the flag even if adding fails, so later user checks are still
            // recorded.
            filling = true;
            try
            {
                ships.BeginUpdate(); ships.Items.Clear();
                foreach (var grid in rows) ships.Items.Add(grid, chosen.Contains(grid.Id));
                ships.EndUpdate();
            }
            finally { filling = false; }
        }
        ShowCount();
    }

    void ShowCount()
    {
        // The snapshot is read again here, so a lost connection shows the no-data text even with
        // rows still listed.
        status.Text = snapshot() is null ? "Нет данных игры" : $"Выбрано кораблей: {chosen.Count} · в списке: {ships.Items.Count}";
        // Saving needs one chosen id, even if that ship is not in the list.
        save.Enabled = chosen.Count > 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Self-check of the filters, the suggested ship and the request, then the picker rendered to
    /// the given PNG. Nothing is sent to the game.
    /// </summary>
    internal static void VerifyAndPreview(string path)
    {
        var shot = new Snapshot { Session = "preview", World = "Пример", Grids = [
            new GridInfo { Id = 1, Name = "Носитель", Ownership = "Свой", HasPower = true, HasWeapons = true, HasCockpit = true, Distance = 120 },
            new GridInfo { Id = 2, Name = "Обломок", HasPower = false, Distance = 300 },
            new GridInfo { Id = 3, Name = "Рейдер", IsEnemy = true, HasPower = true, HasWeapons = true, Distance = 900 },
            new GridInfo { Id = 4, Name = "Колесо 2", HasPower = true, Distance = 10 },
            new GridInfo { Id = 5, Name = "Станция без кокпита", Ownership = "Свой", HasPower = true, HasWeapons = false, Distance = 50 }] };
        long[]? sent = null;
        // Ship 2 is suggested; the opacity of zero keeps the shown form invisible while its
        // controls are created.
        using var picker = new BlueprintShipPicker(() => shot, [2], ids => sent = ids, true) { Opacity = 0 };
        picker.Show(); Application.DoEvents();
        // The image is taken before the filter checks, so it shows the default filters.
        using (var image = new Bitmap(picker.Width, picker.Height))
        {
            picker.DrawToBitmap(image, new Rectangle(Point.Empty, picker.Size));
            image.Save(Path.GetFullPath(path), System.Drawing.Imaging.ImageFormat.Png);
        }
        var (energy, cockpit, enemy) = (picker.filterBoxes[0], picker.filterBoxes[2], picker.filterBoxes[3]);
        long[] Listed() => [.. picker.ships.Items.Cast<GridInfo>().Select(g => g.Id)];
        // Energy is on by default: the unpowered wreck stays only because it was suggested.
        if (!Listed().SequenceEqual([5L, 1, 2, 3]) || !picker.ships.GetItemChecked(2)) throw new Exception("Suggested ship or energy filter failed");
        enemy.Checked = true;
        // Only the enemy 3 passes, plus the chosen 2.
        if (!Listed().SequenceEqual([2L, 3])) throw new Exception("Enemy filter failed");
        enemy.Checked = false; cockpit.Checked = true;
        // Ship 1 has a cockpit; ship 2 is chosen.
        if (!Listed().SequenceEqual([1L, 2])) throw new Exception("Cockpit filter failed");
        energy.Checked = false; cockpit.Checked = false;
        if (!Listed().SequenceEqual([5L, 1, 2, 3])) throw new Exception("Wheel listed or filters stuck");
        picker.ships.SetItemChecked(1, true); picker.save.PerformClick();
        // Ticking row 1 (ship 1) adds it to the suggested 2.
        if (sent is null || !sent.OrderBy(id => id).SequenceEqual([1L, 2])) throw new Exception("Chosen ships were not requested");
    }
}
