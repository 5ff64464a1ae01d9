using System;
using System.Runtime.InteropServices;
internal class WindowInterop
{
    [DllImport("user32.dll", EntryPoint = "PeekMessage")]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern int PeekMessage(out RawInputData message, IntPtr hWnd, int filterMin, int filterMax, int removeMessage);
    [DllImport("user32.dll", EntryPoint = "GetMessage")]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern int GetMessage(out RawInputData message, IntPtr hWnd, int filterMin, int filterMax);
    [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern int TranslateMessage(ref RawInputData message);
    [DllImport("user32.dll", EntryPoint = "DispatchMessage")]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern int DispatchMessage(ref RawInputData message);
    [DllImport("user32.dll", EntryPoint = "GetFocus", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetFocus();
    [DllImport("user32.dll", EntryPoint = "GetWindowLong", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetWindowLong32(System.Runtime.InteropServices.HandleRef hWnd, WindowLongIndex index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetWindowLongPtr64(System.Runtime.InteropServices.HandleRef hWnd, WindowLongIndex index);
    [DllImport("user32.dll", EntryPoint = "SetParent", CharSet = CharSet.Unicode)]
    public static extern IntPtr SetParent(System.Runtime.InteropServices.HandleRef hWnd, IntPtr newParent);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong", CharSet = CharSet.Unicode)]
    private static extern IntPtr SetWindowLong32(System.Runtime.InteropServices.HandleRef hWnd, WindowLongIndex index, IntPtr value);
    [DllImport("user32.dll", EntryPoint = "ShowWindow", CharSet = CharSet.Unicode)]
    private static extern bool ShowWindow(System.Runtime.InteropServices.HandleRef hWnd, int command);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", CharSet = CharSet.Unicode)]
    private static extern IntPtr SetWindowLongPtr64(System.Runtime.InteropServices.HandleRef hWnd, WindowLongIndex index, IntPtr value);
    [DllImport("user32.dll", EntryPoint = "CallWindowProc", CharSet = CharSet.Unicode)]
    public static extern IntPtr CallWindowProc(IntPtr previousProc, IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandle(string moduleName);
    [DllImport("user32.dll", EntryPoint = "GetWindowLong", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetWindowLong32(IntPtr hWnd, WindowLongIndex index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, WindowLongIndex index);
    [DllImport("user32.dll", EntryPoint = "IsWindow", CallingConvention = CallingConvention.StdCall)]
    public static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll", EntryPoint = "GetActiveWindow", CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr GetActiveWindow();
    public static IntPtr GetWindowLongAuto(System.Runtime.InteropServices.HandleRef hWnd, WindowLongIndex index)
    {
        // GetWindowLongPtr is not exported by 32-bit user32, so the pointer size picks which entry
        // point is called.
        if (IntPtr.Size == 4)
        {
            return GetWindowLong32(hWnd, index);
        }
        return GetWindowLongPtr64(hWnd, index);
    }
    public static IntPtr SetWindowLongAuto(System.Runtime.InteropServices.HandleRef hWnd, WindowLongIndex index, IntPtr value)
    {
        if (IntPtr.Size == 4)
        {
            return SetWindowLong32(hWnd, index, value);
        }
        return SetWindowLongPtr64(hWnd, index, value);
    }
    public static bool ShowWindow(System.Runtime.InteropServices.HandleRef hWnd, bool show)
    {
        // Maps true to SW_SHOWNORMAL (1) and false to SW_HIDE (0).
        return ShowWindow(hWnd, show ? 1 : 0);
    }
    public static IntPtr GetWindowLongAuto(IntPtr hWnd, WindowLongIndex index)
    {
        if (IntPtr.Size == 4)
        {
            return GetWindowLong32(hWnd, index);
        }
        return GetWindowLongPtr64(hWnd, index);
    }
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal class LogFont
    {
        public int Height;
        public int Width;
        public int Escapement;
        public int Orientation;
        public int Weight;
        public byte Italic;
        public byte Underline;
        public byte StrikeOut;
        public byte CharSet;
        public byte OutPrecision;
        public byte ClipPrecision;
        public byte Quality;
        public byte PitchAndFamily;
        /// <summary>
        /// The face name is fixed at 32 UTF-16 characters, including the terminator, to match the
        /// native layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FaceName;
    }
    private static System.Collections.Generic.List<IntPtr> enumeratedWindows;
    private static bool CollectWindow(IntPtr hWnd, IntPtr lParam)
    {
        // EnumWindows calls back on the calling thread; the lock only guards the list against
        // another FindProcessWindow replacing or reading it at the same time.
        lock (enumeratedWindows)
        {
            enumeratedWindows.Add(hWnd);
        }
        return true;
    }
    private static IntPtr processWindow = IntPtr.Zero;
    public static IntPtr FindProcessWindow()
    {
        // The first matching window is cached for the process lifetime; the search is not repeated
        // even if that window is later destroyed.
        if (processWindow != IntPtr.Zero)
        {
            return processWindow;
        }
        enumeratedWindows = new System.Collections.Generic.List<IntPtr>();
        uint processId = GetCurrentProcessId();
        EnumWindowsProc enumProc = new EnumWindowsProc(CollectWindow);
        IntPtr enumProcPointer = Marshal.GetFunctionPointerForDelegate(enumProc);
        EnumWindows(enumProcPointer, IntPtr.Zero);
        // Keeps the delegate alive until EnumWindows has returned, because the native side only
        // holds the raw function pointer.
        GC.KeepAlive(enumProc);
        GC.KeepAlive(enumProcPointer);
        for (int i = 0; i < enumeratedWindows.Count; i++)
        {
            // A handle collected during enumeration may be gone by now, so it is checked before
            // its owning process is queried.
            if (IsWindow(enumeratedWindows[i]))
            {
                uint windowProcessId;
                GetWindowThreadProcessId(enumeratedWindows[i], out windowProcessId);
                if (windowProcessId == processId)
                {
                    processWindow = enumeratedWindows[i];
                    enumeratedWindows.Clear();
                    return processWindow;
                }
            }
        }
        // When no top-level window belongs to this process the result is the active window, which
        // can be zero, and nothing is cached, so the next call searches again.
        return GetActiveWindow();
    }
    [DllImport("Kernel32", EntryPoint = "GetCurrentProcessId")]
    private static extern uint GetCurrentProcessId();
    [DllImport("User32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(IntPtr enumProc, IntPtr lParam);
    [DllImport("User32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    internal delegate IntPtr WindowProcedure(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NativeLayoutBlock
    {
        public int ValueA;
        public int ValueB;
        public int ValueC;
        public int ValueD;
        public int ValueE;
        public int ValueF;
        public int ValueG;
        public int ValueH;
        public int ValueI;
        public int ValueJ;
        public int ValueK;
        public char CharA;
        public char CharB;
        public char CharC;
        public char CharD;
        public byte FlagA;
        public byte FlagB;
        public byte FlagC;
        public byte FlagD;
        public byte FlagE;
    }
    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
    internal enum WindowLongIndex
    {
        WndProc = -4,
        HInstance = -6,
        HwndParent = -8,
        Style = -0x10,
        ExStyle = -20,
        UserData = -21,
        Id = -12
    }
}
