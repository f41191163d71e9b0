// Stand-in for two Windows behaviours of native windows that Mono's X11 Windows Forms lacks, built
// into the desktop program only when it is not built for Windows. QuickLaunchHotkey is a plain
// NativeWindow made with Parent = -3 (HWND_MESSAGE, a message-only window):
// - creating it, Mono's X11 driver looks every parent up among its windows, finds nothing for -3
//   and dereferences null (NullReferenceException in XplatUIX11.CreateWindow). Here -3 is answered
//   with Mono's foster parent, the hidden X11 window Mono already parents unseen windows to, so the
//   window is made and, like a message-only window, never shown;
// - destroying it, Mono casts the window's NativeWindow to a control's (InvalidCastException in
//   Control.ControlNativeWindow.ControlFromHandle); here a window that belongs to no control
//   answers "no control", as it does on Windows.
// Both are Harmony prefixes on Mono's own methods, applied when the program's module loads.
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace TorpedoControl;

static class MessageOnlyWindow
{
    static readonly Assembly forms = typeof(Form).Assembly;
    static readonly FieldInfo? foster = forms.GetType("System.Windows.Forms.XplatUIX11")?.GetField("FosterParent", BindingFlags.NonPublic | BindingFlags.Static);
    static readonly Type? controlWindow = forms.GetType("System.Windows.Forms.Control+ControlNativeWindow");

    [ModuleInitializer]
    internal static void Register()
    {
        var parent = forms.GetType("System.Windows.Forms.Hwnd")?.GetMethod("ObjectFromHandle", BindingFlags.Public | BindingFlags.Static);
        var owner = controlWindow?.GetMethod("ControlFromHandle", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        if (foster is null || parent is null || owner is null) return;
        var harmony = new Harmony("TorpedoControl.MessageOnlyWindow");
        harmony.Patch(parent, prefix: new HarmonyMethod(typeof(MessageOnlyWindow), nameof(FosterForMessageOnly)));
        harmony.Patch(owner, prefix: new HarmonyMethod(typeof(MessageOnlyWindow), nameof(NoControlForPlainWindow)));
    }

    static void FosterForMessageOnly(ref IntPtr handle) { if (handle == new IntPtr(-3)) handle = (IntPtr)foster!.GetValue(null); }

    static bool NoControlForPlainWindow(IntPtr hWnd, ref Control? __result)
    {
        if (NativeWindow.FromHandle(hWnd) is not { } window || controlWindow!.IsInstanceOfType(window)) return true;
        __result = null;
        return false;
    }
}
