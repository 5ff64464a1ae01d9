using System;
using System.Runtime.InteropServices;

using Rewired.Interfaces;

/// <summary>
/// Windows only. Hooks window procedure calls through the Windows API and passes the message data to a handler.
/// </summary>
internal class MessageListener : IDisposable {
    /// <summary>
    /// WH_CALLWNDPROC hooks see messages sent to a window before its window procedure handles them.
    /// </summary>
    private const int WH_CALLWNDPROC = 4;

    /// <summary>
    /// StdCall matches the calling convention user32 uses to invoke hook procedures.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    // Ports functions from user32 (win32 API)
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr SetWindowsHookEx(int p0, HookProc p1, IntPtr p2, uint p3);

    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern bool UnhookWindowsHookEx(IntPtr p0);

    [DllImport("user32.dll", EntryPoint = "CallNextHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr CallNextHookEx(IntPtr p0, int p1, IntPtr p2, IntPtr p3);

    // Data passed to the hook procedure
    private struct HookData {
        public IntPtr Source;
        public IntPtr Target;
        public uint Flags;
        public IntPtr ExtraInfo;
    }

    /// <summary>
    /// Handle of the hook; set to IntPtr.Zero if not hooked.
    /// </summary>
    private IntPtr _hookHandle = IntPtr.Zero;

    /// <summary>
    /// Reference to the current singleton. Only one instance of this class can be constructed at a time. This ensures the delegate passed
    /// to the window is unique.
    /// </summary>
    private static MessageListener _instance;

    /// <summary>
    /// The delegate passed to user32 so it can call the callback functions.
    /// This must be a class-level variable so its reference can be kept to stop GC from disposing it.
    /// </summary>
    private MessageListener.HookProc _hookProc;

    /// <summary>
    /// The managed callback invoked for each hooked message.
    /// </summary>
    private System.Action<WindowMessageSource, InputDevice, uint, IntPtr> _callback;

    // keeps track of sizeof IntPtr
    private readonly bool _is64Bit;
    private byte[] _buffer;

    private HookData _hookData;

    /// <summary>
    /// When hooking is no longer needed, call this method to release it. Message handling will
    /// continue normally afterwards.
    /// </summary>
    public void Uninstall() {
        // Does nothing when not hooked, so repeated calls and calls after a failed Install are
        // harmless.
        if(_hookHandle == IntPtr.Zero) return;

        // Remove current hook
        bool unhookSuccess = UnhookWindowsHookEx(_hookHandle);
        if(unhookSuccess == false) Rewired.Logger.LogError("UnhookWindowsHookEx Failed");
        // Cleared even when unhooking fails, so a later call will not try again.
        _hookHandle = IntPtr.Zero;
    }

    public MessageListener() {
        // Ensure singleton instance
        if(_instance != null) throw new Exception("Singleton instance already exists!");
        _instance = this;
        _is64Bit = IntPtr.Size == 8;
        // Room for three pointers and one 4-byte flags field. That is 28 bytes on 64-bit and 16
        // bytes on 32-bit.
        _buffer = new byte[(IntPtr.Size * 3) + 4];
    }

    public void Install(System.Action<WindowMessageSource, InputDevice, uint, IntPtr> callback, bool currentThreadOnly) {
        _callback = callback;

        // NOTE: This callback must be a class-level variable stored in a managed reference (it is OK that it is on the instance)
        _hookProc = new HookProc(HookCallback);

        uint threadId = 0; // threadID = 0, the hook is not tied to a specific thread
        // SetWindowsHookEx expects a native thread id, which is what GetCurrentThreadId returns.
        if(currentThreadOnly) threadId = (uint)AppDomain.GetCurrentThreadId();
        _hookHandle = SetWindowsHookEx(WH_CALLWNDPROC, _hookProc, IntPtr.Zero, threadId);
        // Failure is only logged, and the handle stays zero.
        if(_hookHandle == IntPtr.Zero) {
            Rewired.Logger.LogError("SetWindowsHookEx Failed");
        }
    }

    /// <summary>
    /// The callback is static, so it reaches instance state through _instance. This is why only one
    /// listener may exist.
    /// </summary>
    [Rewired.Utils.Attributes.MonoPInvokeCallback(typeof(HookProc))]
    private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam) {
        // Get the data from unmanaged memory
        Marshal.Copy(lParam, _instance._buffer, 0, _instance._buffer.Length);

        // Convert to structure
        int startIndex = 0;
        // Fields are read in order, each pointer taking PointerSize bytes. On 64-bit this puts
        // Flags at offset 16.
        _instance._hookData.Source = (IntPtr)WindowMessageSource.FromBytes(_instance._buffer, startIndex);
        startIndex += WindowMessageSource.PointerSize;
        _instance._hookData.Target = (IntPtr)InputDevice.FromBytes(_instance._buffer, startIndex);
        startIndex += InputDevice.PointerSize;
        _instance._hookData.Flags = BitConverter.ToUInt32(_instance._buffer, startIndex);
        startIndex += 4;
        if(_instance._is64Bit) {
            // On 64-bit, four padding bytes follow Flags, so this reads at offset 24. Only 4 bytes
            // are read on either size.
            _instance._hookData.ExtraInfo = new IntPtr(BitConverter.ToInt32(_instance._buffer, startIndex + 4));
        } else {
            _instance._hookData.ExtraInfo = new IntPtr(BitConverter.ToInt32(_instance._buffer, startIndex));
        }

        // Only pass the message to the handler when nCode is non-negative
        if(nCode >= 0) {
            _instance._callback((WindowMessageSource)_instance._hookData.Source, (InputDevice)_instance._hookData.Target, _instance._hookData.Flags, _instance._hookData.ExtraInfo);
        }
        
        // Always passed on, including for negative nCode, so later hooks and the window still get
        // the message.
        return CallNextHookEx(_instance._hookHandle, nCode, wParam, lParam);
    }

    /// <summary>
    /// Dispose the object.
    /// </summary>
    public void Dispose() {
        ReleaseResources(true);
        // The finalizer is skipped because the hook is already removed.
        GC.SuppressFinalize(this);
    }

    ~MessageListener() {
        // If Dispose is never called, the finalizer still removes the hook.
        ReleaseResources(false);
    }

    protected virtual void ReleaseResources(bool disposing) {
        // Check for re-entrancy
        if(_disposed) return;

        // Free other state (managed objects).
        Uninstall();
        // Clears the singleton only if it still refers to this object, so a newer listener is not
        // dropped.
        if(ReferenceEquals(_instance, this)) _instance = null;
        _disposed = true;
    }

    private bool _disposed = false;
}
