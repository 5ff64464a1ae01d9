using System;
using System.Runtime.InteropServices;
using Rewired.Utils;

/// <summary>
/// P/Invoke wrappers for user32 window, cursor, raw input, system metric and keyboard layout calls.
/// </summary>
internal static partial class UserWindowApi
{
	[DllImport("user32.dll")]
	public static extern IntPtr GetActiveWindow();

	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern IntPtr GetForegroundWindow();

	/// <summary>
	/// On 32-bit processes the Ptr entry points are used only through the size-checked wrappers
	/// below.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "GetWindowLongW", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetWindowLong32(IntPtr hWnd, int index);

	[DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int index);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", CharSet = CharSet.Unicode)]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr value);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongW", CharSet = CharSet.Unicode)]
    private static extern IntPtr SetWindowLong32(IntPtr hWnd, int index, IntPtr value);

	/// <summary>
	/// Passing IntPtr.Zero as the list lets a caller ask for the device count first, then allocate
	/// and call again.
	/// </summary>
	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern uint GetRawInputDeviceList(IntPtr deviceList, ref uint deviceCount, uint size);

	[DllImport("user32.dll")]
	public static extern uint GetRegisteredRawInputDevices(IntPtr devices, ref uint deviceCount, uint size);

	[DllImport("user32.dll")]
	public static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint winIni);

	[DllImport("user32.dll")]
	public static extern int GetSystemMetrics(int index);

	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern bool GetCursorPos(out IntPoint point);

	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern bool CloseDesktop(IntPtr desktop);

	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern bool ClientToScreen(IntPtr hWnd, out IntPoint point);

	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern bool GetClientRect(IntPtr hWnd, out PackedRect rect);

	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern bool GetWindowRect(IntPtr hWnd, out PackedRect rect);

	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern uint MapVirtualKeyW(uint code, uint mapType);

	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern IntPtr GetKeyboardLayout(int threadId);

	/// <summary>
	/// The name buffer is written as UTF-16, so the caller must allocate it in chars times two
	/// bytes.
	/// </summary>
	[DllImport("user32", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	public static extern bool GetKeyboardLayoutNameW(IntPtr name);

	/// <summary>
	/// Zero means nothing cached yet; a zero result from GetActiveWindow is never kept, so the next
	/// call asks again.
	/// </summary>
	private static IntPtr cachedActiveWindow = IntPtr.Zero;

    /// <summary>
    /// IntPtr.Size picks the entry point, so the same call works in a 32-bit and a 64-bit player.
    /// </summary>
    public static IntPtr GetWindowLong(IntPtr hWnd, int index)
    {
        if (IntPtr.Size == 4)
            return GetWindowLong32(hWnd, index);
        return GetWindowLongPtr64(hWnd, index);
    }

    public static IntPtr SetWindowLong(IntPtr hWnd, int index, IntPtr value)
    {
        if (IntPtr.Size == 4)
            return SetWindowLong32(hWnd, index, value);
        return SetWindowLongPtr64(hWnd, index, value);
    }

    /// <summary>
    /// Outside the editor the first non-zero handle is reused for the rest of the run. In the
    /// editor it is fetched on every call, since the active window there can change.
    /// </summary>
    public static IntPtr GetCachedActiveWindow()
    {
        if (!UnityTools.isEditor && cachedActiveWindow != IntPtr.Zero)
            return cachedActiveWindow;
        return cachedActiveWindow = GetActiveWindow();
    }
}
