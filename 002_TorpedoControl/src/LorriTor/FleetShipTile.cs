/*
 * Draws one fleet-ship row with a name button, an Attack button and a role label that is coloured
 * by the ship's role. Clicking the name raises Toggle only while selection is enabled; the tile
 * never flips Selected itself. The owner handles Toggle and the Attack click, then sets Selected
 * and AttackActive. Those setters only redraw the outlines.
 */
using System.ComponentModel;

namespace LorriTor
{
    sealed class FleetShipTile:Panel
    {
        internal readonly FleetShipInfo Ship;
        /// <summary>
        /// Raised with no argument, so the handler needs its own reference to the tile to know
        /// which ship was clicked.
        /// </summary>
        internal event Action? Toggle;
        internal readonly Button NameTile=new(){Dock=DockStyle.Fill,FlatStyle=FlatStyle.Flat,AutoEllipsis=true};
        internal readonly Button Attack=new(){Text="Атаковать",Dock=DockStyle.Fill,FlatStyle=FlatStyle.Flat};
        internal readonly Label TypeTile=new(){Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,AutoEllipsis=true,BorderStyle=BorderStyle.FixedSingle};
        private bool selectionEnabled=true;

        internal FleetShipTile(FleetShipInfo ship)
        {
            Ship=ship;Height=51;Width=620;Margin=new(0,0,0,7);ForeColor=Color.Gainsboro;
            // The name column takes the leftover width, with 90 px for Attack and 96 px for the
            // role label.
            var grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=Padding.Empty,Padding=Padding.Empty};
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,96));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            Controls.Add(grid);
            NameTile.Text=ship.Name;NameTile.TextAlign=ContentAlignment.MiddleLeft;NameTile.Padding=new(6,0,0,0);
            // Both buttons start with the thin grey outline that means off.
            foreach(var b in new[]{NameTile,Attack}){b.Margin=new(0,0,6,0);b.BackColor=Color.FromArgb(28,52,65);b.ForeColor=Color.White;b.Cursor=Cursors.Hand;Outline(b,false);}
            TypeTile.Margin=Padding.Empty;TypeTile.Font=new("Segoe UI",8);
            // Roles without a case here fall to the grey "not determined" style.
            TypeTile.Text=ship.Role switch{FleetRole.Railgun=>"РЕЙЛГАН",FleetRole.TorpedoBuilder=>"СТРОИТЕЛЬ\nТОРПЕД",FleetRole.Frigate=>"ФРЕГАТ",_=>"ТИП НЕ\nОПРЕДЕЛЁН"};
            TypeTile.BackColor=ship.Role switch{FleetRole.Railgun=>Color.FromArgb(91,74,15),FleetRole.TorpedoBuilder=>Color.FromArgb(22,74,40),FleetRole.Frigate=>Color.FromArgb(22,53,99),_=>Color.FromArgb(35,43,53)};
            TypeTile.ForeColor=ship.Role switch{FleetRole.Railgun=>Color.Gold,FleetRole.TorpedoBuilder=>Color.LimeGreen,FleetRole.Frigate=>Color.DeepSkyBlue,_=>Color.Gainsboro};
            grid.Controls.Add(NameTile,0,0);grid.Controls.Add(Attack,1,0);grid.Controls.Add(TypeTile,2,0);
            NameTile.Click+=delegate{ToggleSelection();};
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal bool Selected{get;set{field=value;Outline(NameTile,value);}}
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal bool AttackActive{get;set{field=value;Outline(Attack,value);}}
        /// <summary>
        /// Only changes the cursor and gates ToggleSelection; an existing outline is left
        /// unchanged.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal bool SelectionEnabled{get=>selectionEnabled;set{selectionEnabled=value;NameTile.Cursor=value?Cursors.Hand:Cursors.Default;}}
        /// <summary>
        /// On gives a 3 px lime border and off gives 1 px grey; Invalidate forces the repaint.
        /// </summary>
        private static void Outline(Button button,bool enabled){button.FlatAppearance.BorderColor=enabled?Color.LimeGreen:Color.FromArgb(68,83,99);button.FlatAppearance.BorderSize=enabled?3:1;button.Invalidate();}
        internal void ToggleSelection(){if(SelectionEnabled)Toggle?.Invoke();}
    }
}
