// Members newer than net48 that the Polyfill package does not supply; public, so every project
// that references Protocol uses this one copy.
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    /// <summary>
    /// Stands in for the System.Windows.Forms enum of the same name, which takes the place this
    /// declaration fills.
    /// </summary>
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System
{
    public static class MathF
    {
        public const float PI = (float)Math.PI;
    }

    public static class Compat
    {
        /// <summary>
        /// Keyed weakly by TextBox, so an entry goes away with its box; the text is only stored,
        /// never drawn.
        /// </summary>
        static readonly ConditionalWeakTable<TextBox, string> placeholders = new();

        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(float)
        {
            public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        }

        extension(nint)
        {
            public static nint Zero => 0;
        }

        extension(Environment)
        {
            // Converts Stopwatch ticks to milliseconds; at a frequency of 10,000,000 a timestamp
            // of 25,000,000 gives 2500.
            public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
        }

        extension(Math)
        {
            // The sign tests catch negative zero through 1 / x < 0, since 1 / -0.0 is negative
            // infinity; CopySign(3, -0.0) gives -3.
            public static double CopySign(double x, double y) => (x < 0 || (x == 0 && 1 / x < 0)) == (y < 0 || (y == 0 && 1 / y < 0)) ? x : -x;
        }

        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(Application)
        {
            // Returns false and changes nothing.
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        // Control.DeviceDpi is missing from Mono's Windows Forms; the DPI of the control's screen
        // surface stands in for it.
        extension(Control control)
        {
            public int ScreenDpi
            {
                get { using var graphics = control.CreateGraphics(); return (int)Math.Round(graphics.DpiX); }
            }
        }

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => placeholders.TryGetValue(box, out var text) ? text : "";
                // Remove comes first because ConditionalWeakTable.Add throws on a key already
                // present; null is stored as "".
                set { placeholders.Remove(box); placeholders.Add(box, value ?? ""); }
            }
        }
    }
}
