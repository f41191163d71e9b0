/*
 * Stores named GPS strings per world in a file and lets the user pick, save, update or delete them
 * through a small panel. SavedLandingView reads the whole LandingPlaces list from path once, when
 * it is built, and keeps it in data. Each save or delete writes a complete new list to the file
 * and only then replaces data and refills the combo box. Picking an entry copies its name and GPS
 * into the name box and into the caller's gps text box, which the view shares rather than owns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LorriTor;

/// <summary>
/// One saved entry, and ToString is what the combo box shows: Name "A" with World "W1" displays as
/// "A — W1", while an empty World shows the name alone.
/// </summary>
public sealed class LandingPlace
{
    public string Name = "", Gps = "", World = "";
    public override string ToString() => Name + (string.IsNullOrEmpty(World) ? "" : " — " + World);
}

/// <summary>
/// Root object that Files.Read and Files.Write handle whole; Save keeps one entry per name (case
/// ignored) and world pair.
/// </summary>
public sealed class LandingPlaces { public List<LandingPlace> Places = new(); }

sealed class SavedLandingView : FlowLayoutPanel
{
    private readonly ComboBox saved = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 650 };
    private readonly TextBox name = new() { Width = 260, PlaceholderText = "Название места посадки" };
    /// <summary>
    /// gps is read by Save and overwritten whenever an entry is selected; world is called at each
    /// save, and a null result is stored as empty.
    /// </summary>
    private readonly TextBox gps; private readonly Func<string> world; private readonly string path;
    private readonly Label feedback = new() { AutoSize = true, MaximumSize = new Size(800, 0) };
    /// <summary>
    /// loadFailed stays true once the first read throws, and it blocks Save and Delete so they
    /// cannot overwrite the unreadable file with a list built from the empty default data.
    /// </summary>
    private LandingPlaces data = new(); private bool loadFailed; private readonly bool coordinates;

    internal SavedLandingView(TextBox gps, Func<string> world, string path, bool coordinates = false)
    {
        this.gps = gps; this.world = world; this.path = path; this.coordinates = coordinates;
        AutoSize = true; FlowDirection = FlowDirection.TopDown; WrapContents = false;
        name.PlaceholderText = coordinates ? "Название точки" : "Название места посадки";
        Controls.Add(new Label { Text = coordinates ? "Сохранённые точки полёта" : "Сохранённые места посадки", AutoSize = true });
        Controls.Add(saved);
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.Add(name);
        var save = new Button { Text = "Сохранить / обновить", AutoSize = true };
        var remove = new Button { Text = "Удалить", AutoSize = true };
        row.Controls.Add(save); row.Controls.Add(remove); Controls.Add(row); Controls.Add(feedback);
        saved.SelectedIndexChanged += (_, _) => { if (saved.SelectedItem is LandingPlace p) { name.Text = p.Name; gps.Text = p.Gps; } };
        save.Click += (_, _) => Save(); remove.Click += (_, _) => Delete();
        // A missing file is not an error and leaves data as the empty list; any read exception
        // disables both buttons and shows its message.
        try
        {
            if (File.Exists(path)) data = Files.Read<LandingPlaces>(path);
            RefreshList();
        }
        catch (Exception ex) { loadFailed = true; save.Enabled = remove.Enabled = false; feedback.Text = "Не удалось прочитать сохранённые точки: " + ex.Message; }
    }

    /// <summary>
    /// select must be one of the objects in data, because the combo box finds it by the same
    /// instances it was given.
    /// </summary>
    private void RefreshList(LandingPlace? select = null)
    {
        saved.Items.Clear();
        foreach (var place in data.Places.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.World)) saved.Items.Add(place);
        if (select is not null) saved.SelectedItem = select;
    }

    /// <summary>
    /// Caps the panel at width and keeps an 8-pixel margin for the combo box, button row and
    /// feedback; the row wraps so the buttons drop below the name box.
    /// </summary>
    internal void FitWidth(int width)
    {
        MaximumSize = new Size(width, 0);
        saved.Width = Math.Min(650, width - 8);
        foreach (var row in Controls.OfType<FlowLayoutPanel>()) { row.WrapContents = true; row.MaximumSize = new Size(width - 8, 0); }
        feedback.MaximumSize = new Size(width - 8, 0);
    }

    private void Save()
    {
        if (loadFailed) return;
        // The parsed values are discarded; only the trimmed raw text is stored.
        bool valid = coordinates ? NavigationRules.TryCoordinates(gps.Text, out _, out _, out _) : NavigationRules.TryGps(gps.Text, out _, out _, out _);
        if (!valid) { feedback.Text = coordinates ? "Введите GPS или координаты X; Y; Z." : "Вставьте корректную GPS-строку в поле посадки."; return; }
        string title = name.Text.Trim();
        // With no name typed, the title is the GPS name field: "GPS:Base:1:2:3:" gives "Base".
        if (title == "" && gps.Text.Trim().StartsWith("GPS:", StringComparison.OrdinalIgnoreCase)) title = gps.Text.Trim().Split(':')[1].Trim();
        if (title == "") { feedback.Text = "Укажите название точки."; return; }
        string currentWorld = world() ?? "";
        var place = new LandingPlace { Name = title, Gps = gps.Text.Trim(), World = currentWorld };
        // An update is a replacement: an entry with the same name, case ignored, in the same world
        // is dropped and the new one appended, so one world never holds two "Base" entries.
        var next = new LandingPlaces { Places = data.Places.Where(p => !p.Name.Equals(title, StringComparison.OrdinalIgnoreCase) || p.World != currentWorld).ToList() };
        next.Places.Add(place);
        // data and the list change only after the write succeeds, so after a failure the view
        // still matches the file.
        try { Files.Write(path, next); data = next; RefreshList(place); feedback.Text = "Точка сохранена. Выбор в списке подставляет GPS; запуск — отдельной кнопкой."; }
        catch (Exception ex) { feedback.Text = "Не удалось сохранить точку: " + ex.Message; }
    }

    private void Delete()
    {
        if (saved.SelectedItem is not LandingPlace p || loadFailed) return;
        // Removal is by reference, which works because the combo box holds the same objects as
        // data.Places.
        var next = new LandingPlaces { Places = data.Places.Where(item => item != p).ToList() };
        try { Files.Write(path, next); data = next; RefreshList(); name.Clear(); feedback.Text = "Сохранённая точка удалена."; }
        catch (Exception ex) { feedback.Text = "Не удалось удалить точку: " + ex.Message; }
    }

    /// <summary>
    /// Self-test that drives the real controls against the file at path and throws at the first
    /// failed check; Single requires the file to start with no other entries.
    /// </summary>
    internal void VerifyPersistence()
    {
        name.Text = "База"; gps.Text = "GPS:База:1:2:3:"; Save();
        if (Files.Read<LandingPlaces>(path).Places.Single().Gps != gps.Text) throw new Exception("Landing place not persisted");
        gps.Text = "GPS:База:4:5:6:"; Save();
        if (Files.Read<LandingPlaces>(path).Places.Count != 1) throw new Exception("Landing place update duplicated");
        // A second view reads the file afresh, so its selection proves the update reached disk.
        using var clean = new SavedLandingView(gps, world, path, coordinates);
        gps.Clear(); clean.saved.SelectedIndex = 0;
        if (gps.Text != "GPS:База:4:5:6:") throw new Exception("Saved GPS selection after reload failed");
        clean.Delete();
        if (Files.Read<LandingPlaces>(path).Places.Count != 0) throw new Exception("Landing place deletion not persisted");
        gps.Text = "GPS:База:NaN:5:6:"; clean.Save();
        if (Files.Read<LandingPlaces>(path).Places.Count != 0) throw new Exception("Invalid GPS saved");
        if (coordinates)
        {
            clean.name.Text = "Дальний аванпост"; gps.Text = "1000; -200; 350"; clean.Save();
            using var reload = new SavedLandingView(gps, world, path, true);
            gps.Clear(); reload.saved.SelectedIndex = 0;
            if (!NavigationRules.TryCoordinates(gps.Text, out double restoredX, out double restoredY, out double restoredZ) || restoredX != 1000 || restoredY != -200 || restoredZ != 350) throw new Exception("Saved manual coordinates not restored");
        }
    }
}
