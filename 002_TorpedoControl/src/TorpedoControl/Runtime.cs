/*
 * Provides the program's keyboard triggers. QuickLaunchHotkey registers a system-wide hotkey on a
 * hidden window and raises Pressed when WM_HOTKEY arrives. NumpadAttackHotkey installs a low-level
 * keyboard hook that watches one keypad key and raises its own Pressed. HotkeyPicker is a dialog
 * that captures a new quick-launch binding. Both triggers fire only while AllowedForeground holds,
 * and RefreshScope drops the registration during editing so the shortcut reaches other windows.
 */
using System.Runtime.InteropServices;
namespace TorpedoControl;
sealed partial class QuickLaunchHotkey:NativeWindow,IDisposable
{
 const int HotkeyId=0x5443,NoRepeat=0x4000;
 [DllImport("user32.dll",SetLastError=true)]static extern bool RegisterHotKey(IntPtr window,int id,uint modifiers,uint key);
 [DllImport("user32.dll")]static extern bool UnregisterHotKey(IntPtr window,int id);
 [DllImport("user32.dll")]static extern IntPtr GetForegroundWindow();
 [DllImport("user32.dll")]static extern uint GetWindowThreadProcessId(IntPtr window,out uint processId);
 bool registered;
 public event Action? Pressed;
 /// <summary>
 /// Parent -3 is HWND_MESSAGE, so this is a message-only window that exists just to receive hotkey
 /// messages.
 /// </summary>
 public QuickLaunchHotkey()=>CreateHandle(new CreateParams{Caption="TorpedoControl.QuickLaunch",Parent=new IntPtr(-3)});
 public bool Bind(QuickLaunchBinding binding)
 {
  // Unregistering first lets a rebind replace the old shortcut rather than fail on the same id.
  Suspend();
  // NoRepeat makes holding the shortcut raise one hotkey message instead of a stream.
  registered=binding.Valid&&RegisterHotKey(Handle,HotkeyId,(uint)(binding.Modifiers|NoRepeat),(uint)binding.Key);
  return registered;
 }
 public void Suspend(){if(registered)UnregisterHotKey(Handle,HotkeyId);registered=false;}
 public void RefreshScope(QuickLaunchBinding binding,bool editing)
 {
  if(editing||!AllowedForeground()){Suspend();return;}
  if(!registered)Bind(binding);
 }
 protected override void WndProc(ref Message m)
 {
  // 0x312 is WM_HOTKEY, and the id check ignores hotkeys from other registrations.
  if(m.Msg==0x312&&m.WParam.ToInt32()==HotkeyId&&AllowedForeground())Pressed?.Invoke();
  base.WndProc(ref m);
 }
 public void Dispose(){Suspend();DestroyHandle();}
}

sealed class NumpadAttackHotkey:IDisposable
{
 delegate IntPtr HookProc(int code,IntPtr message,IntPtr data);
 [StructLayout(LayoutKind.Sequential)]struct KeyboardData{public uint Key,Scan,Flags,Time;public UIntPtr Extra;}
 [DllImport("user32.dll",SetLastError=true)]static extern IntPtr SetWindowsHookEx(int id,HookProc callback,IntPtr module,uint thread);
 [DllImport("user32.dll")]static extern bool UnhookWindowsHookEx(IntPtr hook);
 [DllImport("user32.dll")]static extern IntPtr CallNextHookEx(IntPtr hook,int code,IntPtr message,IntPtr data);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern IntPtr GetModuleHandle(string? name);
 readonly HookProc callback;readonly Func<bool> editing;IntPtr hook;bool down;
 public event Action? Pressed;
 /// <summary>
 /// Keeping the delegate in a field stops the garbage collector from freeing it while Windows still
 /// calls it.
 /// </summary>
 public NumpadAttackHotkey(Func<bool> editing){this.editing=editing;callback=OnKeyboard;}
 /// <summary>
 /// Hook type 13 is WH_KEYBOARD_LL, and thread 0 makes it see keys for every application.
 /// </summary>
 public bool Bind(){hook=SetWindowsHookEx(13,callback,GetModuleHandle(null),0);return hook!=IntPtr.Zero;}
 /// <summary>
 /// Scan code 80 with the extended bit clear is the keypad key, not the separate arrow key with the
 /// same scan code.
 /// </summary>
 internal static bool Matches(uint scan,uint flags)=>scan==80u&&(flags&1)==0;
 IntPtr OnKeyboard(int code,IntPtr message,IntPtr data)
 {
  // Flag 0x80 marks key-up, and down suppresses auto-repeat so one press fires once; returning 1
  // swallows the key only when we own it.
  if(code>=0){var item=Marshal.PtrToStructure<KeyboardData>(data);if(Matches(item.Scan,item.Flags)){bool up=(item.Flags&0x80)!=0;bool own=QuickLaunchHotkey.AllowedForeground()&&!editing();if(up)down=false;else{bool fresh=!down;down=true;if(fresh&&own)Pressed?.Invoke();}if(own)return new IntPtr(1);}}
  return CallNextHookEx(hook,code,message,data);
 }
 public void Dispose(){if(hook!=IntPtr.Zero){UnhookWindowsHookEx(hook);hook=IntPtr.Zero;}}
}

sealed class HotkeyPicker:Form
{
 public QuickLaunchBinding Binding{get;private set;}
 public HotkeyPicker(QuickLaunchBinding current)
 {
  Binding=current;Text="Клавиша быстрого пуска";ClientSize=new(480,150);FormBorderStyle=FormBorderStyle.FixedDialog;StartPosition=FormStartPosition.CenterParent;MinimizeBox=MaximizeBox=false;KeyPreview=true;
  Controls.Add(new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Text="Нажмите клавишу или сочетание Ctrl / Alt / Shift.\nПо умолчанию: Num1 на цифровой клавиатуре (NumLock включён).\nNum2 — общий режим атаки; Insert — радар. Esc — отмена.",Font=new("Segoe UI",10)});
  // Bits 1, 2 and 4 match RegisterHotKey's Alt, Control and Shift flags, and Insert and NumPad2
  // are refused, leaving the dialog open.
  KeyDown+=(_,e)=>{e.SuppressKeyPress=true;if(e.KeyCode==Keys.Escape){DialogResult=DialogResult.Cancel;return;}var next=new QuickLaunchBinding{Key=(int)e.KeyCode,Modifiers=(e.Alt?0x0001:0)|(e.Control?0x0002:0)|(e.Shift?0x0004:0)};if(next.Valid&&next.Key!=(int)Keys.Insert&&next.Key!=(int)Keys.NumPad2){Binding=next;DialogResult=DialogResult.OK;}};
 }
}
