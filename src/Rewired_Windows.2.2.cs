/*
 * Installs a Windows call-window-procedure hook through user32 and forwards each hooked call's
 * decoded data to one managed callback, and adds helpers that trim device paths and map focus
 * codes. WindowHookService is a singleton. The constructor stores itself in a static field because
 * the native callback is static and reaches the buffer, hook handle and user callback only through
 * that field. Callers construct it, call InstallHook, and later call RemoveHook or Dispose;
 * disposing also frees the singleton slot for a new instance.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Attributes;

internal class WindowHookService : IDisposable {

    /// <summary>
    /// Hook type id passed to SetWindowsHookEx; 4 selects the Windows call-window-procedure hook.
    /// </summary>
    private const int WH_CALLWNDPROC = 4;

    private static WindowHookService instance;

    /// <summary>
    /// Holds the delegate given to native code so the garbage collector cannot collect it while the
    /// hook may still call it.
    /// </summary>
    private NativeHookCallback callOtherWindowProcCallback;

    private Action<NativeIntAccessor, NativeUIntAccessor, uint, IntPtr> callback;

    /// <summary>
    /// Scratch buffer reused by every callback, sized to three pointers plus four bytes: 28 bytes
    /// in a 64-bit process and 16 in a 32-bit one.
    /// </summary>
    private byte[] msgBuffer;

    private readonly bool is64Bit;

    private HookEventData message;

    // Was Dispose() already called?
    private bool isDisposed = false;

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr SetWindowsHookEx(int idHook, NativeHookCallback callback, IntPtr hInstance, uint threadId);

    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll", EntryPoint = "CallNextHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);

    private IntPtr hook = IntPtr.Zero;

    public WindowHookService() {
        // A second live instance would replace the static reference the callback depends on, so it
        // is refused until the first is disposed.
        if (instance != null) throw new Exception("Singleton instance already exists!");
        instance = this;
        is64Bit = IntPtr.Size == 8;
        msgBuffer = new byte[(IntPtr.Size * 3) + 4];
    }

    public void InstallHook(Action<NativeIntAccessor, NativeUIntAccessor, uint, IntPtr> callback, bool currentThreadOnly) {
        this.callback = callback;
        callOtherWindowProcCallback = new NativeHookCallback(Callback);
        uint threadId = 0;
        // A thread id of 0 asks Windows to hook every thread on the desktop rather than only the
        // calling one.
        if(currentThreadOnly) threadId = (uint)AppDomain.GetCurrentThreadId();
        hook = SetWindowsHookEx(WH_CALLWNDPROC, callOtherWindowProcCallback, IntPtr.Zero, threadId);
        // On failure the handle stays zero, so a later RemoveHook returns at once.
        if(hook == IntPtr.Zero) { Logger.LogError("SetWindowsHookEx Failed"); return; }
    }

    public void RemoveHook() {
        if (hook == IntPtr.Zero) return;
        // If unhooking fails the handle is kept, so the call can be retried.
        if (!UnhookWindowsHookEx(hook)) { Logger.LogError("UnhookWindowsHookEx Failed"); return; }
        hook = IntPtr.Zero;
    }

    /// <summary>
    /// Static, as Mono ahead-of-time reverse callbacks must be, so all state is reached through the
    /// static instance.
    /// </summary>
    [MonoPInvokeCallback(typeof(NativeHookCallback))]
    private static IntPtr Callback(int nCode, IntPtr wParam, IntPtr lParam) {
        // Copies the fixed-size block at lParam into the shared buffer, then decodes fields in
        // order, advancing curIndex past each one.
        Marshal.Copy(lParam, instance.msgBuffer, 0, instance.msgBuffer.Length);
		int curIndex = 0;

		instance.message.Source = NativeIntAccessor.Convert(NativeIntAccessor.Read(instance.msgBuffer, curIndex));
		curIndex += NativeIntAccessor.Size;

		instance.message.Target = NativeUIntAccessor.Convert(NativeUIntAccessor.Read(instance.msgBuffer, curIndex));
		curIndex += NativeUIntAccessor.Size;

		instance.message.Timestamp = BitConverter.ToUInt32(instance.msgBuffer, curIndex);
		curIndex += 4;

        // In a 64-bit process the four bytes after the timestamp are skipped; in both cases only
        // 32 bits are read into ExtraInfo.
        if (instance.is64Bit) {
            instance.message.ExtraInfo = new IntPtr(BitConverter.ToInt32(instance.msgBuffer, curIndex + 4));
        } else {
            instance.message.ExtraInfo = new IntPtr(BitConverter.ToInt32(instance.msgBuffer, curIndex));
        }
        // Negative codes must be passed on untouched under the Windows hook rules, so only
        // non-negative ones reach the user callback, while CallNextHookEx runs for every code so
        // later hooks still see the message.
        if (nCode >= 0) {
            instance.callback(NativeIntAccessor.Convert(instance.message.Source), NativeUIntAccessor.Convert(instance.message.Target), instance.message.Timestamp, instance.message.ExtraInfo);
        }
        return CallNextHookEx(instance.hook, nCode, wParam, lParam);
    }

    #region IDisposable

    public void Dispose() {
        Dispose14(true);
        GC.SuppressFinalize(this);
    }

    ~WindowHookService() {
        Dispose14(false);
    }

    /// <summary>
    /// Repeated calls return early; the finalizer path also unhooks because the hook handle is
    /// native.
    /// </summary>
    protected virtual void Dispose14(bool disposing) {
        if (isDisposed) return;
        RemoveHook();
        if (instance == this) {
            // This was the singleton. Clear it so it can be created again.
            instance = null;
        }
        isDisposed = true;
    }

    #endregion

    private struct HookEventData {
        public IntPtr Source;
        public IntPtr Target;
        public uint Timestamp;
        public IntPtr ExtraInfo;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr NativeHookCallback(int nCode, IntPtr wParam, IntPtr lParam);
}
internal static class DeviceNameNormalizer {
    /// <summary>
    /// Returns the text after the last backslash, so "a\\b" gives "b"; with no backslash or a
    /// trailing one, as in "a\\", the whole name comes back, and null or empty gives an empty
    /// string.
    /// </summary>
    public static string ExtractFileName(string name) {
        if (name == null || name == string.Empty) return string.Empty;
        int index = name.LastIndexOf('\\');
        if (index < 0 || index >= name.Length - 1) return name;
        return name.Substring(index + 1);
    }

    /// <summary>
    /// Maps 0 to lost focus, 1 and 2 to gained focus, and any other value to None.
    /// </summary>
    public static FocusChangeKind ToFocusEventType(int wParam) {
        switch (wParam) {
            case 0: return FocusChangeKind.LostFocus;
            case 1: case 2: return FocusChangeKind.GainedFocus;
            default: return FocusChangeKind.None;
        }
    }
}
