/*
 * Holds P/Invoke declarations only and keeps no state; each call goes straight to user32.dll.
 * RegisterHotKey and UnregisterHotKey must be given the same window handle and id for a shortcut
 * to be released.
 */
using System;
using System.Runtime.InteropServices;

// The few user32.dll calls App makes: the global shortcut, window messages between copies, and focus
static class Native
{
    /// <summary>
    /// These are bit flags, joined with | into the modifiers argument; MOD_NOREPEAT stops a held
    /// shortcut from sending repeated WM_HOTKEY messages.
    /// </summary>
    public const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_NOREPEAT = 0x4000;
    public const int WM_HOTKEY = 0x0312;

    /// <summary>
    /// The same name gives the same message number in every process, so separate copies can agree
    /// on one message.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int RegisterWindowMessage(string name);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
}
