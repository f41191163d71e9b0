/*
 * Shows a vertical strip of clickable badges, one per missile, kept in step with each snapshot.
 * UpdateCandidates merges armed launch candidates with missiles in flight. It disposes badges
 * whose id has gone, creates badges for new ids, and pushes candidate, selection and flight data
 * into every badge. The id-keyed dictionary keeps badges alive across updates instead of
 * rebuilding them. MissileBadge only stores what it is given and paints a ground or air
 * silhouette, plus a progress bar while in flight.
 */
using System.Drawing.Drawing2D;

namespace TorpedoControl;

sealed class MissileRail : UserControl
{
    readonly FlowLayoutPanel list;
    readonly Label count;
    /// <summary>
    /// Each entry here is also a child of list; the two are always added and removed together.
    /// </summary>
    readonly Dictionary<long, MissileBadge> badges;
    /// <summary>
    /// Raised with the remote id of the clicked badge; with no subscriber the click does nothing.
    /// </summary>
    public event Action<long>? MissileChosen;

    public MissileRail()
    {
        list = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        count = new Label { Dock = DockStyle.Top, Height = 52, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter,
            Text = "Ракеты\nНет данных", Font = new Font("Segoe UI", 8f) };
        badges = new Dictionary<long, MissileBadge>();
        BackColor = Color.FromArgb(18, 30, 38);
        Controls.Add(list);
        // Docking is laid out from the last-added control backwards, so the top label claims its
        // strip before the fill panel takes what remains.
        Controls.Add(count);
    }

    public void UpdateCandidates(Snapshot snapshot, long selectedId)
    {
        // A snapshot counts as fresh only if its timestamp is within 3 seconds either way of now
        // and it names a world. A snapshot 5 s old therefore yields no candidates, which removes
        // every badge and shows zero counts.
        bool fresh = Math.Abs((DateTime.UtcNow - snapshot.Utc).TotalSeconds) < 3 && snapshot.World.Length > 0;
        // Flights are keyed by RemoteId, so the flight list must not repeat an id.
        var flights = fresh ? (snapshot.Flights ?? new List<FlightInfo>()).ToDictionary(f => f.RemoteId) : new Dictionary<long, FlightInfo>();
        // Candidates without warheads are dropped, and each flying missile adds a synthetic
        // candidate. DistinctBy keeps the first occurrence, so a real candidate with warheads wins
        // over its flight entry. Sorting by id sets the order in which new badges are appended.
        LaunchCandidate[] candidates = fresh
            ? snapshot.Candidates.Where(c => c.Warheads > 0)
                .Concat(flights.Values.Select(f => new LaunchCandidate { RemoteId = f.RemoteId, GridId = f.GridId, Name = f.Name, Reason = "В полёте" }))
                .DistinctBy(c => c.RemoteId).OrderBy(c => c.RemoteId).ToArray()
            : Array.Empty<LaunchCandidate>();
        var ids = candidates.Select(c => c.RemoteId).ToHashSet();
        // The stale keys are copied first because the dictionary is changed inside the loop.
        foreach (long stale in badges.Keys.Where(key => !ids.Contains(key)).ToArray())
        {
            var old = badges[stale];
            list.Controls.Remove(old);
            old.Dispose();
            badges.Remove(stale);
        }
        foreach (var candidate in candidates)
        {
            if (!badges.TryGetValue(candidate.RemoteId, out var badge))
            {
                badge = new MissileBadge();
                long id = candidate.RemoteId;
                // The handler captures this badge's id, so a click always reports the missile the
                // badge was created for.
                badge.Click += (_, _) => MissileChosen?.Invoke(id);
                badges.Add(id, badge);
                list.Controls.Add(badge);
            }
            // A candidate with no flight gets null, which the badge treats as not in flight.
            flights.TryGetValue(candidate.RemoteId, out var flight);
            badge.UpdateCandidate(candidate, candidate.RemoteId == selectedId, flight);
        }
        // The ready count leaves out missiles the snapshot lists as active, while the total
        // includes them. For example, two ready candidates, one of them active, give "1" ready out
        // of 2 found.
        count.Text = $"Готовых ракет: {candidates.Count(c => c.Ready && !snapshot.ActiveRemoteIds.Contains(c.RemoteId))}\nВсего найдено: {candidates.Length}";
    }
}

sealed class MissileBadge : Control
{
    LaunchCandidate? candidate;
    bool selected;
    bool active;
    FlightInfo? flight;
    readonly ToolTip tips = new();

    public MissileBadge()
    {
        Size = new Size(70, 82);
        Margin = new Padding(3, 4, 3, 4);
        DoubleBuffered = true;
        Cursor = Cursors.Hand;
    }

    public void UpdateCandidate(LaunchCandidate value, bool chosen, FlightInfo? inFlight)
    {
        candidate = value;
        selected = chosen;
        flight = inFlight;
        // Active depends only on a flight being present. It drives the turquoise border, the
        // tooltip text and the progress bar.
        active = inFlight != null;
        // Math.Floor keeps a nearly finished flight from showing early: a Progress of 0.999
        // displays 99%, and 0.75 displays 75%.
        tips.SetToolTip(this, value.Name + "\n" +
            (active ? $"В полёте · {flight!.Distance:N0} м до цели · {Math.Floor(flight.Progress * 100):0}%" : value.Reason) +
            "\nЩелчок — выбрать ракету");
        // Invalidate schedules a repaint so OnPaint picks up the new state.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Nothing is drawn until UpdateCandidate has been called once.
        if (candidate == null) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Fill priority is selected, then ready, then not ready. For the border, active outranks
        // selected and also thickens the line.
        using var fill = new SolidBrush(selected ? Color.LimeGreen : candidate.Ready ? Color.LightGray : Color.DimGray);
        using var border = new Pen(active ? Color.Turquoise : selected ? Color.LimeGreen : Color.FromArgb(45, 65, 75), active || selected ? 2 : 1);
        g.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
        // The shapes use a fixed design space that translate and scale fit into the 70×82 badge.
        // For example, design point (112, 94) lands near (57.9, 52.9), above the progress bar row.
        g.TranslateTransform(3f, 4f);
        g.ScaleTransform(0.49f, 0.52f);
        // Only the exact string "ground" picks the vehicle shape; any other CarrierKind, including
        // null, gets the air shape.
        if (candidate.CarrierKind == "ground")
        {
            g.FillRectangle(fill, 12, 65, 102, 10);
            g.FillRectangle(fill, 82, 43, 30, 22);
            g.FillPolygon(fill, new[] { new Point(82, 43), new Point(88, 32), new Point(105, 32), new Point(112, 43) });
            g.FillRectangle(fill, 20, 19, 13, 45);
            g.FillEllipse(fill, 20, 10, 13, 20);
            g.FillPolygon(fill, new[] { new Point(20, 47), new Point(11, 63), new Point(20, 60) });
            for (int wheel = 0; wheel < 7; wheel++) g.FillEllipse(fill, 16 + wheel * 13, 77, 11, 11);
            // Strokes in the background colour are painted over the filled shape to cut gaps and
            // details into it.
            using var cut = new SolidBrush(BackColor);
            for (int y = 27; y < 58; y += 8) g.FillRectangle(cut, 20, y, 13, 2);
            g.FillRectangle(cut, 88, 39, 13, 8);
        }
        else
        {
            g.FillRectangle(fill, 52, 21, 15, 57);
            g.FillEllipse(fill, 52, 9, 15, 24);
            g.FillPolygon(fill, new[] { new Point(52, 28), new Point(42, 47), new Point(52, 44) });
            g.FillPolygon(fill, new[] { new Point(67, 28), new Point(77, 47), new Point(67, 44) });
            g.FillPolygon(fill, new[] { new Point(52, 55), new Point(32, 89), new Point(49, 89), new Point(52, 76) });
            g.FillPolygon(fill, new[] { new Point(67, 55), new Point(87, 89), new Point(70, 89), new Point(67, 76) });
            g.FillRectangle(fill, 56, 77, 7, 17);
            using var cut = new SolidBrush(BackColor);
            g.FillRectangle(cut, 52, 35, 15, 2);
            g.FillRectangle(cut, 52, 40, 15, 2);
        }
        // The transform is reset so the bar and text are placed in real pixels rather than the
        // scaled space.
        g.ResetTransform();
        if (!active) return;
        var bar = new Rectangle(5, Height - 20, Width - 10, 14);
        using var track = new SolidBrush(Color.FromArgb(30, 48, 56));
        using var done = new SolidBrush(Color.FromArgb(20, 140, 140));
        g.FillRectangle(track, bar);
        // Fill width scales with Progress: at 0.75 on the 60-pixel bar, 45 pixels are filled.
        g.FillRectangle(done, bar.X, bar.Y, (float)(bar.Width * flight!.Progress), bar.Height);
        using var font = new Font("Segoe UI", 7f);
        TextRenderer.DrawText(g, $"{Math.Floor(flight.Progress * 100):0}%", font, bar, Color.White,
            TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is a component, not a child control, so it is disposed here explicitly.
        if (disposing) tips.Dispose();
        base.Dispose(disposing);
    }
}
