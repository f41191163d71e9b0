/*
 * Shows a column of mode buttons and tracks which mode is selected. The constructor builds eleven
 * flat buttons, each with a label and a drawn icon, but lays out only tiles 8 and 10. Every other
 * tile stays hidden and can be selected only through code. A click, or a direct assignment to
 * SelectedIndex, recolours all tiles and then raises SelectedIndexChanged. Dispose frees the icons
 * and also the hidden tiles, which never join the panel's controls.
 */
using System.ComponentModel;

namespace LorriTor;

sealed class ModeTiles:TableLayoutPanel{
 public event EventHandler? SelectedIndexChanged;
 /// <summary>
 /// The Hidden attribute stops the designer from writing SelectedIndex into generated code, so the
 /// range check never runs at design time.
 /// </summary>
 [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
 public int SelectedIndex{get=>selectedIndex;set{if(value<0||value>=tiles.Length)throw new ArgumentOutOfRangeException(nameof(value));if(selectedIndex==value)return;selectedIndex=value;
  // Tile 10 is also lit when index 9 is chosen. Tile 9 is hidden, so selecting 9 shows tile 10
  // highlighted, and tile 9 gets the same colours while invisible.
  for(int i=0;i<tiles.Length;i++){bool on=i==value||(i==10&&value==9);tiles[i].BackColor=on?Color.FromArgb(31,91,130):Color.FromArgb(36,49,66);tiles[i].FlatAppearance.BorderColor=on?Color.FromArgb(91,203,245):Color.FromArgb(65,83,104);tiles[i].FlatAppearance.BorderSize=on?2:1;tiles[i].AccessibleDescription=on?"Выбранный режим":"Выбрать режим";}
  // The event fires only on a real change, after the colours are updated, so handlers see the new
  // state.
  SelectedIndexChanged?.Invoke(this,EventArgs.Empty);
 }}
 /// <summary>
 /// Starting at -1 means the first assignment, even of 0, repaints and raises the event. Until then
 /// no tile is highlighted.
 /// </summary>
 readonly Button[] tiles=new Button[11];int selectedIndex=-1;

 public ModeTiles(){
  Width=230;Height=96;ColumnCount=1;RowCount=2;Margin=new Padding(0,8,0,12);
  // The single column is the only column style, so its 50 percent takes the whole width.
  for(int c=0;c<1;c++)ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
  for(int r=0;r<2;r++)RowStyles.Add(new RowStyle(SizeType.Percent,50));
  // Label positions must match tile indices and the cases in MakeIcon.
  string[] names={"Перелёт к астероиду","Обход астероидов","Посадка к GPS-точке","Автобурение астероида","Повернуться к Солнцу","Полёт к координатам","Возврат на базу","Автосварка проекции","Боевое построение","Общий прыжок","Управление кораблём"};
  int slot=0;
  for(int i=0;i<tiles.Length;i++)
  {
   // The lambda captures this per-iteration copy. Capturing the shared loop variable would leave
   // every click assigning 11, which the setter rejects.
   int index=i;
   var tile=new Button{Dock=DockStyle.Fill,Margin=new Padding(3),Text=names[i],Image=MakeIcon(i),TextImageRelation=TextImageRelation.ImageBeforeText,ImageAlign=ContentAlignment.MiddleLeft,TextAlign=ContentAlignment.MiddleCenter,Padding=new Padding(3,0,3,0),FlatStyle=FlatStyle.Flat,ForeColor=Color.Gainsboro,BackColor=Color.FromArgb(36,49,66),UseVisualStyleBackColor=false,Cursor=Cursors.Hand,AccessibleName=names[i]};
   tile.FlatAppearance.MouseOverBackColor=Color.FromArgb(48,74,96);tile.FlatAppearance.MouseDownBackColor=Color.FromArgb(31,91,130);
   tile.Click+=(_,_)=>SelectedIndex=index;tiles[i]=tile;
   // Tile 8 lands in row 0 and tile 10 in row 1, since slot counts only placed tiles.
   if(i is 8 or 10)Controls.Add(tile,0,slot++);
   else{tile.Visible=false;tile.TabStop=false;}
  }
 }
 /// <summary>
 /// Drawing is scaled by half, so icon coordinates are written in a 40×36 space inside the 20×18
 /// bitmap. Any kind outside 0–10 returns a blank bitmap.
 /// </summary>
 static Bitmap MakeIcon(int kind)
 {
  var bitmap=new Bitmap(20,18);using var graphics=Graphics.FromImage(bitmap);using var pen=new Pen(Color.FromArgb(115,213,245),2);graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;graphics.ScaleTransform(.5f,.5f);
  using var gold=new Pen(Color.FromArgb(246,195,94),2);
  switch(kind){
   case 10:graphics.DrawEllipse(pen,7,5,26,26);graphics.DrawLine(gold,20,0,20,12);graphics.DrawLine(gold,20,24,20,35);graphics.DrawLine(gold,0,18,12,18);graphics.DrawLine(gold,28,18,39,18);break;
   case 8:graphics.DrawPolygon(gold,[new(20,3),new(26,14),new(14,14)]);graphics.DrawPolygon(pen,[new(7,18),new(13,29),new(1,29)]);graphics.DrawPolygon(pen,[new(33,18),new(39,29),new(27,29)]);graphics.DrawLine(pen,16,17,11,23);graphics.DrawLine(pen,24,17,29,23);break;
   case 9:graphics.DrawArc(pen,3,4,30,27,60,280);graphics.DrawLine(gold,10,24,32,10);graphics.DrawLines(gold,[new(23,10),new(32,10),new(31,19)]);graphics.DrawLine(pen,3,31,15,31);graphics.DrawLine(pen,0,26,8,26);break;
   case 7:graphics.DrawRectangle(pen,5,15,16,15);graphics.DrawLine(gold,35,4,23,17);graphics.DrawLine(gold,22,17,27,20);graphics.DrawLine(gold,24,11,28,7);graphics.DrawLine(gold,29,19,35,20);break;
   case 0:Rock(23,4,13);graphics.DrawLine(pen,3,29,22,14);graphics.DrawLines(pen,[new(13,14),new(22,14),new(20,23)]);break;
   case 1:Rock(2,3,10);Rock(26,6,10);Rock(15,23,9);graphics.DrawLines(gold,[new(14,8),new(23,11),new(25,23)]);graphics.DrawLine(gold,12,28,6,17);break;
   case 2:graphics.DrawArc(pen,3,23,34,18,195,150);graphics.DrawLine(gold,20,3,20,23);graphics.DrawLines(gold,[new(13,16),new(20,23),new(27,16)]);break;
   case 3:Rock(23,3,14);graphics.DrawPolygon(gold,[new(3,27),new(15,10),new(25,20),new(3,27)]);graphics.DrawLine(gold,12,15,19,22);graphics.DrawLine(gold,8,21,14,25);break;
   case 4:graphics.DrawEllipse(gold,12,10,16,16);for(int i=0;i<8;i++){var a=i*Math.PI/4;graphics.DrawLine(gold,20+(float)Math.Cos(a)*12,18+(float)Math.Sin(a)*12,20+(float)Math.Cos(a)*17,18+(float)Math.Sin(a)*17);}break;
   case 6:graphics.DrawLines(pen,[new(5,17),new(20,4),new(35,17)]);graphics.DrawLines(pen,[new(9,15),new(9,31),new(31,31),new(31,15)]);graphics.DrawLine(gold,20,15,20,27);graphics.DrawLines(gold,[new(15,22),new(20,27),new(25,22)]);break;
   case 5:graphics.DrawEllipse(pen,9,7,22,22);graphics.DrawEllipse(gold,17,15,6,6);graphics.DrawLine(pen,20,1,20,11);graphics.DrawLine(pen,20,25,20,35);graphics.DrawLine(pen,3,18,13,18);graphics.DrawLine(pen,27,18,37,18);break;
  }
  return bitmap;
  // Draws a six-point rock outline inside a w-sized square at (x,y), using integer division. For
  // w=13 the offsets are 4, 2, 9, 6 and 8.
  void Rock(int x,int y,int w){graphics.DrawPolygon(pen,[new(x,y+w/3),new(x+w/3,y),new(x+w,y+w/5),new(x+w,y+w*3/4),new(x+w/2,y+w),new(x,y+w*2/3)]);}
 }
 /// <summary>
 /// Images are created here, so they are released here. Tiles without a parent are the hidden ones,
 /// which the base Dispose cannot reach through Controls.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing)foreach(var tile in tiles){tile?.Image?.Dispose();if(tile?.Parent==null)tile?.Dispose();}base.Dispose(disposing);}
}
