using System;
using System.Runtime.InteropServices;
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
