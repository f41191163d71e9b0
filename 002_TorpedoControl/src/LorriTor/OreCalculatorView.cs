/*
 * Shows the ore stock and an estimated refining plan for one base chosen from the latest snapshot.
 * Render is called with each snapshot. It rebuilds the base list only when the set of base ids and
 * names changes, keeping the earlier choice by id. RenderSelected drops ice from the stock, runs
 * RefiningCalculator on the rest and fills both panels and the total line. A base id plus
 * timestamp key skips recomputing unchanged data. The column choice is pushed to both panels and
 * reported through the saved callback.
 */
namespace LorriTor;

sealed class OreCalculatorView:UserControl{
 Action<int>? saveColumns;
 /// <summary>
 /// updating is set while the base list is rebuilt, so the combo's selection handler does not
 /// render half-filled data.
 /// </summary>
 Snapshot? latest;bool updating;
 readonly ComboBox bases=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=600,DropDownWidth=850};
 readonly Label info=new(){Dock=DockStyle.Fill,AutoSize=false},totals=new(){Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};
 /// <summary>
 /// The message row is 30 pixels tall when a notice is shown and collapsed to 0 otherwise.
 /// </summary>
 readonly RowStyle infoRow=new(SizeType.Absolute,0);
 readonly ResourceStockPanel stock=new(){SeparateKinds=true};
 readonly RefiningPlanPanel plan=new();
 /// <summary>
 /// Index 0 is the automatic layout, and indices 1–8 are explicit counts. The index itself is what
 /// SetColumns receives.
 /// </summary>
 readonly ComboBox columns=new(){DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};
 public OreCalculatorView(){
  Dock=DockStyle.Fill;BackColor=Color.FromArgb(25,35,49);ForeColor=Color.Gainsboro;
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new(10)};
  root.RowStyles.Add(new(SizeType.Absolute,40));root.RowStyles.Add(infoRow);root.RowStyles.Add(new(SizeType.Percent,45));root.RowStyles.Add(new(SizeType.Absolute,30));root.RowStyles.Add(new(SizeType.Percent,55));root.RowStyles.Add(new(SizeType.Absolute,28));
  var top=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1};
  top.ColumnStyles.Add(new(SizeType.Absolute,45));top.ColumnStyles.Add(new(SizeType.Percent,100));top.ColumnStyles.Add(new(SizeType.Absolute,85));top.ColumnStyles.Add(new(SizeType.Absolute,80));
  top.Controls.Add(new Label{Text="База:",AutoSize=true,Padding=new(0,5,5,0)});
  bases.Dock=DockStyle.Fill;top.Controls.Add(bases);
  top.Controls.Add(new Label{Text="Колонок:",AutoSize=true,Padding=new(5,5,0,0)});
  top.Controls.Add(columns);columns.Items.Add("Авто");
  for(int i=1;i<=8;i++)columns.Items.Add(i.ToString());columns.SelectedIndex=0;
  columns.SelectedIndexChanged+=delegate{stock.SetColumns(columns.SelectedIndex);plan.SetColumns(columns.SelectedIndex);saveColumns?.Invoke(columns.SelectedIndex);};
  root.Controls.Add(top,0,0);root.Controls.Add(info,0,1);root.Controls.Add(stock,0,2);
  root.Controls.Add(new Label{Text="Оценка переработки запасов руды",Dock=DockStyle.Fill,Padding=new(0,7,0,0)},0,3);
  root.Controls.Add(plan,0,4);root.Controls.Add(totals,0,5);Controls.Add(root);
  bases.SelectedIndexChanged+=delegate{if(!updating){rendered="";RenderSelected();}};
 }
 /// <summary>
 /// The callback is cleared first so that the selection change this causes is not saved back.
 /// Columns are set explicitly because an unchanged index raises no event. A value of 12 is clamped
 /// to 8.
 /// </summary>
 internal void ConfigureColumns(int value,Action<int> save){
  saveColumns=null;columns.SelectedIndex=Math.Clamp(value,0,8);stock.SetColumns(columns.SelectedIndex);plan.SetColumns(columns.SelectedIndex);saveColumns=save;
 }
 public void Render(Snapshot snapshot,bool staleData){
  latest=snapshot;var id=(bases.SelectedItem as BaseResources)?.Id??0;
  // For example, "1:Alpha|2:Beta". Any change in ids, names or order forces a rebuild.
  var key=string.Join("|",snapshot.Bases.Select(b=>$"{b.Id}:{b.Name}"));
  if(!Equals(bases.Tag,key)){
   updating=true;bases.Items.Clear();foreach(var b in snapshot.Bases)bases.Items.Add(b);
   // The previously chosen id is restored if it still exists, otherwise the first base is used.
   // Clearing rendered afterwards forces a full redraw.
   bases.SelectedIndex=-1;for(int i=0;i<bases.Items.Count;i++)if(((BaseResources)bases.Items[i]).Id==id)bases.SelectedIndex=i;
   if(bases.SelectedIndex<0&&bases.Items.Count>0)bases.SelectedIndex=0;bases.Tag=key;updating=false;rendered="";
  }
  RenderSelected();
 }
 string rendered="";
 void RenderSelected(){
  if(latest==null)return;var id=(bases.SelectedItem as BaseResources)?.Id??0;
  var b=latest.Bases.FirstOrDefault(x=>x.Id==id);
  // With no matching base, or no plugin support, both panels are emptied and a status message is
  // shown instead. The cache key is reset so that valid data renders again later.
  if(b==null||!latest.OreCalculatorSupported){stock.SetItems([]);plan.SetItems([],[]);totals.Text="";info.Text=latest.OreCalculatorSupported?latest.OreCalculatorStatus:"Для калькулятора обновите игровой плагин и перезапустите игру.";info.Visible=true;infoRow.Height=30;rendered="";return;}
  var ore=b.Stock.Where(s=>!RefiningPlanPanel.IsIce(s)).ToList();
  info.Visible=false;infoRow.Height=0;
  // The same base at the same timestamp is not recalculated.
  var key=b.Id+"/"+b.Utc.Ticks;if(rendered==key)return;rendered=key;
  stock.SetItems(ore);
  var result=RefiningCalculator.Calculate(new(){Stock=ore,Recipes=b.Recipes,Machines=b.Machines});
  plan.SetItems([.. result.Rows],[.. ore]);
  // Rows with negative Seconds have no recipe. If every row is negative, no duration is shown, and
  // any such row adds a warning suffix.
  totals.Text="Всего: "+(result.Rows.Any(r=>r.Seconds>=0)?Duration(result.Seconds):"нет доступных рецептов")+(result.Rows.Any(r=>r.Seconds<0)?" • часть руды без рецепта":"");
 }
 static string Duration(double seconds)=>RefiningPlanPanel.Duration(seconds);
 /// <summary>
 /// Renders a fixture, pumps pending messages so layout settles, and checks for two stock items,
 /// one plan row and a total line. It then saves a screenshot into the folder.
 /// </summary>
 internal void Verify(Snapshot fixture,string folder){
  Render(fixture,false);Application.DoEvents();
  if(stock.ItemCount!=2||plan.ItemCount!=1||!totals.Text.StartsWith("Всего:"))throw new("Ore calculator UI data missing");
  using var bitmap=new Bitmap(Width,Height);DrawToBitmap(bitmap,ClientRectangle);bitmap.Save(Path.Combine(folder,"ore-calculator-test.png"));
 }
}
