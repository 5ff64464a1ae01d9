/*
 * Installs a Windows WH_CALLWNDPROC hook through user32 and forwards each hooked message to a
 * managed callback. The constructor registers the one allowed instance in a static field. The
 * static HookCallback reads that field, because the native side calls it without an object.
 * InstallHook stores the callback and keeps the hook delegate in a field while native code holds
 * it. HookCallback decodes the structure behind lParam into a reused buffer, calls the callback
 * for non-negative codes, then passes the message on. Dispose or the finalizer unhooks and clears
 * the static instance.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils.Attributes;

#pragma warning disable 1591

internal class KeyboardHookManager : IDisposable
{
    /// <summary>
    /// Hook type id for SetWindowsHookEx; Windows calls this hook type with messages sent to window
    /// procedures.
    /// </summary>
    private const int WH_CALLWNDPROC = 4;

    /// <summary>
    /// Set by the constructor, which throws while it is non-null, and cleared only by
    /// ReleaseResources of the same object.
    /// </summary>
    private static KeyboardHookManager _instance;

    /// <summary>
    /// Held in a field so the garbage collector does not reclaim the delegate while the native hook
    /// still points at it.
    /// </summary>
    private NativeHookProc _hookProc;
    private Action<NativePointer2, NativePointer, uint, IntPtr> _callback;
    private byte[] _buffer;
    private readonly bool _is64Bit;
    private HookEventData _eventData;
    private bool _disposed;

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr SetWindowsHookEx(int idHook, NativeHookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll", EntryPoint = "CallNextHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    private IntPtr _hookHandle = IntPtr.Zero;

    public KeyboardHookManager()
    {
        if (_instance != null)
        {
            throw new Exception("Singleton instance already exists!");
        }
        _instance = this;
        _is64Bit = IntPtr.Size == 8;
        // Room for three pointer-sized fields plus one 4-byte field: 28 bytes on 64-bit, 16 on
        // 32-bit.
        _buffer = new byte[IntPtr.Size * 3 + 4];
    }

    public void InstallHook(Action<NativePointer2, NativePointer, uint, IntPtr> callback, bool currentThreadOnly)
    {
        _callback = callback;
        _hookProc = new NativeHookProc(HookCallback);
        // Zero asks for every thread; otherwise only the calling OS thread is hooked.
        uint threadId = 0u;
        if (currentThreadOnly)
        {
            threadId = (uint)AppDomain.GetCurrentThreadId();
        }
        _hookHandle = SetWindowsHookEx(WH_CALLWNDPROC, _hookProc, IntPtr.Zero, threadId);
        // Failure is only logged; the handle stays zero, so UninstallHook later does nothing.
        if (_hookHandle == IntPtr.Zero)
        {
            Rewired.Logger.LogError("SetWindowsHookEx Failed");
        }
    }

    public void UninstallHook()
    {
        if (_hookHandle == IntPtr.Zero) return;
        bool result = UnhookWindowsHookEx(_hookHandle);
        // On failure the handle is kept, so a later call can try again.
        if (!result)
        {
            Rewired.Logger.LogError("UnhookWindowsHookEx Failed");
            return;
        }
        _hookHandle = IntPtr.Zero;
    }

    [MonoPInvokeCallback(typeof(NativeHookProc))]
    private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        KeyboardHookManager instance = _instance;
        // Copies the whole buffer length from lParam on every call, even when nCode is negative.
        Marshal.Copy(lParam, instance._buffer, 0, instance._buffer.Length);

        int offset = 0;
        instance._eventData.Source = (IntPtr)NativePointer2.FromBytes(instance._buffer, offset);
        offset += NativePointer2.PointerSize;
        instance._eventData.Payload = (IntPtr)NativePointer.ReadFromBytes(instance._buffer, offset);
        offset += NativePointer.PointerSize;
        instance._eventData.Timestamp = BitConverter.ToUInt32(instance._buffer, offset);
        offset += 4;
        // On 64-bit the four bytes after the uint are padding that aligns the next pointer-sized
        // field to 8 bytes. For example, the timestamp ends at offset 20, so Extra is read at 24.
        // Only four bytes of it are read.
        if (instance._is64Bit)
        {
            instance._eventData.Extra = new IntPtr(BitConverter.ToInt32(instance._buffer, offset + 4));
        }
        else
        {
            instance._eventData.Extra = new IntPtr(BitConverter.ToInt32(instance._buffer, offset));
        }

        // A negative code skips the callback, but the message is still chained below.
        if (nCode >= 0)
        {
            instance._callback(
                (NativePointer2)instance._eventData.Source,
                (NativePointer)instance._eventData.Payload,
                instance._eventData.Timestamp,
                instance._eventData.Extra);
        }

        // Always passes the message on so later hooks in the chain still run.
        return CallNextHookEx(instance._hookHandle, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    ~KeyboardHookManager()
    {
        ReleaseResources(false);
    }

    protected virtual void ReleaseResources(bool disposing)
    {
        // Guarded by _disposed, so Dispose followed by the finalizer, or repeated Dispose calls,
        // release only once.
        if (_disposed) return;
        UninstallHook();
        if (_instance == this)
        {
            _instance = null;
        }
        _disposed = true;
    }

    private struct HookEventData
    {
        public IntPtr Source;
        public IntPtr Payload;
        public uint Timestamp;
        public IntPtr Extra;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr NativeHookProc(int nCode, IntPtr wParam, IntPtr lParam);
}

#pragma warning restore 1591
