using System.Drawing.Drawing2D;
using System.IO;
using System.Text.Json;

namespace TorpedoControl;

/// <summary>
/// Detached radar HUD: the map of RadarControls, the missile rail and a launch button. The map's
/// background is the transparency key, so the game shows through around the contacts.
/// </summary>
public sealed class RadarForm : Form
{
    readonly RadarControls radar;
    readonly MissileRail rail = new() { Dock = DockStyle.Fill };
    readonly Button launch = new() { Text = "ПУСК", Dock = DockStyle.Bottom, Height = 46, Enabled = false, FlatStyle = FlatStyle.Flat,
        BackColor = Color.Firebrick, ForeColor = Color.White, Font = new Font("Segoe UI", 12F, FontStyle.Bold) };
    readonly RadarTopmostKeeper? keeper;
    readonly Action<bool>? pinChanged;
    public event Action? LaunchRequested;
    public event Action<long>? MissileChosen;

    /// <summary>
    /// keepTopmost marks the interactive window: only it stays on top and keeps its size and place
    /// in RadarWindowSettings. Previews and checks open at the default size and save nothing.
    /// </summary>
    public RadarForm(RadarControls controls, bool keepTopmost)
    {
        radar = controls;
        Text = "VELLANIA · Радар";
        FormBorderStyle = FormBorderStyle.SizableToolWindow; StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(480, 320); BackColor = TransparencyKey = RadarCanvas.HudKey;
        var settings = new RadarWindowSettings();
        if (keepTopmost)
            try { settings = Files.Read<RadarWindowSettings>("radar-window"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        Size = new Size(Math.Max(480, settings.Width), Math.Max(320, settings.Height));
        // A saved place is used only while some screen still shows part of the window.
        if (settings is { X: int x, Y: int y } && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(new Rectangle(x, y, Width, Height))))
        { StartPosition = FormStartPosition.Manual; Location = new Point(x, y); }
        var side = new Panel { Dock = DockStyle.Right, Width = 112, BackColor = Color.FromArgb(18, 30, 38) };
        side.Controls.Add(rail); side.Controls.Add(launch);
        Controls.Add(controls.Canvas); Controls.Add(side);
        launch.Click += (_, _) => LaunchRequested?.Invoke();
        rail.MissileChosen += id => MissileChosen?.Invoke(id);
        if (!keepTopmost) return;
        keeper = new RadarTopmostKeeper(this, () => radar.Pinned);
        controls.PinChanged += pinChanged = _ => keeper.Apply();
        LocationChanged += (_, _) => SaveWindow(); SizeChanged += (_, _) => SaveWindow();
    }

    public void SetLaunchEnabled(bool enabled) => launch.Enabled = enabled;

    public void UpdateMissiles(Snapshot snapshot, long selectedRemoteId) => rail.UpdateCandidates(snapshot, selectedRemoteId);

    void SaveWindow()
    {
        // Only a visible window in its normal state has a size and place worth keeping.
        if (!Visible || WindowState != FormWindowState.Normal) return;
        try { Files.Write("radar-window", new RadarWindowSettings { Width = Width, Height = Height, X = Left, Y = Top }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The map belongs to RadarControls, which outlives this window and may open another.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Controls.Remove(radar.Canvas);
            if (pinChanged is not null) radar.PinChanged -= pinChanged;
            keeper?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Self-check: the map background is the window's transparency key, and every contact is drawn
    /// in its own colour, never in the key, so it stays visible over the game.
    /// </summary>
    internal static void VerifyTransparency(string path)
    {
        using var controls = new RadarControls();
        using var form = new RadarForm(controls, false) { ShowInTaskbar = false, Opacity = 0 };
        form.Show(); Application.DoEvents();
        var canvas = controls.Canvas;
        var shot = new Snapshot { Session = "transparency", World = "Transparency", HasRadarTelemetry = true, RightX = 1, ForwardY = 1,
            Grids = [new GridInfo { Id = 1, Name = "Враг", IsEnemy = true, Y = 2000, Distance = 2000 },
                new GridInfo { Id = 2, Name = "Свой", Ownership = "Свой", X = -2000, Distance = 2000 },
                new GridInfo { Id = 3, Name = "Без владельца", Ownership = "Без владельца", X = 2000, Distance = 2000 }] };
        canvas.SetData(shot, [.. shot.Grids], [], 5000, 1);
        using var image = new Bitmap(canvas.Width, canvas.Height);
        using (var graphics = Graphics.FromImage(image)) canvas.Draw(graphics);
        int key = form.TransparencyKey.ToArgb();
        if (canvas.BackColor.ToArgb() != key || image.GetPixel(1, 1).ToArgb() != key)
            throw new Exception("Radar background is not see-through");
        if (canvas.Marks.Count != shot.Grids.Count) throw new Exception("Radar contacts missing");
        foreach (var (id, at) in canvas.Marks)
        {
            var color = RadarCanvas.ContactColor(shot.Grids.Single(g => g.Id == id)).ToArgb();
            if (color == key || image.GetPixel((int)at.X, (int)at.Y).ToArgb() != color)
                throw new Exception("Radar contact is not drawn opaque: " + id);
        }
        File.WriteAllText(path, "PASS: radar background is the transparency key; enemy, own and neutral contacts drawn opaque in their colours.");
    }
}

/// <summary>
/// Top-down radar map around the player: right is X, forward is up, rings every quarter of the
/// radius. Contacts are drawn where RadarMath.Project puts them.
/// </summary>
public sealed class RadarCanvas : Control
{
    /// <summary>Background colour, keyed transparent by RadarForm; no contact colour equals it.</summary>
    internal static readonly Color HudKey = Color.FromArgb(2, 3, 4);
    Snapshot? snapshot;
    GridInfo[] grids = [];
    PlayerInfo[] players = [];
    double radius = 5000;
    long selected;
    readonly List<(long Id, PointF At)> marks = [];
    public event Action<long>? ContactClicked;
    public event Action<int>? ZoomRequested;
    /// <summary>Where each contact was drawn last.</summary>
    internal IReadOnlyList<(long Id, PointF At)> Marks => marks;
    /// <summary>Auto-intercept is on: the map says so in its lower left corner.</summary>
    internal bool AutoIntercept { get; set { field = value; Invalidate(); } }

    public RadarCanvas()
    {
        DoubleBuffered = true; ResizeRedraw = true;
        BackColor = HudKey; Font = new Font("Segoe UI", 8.5F);
        SetStyle(ControlStyles.Selectable, true);
    }

    /// <summary>Red for enemies, turquoise for own and allied grids, grey for the rest (the legend in RadarControls).</summary>
    public static Color ContactColor(GridInfo grid) => grid.IsEnemy ? Color.FromArgb(255, 70, 70)
        : grid.Ownership is "Свой" or "Союзный" ? Color.Turquoise : Color.Silver;

    public void SetData(Snapshot? value, GridInfo[] contacts, PlayerInfo[] observers, double range, long selectedId)
    {
        snapshot = value; grids = contacts; players = observers; radius = range; selected = selectedId;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Draw(e.Graphics);
    }

    internal void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        marks.Clear();
        var center = new PointF(Width / 2f, Height / 2f);
        float size = Math.Max(10, Math.Min(Width, Height) / 2f - 18);
        using var ring = new Pen(Color.FromArgb(45, 110, 95));
        using var label = new SolidBrush(Color.FromArgb(130, 180, 170));
        for (int i = 1; i <= 4; i++)
        {
            float r = size * i / 4;
            g.DrawEllipse(ring, center.X - r, center.Y - r, 2 * r, 2 * r);
            g.DrawString($"{radius * i / 4:N0} м", Font, label, center.X + 3, center.Y - r);
        }
        g.DrawLine(ring, center.X - size, center.Y, center.X + size, center.Y);
        g.DrawLine(ring, center.X, center.Y - size, center.X, center.Y + size);
        using (var self = new SolidBrush(Color.White))
            g.FillPolygon(self, [new PointF(center.X, center.Y - 7), new PointF(center.X - 5, center.Y + 5), new PointF(center.X + 5, center.Y + 5)]);
        if (AutoIntercept)
            using (var on = new SolidBrush(Color.LimeGreen)) g.DrawString("Автоперехват ракет: ВКЛ", Font, on, 8, Height - 22);
        if (snapshot is null || !snapshot.HasRadarTelemetry)
        {
            g.DrawString(snapshot is null ? "Нет свежих данных" : "Нет координат радара — доступен только список", Font, label, 8, 8);
            return;
        }
        double scale = size / radius;
        PointF At(double x, double y) => new(center.X + (float)(x * scale), center.Y - (float)(y * scale));
        foreach (var player in players)
        {
            var p = RadarMath.Project(snapshot, player);
            var at = At(p.X, p.Y);
            using var brush = new SolidBrush(player.IsEnemy ? Color.Orange : Color.LightSkyBlue);
            g.FillRectangle(brush, at.X - 3, at.Y - 3, 6, 6);
            g.DrawString(player.Name, Font, brush, at.X + 6, at.Y - 7);
        }
        foreach (var grid in grids)
        {
            var p = RadarMath.Project(snapshot, grid);
            var at = At(p.X, p.Y);
            using var brush = new SolidBrush(ContactColor(grid));
            g.FillEllipse(brush, at.X - 5, at.Y - 5, 10, 10);
            if (grid.Id == selected)
                using (var pen = new Pen(Color.Gold, 2)) g.DrawEllipse(pen, at.X - 10, at.Y - 10, 20, 20);
            g.DrawString($"{grid.Name} · {p.Vertical:+0;-0;0} м", Font, brush, at.X + 9, at.Y - 8);
            marks.Add((grid.Id, at));
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button != MouseButtons.Left) return;
        // The nearest contact within 14 px of the click; empty space selects nothing.
        static double Distance(PointF a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        var hit = marks.Where(m => Distance(m.At, e.Location) <= 14).OrderBy(m => Distance(m.At, e.Location)).ToArray();
        if (hit.Length > 0) ContactClicked?.Invoke(hit[0].Id);
    }

    /// <summary>Wheel up asks to zoom in (+1), wheel down to zoom out (-1).</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (e.Delta != 0) ZoomRequested?.Invoke(Math.Sign(e.Delta));
    }
}

/// <summary>
/// Keeps a pinned radar above other windows: the game can take the top of the z-order, so TopMost
/// is set again every second while the window is shown; unpinning clears it at once.
/// </summary>
internal sealed class RadarTopmostKeeper : IDisposable
{
    readonly Form form;
    readonly Func<bool> pinned;
    readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };

    public RadarTopmostKeeper(Form form, Func<bool> pinned)
    {
        this.form = form; this.pinned = pinned;
        timer.Tick += (_, _) => Apply();
        form.Shown += (_, _) => Apply();
        timer.Start(); Apply();
    }

    public void Apply()
    {
        if (form.IsDisposed) return;
        bool top = pinned();
        if (!top || form.Visible && form.WindowState != FormWindowState.Minimized) form.TopMost = top;
    }

    public void Dispose() => timer.Dispose();

    internal static void Verify(string path)
    {
        bool pin = true;
        using var form = new Form { ShowInTaskbar = false, Opacity = 0 };
        using var keeper = new RadarTopmostKeeper(form, () => pin);
        form.Show(); Application.DoEvents();
        if (!form.TopMost) throw new Exception("Pinned radar is not on top");
        form.TopMost = false; keeper.Apply();
        if (!form.TopMost) throw new Exception("Pinned radar did not return on top");
        pin = false; keeper.Apply();
        if (form.TopMost) throw new Exception("Unpinned radar stays on top");
        form.Hide(); pin = true; keeper.Apply();
        if (form.TopMost) throw new Exception("Hidden radar was raised");
        File.WriteAllText(path, "PASS: pinned radar on top when shown and again after losing it; unpinned at once; a hidden radar is left alone.");
    }
}
