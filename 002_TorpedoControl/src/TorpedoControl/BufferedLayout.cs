/*
 * Table layout and list view controls that switch on double buffering as they are constructed.
 */
using System.Windows.Forms;

namespace TorpedoControl;

internal sealed class BufferedTableLayoutPanel : TableLayoutPanel
{
   public BufferedTableLayoutPanel()
      => DoubleBuffered = true;
}

internal sealed class BufferedListView : ListView
{
   public BufferedListView()
      => DoubleBuffered = true;
}
