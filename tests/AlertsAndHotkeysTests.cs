/*
 * Tests that drive the desktop program's live window and its hotkeys, reading private fields by
 * reflection to see what the user can't. Each test opens a DataFolder, and most also open a
 * LiveWindow; disposing the window at the end of a using block is what the hook test relies on to
 * check that the hook is removed. RunCheck is a helper that other tests call: it runs the
 * program's entry point in check mode and returns the file that the run wrote.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using TorpedoControl;
using Xunit;

namespace Tests;

public class AlertsAndHotkeysTests
{
    /// <summary>
    /// Reads a private instance field by name. A misspelt name makes GetField return null, and the
    /// next call then throws NullReferenceException rather than failing with a clear message.
    /// </summary>
    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
    /// <summary>
    /// Runs the message loop up to 60 times with 50 ms pauses (about 3 s), stopping early once done
    /// holds. It returns done's final answer, so a condition still false at the end fails the
    /// assertion that uses it.
    /// </summary>
    static bool Pump(Func<bool> done) { for (int i = 0; i < 60 && !done(); i++) { Application.DoEvents(); Thread.Sleep(50); } return done(); }
    internal static string RunCheck(DataFolder data, string check)
    {
        var file = Path.Combine(data.Root, check);
        // The entry point gets the check name and a path inside the data folder; the check's
        // result is read back from that file.
        try { typeof(MainForm).Assembly.EntryPoint!.Invoke(null, [new[] { check, file }]); }
        finally { Files.GameFolderResolver = null; }
        return File.ReadAllText(file);
    }

    [Fact]
    public void ANewEnemyPlaysTheSirenAndTheDetectedCueThroughTheOutput()
    {
        using var data = new DataFolder();
        using var live = new LiveWindow();
        live.Find<CheckBox>(c => c.Text == "Сирена при обнаружении врага").Checked = true;
        Files.Write("snapshot", DesktopJobTests.World());
        // The world written just before has one enemy, as the label found below shows; polling
        // picks it up and starts the siren.
        live.Poll();
        var siren = Field<EnemySiren>(live.Find<RadarControls>(_ => true), "siren");
        var mixer = Field<AlertAudioMixer>(siren, "mixer");
        live.Find<Label>(l => l.Text.EndsWith("врагов на карте: 1"));
        Assert.True(Field<bool>(mixer, "active"));
        // The output pulls the whole cue out of the mixer and keeps the siren loop moving.
        var cue = Field<Dictionary<string, float[]>>(mixer, "phrases")["TargetDetected"].Length;
        // Waits until the cue has been read through to its last sample and the voice slot has been
        // emptied.
        Assert.True(Pump(() => Field<float[]?>(mixer, "voice") is null && Field<int>(mixer, "voicePosition") == cue));
        int position = Field<int>(mixer, "sirenPosition");
        // A siren position that keeps changing shows that the output is still pulling from the
        // mixer after the cue has ended.
        Assert.True(Pump(() => Field<int>(mixer, "sirenPosition") != position));
    }

    [Fact]
    public void HotkeysBindWhenTheWindowOpensAChangedKeyReRegistersAndClosingRemovesTheHook()
    {
        using var data = new DataFolder();
        NumpadAttackHotkey attack;
        using (var live = new LiveWindow())
        {
            var quick = Field<QuickLaunchHotkey>(live.Form, "quickLaunchHotkey");
            attack = Field<NumpadAttackHotkey>(live.Form, "attackHotkey");
            // The 75 ms scope timer keeps them only while this program's window is in front.
            for (int i = 0; i < 4; i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(Field<bool>(quick, "registered") && Field<bool>(Field<QuickLaunchHotkey>(live.Form, "radarHotkey"), "registered"));
            Assert.NotEqual(IntPtr.Zero, Field<IntPtr>(attack, "hook"));
            // The picker is modal: press Ctrl+F5 in it once it opens.
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.OfType<HotkeyPicker>().FirstOrDefault() is not { } picker) return;
                timer.Stop();
                // OnKeyDown is protected, so it is called by reflection, as if Ctrl+F5 had been
                // pressed in the picker.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(picker, [new KeyEventArgs(Keys.F5 | Keys.Control)]);
            };
            timer.Start();
            // PerformClick returns only after the modal picker closes, once the timer has pressed
            // the key in it.
            live.Find<Button>(b => b.Text == "Быстрый пуск: Num1").PerformClick();
            Assert.True(Field<bool>(quick, "registered"));
            live.Find<Button>(b => b.Text == "Быстрый пуск: Ctrl+F5");
            // Key holds F5's value and Modifiers 2 stands for Ctrl, as saved by the picker.
            Assert.Equal(((int)Keys.F5, 2), (data.Read<QuickLaunchBinding>("quick-launch").Key, data.Read<QuickLaunchBinding>("quick-launch").Modifiers));
        }
        // Disposing the window at the end of the using block must release the low-level hook.
        Assert.Equal(IntPtr.Zero, Field<IntPtr>(attack, "hook"));
    }

    [Fact]
    public void Num2FiresOncePerPhysicalPressAndOnlyWhileNothingIsEdited()
    {
        using var data = new DataFolder();
        bool editing = false; int pressed = 0;
        using var hotkey = new NumpadAttackHotkey(() => editing);
        hotkey.Pressed += () => pressed++;
        Assert.True(hotkey.Bind());
        // The hook procedure is called directly with a built record, so no real key press is
        // needed.
        var callback = Field<Delegate>(hotkey, "callback");
        // The low-level keyboard record: key, scan code, flags, time, extra.
        long Key(uint scan, uint flags)
        {
            var record = Marshal.AllocHGlobal(32);
            try
            {
                // 0x62 is the Num2 virtual key. Only the key, scan code and flags are written; the
                // time and extra fields are left as allocated.
                Marshal.WriteInt32(record, 0, 0x62); Marshal.WriteInt32(record, 4, (int)scan); Marshal.WriteInt32(record, 8, (int)flags);
                // 0x100 is a key-down message. The hook's return value shows the outcome: 1
                // swallows the key, 0 passes it on.
                return ((IntPtr)callback.DynamicInvoke(0, (IntPtr)0x100, record)!).ToInt64();
            }
            finally { Marshal.FreeHGlobal(record); }
        }
        // Held down, the key repeats but fires once; it is swallowed while this program is in front.
        Assert.Equal((1, 1, 1), (Key(80, 0), Key(80, 0), pressed));
        // Flag 0x80 marks a key release. That releases the held state, so the next press fires
        // again and the count reaches 2.
        Assert.Equal((1, 1, 2), (Key(80, 0x80), Key(80, 0), pressed));
        Key(80, 0x80); editing = true;
        // While editing, the key is passed on (0) and the count stays at 2.
        Assert.Equal((0, 2), (Key(80, 0), pressed));
    }
}
