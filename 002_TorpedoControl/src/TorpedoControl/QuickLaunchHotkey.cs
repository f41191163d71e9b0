namespace TorpedoControl;

sealed partial class QuickLaunchHotkey
{
    /// <summary>True when the foreground window belongs to this process, so keys are taken only from our own windows.</summary>
    internal static bool AllowedForeground()
    {
        var window = GetForegroundWindow();
        if (window == IntPtr.Zero) return false;
        GetWindowThreadProcessId(window, out uint processId);
        using var current = System.Diagnostics.Process.GetCurrentProcess();
        return processId == (uint)current.Id;
    }
}
