/// <summary>
/// Declares Win32 user32 entry points for window handles, window long values, cursor position,
/// client and window rectangles, raw input registration, system metrics and virtual key mapping.
/// GetWindowLongPtr and SetWindowLongPtr check IntPtr.Size and call the 32-bit
/// GetWindowLongW/SetWindowLongW exports in a 32-bit process, or the Ptr exports in a 64-bit one,
/// because 32-bit user32 has no Ptr exports. GetActiveWindow keeps the handle in a static field
/// shared by all callers, so later calls outside the editor reuse it instead of asking Windows
/// again.
/// </summary>
internal static class KeyCodeConverter {
    /// <summary>
    /// Private, so callers reach it through GetActiveWindow and its cache.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetActiveWindow", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    private static extern System.IntPtr GetActiveWindowNative();
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetForegroundWindow", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern System.IntPtr GetForegroundWindow();
    /// <summary>
    /// Only called by the wrappers below when the process is 32-bit.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern System.IntPtr GetWindowLong32(System.IntPtr hWnd, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern System.IntPtr GetWindowLongPtr64(System.IntPtr hWnd, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern System.IntPtr SetWindowLongPtr64(System.IntPtr hWnd, int index, System.IntPtr newLong);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern System.IntPtr SetWindowLong32(System.IntPtr hWnd, int index, System.IntPtr newLong);
    /// <summary>
    /// numDevices is both input and output, and size is the byte size of one device entry.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "GetRegisteredRawInputDevices")]
    public static extern uint GetRegisteredRawInputDevices(System.IntPtr rawInputDevices, ref uint numDevices, uint size);
    [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "SystemParametersInfo")]
    public static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint winIni);
    [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "GetSystemMetrics")]
    public static extern int GetSystemMetrics(int index);
    /// <summary>
    /// Fills the point with the cursor position in screen coordinates and returns false on failure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetCursorPos", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool GetCursorPos(out ScreenPoint point);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "OpenInputDesktop", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern System.IntPtr OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ClientToScreen", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool ClientToScreen(System.IntPtr hWnd, out ScreenPoint point);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetClientRect", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool GetClientRect(System.IntPtr hWnd, out WindowRect rect);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRect", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool GetWindowRect(System.IntPtr hWnd, out WindowRect rect);
    /// <summary>
    /// mapType chooses the direction of the translation, such as virtual key to scan code or back.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MapVirtualKeyW", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern uint MapVirtualKey(uint code, uint mapType);
    /// <summary>
    /// In a 32-bit process IntPtr.Size is 4, so GetWindowLongW is called; in a 64-bit process it is
    /// 8, so GetWindowLongPtrW is called.
    /// </summary>
    public static System.IntPtr GetWindowLongPtr(System.IntPtr hWnd, int index) {
        if (System.IntPtr.Size == 4) {
            return GetWindowLong32(hWnd, index);
        }
        return GetWindowLongPtr64(hWnd, index);
    }
    /// <summary>
    /// Uses the same bitness check as GetWindowLongPtr and returns the value the window held before
    /// the change.
    /// </summary>
    public static System.IntPtr SetWindowLongPtr(System.IntPtr hWnd, int index, System.IntPtr newLong) {
        if (System.IntPtr.Size == 4) {
            return SetWindowLong32(hWnd, index, newLong);
        }
        return SetWindowLongPtr64(hWnd, index, newLong);
    }
    /// <summary>
    /// Outside the editor, the first non-zero handle is returned on every later call. In the
    /// editor, Windows is asked on each call and the cache is overwritten. A zero result is stored
    /// but not reused, so the next call asks again.
    /// </summary>
    public static System.IntPtr GetActiveWindow() {
        if (!Rewired.Utils.UnityTools.isEditor && activeWindow != System.IntPtr.Zero) {
            return activeWindow;
        }
        return activeWindow = GetActiveWindowNative();
    }
    /// <summary>
    /// Zero means no handle has been cached yet.
    /// </summary>
    private static System.IntPtr activeWindow = System.IntPtr.Zero;
}
