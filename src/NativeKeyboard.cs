using System;
using System.Runtime.InteropServices;

/// <summary>
/// user32 calls of the Raw Input source and its keyboard and mouse: windows, cursor, key states,
/// keyboard layout, system metrics and the raw input device list.
/// </summary>
internal static class NativeKeyboard
{
    private static IntPtr mainWindow = IntPtr.Zero;

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr GetActiveWindow();

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    public static extern uint GetRawInputDeviceList(IntPtr deviceList, ref uint deviceCount, uint size);

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    public static extern int GetSystemMetrics(int index);

    [DllImport("user32", EntryPoint = "MapVirtualKeyW", CallingConvention = CallingConvention.StdCall)]
    public static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr GetKeyboardLayout(int threadId);

    [DllImport("user32", EntryPoint = "GetKeyboardLayoutNameW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern bool GetKeyboardLayoutName(IntPtr name);

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    public static extern short GetKeyState(int virtualKey);

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    public static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    public static extern bool GetKeyboardState(IntPtr keyStates);

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    public static extern bool GetCursorPos(out IntPoint point);

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    private static extern bool ClientToScreen(IntPtr hWnd, ref IntPoint point);

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    public static extern bool GetClientRect(IntPtr hWnd, out PackedRect rect);

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    public static extern bool GetWindowRect(IntPtr hWnd, out PackedRect rect);

    [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

    /// <summary>
    /// The screen position of the window's client area origin.
    /// </summary>
    public static bool GetClientOrigin(IntPtr hWnd, out IntPoint origin)
    {
        origin = default(IntPoint);
        return ClientToScreen(hWnd, ref origin);
    }

    /// <summary>
    /// The application's own window: the first active window found is kept for the rest of the run.
    /// </summary>
    public static IntPtr GetMainWindow()
    {
        if (mainWindow == IntPtr.Zero)
        {
            mainWindow = GetActiveWindow();
        }
        return mainWindow;
    }
}
