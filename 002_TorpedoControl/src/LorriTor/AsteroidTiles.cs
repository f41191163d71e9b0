/*
 * Shows asteroids as a wrapping, scrolling panel of owner-drawn button tiles, each listing an
 * asteroid's ores with volumes and scan state. Render takes asteroid data and a snapshot, sorts
 * the asteroids, and reuses tiles keyed by asteroid id. It disposes tiles whose id has vanished,
 * reorders children only when their order differs, and sizes the panel to its content. A
 * constructor flag chooses between single selection and toggled checks. Both survive re-renders
 * while their ids remain. Render caches its inputs so SetSortOrder can re-render without new data.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace LorriTor;

sealed class AsteroidTiles : FlowLayoutPanel
{
    private readonly bool multiple;
    /// <summary>
    /// Tiles keyed by asteroid id, kept across renders so controls are updated rather than rebuilt.
    /// </summary>
    private readonly Dictionary<long, AsteroidTile> tiles = [];
    /// <summary>
    /// Check state; pruned on each Render to ids still present.
    /// </summary>
    private readonly HashSet<long> checkedIds = [];
    private long? selectedId;
    /// <summary>
    /// Upper bound for the panel height that FitHeight computes.
    /// </summary>
    private int viewportHeight = 260;
    /// <summary>
    /// 1 sorts by volume, 2 by name, 3 by ore names; any other value sorts by distance.
    /// </summary>
    private int sortOrder = 0;
    private AsteroidInfo[] lastAsteroids = [];
    private Snapshot? lastSnapshot;
    private string lastFilter = "";
    /// <summary>
    /// Re-renders only after a first Render has stored inputs.
    /// </summary>
    internal void SetSortOrder(int value) { this.sortOrder = value; if (lastSnapshot is not null) Render(lastAsteroids, lastSnapshot, lastFilter); }

    internal long? SelectedId => selectedId;
    /// <summary>
    /// Returned in display order, not the order in which items were checked.
    /// </summary>
    internal long[] CheckedIds => [.. Controls.OfType<AsteroidTile>().Where(t => checkedIds.Contains(t.Id)).Select(t => t.Id)];

    internal AsteroidTiles(bool multiple = false)
    {
        this.multiple = multiple;
        Width = 880; Height = 260; AutoScroll = true; WrapContents = true;
        BackColor = Color.FromArgb(21, 30, 43); Padding = new(3); Margin = new(0, 4, 0, 10);
    }

    internal void Render(AsteroidInfo[] asteroids, Snapshot snapshot, string filter = "")
    {
        lastAsteroids = asteroids; lastSnapshot = snapshot; lastFilter = filter;
        // The filter affects only the sort keys below; tiles still show every ore.
        var resources = snapshot.Ores.Where(o => OreRules.Matches(o, filter)).ToLookup(o => o.AsteroidId);
        // Non-finite and non-positive volumes are skipped so they cannot distort the volume sort.
        double Volume(long id) => resources[id].Where(o => double.IsFinite(o.VolumeM3) && o.VolumeM3 > 0).Sum(o => o.VolumeM3);
        string Names(long id) => string.Join(", ", resources[id].Select(o => OreRules.Name(o.Ore)).Distinct().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase));
        var order = sortOrder switch
        {
            1 => asteroids.OrderByDescending(a => Volume(a.Id)).ThenBy(a => a.DistanceMeters),
            2 => asteroids.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(a => a.DistanceMeters),
            3 => asteroids.OrderBy(a => string.IsNullOrEmpty(Names(a.Id))).ThenBy(a => Names(a.Id), StringComparer.CurrentCultureIgnoreCase).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => asteroids.OrderBy(a => a.DistanceMeters)
        };
        // A final tie-break on Id gives a stable order between renders.
        var ordered = order.ThenBy(a => a.Id).ToArray();
        var ids = asteroids.Select(a => a.Id).ToHashSet();
        checkedIds.IntersectWith(ids);
        // A lost or missing selection falls back to the nearest asteroid, or null when the list is
        // empty.
        if (!selectedId.HasValue || !ids.Contains(selectedId.Value))
            selectedId = asteroids.OrderBy(a => a.DistanceMeters).Select(a => (long?)a.Id).FirstOrDefault();

        // Computed before stale tiles are removed; the scroll position is restored only when the
        // same set of ids is shown.
        bool setChanged = !ids.SetEquals(tiles.Keys);
        var viewport = AutoScrollPosition;
        SuspendLayout();
        try
        {
            // ToArray is needed because entries are removed from the dictionary inside the loop.
            foreach (var id in tiles.Keys.Where(id => !ids.Contains(id)).ToArray()) { var tile = tiles[id]; Controls.Remove(tile); tile.Dispose(); tiles.Remove(id); }
            // Ores for display: all that OreRules.IsOre accepts, ignoring the filter.
            var allResources = snapshot.Ores.Where(o => OreRules.IsOre(o.Ore)).ToLookup(o => o.AsteroidId);
            foreach (var asteroid in ordered)
            {
                if (!tiles.TryGetValue(asteroid.Id, out var tile)) { tile = new(asteroid.Id); tiles.Add(asteroid.Id, tile); Controls.Add(tile); tile.Click += (_, _) => Select(tile.Id); }
                tile.UpdateData(asteroid, allResources[asteroid.Id].OrderByDescending(o => o.VolumeM3).ThenBy(o => o.Ore).ToArray());
            }
            // Skips SetChildIndex calls when the panel order already matches, avoiding needless
            // layout work.
            if (!Ids.SequenceEqual(ordered.Select(a => a.Id)))
            {
                int index = 0;
                foreach (var asteroid in ordered) Controls.SetChildIndex(tiles[asteroid.Id], index++);
            }
            // Both counts are checked so a second placeholder label is not added.
            if (tiles.Count == 0 && Controls.Count == 0)
                Controls.Add(new Label { AutoSize = true, ForeColor = Color.Silver, Text = "Нет астероидов по текущему фильтру.", Margin = new(12) });
            if (tiles.Count > 0)
                foreach (var empty in Controls.OfType<Label>().ToArray()) { Controls.Remove(empty); empty.Dispose(); }
            FitHeight();
            UpdateSelection();
        }
        finally { ResumeLayout(); if (!setChanged) AutoScrollPosition = new(-viewport.X, -viewport.Y); }
    }

    private void FitHeight()
    {
        // 284 is the tile width 276 plus 4 px of margin on each side. A client width of 880 gives
        // (880-24)/284 = 3 columns.
        int columns = Math.Max(1, (ClientSize.Width - 24) / 284);
        // With 3 columns, 7 tiles and a tallest tile of 136, this gives 8 + 3*(136+8) = 440,
        // capped at viewportHeight (260 by default).
        Height = tiles.Count == 0 ? 60 : Math.Min(viewportHeight, 8 + (tiles.Count + columns - 1) / columns * (tiles.Values.Max(t => t.Height) + 8));
    }
    internal void SetViewportHeight(int height) { viewportHeight = height; FitHeight(); }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (tiles is not null) FitHeight(); }

    private void Select(long id)
    {
        // In multiple mode a click toggles the check, since Add returns false when the id is
        // already present.
        if (multiple) { if (!checkedIds.Add(id)) checkedIds.Remove(id); } else selectedId = id;
        UpdateSelection();
    }
    internal long[] Ids => [.. Controls.OfType<AsteroidTile>().Select(t => t.Id)];
    internal int Count => tiles.Count;
    internal void SetItemChecked(int index, bool value)
    {
        // The index refers to the current display order of tiles; an index outside it throws.
        long id = Ids[index];
        if (value) checkedIds.Add(id); else checkedIds.Remove(id);
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        foreach (var tile in tiles.Values)
        {
            tile.Selected = multiple ? checkedIds.Contains(tile.Id) : tile.Id == selectedId;
            tile.AccessibleDescription = tile.Selected ? multiple ? "Включён в маршрут" : "Выбран для полёта" : "Нажмите для выбора";
            // Invalidate is needed because Selected is a plain field that OnPaint reads.
            tile.Invalidate();
        }
    }

    sealed class AsteroidTile : Button
    {
        internal bool Selected;
        internal long Id { get; }
        AsteroidInfo? asteroid;
        OreInfo[] ores = [];
        readonly Font heading = new("Segoe UI", 10, FontStyle.Bold);

        internal AsteroidTile(long id)
        {
            Id = id; Width = 276; Margin = new(4); Cursor = Cursors.Hand; FlatStyle = FlatStyle.Flat;
            ForeColor = Color.Gainsboro; UseVisualStyleBackColor = false; DoubleBuffered = true;
        }

        internal void UpdateData(AsteroidInfo value, OreInfo[] resources)
        {
            asteroid = value; ores = resources;
            // One 21 px row per ore, with at least one row for the placeholder text; 3 ores give
            // 94 + 63 = 157.
            Height = 94 + Math.Max(1, ores.Length) * 21;
            AccessibleName = $"{value.Name}, {Distance(value.DistanceMeters)}, {string.Join(", ", ores.Select(o => $"{OreRules.Name(o.Ore)} {Volume(o)}"))}";
            Invalidate();
        }

        /// <summary>
        /// Written as !(value &gt;= 1000) so NaN falls into the metres branch; 1500 becomes "1.50
        /// км", with separators depending on culture.
        /// </summary>
        private static string Distance(double value) => !(value >= 1000) ? value.ToString("N0") + " м" : (value / 1000).ToString("N2") + " км";
        /// <summary>
        /// "≈ " marks volumes from a LOD scan or from an incomplete scan.
        /// </summary>
        private static string Volume(OreInfo ore) => (ore.ScanLod > 0 || !ore.Complete ? "≈ " : "") + ore.VolumeM3.ToString("N0") + " м³";

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Background and border are drawn before the null check, so a tile without data still
            // shows its frame.
            g.Clear(Selected ? Color.FromArgb(31, 79, 111) : Color.FromArgb(36, 49, 66));
            using var pen = new Pen(Selected ? Color.FromArgb(91, 203, 245) : Color.FromArgb(65, 83, 104), Selected ? 2 : 1);
            g.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
            if (asteroid is null) return;
            const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
            TextRenderer.DrawText(g, (Selected ? "✓ " : "") + asteroid.Name, heading, new Rectangle(12, 10, Width - 24, 22), ForeColor, flags);
            TextRenderer.DrawText(g, Distance(asteroid.DistanceMeters), heading, new Rectangle(12, 35, Width - 24, 22), Color.FromArgb(115, 213, 245), flags);
            int y = 63;
            if (ores.Length == 0)
                TextRenderer.DrawText(g, asteroid.Progress >= 100 ? "Руда не обнаружена" : "Поиск руды…", Font, new Rectangle(12, y, Width - 24, 21), Color.Silver, flags);
            foreach (var ore in ores)
            {
                TextRenderer.DrawText(g, OreRules.Name(ore.Ore), Font, new Rectangle(12, y, 128, 21), ForeColor, flags);
                TextRenderer.DrawText(g, Volume(ore), Font, new Rectangle(142, y, Width - 154, 21), Color.FromArgb(246, 210, 138), flags | TextFormatFlags.Right);
                y += 21;
            }
            // Incomplete progress takes precedence over LOD in the status line.
            var state = asteroid.Progress < 100 ? "Сканирование: " + asteroid.Progress.ToString("N0") + "% • данные неполные"
                : asteroid.ScanLod > 0 ? "LOD" + asteroid.ScanLod + " • объём приблизительный" : "Сканирование завершено";
            TextRenderer.DrawText(g, state, Font, new Rectangle(12, Height - 25, Width - 24, 20), Color.Silver, flags);
            if (Focused) ControlPaint.DrawFocusRectangle(g, new Rectangle(5, 5, Width - 10, Height - 10));
        }

        protected override void Dispose(bool disposing)
        {
            // The tile owns the heading font, so it disposes it here.
            if (disposing) heading.Dispose();
            base.Dispose(disposing);
        }
    }
}
