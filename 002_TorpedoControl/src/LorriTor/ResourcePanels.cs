/*
 * Draws resource amounts as custom-painted rows, each with an icon, and builds a refining plan out
 * of them. For each RefiningEstimate, RefiningPlanPanel creates one ResourceStockPanel for the ore
 * and, when there are outputs, a second one for the products. It places these pairs in columns and
 * rebuilds them from scratch when the items, the column count or its width change.
 * ResourceStockPanel sorts its items and computes each row's rectangle from the column count and
 * scroll offset. That same rectangle is used both for painting and for finding the row under the
 * mouse for the tooltip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml.Serialization;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LorriTor;

sealed class RefiningPlanPanel : Panel
{
    public int ItemCount => rows.Length;
    private RefiningEstimate[] rows = Array.Empty<RefiningEstimate>();
    /// <summary>
    /// source is only searched for the ore named by each estimate, to borrow its Id for the icon.
    /// </summary>
    private ResourceAmount[] source = Array.Empty<ResourceAmount>();
    private int requestedColumns;
    private int lastWidth;
    /// <summary>
    /// layingOut stops Build from re-entering when its own changes fire Resize; lastWidth makes
    /// Resize rebuild on width changes only, not on height changes.
    /// </summary>
    private bool layingOut;

    public RefiningPlanPanel()
    {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        BackColor = Color.FromArgb(25, 35, 49);
        Resize += (_, _) => { if (ClientSize.Width != lastWidth) Build(); };
    }

    public void SetColumns(int columns)
    {
        // 0 means automatic; larger requests are capped at 8.
        requestedColumns = Math.Clamp(columns, 0, 8);
        Build();
    }

    public void SetItems(RefiningEstimate[] estimates, ResourceAmount[] stock)
    {
        rows = estimates;
        source = stock;
        Build();
    }

    /// <summary>
    /// Converts a length given for 96 DPI to the screen DPI, so 330 becomes 495 at 144 DPI.
    /// </summary>
    private int Scale(int value) => (int)Math.Round(value * (double)this.ScreenDpi / 96);

    private void Build()
    {
        if (layingOut || IsDisposed) return;
        layingOut = true;
        SuspendLayout();
        try
        {
            lastWidth = ClientSize.Width;
            // ToArray is needed because disposing a child removes it from Controls during the
            // loop.
            foreach (var control in Controls.Cast<Control>().ToArray()) control.Dispose();
            // Automatic mode gives one column per 330 scaled pixels, so a 1000-pixel panel at 96
            // DPI gets 3 columns.
            int columns = requestedColumns > 0
                ? requestedColumns
                : Math.Clamp(ClientSize.Width / Math.Max(1, Scale(330)), 1, 8);
            int columnWidth = Math.Max(1, (ClientSize.Width - SystemInformation.VerticalScrollBarWidth) / columns);
            // Estimates fill columns top to bottom: 7 in 3 columns give 3 per column, laid out 3,
            // 3 and 1.
            int itemsPerColumn = Math.Max(1, (rows.Length + columns - 1) / columns);
            int maximumY = 0;
            int rowHeight = Math.Max(Scale(30), Font.Height + Scale(10));
            for (int column = 0; column < columns; column++)
            {
                int y = 0;
                foreach (var row in rows.Skip(column * itemsPerColumn).Take(itemsPerColumn))
                {
                    // When the ore is not in stock, the input row gets an empty Id and
                    // ResourceStockPanel draws its fallback glyph instead of an icon.
                    var ore = source.FirstOrDefault(s => s.Kind == "Ore" && s.Name == row.Ore);
                    var inputBounds = new Rectangle(column * columnWidth, y, Math.Max(1, columnWidth - Scale(6)), rowHeight);
                    var input = new ResourceStockPanel { Bounds = inputBounds, Dock = DockStyle.None };
                    input.FormatItem = item => ShortName(ore ?? item) + " · " + Duration(row.Seconds);
                    input.SetColumns(1);
                    input.SetItems(new[] { new ResourceAmount { Id = ore?.Id ?? "", Kind = "Ore", Name = row.Ore, Amount = row.Amount } });
                    Controls.Add(input);
                    y += rowHeight;
                    if (row.Outputs.Count == 0)
                    {
                        var empty = new Label { Bounds = new Rectangle(column * columnWidth + Scale(8), y, Math.Max(1, columnWidth - Scale(16)), rowHeight), ForeColor = Color.Silver, Text = row.Amount.ToString("N0") + " кг · нет рецепта" };
                        Controls.Add(empty);
                        y += empty.Height;
                    }
                    else
                    {
                        // Each output gets one row in a single column, so the panel is exactly
                        // tall enough to show all of them without scrolling.
                        var outputsBounds = new Rectangle(column * columnWidth, y, Math.Max(1, columnWidth - Scale(6)), rowHeight * row.Outputs.Count);
                        var outputs = new ResourceStockPanel { Bounds = outputsBounds, Dock = DockStyle.None };
                        outputs.FormatItem = item => row.Amount.ToString("N0") + " кг → " + (row.Outputs.Count > 1 ? ShortName(item) + ": " : "") + item.Amount.ToString("N0") + " кг";
                        outputs.SetColumns(1);
                        outputs.SetItems(row.Outputs);
                        Controls.Add(outputs);
                        y += outputs.Height;
                    }
                    y += Scale(12);
                }
                maximumY = Math.Max(maximumY, y);
            }
            AutoScrollMinSize = new Size(0, maximumY);
        }
        finally
        {
            ResumeLayout();
            layingOut = false;
        }
    }

    /// <summary>
    /// Rounds up: under a minute it gives whole seconds; otherwise whole minutes split into days,
    /// hours and minutes with zero parts left out. For example, 3661 s becomes 62 minutes, shown as
    /// "1ч 2м".
    /// </summary>
    internal static string Duration(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) return "Не рассчитано";
        if (seconds > 365 * 24 * 3600.0 * 10) return "> 10 лет";
        if (seconds < 60) return (int)Math.Ceiling(seconds) + "с";
        var span = TimeSpan.FromMinutes(Math.Ceiling(seconds / 60));
        return (span.Days > 0 ? span.Days + "д " : "") +
               (span.Hours > 0 ? span.Hours + "ч " : "") +
               (span.Minutes > 0 ? span.Minutes + "м" : "");
    }

    internal static bool IsIce(ResourceAmount item) => item.Kind == "Ore" && item.Id.EndsWith("/Ice", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Uses the Id after its last '/'; Stone is named by Kind, and when OreRules.Name returns the
    /// id unchanged the item's own Name is shown instead.
    /// </summary>
    internal static string ShortName(ResourceAmount item)
    {
        string id = item.Id[(item.Id.LastIndexOf('/') + 1)..];
        if (id == "Stone") return item.Kind == "Ore" ? "Камень" : "Гравий";
        string canonical = OreRules.Name(id);
        return canonical == id ? item.Name : canonical;
    }
}

sealed class ResourceStockPanel : Panel
{
    private ResourceAmount[] items = Array.Empty<ResourceAmount>();
    /// <summary>
    /// Misses are cached as null too, so each Kind and id is probed on disk only once.
    /// </summary>
    private readonly Dictionary<string, Image?> icons = new();
    private readonly ToolTip tooltip = new();
    /// <summary>
    /// Index under the mouse, -1 for none; the tooltip is reset only when it changes.
    /// </summary>
    private int hover = -1;
    private int requestedColumns;

    public Func<ResourceAmount, string>? FormatItem;
    public bool SeparateKinds;
    private string DisplayText(ResourceAmount item) => FormatItem?.Invoke(item) ?? ItemText(item);
    public int ItemCount => items.Length;
    /// <summary>
    /// Takes the larger of one column per 300 scaled pixels and the columns needed to avoid
    /// scrolling, the latter capped at one per 240 pixels, all within 1 to 8. For 1000×120 pixels,
    /// 30-pixel rows and 20 items: 1000/300 gives 3, while 4 rows fit so 5 columns are needed,
    /// capped at 1000/240 = 4, and the result is 4.
    /// </summary>
    public int VisibleColumns => requestedColumns > 0
        ? requestedColumns
        : Math.Clamp(Math.Max(
            Math.Max(1, ClientSize.Width / Math.Max(1, Scale(300))),
            Math.Min((items.Length + Math.Max(1, ClientSize.Height / RowHeight) - 1) / Math.Max(1, ClientSize.Height / RowHeight), Math.Max(1, ClientSize.Width / Math.Max(1, Scale(240))))), 1, 8);
    private int RowHeight => Math.Max(Scale(30), Font.Height + Scale(10));
    private int Rows => Math.Max(1, (items.Length + VisibleColumns - 1) / VisibleColumns);
    private int IngotCount => items.Count(item => item.Kind == "Ingot");
    /// <summary>
    /// Two groups are shown only when both ingots and other kinds are present; splitting by index
    /// relies on SetItems putting ingots first.
    /// </summary>
    private bool Split => SeparateKinds && IngotCount > 0 && IngotCount < items.Length;
    private int GroupRows(int count) => Math.Max(1, (count + VisibleColumns - 1) / VisibleColumns);

    /// <summary>
    /// Fills each group column by column, and the second group starts after the ingot rows plus a
    /// 16-pixel gap. AutoScrollPosition.Y is zero or negative and shifts the rows up as the panel
    /// scrolls. With 3 columns, 5 ingots, 4 other items and 30-pixel rows, index 6 lands in column
    /// 0, row 1, at y = 2·30 + 16 + 30 = 106.
    /// </summary>
    private Rectangle ItemBounds(int index)
    {
        int top = 0, rows = Rows, visibleIndex = index;
        if (Split)
        {
            int ingots = IngotCount;
            if (index < ingots)
            {
                rows = GroupRows(ingots);
            }
            else
            {
                visibleIndex = index - ingots;
                rows = GroupRows(items.Length - ingots);
                top = GroupRows(ingots) * RowHeight + Scale(16);
            }
        }
        int columnWidth = Math.Max(1, ClientSize.Width / VisibleColumns);
        return new Rectangle(visibleIndex / rows * columnWidth, top + (visibleIndex % rows) * RowHeight + AutoScrollPosition.Y, columnWidth, RowHeight);
    }

    private int Scale(int value) => (int)Math.Round(value * this.ScreenDpi / 96.0);

    public ResourceStockPanel()
    {
        Dock = DockStyle.Fill; DoubleBuffered = true;
        AutoScroll = true;
        BackColor = Color.FromArgb(25, 35, 49); ForeColor = Color.Gainsboro;
        MouseMove += (_, e) =>
        {
            int index = -1;
            for (int i = 0; i < items.Length; i++) if (ItemBounds(i).Contains(e.Location)) { index = i; break; }
            if (index == hover) return;
            hover = index;
            tooltip.SetToolTip(this, index < 0 ? "" : DisplayText(items[index]));
        };
    }

    public void SetColumns(int columns)
    {
        requestedColumns = Math.Clamp(columns, 0, 8);
        UpdateLayout();
    }

    public void SetItems(IEnumerable<ResourceAmount> stock)
    {
        // The tooltip is cleared because the old hover index no longer refers to the same item.
        items = stock.OrderBy(s => s.Kind == "Ingot" ? 0 : 1).ThenBy(s => s.Name).ToArray();
        hover = -1; tooltip.SetToolTip(this, "");
        UpdateLayout();
    }

    private void UpdateLayout()
    {
        // Scroll height matches the painted content, including the gap between the groups.
        AutoScrollMinSize = new Size(0, items.Length == 0 ? 0 : Split ? (GroupRows(IngotCount) + GroupRows(items.Length - IngotCount)) * RowHeight + Scale(16) : Rows * RowHeight);
        Invalidate();
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateLayout(); }

    private static string ItemText(ResourceAmount item) => item.Name + ": " + item.Amount.ToString("N0") + " кг";

    private Image? Icon(ResourceAmount item)
    {
        // Only letters, digits and underscores are allowed, so the built file name cannot contain
        // path characters.
        string id = item.Id.Contains('/') ? item.Id[(item.Id.LastIndexOf('/') + 1)..] : item.Id;
        if (id.Length == 0 || id.Any(c => !char.IsLetterOrDigit(c) && c != '_')) return null;
        string name = item.Kind + "_" + id;
        if (icons.TryGetValue(name, out var cached)) return cached;
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "ColorfulIcons", name + ".png");
        Image? image = null;
        // Copying into a new Bitmap lets the loaded source, and its file, be released; any load
        // error caches null.
        try { if (File.Exists(path)) { using var source = Image.FromFile(path); image = new Bitmap(source); } }
        catch { }
        icons[name] = image;
        return image;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); int rowHeight = RowHeight;
        if (Split)
        {
            // The separator sits in the middle of the 16-pixel gap between the groups.
            int separatorY = GroupRows(IngotCount) * rowHeight + Scale(8) + AutoScrollPosition.Y;
            using var separator = new Pen(Color.FromArgb(70, 110, 135));
            e.Graphics.DrawLine(separator, Scale(4), separatorY, Math.Max(Scale(4), ClientSize.Width - Scale(4)), separatorY);
        }
        for (int index = 0; index < items.Length; index++)
        {
            Rectangle bounds = ItemBounds(index);
            int x = bounds.X, y = bounds.Y, width = bounds.Width;
            if (y + rowHeight < 0 || y > ClientSize.Height) continue;
            var row = new Rectangle(x + Scale(3), y + Scale(2), Math.Max(1, width - Scale(6)), rowHeight - Scale(4));
            // Stripe parity comes from the row's unscrolled position, so stripes stay with their
            // rows while scrolling.
            using var background = new SolidBrush(((y - AutoScrollPosition.Y) / rowHeight) % 2 == 0 ? Color.FromArgb(31, 45, 61) : BackColor);
            e.Graphics.FillRectangle(background, row);
            int inset = Scale(5);
            int iconSize = Scale(24);
            var icon = Icon(items[index]);
            if (icon is not null) e.Graphics.DrawImage(icon, new Rectangle(x + inset, y + (rowHeight - iconSize) / 2, iconSize, iconSize));
            else TextRenderer.DrawText(e.Graphics, items[index].Kind == "Ore" ? "◆" : "▰", Font, new Rectangle(x + inset, y, iconSize, rowHeight), Color.Silver, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            var text = new Rectangle(x + iconSize + inset * 2, y, Math.Max(1, width - iconSize - inset * 3), rowHeight);
            TextRenderer.DrawText(e.Graphics, DisplayText(items[index]), Font, text, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
    }
    protected override void Dispose(bool disposing)
    {
        // The tooltip and cached images belong to this panel and are released with it.
        if (disposing) { tooltip.Dispose(); foreach (var icon in icons.Values) icon?.Dispose(); }
        base.Dispose(disposing);
    }
}
