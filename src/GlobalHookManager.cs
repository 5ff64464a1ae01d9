/*
 * Installs a Windows call-window-procedure hook and hands each hooked call's decoded data to a
 * client callback. The constructor claims a single static instance, and StartHook registers the
 * static OnWindowsHookCallback, which reaches the buffer, the hook handle and the client delegate
 * through that instance. Each call copies a fixed-size block from lParam, unpacks four fields into
 * the reused hookData, calls the client for non-negative codes and then chains to the next hook.
 * StopHook, Dispose or the finalizer remove the hook.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Attributes;

internal class GlobalHookManager : IDisposable {

    private const int WH_CALLWNDPROC = 4;

    // SINGLETON

    private static GlobalHookManager _instance;

    // INTERNAL

    // WinAPI

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    private static extern System.IntPtr SetWindowsHookEx(int code, HookProc func, IntPtr hInstance, uint threadID);

    [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    private static extern bool UnhookWindowsHookEx(IntPtr hInstance);

    [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    private static extern System.IntPtr CallNextHookEx(IntPtr hInstance, int nCode, System.IntPtr wParam, System.IntPtr lParam);

    // OTHER

    private struct HookEventData {
        public IntPtr Sender;
        public IntPtr Payload;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    private IntPtr hook = IntPtr.Zero;

    private Action<EventSource, EventPayload, uint, IntPtr> callbackDelegate;
    private HookProc hookProc;
    private readonly bool is64Bit;

    private byte[] cmpBuff;

    private HookEventData hookData;

    private bool disposed;

    // CONSTRUCTOR

    public GlobalHookManager() {
        // A second live instance throws because the static callback can reach only one instance;
        // disposing the current one frees the slot.
        if(_instance != null) throw new Exception("Singleton instance already exists!");
        _instance = this;
        // determine if we are running as an x64 bit process
        is64Bit = IntPtr.Size == 8;
        // Three pointer-sized fields plus a 4-byte time, padded to pointer alignment: 32 bytes on
        // 64-bit, 16 on 32-bit. Each hook call copies exactly this many bytes.
        cmpBuff = new byte[IntPtr.Size * 4];
    }

    // METHODS

    public void StartHook(Action<EventSource, EventPayload, uint, IntPtr> callback, bool useThreadId) {
        this.callbackDelegate = callback;
        this.hookProc = OnWindowsHookCallback; // copy callback to a member variable so its memory address doesn't get reclaimed/moved

        // Setting the threadID to zero makes it a system-wide global hook

        uint threadId = 0;
        if(useThreadId) {
            threadId = (uint)AppDomain.GetCurrentThreadId();
        }

        hook = SetWindowsHookEx(WH_CALLWNDPROC, this.hookProc, IntPtr.Zero, threadId);

        // Failure is only logged: hook stays zero, so a later StopHook does nothing.
        if(hook == IntPtr.Zero) {
            Logger.LogError("SetWindowsHookEx Failed");

        }
    }

    public void StopHook() {
        if(this.hook == System.IntPtr.Zero) return;
        bool result = UnhookWindowsHookEx(this.hook);
        // On failure the handle is kept, so a later StopHook call can try again.
        if(result == false) { // in case it failed
            Logger.LogError("UnhookWindowsHookEx Failed");
            return;
        }
        this.hook = System.IntPtr.Zero;
    }

    /// <summary>
    /// Being static, the callback reaches all state through _instance, which must be set for as
    /// long as the hook is installed.
    /// </summary>
    [MonoPInvokeCallback(typeof(HookProc))]
    static private IntPtr OnWindowsHookCallback(int aCode, IntPtr wParam, IntPtr lParam) {

        System.Runtime.InteropServices.Marshal.Copy(lParam, _instance.cmpBuff, 0, _instance.cmpBuff.Length);
        int offset = 0;

        _instance.hookData.Sender = (IntPtr)EventSource.FromBytes(_instance.cmpBuff, offset);
        offset += EventSource.PointerSize;

        _instance.hookData.Payload = (IntPtr)EventPayload.FromBytes(_instance.cmpBuff, offset);
        offset += EventPayload.PointerSize;

        _instance.hookData.Time = BitConverter.ToUInt32(_instance.cmpBuff, offset);
        offset += sizeof(Int32);

        // On 64-bit, the 4 padding bytes after Time are skipped to reach the 8-byte-aligned field;
        // if both pointer fields take 8 bytes, Time ends at offset 20 and ExtraInfo is read from
        // bytes 24 to 31, the end of the 32-byte buffer.
        if(_instance.is64Bit) {
            _instance.hookData.ExtraInfo = new IntPtr(BitConverter.ToInt64(_instance.cmpBuff, offset + 4));
        } else {
            _instance.hookData.ExtraInfo = new IntPtr(BitConverter.ToInt32(_instance.cmpBuff, offset));
        }

        // Negative codes are not processed here and go straight to the next hook.
        if(aCode >= 0) {
            // Pass the call to the client method
            _instance.callbackDelegate((EventSource)_instance.hookData.Sender, (EventPayload)_instance.hookData.Payload, _instance.hookData.Time, _instance.hookData.ExtraInfo);
        }

        // The call is always passed on so later hooks in the chain still receive it.
        return CallNextHookEx(_instance.hook, aCode, wParam, lParam);
    }

    public void Dispose() {
        Dispose5(true);
        GC.SuppressFinalize(this);
    }

    ~GlobalHookManager() {
        Dispose5(false);
    }

    /// <summary>
    /// The disposed flag makes repeat calls do nothing; Dispose and the finalizer both run this
    /// same unhooking.
    /// </summary>
    protected virtual void Dispose5(bool disposing) {
        if(disposed) return;

        StopHook();

        // The slot is cleared only if it still holds this object, which lets a new instance be
        // constructed.
        if(_instance == this) _instance = null;

        disposed = true;
    }
}
