using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Attributes;

internal class HookManager : IDisposable
{
    private static HookManager instance;

    private IntPtr hookHandle = IntPtr.Zero;

    /// <summary>
    /// Held in a field so the delegate given to native code is not collected while the hook is
    /// installed.
    /// </summary>
    private HookProcedure hookProcedure;

	[DllImport("user32", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern IntPtr SetWindowsHookEx(int hookType, HookProcedure procedure, IntPtr module, uint threadId);

	[DllImport("user32", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern bool UnhookWindowsHookEx(IntPtr hook);

	[DllImport("user32", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);

    private Action<WindowSender, WindowHandle, uint, IntPtr> callback;

    private byte[] buffer;

    private readonly bool is64Bit;

    private HookEventData eventData;

    private bool disposed = false;

    /// <summary>
    /// HookCallback is static and reads the one live instance, so a second manager is refused.
    /// </summary>
    public HookManager()
    {
        if (instance != null)
            throw new Exception("Singleton instance already exists!");
        instance = this;
        is64Bit = IntPtr.Size == 8;
        // Room for two pointer-sized fields plus a four-byte value, e.g. 28 bytes on 64-bit and 16
        // on 32-bit.
        buffer = new byte[IntPtr.Size * 3 + 4];
    }

    public void InstallHook(Action<WindowSender, WindowHandle, uint, IntPtr> callback, bool currentThreadOnly)
    {
        uint threadId;
        this.callback = callback;
        hookProcedure = HookCallback;
        threadId = 0;
        // Zero asks for a hook on every thread. Otherwise it covers only the calling thread.
        if (currentThreadOnly)
            threadId = (uint)AppDomain.GetCurrentThreadId();
        hookHandle = SetWindowsHookEx(4, hookProcedure, IntPtr.Zero, threadId);
        if (hookHandle == IntPtr.Zero)
        {
            Logger.LogError("SetWindowsHookEx Failed");
            return;
        }
    }

    /// <summary>
    /// The handle is cleared only when unhooking succeeds, so a failed attempt can be retried.
    /// </summary>
    public void UninstallHook()
    {
        if (hookHandle == IntPtr.Zero)
            return;
        if (!UnhookWindowsHookEx(hookHandle))
        {
            Logger.LogError("UnhookWindowsHookEx Failed");
            return;
        }
        hookHandle = IntPtr.Zero;
    }

    /// <summary>
    /// Static with this attribute because Mono AOT targets can call back only into static methods.
    /// </summary>
    [MonoPInvokeCallback(typeof(HookProcedure))]
    private static IntPtr HookCallback(Int32 nCode, IntPtr wParam, IntPtr lParam)
    {
        Int32 offset; // Used to Parse the Data
        // Copies a fixed number of bytes from lParam before parsing any field.
        Marshal.Copy(lParam, instance.buffer, 0, instance.buffer.Length);
        offset = 0;
        instance.eventData.DeviceHandle = (IntPtr)WindowSender.FromBytes(instance.buffer, offset);
        offset += WindowSender.PointerSize;
        instance.eventData.RawData = (IntPtr)WindowHandle.FromBytes(instance.buffer, offset);
        offset += WindowHandle.PointerSize;
        // On 64-bit the Tag comes from the four bytes after the DataSize field. On 32-bit it reads
        // the same four bytes as DataSize.
        if (instance.is64Bit)
            instance.eventData.Tag = new IntPtr(BitConverter.ToInt32(instance.buffer, offset + 4));
        else
            instance.eventData.Tag = new IntPtr(BitConverter.ToInt32(instance.buffer, offset));
        instance.eventData.DataSize = BitConverter.ToUInt32(instance.buffer, offset);
        offset += 4;
        // A negative code means the message must not be handled, only passed on. It is still
        // forwarded to the next hook below.
        if (nCode >= 0)
            instance.callback((WindowSender)instance.eventData.DeviceHandle, (WindowHandle)instance.eventData.RawData, instance.eventData.DataSize, instance.eventData.Tag);
        return CallNextHookEx(instance.hookHandle, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        Dispose3(true);
        GC.SuppressFinalize(this);
    }

    ~HookManager()
    {
        Dispose3(false);
    }

    /// <summary>
    /// Safe to call more than once. It clears the singleton only if this object holds it, so a
    /// newer instance is left alone.
    /// </summary>
    protected virtual void Dispose3(bool disposing)
    {
        if (disposed)
            return;
        UninstallHook();
        if (instance == this)
            instance = null;
        disposed = true;
    }

    private struct HookEventData
    {
        public IntPtr DeviceHandle;
        public IntPtr RawData;
        public uint DataSize;
        public IntPtr Tag;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr HookProcedure(Int32 nCode, IntPtr wParam, IntPtr lParam);
}
