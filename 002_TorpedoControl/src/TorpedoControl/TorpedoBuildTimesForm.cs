/*
 * Lists learned torpedo build times, either from a given catalog or read from the stored file. A
 * read error goes to the status line, and the earlier rows stay. Each fill rebuilds the rows
 * sorted by name and counts how many have been measured.
 */
using System.IO;
using System.Text.Json;

namespace TorpedoControl;

/// <summary>
/// Shows the torpedo build times the plug-in learned (torpedo-build-times.json); the plug-in owns
/// the file, so this window only reads it.
/// </summary>
public sealed class TorpedoBuildTimesForm : Form
{
    readonly ListView list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    readonly Label status = new() { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(6) };

    /// <summary>
    /// The public form always reads the file.
    /// </summary>
    public TorpedoBuildTimesForm() : this(null) { }

    /// <summary>A given catalog is shown as it is; without one the file is read, and "Обновить" reads it again.</summary>
    TorpedoBuildTimesForm(TorpedoBuildCatalog? catalog)
    {
        Text = "Время постройки торпед"; ClientSize = new Size(620, 420); MinimumSize = new Size(420, 260);
        StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; ShowInTaskbar = false; Font = new Font("Segoe UI", 10F);
        list.Columns.Add("Торпеда", 300); list.Columns.Add("Время постройки", 140); list.Columns.Add("Измерено", 150);
        var refresh = new Button { Text = "Обновить", AutoSize = true, Dock = DockStyle.Bottom };
        Controls.Add(list); Controls.Add(status); Controls.Add(refresh);
        // Refresh works only for a form that reads the file, since a given catalog has no source
        // to reread.
        refresh.Enabled = catalog is null;
        refresh.Click += (_, _) => Fill(ReadCatalog());
        Fill(catalog ?? ReadCatalog());
    }

    TorpedoBuildCatalog? ReadCatalog()
    {
        // A missing, locked or malformed file gives null instead of an exception, with the reason
        // in the status line.
        try { return Files.Read<TorpedoBuildCatalog>("torpedo-build-times"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { status.Text = "Файл времени постройки не прочитан: " + ex.Message; return null; }
    }

    void Fill(TorpedoBuildCatalog? catalog)
    {
        // A null catalog leaves the rows and the status as they were, so the read error stays
        // visible.
        if (catalog is null) return;
        list.BeginUpdate(); list.Items.Clear();
        // Names sort ignoring case in the current culture. Zero or negative seconds count as not
        // measured, with a dash for the time.
        foreach (var profile in catalog.Torpedoes.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
            list.Items.Add(new ListViewItem([profile.Name,
                profile.Seconds > 0 ? $"{profile.Seconds:N1} с" : "не измерено",
                profile.Seconds > 0 ? profile.LearnedUtc.ToLocalTime().ToString("g") : "—"]));
        list.EndUpdate();
        int learned = catalog.Torpedoes.Count(p => p.Seconds > 0);
        status.Text = $"Торпед: {catalog.Torpedoes.Count} · измерено: {learned}. Время запоминается по первому полному циклу постройки в игре.";
    }

    /// <summary>Renders the window with a fixed sample catalog to the given PNG; reads no files.</summary>
    internal static void Preview(string path)
    {
        // Two timed entries and one only remembered. The check expects the heavy torpedo third
        // after the sort, and not measured.
        var catalog = new TorpedoBuildCatalog();
        catalog.Learn("Наземная ракета", 42.5, new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc));
        catalog.Learn("Авиационная ракета", 95, new DateTime(2024, 5, 1, 12, 5, 0, DateTimeKind.Utc));
        catalog.Remember("Тяжёлая торпеда");
        using var form = new TorpedoBuildTimesForm(catalog) { Opacity = 0 };
        form.Show(); Application.DoEvents();
        if (form.list.Items.Count != 3 || form.list.Items[2].SubItems[1].Text != "не измерено")
            throw new Exception("Build times are not listed");
        using var image = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(image, new Rectangle(Point.Empty, form.Size));
        image.Save(Path.GetFullPath(path), System.Drawing.Imaging.ImageFormat.Png);
    }
}
