/*
 * Installs a user32 window-procedure hook and forwards each message it sees to a handler supplied
 * by the caller. The constructor registers the single instance, and the static callback reads all
 * of its state through that instance. InstallHook stores the handler, keeps the callback delegate
 * alive, and hooks either the current thread or every thread. The callback copies and unpacks the
 * message bytes, calls the handler, and passes the message on. Dispose or the finalizer clears the
 * instance and removes the hook.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Attributes;

internal class MessageHook : IDisposable
{
    /// <summary>
    /// The type of hook to be installed. This monitors messages sent to window procedures.
    /// </summary>
    private const int CallWndProcHook = 4;
    /// <summary>
    /// The static callback can reach state only through this field, so it must be set before any
    /// hook is installed.
    /// </summary>
    private static MessageHook instance;
    private HookProcedure hookProcedure;
    private Action<DeviceSender, DeviceMessage, uint, nint> messageHandler;
    /// <summary>
    /// Zero means no hook is installed, and UninstallHook returns early in that case.
    /// </summary>
    private nint hookHandle = IntPtr.Zero;
    /// <summary>
    /// This buffer is reused for every message and is sized once in the constructor.
    /// </summary>
    private byte[] buffer;
    private readonly bool is64Bit;
    /// <summary>
    /// The callback overwrites these values on each message before handing them to the handler.
    /// </summary>
    private HookEventData eventData;
    private bool disposed;

    [StructLayout(LayoutKind.Sequential)]
    private struct HookEventData
    {
        public nint StartPointer;
        public nint EndPointer;
        public uint Flags;
        public nint ExtraPointer;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint HookProcedure(int nCode, nint wParam, nint lParam);

    // Import the user32 API.
    // SetWindowsHookEx
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern nint SetWindowsHookEx(
        int idHook,
        HookProcedure lpfn,
        nint hmod,
        uint dwThreadId
    );

    // UnhookWindowsHookEx
    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    // CallNextHookEx
    [DllImport("user32.dll", EntryPoint = "CallNextHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern nint CallNextHookEx(nint hhk, int code, nint wParam, nint lParam);

    public MessageHook()
    {
        // Dispose clears the instance, so a new hook can be constructed only after the previous
        // one is disposed.
        if (instance != null) throw new Exception("Singleton instance already exists!");
        instance = this;

        is64Bit = IntPtr.Size == 8;
        // This is 8*3+4 = 28 bytes on 64-bit and 4*3+4 = 16 bytes on 32-bit.
        buffer = new byte[IntPtr.Size*3 + 4];
    }

    public void InstallHook(Action<DeviceSender, DeviceMessage, uint, nint> msgHandler, bool currentThreadOnly)
    {
        messageHandler = msgHandler;
        hookProcedure = HookCallback; // keep a reference so it doesn't get garbage collected
        // A thread id of zero asks Windows to hook all threads on the desktop.
        uint requestedThreadId = 0;
        if (currentThreadOnly)
        {
            requestedThreadId = (uint)AppDomain.GetCurrentThreadId();
        }
        hookHandle = SetWindowsHookEx(CallWndProcHook, hookProcedure, IntPtr.Zero, requestedThreadId);
        // On failure the handle stays zero, so a later UninstallHook does nothing.
        if (hookHandle == IntPtr.Zero)
        {
            Logger.LogError("SetWindowsHookEx Failed");
            return;
        }
    }

    public void UninstallHook()
    {
        if (hookHandle == IntPtr.Zero) return;
        bool ret = UnhookWindowsHookEx(hookHandle);
        // On failure the handle is kept, so a later call can try again.
        if (!ret)
        {
            Logger.LogError("UnhookWindowsHookEx Failed");
            return;
        }
        hookHandle = IntPtr.Zero;
    }

    [MonoPInvokeCallback(typeof(HookProcedure))]
    private static nint HookCallback(int code, nint wParam, nint lParam)
    {
        // Exactly buffer.Length bytes are read from the memory that lParam points to.
        Marshal.Copy(lParam, instance.buffer, 0, instance.buffer.Length);
        // get out the information in the message
        int start = 0;
        instance.eventData.StartPointer = (nint)DeviceSender.FromBytes(instance.buffer, start);
        // The offset advances past each field in order, so the three reads must stay in this
        // sequence.
        start += DeviceSender.Size;
        instance.eventData.EndPointer = (nint)DeviceMessage.FromBytes(instance.buffer, start);
        start += DeviceMessage.Size;
        instance.eventData.Flags = BitConverter.ToUInt32(instance.buffer, start);
        start += 4;
        // On 64-bit the value is read four bytes past the end of Flags, and on 32-bit it is read
        // right after Flags.
        if (instance.is64Bit)
        {
            instance.eventData.ExtraPointer = new IntPtr(BitConverter.ToInt32(instance.buffer, start+4));
        }
        else
        {
            instance.eventData.ExtraPointer = new IntPtr(BitConverter.ToInt32(instance.buffer, start));
        }

        // For a negative code the handler is skipped, but the message is still passed on.
        if (code >= 0)
        {
            instance.messageHandler((DeviceSender)instance.eventData.StartPointer, (DeviceMessage)instance.eventData.EndPointer, instance.eventData.Flags, instance.eventData.ExtraPointer);
        }
        return CallNextHookEx(instance.hookHandle, code, wParam, lParam);
    }

    public void Dispose()
    {
        Dispose5(true);
        GC.SuppressFinalize(this);
    }

    ~MessageHook()
    {
        Dispose5(false);
    }

    protected virtual void Dispose5(bool disposing)
    {
        // The instance is cleared before unhooking, and the finalizer path does the same work as
        // Dispose.
        if (disposed) return;
        if (instance == this) instance = null;
        UninstallHook();
        disposed = true;
    }
}
