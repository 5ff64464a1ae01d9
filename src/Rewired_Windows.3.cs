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
internal struct PointerSizedInt
{
    private int value32;
    private long value64;
    private static readonly bool is64Bit;
    public static readonly int PointerSize;
    static PointerSizedInt()
    {
        is64Bit = IntPtr.Size == 8;
        PointerSize = is64Bit ? 8 : 4;
    }
    /// <summary>
    /// Reads 8 bytes on 64-bit and 4 on 32-bit starting at startIndex; the array must hold that
    /// many bytes from there.
    /// </summary>
    public static PointerSizedInt FromBytes(byte[] bytes, int startIndex)
    {
        PointerSizedInt result = default(PointerSizedInt);
        if (is64Bit)
        {
            result.value64 = BitConverter.ToInt64(bytes, startIndex);
        }
        else
        {
            result.value32 = BitConverter.ToInt32(bytes, startIndex);
        }
        return result;
    }
    /// <summary>
    /// On 64-bit the value is truncated to its low 32 bits, e.g. 0x1_0000_0002 becomes 2.
    /// </summary>
    public static implicit operator int(PointerSizedInt obj)
    {
        if (is64Bit)
        {
            return (int)obj.value64;
        }
        return obj.value32;
    }
    public static implicit operator long(PointerSizedInt obj)
    {
        if (is64Bit)
        {
            return obj.value64;
        }
        return obj.value32;
    }
    public override string ToString()
    {
        if (is64Bit)
        {
            return value64.ToString();
        }
        return value32.ToString();
    }
}
internal class MessageHook : IDisposable
{
    internal enum HookScope
    {
        CurrentThread = 0,
        AllThreads = 1
    }
    private delegate IntPtr HookProcedure(int nCode, IntPtr wParam, IntPtr lParam);
    private const int WindowProcHookType = 4;
    private HookProcedure hookProcedure;
    private Action<IntPtr, IntPtr, uint, uint> callback;
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr SetWindowsHookEx(int hookType, HookProcedure procedure, IntPtr module, uint threadId);
    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", CallingConvention = CallingConvention.StdCall)]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll", EntryPoint = "CallNextHookEx", CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);
    private IntPtr hookHandle = IntPtr.Zero;
    public void Install(Action<IntPtr, IntPtr, uint, uint> messageCallback, HookScope scope)
    {
        callback = messageCallback;
        // The delegate is kept in a field so it is not collected while native code still holds the
        // pointer; collecting it would leave the hook calling freed code.
        hookProcedure = HookCallback;
        uint threadId = 0u;
        if (scope == HookScope.CurrentThread)
        {
            // Zero as thread id hooks every thread on the desktop; otherwise only this thread is
            // hooked. AppDomain.GetCurrentThreadId gives the native thread id that
            // SetWindowsHookEx expects, unlike a managed thread id.
            threadId = (uint)AppDomain.GetCurrentThreadId();
        }
        hookHandle = SetWindowsHookEx(4, hookProcedure, IntPtr.Zero, threadId);
    }
    public void Uninstall()
    {
        // The handle is cleared only when unhooking succeeds, so a failed unhook leaves it set and
        // a later call retries.
        if (!(hookHandle == IntPtr.Zero) && UnhookWindowsHookEx(hookHandle))
        {
            hookHandle = IntPtr.Zero;
        }
    }
    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // A negative nCode must be passed straight to the next hook without being processed, so
        // the callback only runs for nCode of zero or more.
        if (nCode >= 0)
        {
            int startIndex = 0;
            // With hook type 4 (WH_CALLWNDPROC) lParam points at a CWPSTRUCT laid out as lParam,
            // wParam, message, hwnd; fields are read by offset in that order, so the names here
            // follow the read order rather than the native field meaning.
            IntPtr hookproc = Marshal.ReadIntPtr(lParam, startIndex);
            startIndex += IntPtr.Size;
            IntPtr messageLParam = Marshal.ReadIntPtr(lParam, startIndex);
            startIndex += IntPtr.Size;
            uint messageWParam = (uint)Marshal.ReadInt32(lParam, startIndex);
            startIndex += 4;
            // On 64-bit the 32-bit field is followed by 4 bytes of padding so the next
            // pointer-sized field is 8-byte aligned; skipping them keeps the last read on the
            // right offset.
            if (IntPtr.Size == 8)
            {
                startIndex += 4;
            }
            uint time = (uint)Marshal.ReadInt32(lParam, startIndex);
            callback(hookproc, messageLParam, messageWParam, time);
        }
        // Always forwards to the next hook, even after the callback runs, so other hooks in the
        // chain still see every message.
        return CallNextHookEx(hookHandle, nCode, wParam, lParam);
    }
    public void Dispose()
    {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }
    ~MessageHook()
    {
        ReleaseResources(false);
    }
    /// <summary>
    /// Guarded by the flag so Dispose followed by the finalizer, or repeated Dispose calls, unhook
    /// only once.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing)
    {
        if (!disposed)
        {
            Uninstall();
            disposed = true;
        }
    }
    private bool disposed;
}
internal class ErrorCodeFactory
{
    public static HResult FromHResult(ErrorCode2 errorCode)
    {
        return FromHResult((int)errorCode);
    }
    public static HResult FromHResult(int errorCode)
    {
        // Zero and negative codes pass through unchanged; a positive code keeps its low 16 bits
        // and is tagged as a Win32-facility failure, e.g. 5 becomes 0x80070005.
        return new HResult((uint)((errorCode <= 0) ? errorCode : ((errorCode & 0xFFFF) | -2147024896)));
    }
}
