using System.Windows.Forms;

namespace TorpedoControl;

internal static class UiInteraction
{
    // An open ComboBox list or a visible ToolStripDropDown counts as an open list.
    internal static bool HasOpenList(Control? root = null)
    {
        // With no root, every open form is searched, so a list open in any window counts.
        if (root is null)
            return Application.OpenForms.Cast<Form>().Any(HasOpenList);
        if (root is ComboBox combo && combo.DroppedDown) return true;
        if (root is ToolStripDropDown menu && menu.Visible) return true;
        return root.Controls.Cast<Control>().Any(HasOpenList);
    }
}
