/*
 * Edits one factory profile and seeds per-user preference files from it. The profile is a JSON
 * file whose top-level properties are section keys, each holding one settings object. The
 * constructor loads every section into the shared values dictionary. The list box shows one
 * section at a time in a PropertyGrid through ScalarSettings, and the reset and save buttons
 * replace or persist entries of that same dictionary. Save checks ranges before writing, then
 * writes a timestamped backup and swaps in a temp file. InitializePreferences creates only absent
 * per-user files, and Verify runs these paths end to end in a given folder.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;

namespace TorpedoControl;

internal sealed class FactorySettingsEditor : Form
{
    /// <summary>
    /// Each key is both the property name inside the profile and the per-user file name (key plus
    /// .json); a new array is built on every access.
    /// </summary>
    private static Section[] Sections => [
        new("radar-automation","Автовыбор, интервал и дальность пуска",typeof(RadarAutomationPreferences)),
        new("radar-view","Радиус радара",typeof(RadarViewSettings)),
        new("radar-window","Размер и положение радара",typeof(RadarWindowSettings)),
        new("radar-alert","Сирена и голос",typeof(RadarAlertPreferences)),
        new("radar-enemy-filters","Фильтры противников",typeof(EnemyContactFilters)),
        new("salvo-preferences","Общий пуск",typeof(SalvoPreferences)),
        new("aim-mode","Цель наведения",typeof(AimPreferences)),
        new("flight-mode","Полёт торпед",typeof(FlightPreferences)),
        new("launch-departure","Отлёт торпед",typeof(DeparturePreferences)),
        new("camera-window","Камера ракеты",typeof(CameraWindowSettings)),
        new("quick-launch","Клавиша пуска",typeof(QuickLaunchBinding)),
        new("flight-backend","Исполнитель управления",typeof(LorriTor.FlightBackendPreferences)),
        new("orescope-settings","Боевое построение и системы корабля",typeof(LorriTor.Settings))];

    private readonly string file;
    /// <summary>
    /// Holds the live settings object for each section key; grid edits, reset and save all act on
    /// these same instances.
    /// </summary>
    private readonly Dictionary<string, object> values = [];
    private readonly PropertyGrid grid = new() { Dock = DockStyle.Fill, ToolbarVisible = false };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 55 };

    public FactorySettingsEditor() : this(Path.Combine(AppContext.BaseDirectory, FactoryDefaults.FileName)) { }
    private FactorySettingsEditor(string file)
    {
        this.file = file;
        Text = "VELLANIA — заводские настройки для новых пользователей";
        ClientSize = new(900, 620);
        MinimumSize = new(700, 450);
        var sections = new ListBox { Dock = DockStyle.Left, Width = 290 };
        var note = new Label { Dock = DockStyle.Top, Height = 62, Padding = new(8), Text="Профиль применяется при первом запуске, если личные настройки отсутствуют. Сохранённые настройки пользователей не заменяются. После изменения профиля нужно обновить пакет в каталоге лаунчера." };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 45 };
        var save = new Button { Text="Сохранить профиль", AutoSize=true };
        var reset = new Button { Text="Сбросить раздел", AutoSize=true };
        buttons.Controls.AddRange([save,reset]);
        Controls.Add(grid);Controls.Add(sections);Controls.Add(status);Controls.Add(buttons);Controls.Add(note);
        foreach (var section in Sections)
        {
            // Any failure reading a section, such as a missing file, a missing key or bad JSON,
            // falls back to a fresh default instance, so the editor still opens.
            object value; try { value = Read(section, file); } catch { value = Activator.CreateInstance(section.Type)!; }
            values[section.Key] = value; sections.Items.Add(section);
        }
        sections.SelectedIndexChanged += (_,_) => { if(sections.SelectedItem is Section section) grid.SelectedObject = new ScalarSettings(values[section.Key]); };
        // Reset replaces the section with a new default instance and rebinds the grid; nothing is
        // written until Save is pressed.
        reset.Click += (_,_) => { if(sections.SelectedItem is not Section section) return; values[section.Key]=Activator.CreateInstance(section.Type)!; grid.SelectedObject=new ScalarSettings(values[section.Key]); };
        save.Click += (_,_) => {
            try {
                // The profile beside the executable is written first; the copy under
                // ../Source/Viewer is written only when that directory exists, and a failure there
                // is reported even though the first write already happened.
                Save(file, values);
                var tracked=Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"..","Source","Viewer",FactoryDefaults.FileName));
                if(Directory.Exists(Path.GetDirectoryName(tracked))) Save(tracked,values);
                status.Text="Профиль сохранён. Для распространения изменений обновите пакет VELLANIA в каталоге лаунчера.";
            }
            catch(Exception ex){status.Text="Не сохранено: "+ex.Message;}
        };
        sections.SelectedIndex=0; status.Text=file;
    }

    internal static void InitializePreferences(string? folder = null, string? profile = null)
    {
        // Only sections accepted by FactoryDefaults.IsPreference are copied, each to its own file
        // in the folder, which defaults to Files.DefaultFolder.
        foreach (var section in Sections.Where(s=>FactoryDefaults.IsPreference(s.Key)))
        {
            var path = Path.Combine(folder ?? Files.DefaultFolder, section.Key + ".json");
            // An existing personal file is skipped, so a user's saved settings survive profile
            // changes.
            if (File.Exists(path)) continue;
            // A section the profile lacks (KeyNotFoundException), bad JSON or an I/O error skips
            // only that section; the loop goes on to the next one.
            try
            {
                var value = Read(section, profile ?? Path.Combine(AppContext.BaseDirectory, FactoryDefaults.FileName));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // CreateNew throws IOException if the file appeared after the Exists check, and
                // the catch then treats it as already present.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                JsonSerializer.Serialize(stream, value, FactoryDefaults.Options);
            }
            catch (IOException) { }
            catch (JsonException) { }
            catch (KeyNotFoundException) { }
        }
    }

    /// <summary>
    /// Parses the whole file but deserializes only the section's property; GetProperty throws
    /// KeyNotFoundException when the key is absent, and a JSON null yields a default instance.
    /// </summary>
    private static object Read(Section section, string path)
    { using var document = JsonDocument.Parse(File.ReadAllText(path)); return JsonSerializer.Deserialize(document.RootElement.GetProperty(section.Key),section.Type,FactoryDefaults.Options) ?? Activator.CreateInstance(section.Type)!; }

    private static void Save(string path, Dictionary<string,object> values)
    {
        // All checks run before any file is touched, so a rejected value leaves the profile
        // unchanged; for example, IntervalSeconds 0.4 or TargetPriority 2 throws ArgumentException
        // here.
        if(values["radar-automation"] is RadarAutomationPreferences a && (a.IntervalSeconds<0.5m||a.IntervalSeconds>3600||a.LaunchDistance<10m||a.LaunchDistance>10000000m||a.TargetPriority is<0 or>1)) throw new ArgumentException("Проверьте интервал, дистанцию и приоритет цели (0 или 1)");
        if(values["radar-view"] is RadarViewSettings v && (v.Radius<100m||v.Radius>10000000m)) throw new ArgumentException("Радиус радара: 100–10000000 м");
        if(values["radar-alert"] is RadarAlertPreferences a2 && a2.DuckPercent is<0 or>100) throw new ArgumentException("Приглушение: 0–100 %");
        if(values["camera-window"] is CameraWindowSettings c && (c.Width<200||c.Height<120||c.Fps is<1 or>240)) throw new ArgumentException("Камера: минимум 200×120, частота 1–240");
        if(values["radar-window"] is RadarWindowSettings rw && (rw.Width<480||rw.Height<320)) throw new ArgumentException("Радар: минимум 480×320");
        if(values["launch-departure"] is DeparturePreferences d && !Enum.IsDefined(d.Direction)) throw new ArgumentException("Некорректная сторона отлёта");
        // Besides an invalid binding, the Insert and NumPad2 keys are refused as the launch key.
        if(values["quick-launch"] is QuickLaunchBinding q && (!q.Valid || q.Key is (int)Keys.Insert or (int)Keys.NumPad2)) throw new ArgumentException("Недопустимая клавиша пуска");
        // Validate runs on the live object, and Enabled is forced to false before serializing, so
        // a profile saved here has this section disabled.
        if(values["orescope-settings"] is LorriTor.Settings r) { r.Validate(); r.Enabled=false; }
        var text = JsonSerializer.Serialize(values, FactoryDefaults.Options);
        using var document = JsonDocument.Parse(text);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // An existing profile is first copied to a backup whose suffix is the UTC time to the
        // millisecond in the pattern yyyyMMdd-HHmmssfff.
        if(File.Exists(path)) File.Copy(path, path + "." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + ".bak");
        // The target is replaced by moving the fully written .tmp file over it with overwrite.
        var temp = path + ".tmp"; File.WriteAllText(temp, text); File.Move(temp, path, true);
    }

    /// <summary>
    /// Self-test: saves a profile and reads it back, seeds folder/fresh-user and checks that an
    /// existing personal file is kept, confirms that a grid field edit reaches the settings object,
    /// checks that an invalid radius is rejected without changing the file, then renders the editor
    /// to factory-editor.png and writes validation.txt.
    /// </summary>
    internal static void Verify(string folder)
    {
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder,FactoryDefaults.FileName);
        var values = Sections.ToDictionary(s=>s.Key,s=>Activator.CreateInstance(s.Type)!);
        ((DeparturePreferences)values["launch-departure"]).CenterOnCarrier=true;
        ((RadarViewSettings)values["radar-view"]).Radius=7500m;
        Save(file,values);
        if(FactoryDefaults.Read<RadarViewSettings>("radar-view",file).Radius!=7500m || !FactoryDefaults.Read<DeparturePreferences>("launch-departure",file).CenterOnCarrier) throw new Exception("Factory roundtrip failed");
        var user=Path.Combine(folder,"fresh-user");
        InitializePreferences(user,file);
        if(JsonSerializer.Deserialize<RadarViewSettings>(File.ReadAllText(Path.Combine(user,"radar-view.json")))!.Radius!=7500m) throw new Exception("Fresh user did not receive factory defaults");
        File.WriteAllText(Path.Combine(user,"radar-view.json"),"{\"Radius\":9999}");
        InitializePreferences(user,file);
        if(!File.ReadAllText(Path.Combine(user,"radar-view.json")).Contains("9999")) throw new Exception("Factory replaced personal preference");
        var scalar=new ScalarSettings(values["orescope-settings"]);
        // Setting FleetGap through the descriptor mimics a grid edit; the next check confirms the
        // change lands on the object held in values.
        var property=scalar.GetProperties().Find("FleetGap",false)!; property.SetValue(scalar.GetPropertyOwner(property),125d);
        if(((LorriTor.Settings)values["orescope-settings"]).FleetGap!=125d) throw new Exception("Editor field binding failed");
        var before=File.ReadAllText(file);
        ((RadarViewSettings)values["radar-view"]).Radius=-1;
        try { Save(file,values); throw new Exception("Invalid settings accepted"); } catch(ArgumentException){}
        if(File.ReadAllText(file)!=before) throw new Exception("Validation changed factory file");
        using var form = new FactorySettingsEditor(file) { Opacity=0, ShowInTaskbar=false };
        // DoEvents lets the form, hidden by Opacity 0, lay out before it is drawn into the bitmap.
        form.Show(); Application.DoEvents();
        using var image=new System.Drawing.Bitmap(form.Width,form.Height);
        form.DrawToBitmap(image,new(System.Drawing.Point.Empty,form.Size));
        image.Save(Path.Combine(folder,"factory-editor.png"));
        File.WriteAllText(Path.Combine(folder,"validation.txt"),"PASS: factory roundtrip, invalid edit preserves profile, first launch receives defaults, personal settings preserved, field binding, standalone editor renders; no user settings written.");
    }
    /// <summary>
    /// ToString returns Label, so the list box shows the caption rather than the record text.
    /// </summary>
    private sealed record Section(string Key,string Label,Type Type){public override string ToString()=>Label;}

    /// <summary>
    /// Shows writable properties plus public fields that are primitive, enum or string; for
    /// LorriTor.Settings only the listed fields are offered.
    /// </summary>
    private sealed class ScalarSettings : CustomTypeDescriptor
    {
        private readonly object value;
        public ScalarSettings(object value) => this.value=value;
        public override PropertyDescriptorCollection GetProperties() => GetProperties(null);
        public override PropertyDescriptorCollection GetProperties(Attribute[]? attributes)
        {
            var properties=TypeDescriptor.GetProperties(value).Cast<PropertyDescriptor>().Where(p=>!p.IsReadOnly).ToList();
            // decimal is not a primitive type, so decimal fields never pass this filter.
            foreach(var field in value.GetType().GetFields().Where(f=>f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType==typeof(string)))
            {
                if(value is LorriTor.Settings && field.Name is not ("MinimumBatteryPercent" or "MinimumHydrogenPercent" or "FleetPattern" or "FleetGap" or "RadiusMeters" or "BudgetMilliseconds" or "ShipsEnabled" or "RefillTurrets" or "HighlightBlocks" or "HighlightOwn" or "HighlightEnemies" or "HighlightNeutral" or "AreaWelding" or "AutoAreaWelding")) continue;
                properties.Add(new FieldSetting(field));
            }
            return new PropertyDescriptorCollection(properties.ToArray());
        }
        /// <summary>
        /// Returning the wrapped object makes the grid and FieldSetting read and write the real
        /// settings instance rather than this wrapper.
        /// </summary>
        public override object GetPropertyOwner(PropertyDescriptor? pd) => value;
    }
    /// <summary>
    /// Exposes one public field as a grid property, reading and writing it by reflection on the
    /// component passed in.
    /// </summary>
    private sealed class FieldSetting(FieldInfo field) : PropertyDescriptor(field.Name,[])
    {
        public override Type ComponentType => @field.DeclaringType!; public override Type PropertyType => @field.FieldType; public override bool IsReadOnly=>false;
        public override object? GetValue(object? component)=>field.GetValue(component);
        public override void SetValue(object? component,object? value)=>field.SetValue(component,value);
        /// <summary>
        /// Reset is unavailable, and ShouldSerializeValue returns true, so the grid treats every
        /// field value as non-default.
        /// </summary>
        public override bool CanResetValue(object component)=>false; public override void ResetValue(object component){} public override bool ShouldSerializeValue(object component)=>true;
    }
}
