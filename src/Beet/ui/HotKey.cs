using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

using Microsoft.Shell;

using Keys = System.Windows.Forms.Keys;

namespace Beet.ui {
/// <summary>
/// A system-wide key combination bound to a window. HotKeyPressed is raised on the window's thread
/// whenever the combination is pressed. Windows drops the registration with the window's handle.
/// </summary>
public class HotKey {
  [DllImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
  private static extern bool _RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

  private readonly ModifierKeys modifiers;
  private readonly Keys key;
  private readonly Window window;
  /// <summary>
  /// Unique per combination and below 0xC000, the limit Windows sets for application ids.
  /// </summary>
  private readonly int id;

  public event EventHandler HotKeyPressed;

  public HotKey(ModifierKeys modifiers, Keys key, Window window) {
    this.modifiers = modifiers;
    this.key = key;
    this.window = window;
    this.id = ((int)modifiers << 8) | (int)key;
  }

  /// <summary>
  /// Creates the window's handle if it has none yet. WPF's ModifierKeys flags have the values of
  /// Win32's MOD_* flags, and a Keys value without modifiers is the virtual-key code. Throws
  /// Win32Exception when Windows refuses, e.g. because another program holds the combination.
  /// </summary>
  public void RegisterHotKey() {
    IntPtr handle = new WindowInteropHelper(window).EnsureHandle();
    if (!_RegisterHotKey(handle, id, (uint)modifiers, (uint)key)) {
      throw new Win32Exception();
    }
    HwndSource.FromHwnd(handle).AddHook(WndProc);
  }

  private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
    if (msg == (int)WM.HOTKEY && wParam.ToInt32() == id) {
      handled = true;
      if (HotKeyPressed != null) {
        HotKeyPressed(this, EventArgs.Empty);
      }
    }
    return IntPtr.Zero;
  }
}
}
