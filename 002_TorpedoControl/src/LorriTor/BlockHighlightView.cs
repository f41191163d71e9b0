/*
 * Builds a settings panel for block highlighting, area welding, supply sources and turret refill,
 * and edits the Settings object handed to Configure. Every checkbox change copies all checkbox
 * states back into settings and then calls the persist callback. The type list, the supply-source
 * combo and the buttons write their own fields directly. The updating flag is raised while the
 * code itself fills controls, so event handlers do not save half-loaded state. Render supplies the
 * live data: it sets the known block types, the candidate supply ships and the status text. Verify
 * is a self-test that drives the view and throws on any failed expectation.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml.Serialization;

namespace LorriTor
{
    sealed class BlockHighlightView : UserControl
    {
        /// <summary>
        /// Each checkbox mirrors one boolean in Settings; Configure reads it in and Save writes it
        /// out.
        /// </summary>
        private readonly CheckBox enabled=new(){Text="Подсвечивать блоки",AutoSize=true},own=new(){Text="Свои / союзники",AutoSize=true},enemy=new(){Text="Вражеские",AutoSize=true},neutral=new(){Text="Нейтральные / без владельца",AutoSize=true},area=new(){Text="Сварка по области: свои/союзные блоки, предел дальности сервера",AutoSize=true},unfinished=new(){Text="Только недоваренные блоки",AutoSize=true},automatic=new(){Text="Автосварка без ЛКМ (экипирует сварщик)",AutoSize=true},projections=new(){Text="Строить блоки проекций",AutoSize=true},supply=new(){Text="Запоминать компоненты и брать с базы / корабля",AutoSize=true},refill=new(){Text="Пополнять турели: из рюкзака, свои/союзные, до 200 м (% над турелями)",AutoSize=true};
        private readonly Button selectAll=new(){Text="Отметить все",AutoSize=true},clearAll=new(){Text="Снять все",AutoSize=true},resetRequests=new(){Text="Сбросить запросы",AutoSize=true};
        /// <summary>
        /// Holds BlockSupplyShipInfo items, where Id 0 stands for the nearest own containers rather
        /// than a specific grid.
        /// </summary>
        private readonly ComboBox source=new(){Width=360,DropDownStyle=ComboBoxStyle.DropDownList};
        private readonly TextBox search=new(){Dock=DockStyle.Top,PlaceholderText="Фильтр типов блоков"};
        private readonly CheckedListBox list=new(){Dock=DockStyle.Fill,CheckOnClick=true,BackColor=Color.FromArgb(25,35,49),ForeColor=Color.Gainsboro};
        private readonly Label status=new(){Dock=DockStyle.Bottom,Height=120,ForeColor=Color.Gainsboro};
        private Settings settings=new();
        /// <summary>
        /// Stays null until Configure runs, so Save before then only updates the settings object.
        /// </summary>
        private Action? save;
        /// <summary>
        /// While true, the CheckedChanged, ItemCheck and SelectedIndexChanged handlers return early
        /// instead of saving.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Sorted type ids from the latest snapshot; Render swaps it in only when the sequence
        /// differs.
        /// </summary>
        private string[] available=Array.Empty<string>();

        /// <summary>
        /// CheckedListBox displays items through ToString, so the list shows the label while the id
        /// stays available for settings.
        /// </summary>
        private sealed class Item{public string Id="";public override string ToString()=>TypeLabel(Id);}
        /// <summary>
        /// Strips the prefix and maps known types to labels, for example "MyObjectBuilder_Gyro"
        /// gives "Гироскопы". Unknown types fall back to the bare name. Some ids share a label
        /// (ShipConnector and ConveyorConnector both give "Коннекторы"), so the list can show two
        /// entries with the same text.
        /// </summary>
        private static string TypeLabel(string id)=>id.Replace("MyObjectBuilder_","") switch
        {
            "Reactor"=>"Реакторы","Thrust"=>"Двигатели","Gyro"=>"Гироскопы","BatteryBlock"=>"Батареи",
            "CargoContainer"=>"Контейнеры","Conveyor"=>"Конвейеры","ConveyorConnector"=>"Коннекторы","ShipConnector"=>"Коннекторы","HydrogenEngine"=>"Водородные двигатели",
            "GasTank"=>"Баки","OxygenTank"=>"Баки","OxygenGenerator"=>"Генераторы O₂/H₂","Assembler"=>"Сборщики",
            "Refinery"=>"Очистители","CubeBlock"=>"Броня и прочие обычные блоки","Cockpit"=>"Кабины","RemoteControl"=>"Удалённое управление",
            "ProgrammableBlock"=>"Программные блоки","Projector"=>"Проекторы","ShipWelder"=>"Сварщики",
            "ShipGrinder"=>"Резаки","Drill"=>"Буры","JumpDrive"=>"Прыжковые двигатели",_=>id.Replace("MyObjectBuilder_","")
        };
        public BlockHighlightView()
        {
            Dock=DockStyle.Fill;Padding=new Padding(12);BackColor=Color.FromArgb(25,35,49);ForeColor=Color.Gainsboro;
            var options=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink};
            options.Controls.AddRange(new Control[]{enabled,own,enemy,neutral});
            // Setting enabled.Checked here fires its CheckedChanged handler, which already saves;
            // the explicit Save afterwards also persists the new type list.
            var reactorsOnly=new Button{Text="Только реакторы",AutoSize=true};reactorsOnly.Click+=delegate{settings.HighlightTypes=new(){"MyObjectBuilder_Reactor"};enabled.Checked=true;Rebuild();Save();};options.Controls.Add(reactorsOnly);
            options.Controls.Add(selectAll);options.Controls.Add(clearAll);selectAll.Click+=delegate{
                // Unions the known types with the current selection, so selected types missing
                // from the snapshot survive. The search filter is ignored, which means hidden
                // types are selected too.
                settings.HighlightTypes=available.Concat(settings.HighlightTypes??new()).Distinct().ToList();
                Rebuild();Save();};
            clearAll.Click+=delegate{settings.HighlightTypes=new();Rebuild();Save();};options.SetFlowBreak(clearAll,true);
            options.Controls.Add(unfinished);options.Controls.Add(automatic);options.SetFlowBreak(automatic,true);
            options.Controls.Add(area);options.Controls.Add(projections);options.SetFlowBreak(projections,true);
            options.Controls.Add(supply);options.Controls.Add(source);options.Controls.Add(resetRequests);options.SetFlowBreak(resetRequests,true);
            options.Controls.Add(refill);
            // A fresh 32-hex-digit GUID is written on every click, so two resets in a row are
            // always distinct values.
            resetRequests.Click+=delegate{settings.AreaWeldSupplyReset=Guid.NewGuid().ToString("N");Save();};
            // The Fill-docked list is added first, so the Top and Bottom controls added later
            // claim their edges and the list fills what remains.
            Controls.Add(list);Controls.Add(search);Controls.Add(options);Controls.Add(status);
            foreach(var box in new[]{enabled,own,enemy,neutral,area,supply,unfinished,automatic,refill,projections})box.CheckedChanged+=delegate{if(!updating)Save();};
            // Automatic welding requires area welding; switching area on triggers that box's own
            // Save handler.
            automatic.CheckedChanged+=delegate{if(!updating&&automatic.Checked&&!area.Checked)area.Checked=true;};
            // A null selection or the nearest-containers entry both store 0.
            source.SelectedIndexChanged+=delegate{if(!updating){settings.AreaWeldSupplyGrid=(source.SelectedItem as BlockSupplyShipInfo)?.Id??0;Save();}};
            search.TextChanged+=delegate{Rebuild();};
            // ItemCheck fires before the state changes, hence e.NewValue. Only the clicked id is
            // added or removed from a copy of the stored selection, so types hidden by the search
            // filter keep their state.
            list.ItemCheck+=delegate(object? _,ItemCheckEventArgs e){if(updating)return;string id=((Item)list.Items[e.Index]).Id;var set=new HashSet<string>(settings.HighlightTypes??new());if(e.NewValue==CheckState.Checked)set.Add(id);else set.Remove(id);settings.HighlightTypes=set.ToList();Save();};
        }
        public void Configure(Settings value,Action persist)
        {
            // Only a null type list gets the reactor default; an empty list loaded from disk stays
            // empty.
            settings=value;settings.HighlightTypes??=new(){"MyObjectBuilder_Reactor"};save=persist;updating=true;
            enabled.Checked=value.HighlightBlocks;own.Checked=value.HighlightOwn;enemy.Checked=value.HighlightEnemies;
            neutral.Checked=value.HighlightNeutral;area.Checked=value.AreaWelding;supply.Checked=value.AreaWeldSupply;
            unfinished.Checked=value.HighlightUnfinishedOnly;automatic.Checked=value.AutoAreaWelding;refill.Checked=value.RefillTurrets;projections.Checked=value.AreaWeldProjections;updating=false;Rebuild();
        }
        /// <summary>
        /// Writes every checkbox field together regardless of which box changed. HighlightTypes and
        /// AreaWeldSupplyGrid are not touched here.
        /// </summary>
        private void Save(){settings.HighlightBlocks=enabled.Checked;settings.HighlightOwn=own.Checked;settings.HighlightEnemies=enemy.Checked;settings.HighlightNeutral=neutral.Checked;settings.AreaWelding=area.Checked;settings.AreaWeldSupply=supply.Checked;settings.HighlightUnfinishedOnly=unfinished.Checked;settings.AutoAreaWelding=automatic.Checked;settings.RefillTurrets=refill.Checked;settings.AreaWeldProjections=projections.Checked;save?.Invoke();}
        private void Rebuild()
        {
            // The list shows the union of known and selected types, so a selected type that is
            // absent from the snapshot is still visible and can be unchecked.
            updating=true;list.Items.Clear();var selected=new HashSet<string>(settings.HighlightTypes??new());
            // An empty search matches every id. Labels are matched case-insensitively in the
            // current culture and raw ids ordinally, and the result is sorted by label.
            foreach(var id in available.Concat(selected).Distinct().Where(id=>TypeLabel(id).Contains(search.Text,StringComparison.CurrentCultureIgnoreCase)||id.Contains(search.Text,StringComparison.OrdinalIgnoreCase)).OrderBy(TypeLabel))list.Items.Add(new Item{Id=id},selected.Contains(id));
            updating=false;
        }
        public void Render(Snapshot snapshot,bool stale)
        {
            // The first entry is always Id 0, so it is always present in the combo.
            var choices=new List<BlockSupplyShipInfo>{new(){Id=0,Name="Ближайшие свои контейнеры (до 200 м)"}};
            choices.AddRange(snapshot.BlockSupplyShips);
            // When the saved grid is missing from the snapshot, a placeholder with the same id is
            // appended. This keeps the selection from silently moving to another source.
            if(settings.AreaWeldSupplyGrid!=0&&choices.All(s=>s.Id!=settings.AreaWeldSupplyGrid))
                choices.Add(new(){Id=settings.AreaWeldSupplyGrid,Name="Выбранная база / корабль сейчас недоступны"});
            // The combo is refilled only when an id or name changes, so repeated renders with the
            // same ships leave it alone.
            string key=string.Join("|",choices.Select(s=>s.Id+":"+s.Name));
            if(!Equals(source.Tag,key))
            {
                updating=true;source.Items.Clear();source.Items.AddRange(choices.ToArray());
                // FindIndex always succeeds: id 0 is the first entry, and any other saved id is
                // either in the snapshot or added as the placeholder.
                source.SelectedIndex=choices.FindIndex(s=>s.Id==settings.AreaWeldSupplyGrid);
                source.Tag=key;updating=false;
            }
            // Sorting makes the comparison independent of the snapshot's order, so Rebuild runs
            // only when the set actually changes.
            var next=snapshot.BlockHighlightTypes.OrderBy(x=>x).ToArray();
            if(!available.SequenceEqual(next)){available=next;Rebuild();}
            // Stale data takes precedence, then missing plugin support. Only fresh, supported data
            // shows the highlight status, followed by the welding and refill lines.
            status.Text=stale?"Нет свежих данных из игры.":
                !snapshot.BlockHighlightSupported?"Для подсветки обновите плагин и перезапустите игру через Pulsar.":
                snapshot.BlockHighlightStatus+"\nРамки видны сквозь корпус; до 128 ближайших блоков в радиусе 2 км. Типы появляются по мере чтения загруженных кораблей.";
            if(!stale&&snapshot.BlockHighlightSupported)status.Text+="\n"+snapshot.AreaWeldingStatus;
            if(!stale&&snapshot.BlockHighlightSupported)status.Text+="\n"+snapshot.TurretRefillStatus;
        }
        /// <summary>
        /// Writes two settings files and a screenshot into the given folder.
        /// </summary>
        internal static void Verify(string folder)
        {
            using var form=new Form{ClientSize=new Size(1100,650)};var view=new BlockHighlightView();form.Controls.Add(view);
            var settings=new Settings();int saves=0;view.Configure(settings,()=>saves++);
            var snapshot=new Snapshot{BlockHighlightSupported=true,BlockHighlightTypes=new(){"MyObjectBuilder_Reactor","MyObjectBuilder_Gyro","MyObjectBuilder_CargoContainer"},BlockHighlightStatus="Подсветка: 4 ближайших блока • радиус 2 км",
                TurretRefillStatus="Турели: запрошено 10 × Missile200mm в «Ракетная турель». Ожидание сервера",
                BlockSupplyShips=new List<BlockSupplyShipInfo>{new(){Id=77,Name="Корабль снабжения"}}};
            view.Render(snapshot,false);
            // Index 1 is supply ship 77, because index 0 is the nearest-containers entry.
            view.source.SelectedIndex=1;
            // Removing the ship must leave grid 77 selected through the placeholder entry.
            snapshot.BlockSupplyShips.Clear();view.Render(snapshot,false);
            if(settings.AreaWeldSupplyGrid!=77||(view.source.SelectedItem as BlockSupplyShipInfo)?.Id!=77)
                throw new Exception("Missing supply ship silently switched to a different source");
            // Mixed visibility/preferences must never delete hidden types on an operator toggle.
            view.enabled.Checked=true;view.enemy.Checked=true;view.area.Checked=true;view.supply.Checked=true;
            view.unfinished.Checked=true;view.automatic.Checked=true;view.refill.Checked=true;view.projections.Checked=true;
            // The search matches only "Гироскопы", so index 0 is Gyro. Checking it must keep the
            // hidden Reactor default selected.
            view.search.Text="Гироскоп";view.list.SetItemChecked(0,true);
            if(!settings.HighlightTypes.Contains("MyObjectBuilder_Reactor")||!settings.HighlightTypes.Contains("MyObjectBuilder_Gyro")||!settings.HighlightEnemies||saves==0)
                throw new Exception("Highlight type filtering lost hidden selections");
            // PerformClick raises Click only on a button that can be selected, so the form is
            // shown first.
            form.Show();Application.DoEvents();
            var resetID=settings.AreaWeldSupplyReset;view.resetRequests.PerformClick();
            if(string.IsNullOrEmpty(settings.AreaWeldSupplyReset)||settings.AreaWeldSupplyReset==resetID)
                throw new Exception("Reset welding requests command not saved");
            resetID=settings.AreaWeldSupplyReset;view.resetRequests.PerformClick();
            if(settings.AreaWeldSupplyReset==resetID)throw new Exception("Repeated reset must issue a new command");
            // The search is still "Гироскоп", so getting all 3 types proves that select all
            // ignores the filter.
            view.selectAll.PerformClick();
            if(settings.HighlightTypes.Count!=3||!settings.HighlightTypes.Contains("MyObjectBuilder_CargoContainer"))
                throw new Exception("Select all skipped types hidden by search");
            view.clearAll.PerformClick();
            if(settings.HighlightTypes.Count!=0||view.list.CheckedItems.Count!=0)
                throw new Exception("Clear all retained hidden selections");
            // This round trip checks that an empty selection is not replaced by the reactor
            // default when it is loaded again.
            var empty=Path.Combine(folder,"block-highlight-empty-settings.xml");Files.Write(empty,settings);
            var emptyLoaded=Files.Read<Settings>(empty);view.Configure(emptyLoaded,()=>saves++);
            if(emptyLoaded.HighlightTypes.Count!=0||view.list.CheckedItems.Count!=0)
                throw new Exception("Empty highlight selection was reset after settings reload");
            // The original settings are reconfigured and select all is run again, so the saved
            // file must come back with all 3 types.
            view.Configure(settings,()=>saves++);
            view.selectAll.PerformClick();
            var file=Path.Combine(folder,"block-highlight-settings.xml");Files.Write(file,settings);
            var loaded=Files.Read<Settings>(file);
            if(!loaded.AreaWeldProjections||loaded.AreaWeldSupplyReset!=settings.AreaWeldSupplyReset||!loaded.RefillTurrets||
                !loaded.AutoAreaWelding||!loaded.HighlightUnfinishedOnly||loaded.AreaWeldSupplyGrid!=77||
                !loaded.AreaWeldSupply||!loaded.AreaWelding||!loaded.HighlightBlocks||
                !loaded.HighlightOwn||
                !loaded.HighlightEnemies||loaded.HighlightTypes.Count!=3)
                throw new Exception("Block highlight preferences did not persist");
            // Clearing the search lets the screenshot show every type.
            view.search.Clear();form.Show();Application.DoEvents();
            using var bitmap=new Bitmap(form.Width,form.Height);form.DrawToBitmap(bitmap,form.ClientRectangle);
            bitmap.Save(Path.Combine(folder,"block-highlights.png"));
        }
    }
}
