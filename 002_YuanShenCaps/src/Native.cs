/*
 * Gathers Win32 constants, callback delegate types and P/Invoke declarations from user32 and
 * kernel32. They cover installing low-level keyboard and mouse hooks, reading key state, finding,
 * inspecting and showing windows, querying window DPI, and registering cross-process window
 * messages. The class holds no state. Callers combine the calls, for example passing
 * GetModuleHandle's result to SetWindowsHookEx and forwarding each hook event with CallNextHookEx.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal static class Native
{
    /// <summary>
    /// Hook type ids for SetWindowsHookEx: 13 installs a low-level keyboard hook, 14 a low-level
    /// mouse hook.
    /// </summary>
    internal const int WhKeyboardLL = 13;
    internal const int WhMouseLL = 14;
    /// <summary>
    /// Values a low-level keyboard hook receives in its message argument; the Sys variants arrive
    /// for key events involving Alt.
    /// </summary>
    internal const int WmKeyDown = 0x0100;
    internal const int WmKeyUp = 0x0101;
    internal const int WmSysKeyDown = 0x0104;
    internal const int WmSysKeyUp = 0x0105;
    /// <summary>
    /// Flag for ChangeWindowMessageFilter that admits the message rather than removing it.
    /// </summary>
    internal const uint MessageFilterAdd = 1;
    internal const int VK_ESCAPE = 0x1B;
    internal const int VK_SHIFT = 0x10;
    internal const int VK_CONTROL = 0x11;
    internal const int VK_MENU = 0x12;
    internal const int VK_LWIN = 0x5B;
    internal const int VK_RWIN = 0x5C;
    internal const int SW_SHOW = 5;

    /// <summary>
    /// A delegate passed to SetWindowsHookEx must stay referenced while the hook is installed, or
    /// the garbage collector may free it while native code still calls it.
    /// </summary>
    internal delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
    internal delegate bool EnumProc(IntPtr window, IntPtr data);

    /// <summary>
    /// SetLastError lets a failed install be read back through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern IntPtr SetWindowsHookEx(int type, HookProc callback, IntPtr module, uint thread);

    [DllImport("user32.dll")]
    internal static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    internal static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr GetModuleHandle(string name);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern uint GetDpiForWindow(IntPtr window);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetWindowDpiAwarenessContext(IntPtr window);

    [DllImport("user32.dll")]
    internal static extern bool AreDpiAwarenessContextsEqual(IntPtr first, IntPtr second);

    [DllImport("user32.dll")]
    internal static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

    /// <summary>
    /// The high bit of the result is set while the key is down at the moment of the call.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    internal static extern bool EnumWindows(EnumProc callback, IntPtr data);

    /// <summary>
    /// length is the buffer capacity in characters; the return value is the count copied, zero for
    /// an empty title or failure.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetWindowText(IntPtr window, StringBuilder text, int length);

    // Window message ids that are registered by name, shared across processes.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern uint RegisterWindowMessage(string name);

    // Lets a lower-integrity sender's messages reach a higher-integrity
    // receiver (UIPI).
    [DllImport("user32.dll")]
    internal static extern bool ChangeWindowMessageFilter(uint message, uint flag);
}
