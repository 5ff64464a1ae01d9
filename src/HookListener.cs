/*
 * Installs one process-wide Windows hook and forwards each hooked message to a managed callback.
 * The constructor registers the only instance in a static field, because the native callback is a
 * static method that must find its state through that field. InstallHook stores the callback,
 * keeps the delegate alive and registers it. For each call, HookCallback copies the structure at
 * lParam, decodes four fields with pointer-width-aware offsets, invokes the callback and passes
 * the call down the hook chain. Dispose or the finalizer removes the hook and clears the
 * singleton.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils.Attributes;

internal class HookListener : IDisposable {

    /// <summary>
    /// A second constructor call throws while this is set. It is cleared only when the instance
    /// that owns it is released.
    /// </summary>
    private static HookListener _instance;

    /// <summary>
    /// Holding the delegate in a field keeps the garbage collector from collecting it while native
    /// code still holds its function pointer.
    /// </summary>
    private HookProcedureDelegate _hookProcedure;
    private Action<NativeWord, NativeUWord, uint, IntPtr> _callback;
    /// <summary>
    /// Reused for every hook call, so decoding does not allocate. It is not synchronized.
    /// </summary>
    private byte[] _buffer;
    private readonly bool _is64Bit;
    private HookData _hookData;
    private bool _disposed;

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr SetWindowsHookEx(int hookId, HookProcedureDelegate hookProcedure, IntPtr moduleHandle, uint threadId);

    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern bool UnhookWindowsHookEx(IntPtr hookHandle);

    [DllImport("user32.dll", EntryPoint = "CallNextHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr CallNextHookEx(IntPtr hookHandle, int code, IntPtr wParam, IntPtr lParam);

    private IntPtr _hookHandle = IntPtr.Zero;

    public HookListener() {
        if (_instance != null) throw new Exception("Singleton instance already exists!");
        _instance = this;
        _is64Bit = IntPtr.Size == 8;
        // Large enough for two pointers, a uint padded to pointer alignment and the window handle:
        // 32 bytes on 64-bit and 16 on 32-bit.
        _buffer = new byte[IntPtr.Size * 4];
    }

    /// <summary>
    /// Calling this again replaces the stored callback and delegate and overwrites _hookHandle
    /// without unhooking the earlier handle.
    /// </summary>
    public void InstallHook(Action<NativeWord, NativeUWord, uint, IntPtr> callback, bool currentThreadOnly) {
        _callback = callback;
        _hookProcedure = new HookProcedureDelegate(HookCallback);
        uint threadId = 0u;
#pragma warning disable 0618
        if (currentThreadOnly) threadId = (uint)AppDomain.GetCurrentThreadId();
#pragma warning restore 0618
        // If this fails, it is only logged. _hookHandle stays zero and RemoveHook then returns at
        // once.
        _hookHandle = SetWindowsHookEx(4, _hookProcedure, IntPtr.Zero, threadId);
        if (_hookHandle == IntPtr.Zero) {
            Rewired.Logger.LogError("SetWindowsHookEx Failed");
        }
    }

    /// <summary>
    /// Clears the handle only after a successful unhook, so a failed attempt can be retried.
    /// Calling this twice is harmless.
    /// </summary>
    public void RemoveHook() {
        if (_hookHandle == IntPtr.Zero) return;
        if (UnhookWindowsHookEx(_hookHandle)) _hookHandle = IntPtr.Zero;
        else Rewired.Logger.LogError("UnhookWindowsHookEx Failed");
    }

    /// <summary>
    /// The callback must be static and carry this attribute so ahead-of-time compiled runtimes can
    /// marshal it. Its state comes from the _instance singleton.
    /// </summary>
    [MonoPInvokeCallback(typeof(HookProcedureDelegate))]
    private static IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam) {
        HookListener instance = _instance;
        // Copies the full buffer length, which is 32 bytes on 64-bit or 16 on 32-bit, from the
        // native structure at lParam.
        Marshal.Copy(lParam, instance._buffer, 0, instance._buffer.Length);
        int offset = 0;
        instance._hookData.LParam = NativeWord.FromBytes(instance._buffer, offset);
        offset += NativeWord.PointerSize;
        instance._hookData.WParam = NativeUWord.FromBytes(instance._buffer, offset);
        offset += NativeUWord.PointerSize;
        instance._hookData.Message = BitConverter.ToUInt32(instance._buffer, offset);
        offset += 4;
        // After two 8-byte words and a 4-byte uint, the offset is 20. Skipping 4 padding bytes
        // reads the handle at 24..31. On 32-bit the offset is 12 and the handle is read at 12..15
        // with no padding.
        if (instance._is64Bit) {
            instance._hookData.HWnd = new IntPtr(BitConverter.ToInt64(instance._buffer, offset + 4));
        } else {
            instance._hookData.HWnd = new IntPtr(BitConverter.ToInt32(instance._buffer, offset));
        }
        // Negative codes must go straight to the next hook without processing, so the callback
        // runs only for codes of zero or more. The buffer is still decoded in every case.
        if (code >= 0) {
            instance._callback.Invoke(instance._hookData.LParam, instance._hookData.WParam, instance._hookData.Message, instance._hookData.HWnd);
        }
        // Always passes the call on, so other hooks in the chain still see the message.
        return CallNextHookEx(instance._hookHandle, code, wParam, lParam);
    }

    public void Dispose() {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    ~HookListener() {
        ReleaseResources(false);
    }

    /// <summary>
    /// The _disposed guard makes release run once. Both the Dispose and finalizer paths unhook,
    /// because the hook handle is unmanaged.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if (_disposed) return;
        RemoveHook();
        if (_instance == this) _instance = null;
        _disposed = true;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr HookProcedureDelegate(int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Holds the fields decoded from the last hook call. It is overwritten on every call.
    /// </summary>
    private struct HookData {
        public IntPtr LParam;
        public IntPtr WParam;
        public uint Message;
        public IntPtr HWnd;
    }
}
