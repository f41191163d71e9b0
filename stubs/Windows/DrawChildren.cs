// Stand-in for a Windows behaviour that Mono's Windows Forms lacks, built into the desktop program
// only when it is not built for Windows: on Windows, Control.DrawToBitmap prints the control with
// its child windows; Mono's paints only the control itself, so a form comes out in one colour.
// A Harmony postfix on Mono's DrawToBitmap draws, once the control is drawn, each visible child
// into its bounds, back to front as they overlap, clipped to the control's client area; each child
// draws its own children the same way. Applied when the program's module loads.
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace TorpedoControl;

static class DrawChildren
{
    // Mono keeps the parts a control makes itself (a list view's item area, scroll bars) apart from
    // Controls; GetAllControls gives those first, then Controls.
    static readonly MethodInfo all = typeof(Control.ControlCollection).GetMethod("GetAllControls", BindingFlags.NonPublic | BindingFlags.Instance)!;

    [ModuleInitializer]
    internal static void Register() =>
        new Harmony("TorpedoControl.DrawChildren").Patch(typeof(Control).GetMethod(nameof(Control.DrawToBitmap)),
            postfix: new HarmonyMethod(typeof(DrawChildren), nameof(Children)));

    static void Children(Control __instance, Bitmap bitmap, Rectangle targetBounds)
    {
        using var g = Graphics.FromImage(bitmap);
        g.SetClip(Rectangle.Intersect(targetBounds, new Rectangle(targetBounds.Location, __instance.ClientSize)));
        // The first child is on top, so the last is drawn first.
        var children = (Control[])all.Invoke(__instance.Controls, null);
        for (int i = children.Length - 1; i >= 0; i--)
            if (children[i] is { Visible: true, Width: > 0, Height: > 0 } child)
            {
                using var image = new Bitmap(child.Width, child.Height);
                child.DrawToBitmap(image, new Rectangle(Point.Empty, child.Size));
                g.DrawImage(image, targetBounds.X + child.Left, targetBounds.Y + child.Top);
            }
    }
}
