/*
 * Shows one grid row per ship or grid with technology data: distance, cargo, mounted and
 * stockpiled counts per tier, plus a block-scan status. Render takes each new Snapshot and updates
 * rows in place, keyed by ship Id, rather than rebuilding the grid. This lets the user's
 * selection, scroll position and sort survive each refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LorriTor;

sealed class ShipView : UserControl
{
    private readonly StableGrid grid = new();
    /// <summary>
    /// Maps ship Id to its row; Render adds and removes entries together with grid rows, so the two
    /// stay in step.
    /// </summary>
    private readonly Dictionary<long, DataGridViewRow> rows = new();

    public int RowCount => grid.Rows.Count;

    public ShipView()
    {
        Dock = DockStyle.Fill;
        var description = new Label
        {
            Dock = DockStyle.Top, Height = 60,
            Text = "Груз: только доступные клиенту инвентари; 0 не подтверждает отсутствие предметов на сервере.\n" +
                   "Блоки: установленные компоненты. Стройзапас: компоненты для строительства, отдельно. Каждая сетка — отдельная строка.",
            ForeColor = Color.Gainsboro, BackColor = Color.FromArgb(25, 35, 49),
            Padding = new Padding(8)
        };
        grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
        grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
        grid.BackgroundColor = Color.FromArgb(25, 35, 49);
        grid.DefaultCellStyle.BackColor = grid.BackgroundColor; grid.DefaultCellStyle.ForeColor = Color.Gainsboro;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        var names = new[] { "Корабль / сетка", "До центра, м", "Груз T2*", "Груз T4*", "Груз T8*", "Блоки T2", "Блоки T4", "Блоки T8",
            "Строй T2", "Строй T4", "Строй T8", "Обход / статус" };
        foreach (var name in names) grid.Columns.Add("c" + grid.Columns.Count, name);
        grid.Columns[0].Width = 180; grid.Columns[11].Width = 540;
        // Columns 1 to 10 hold the distance and nine counts, typed double and shown with N0
        // formatting.
        for (int i = 1; i <= 10; i++) { grid.Columns[i].Width = 100; grid.Columns[i].ValueType = typeof(double); grid.Columns[i].DefaultCellStyle.Format = "N0"; }
        Controls.Add(grid); Controls.Add(description);
    }

    public void Render(Snapshot snapshot, bool stale)
    {
        // A stale snapshot still updates the values, but the grid is disabled.
        grid.Enabled = !stale;
        // Selection, first visible row, horizontal offset and sort are captured first, because
        // adding, removing or re-sorting rows moves them.
        var currentRow = grid.CurrentRow; int currentColumn = grid.CurrentCell?.ColumnIndex ?? 0;
        int firstRowIndex = grid.FirstDisplayedScrollingRowIndex; var firstRow = firstRowIndex < 0 || firstRowIndex >= grid.Rows.Count ? null : grid.Rows[firstRowIndex];
        int horizontalOffset = grid.HorizontalScrollingOffset;
        var sortColumn = grid.SortedColumn;
        ListSortDirection sortDirection = grid.SortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        var ids = new HashSet<long>();
        grid.BeginUpdate();
        try
        {
            // Set only by a new row or by a changed cell in the sorted column, so an unchanged
            // refresh never reorders the rows.
            bool valuesChanged = false;
            foreach (var ship in snapshot.Ships.Where(s => s.HasTechnologies))
            {
                ids.Add(ship.Id);
                var inventory = ship.Inventory; var mounted = ship.Mounted; var stockpile = ship.Stockpile;
                object?[] values = { ship.Name + (ship.IsStation ? " [станция]" : ""), ship.DistanceMeters,
                    inventory.Tech2x, inventory.Tech4x, inventory.Tech8x,
                    mounted.Tech2x, mounted.Tech4x, mounted.Tech8x,
                    stockpile.Tech2x, stockpile.Tech4x, stockpile.Tech8x,
                    ship.BlocksRead + "/" + ship.BlocksTotal + " | " + ship.Status };
                // For known ships, only cells whose boxed value differs under Equals are
                // rewritten.
                if (!rows.TryGetValue(ship.Id, out var row))
                {
                    row = grid.Rows[grid.Rows.Add(values)];
                    rows.Add(ship.Id, row);
                    valuesChanged = true;
                }
                else for (int i = 0; i < values.Length; i++) if (!Equals(row.Cells[i].Value, values[i]))
                    { row.Cells[i].Value = values[i]; if (sortColumn?.Index == i) valuesChanged = true; }
                row.Tag = ship;
            }
            // ToArray copies the keys because rows is changed inside the loop.
            foreach (var id in rows.Keys.Where(id => !ids.Contains(id)).ToArray())
            {
                grid.Rows.Remove(rows[id]); rows.Remove(id);
            }
            if (sortColumn is not null && valuesChanged) grid.Sort(sortColumn, sortDirection);
            // A removed row no longer belongs to the grid, so it is skipped; a kept row is
            // restored by its index after sorting.
            if (currentRow?.DataGridView == grid && grid.CurrentRow != currentRow) grid.CurrentCell = currentRow.Cells[currentColumn];
            if (firstRow?.DataGridView == grid) grid.FirstDisplayedScrollingRowIndex = firstRow.Index;
            grid.HorizontalScrollingOffset = horizontalOffset;
        }
        finally { grid.EndUpdate(); }
    }
}
