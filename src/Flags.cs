/*
 * Parses data behind native pointers and runs a Windows call-window-procedure hook that passes
 * each intercepted message to a managed callback. WindowMessageHook is a singleton, because the
 * static HookCallback has no other way to reach its state. The constructor registers the instance.
 * InstallHook stores the callback and hook handle, then each hook call parses lParam into shared
 * HookEventData before chaining onward. Dispose unhooks and clears the instance. The other helpers
 * read a UTF-16 string of known byte size, strip a path to its last backslash segment, and map two
 * message codes to DeviceMessageArgs.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Attributes;

[StructLayout(LayoutKind.Sequential)]
internal struct NativeHookHeader
{
    public ushort Flags;
    public ushort Code;
    public int Length;
    public IntPtr Handle;

    /// <summary>
    /// Two ushorts and an int take 8 bytes, plus one pointer: 12 on a 32-bit process, 16 on a
    /// 64-bit one.
    /// </summary>
    public static int HeaderSize { get { return 8 + IntPtr.Size; } }
}

internal static class NativeStringReader
{
    /// <summary>
    /// Returns null when sizeInBytes is zero or negative. If the last two bytes are already zero,
    /// it reads in place. Otherwise it copies into a block two bytes larger and writes a UTF-16
    /// terminator after the data: for sizeInBytes 6 it allocates 8, copies 6 and zeroes bytes 6–7.
    /// </summary>
    public static string ReadUnicodeString(IntPtr inAddress, int sizeInBytes)
    {
        IntPtr outAddress;

        if (sizeInBytes > 0)
        {
            // The string already ends with a null character
            if (sizeInBytes >= 2 && Marshal.ReadByte(inAddress, sizeInBytes - 1) == 0)
            {
                if (Marshal.ReadByte(inAddress, sizeInBytes - 2) == 0)
                {
                    return Marshal.PtrToStringUni(inAddress);
                }
            }
            outAddress = Marshal.AllocHGlobal(sizeInBytes + 2);
            Rewired.Utils.NativeTools.CopyMemory(inAddress, outAddress, 0, 0, sizeInBytes, true);
            Marshal.WriteInt16(outAddress, sizeInBytes, 0);
        }
        else
        {
            return null;
        }
        string value = Marshal.PtrToStringUni(outAddress);
        Marshal.FreeHGlobal(outAddress);
        return value;
    }
}

internal class WindowMessageHook : IDisposable
{
    private const int WH_CALLWNDPROC = 4;

    private static WindowMessageHook instance;

    /// <summary>
    /// Holding the delegate in a field keeps it from being garbage collected while native code
    /// still calls through its pointer.
    /// </summary>
    private HookProcedure hookProcedure;
    private IntPtr hookHandle = IntPtr.Zero;
    private Action<WindowContext, InputDevice, uint, IntPtr> callback;
    private byte[] buffer;
    private readonly bool is64Bit;
    private HookEventData eventData;

    private bool disposed;

    public WindowMessageHook()
    {
        // HookCallback reads the static instance, so a second live object would be ambiguous;
        // Dispose4 clears the slot to allow a new one.
        if (instance != null) throw new Exception("Singleton instance already exists!");
        instance = this;
        is64Bit = IntPtr.Size == 8;
        // Sized for three pointer-sized fields plus four bytes, and reused on every hook call.
        buffer = new byte[(IntPtr.Size * 3) + 4];
    }

    public void InstallHook(Action<WindowContext, InputDevice, uint, IntPtr> inCallback, bool inCurrentThreadOnly)
    {
        callback = inCallback;
        hookProcedure = HookCallback;
        uint uintValue = default(uint);
        if (inCurrentThreadOnly)
        {
            // With a thread id of zero the hook covers all threads on the desktop rather than only
            // the calling one.
            uintValue = (uint)AppDomain.GetCurrentThreadId();
        }
        hookHandle = SetWindowsHookEx(WH_CALLWNDPROC, hookProcedure, IntPtr.Zero, uintValue);
        // Failure is only logged; hookHandle stays zero, so UninstallHook later does nothing.
        if (hookHandle == IntPtr.Zero)
        {
            Logger.LogError("SetWindowsHookEx Failed");
        }
    }

    public void UninstallHook()
    {
        if (hookHandle == IntPtr.Zero)
        {
            return;
        }
        // On failure the handle is kept, so a later call can try again.
        if (!UnhookWindowsHookEx(hookHandle))
        {
            Logger.LogError("UnhookWindowsHookEx Failed");
            return;
        }
        hookHandle = IntPtr.Zero;
    }

    [MonoPInvokeCallback(typeof(HookProcedure))]
    private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        int index;
        // Fields are read in sequence, with index advancing past each one's size.
        Marshal.Copy(lParam, instance.buffer, 0, instance.buffer.Length);
        index = 0;
        instance.eventData.FirstPointer = (IntPtr)WindowContext.FromBytes(instance.buffer, index);
        index += WindowContext.PointerSize;
        instance.eventData.SecondPointer = (IntPtr)InputDevice.FromBytes(instance.buffer, index);
        index += InputDevice.PointerSize;
        instance.eventData.Timestamp = BitConverter.ToUInt32(instance.buffer, index);
        index += 4;
        // On 64-bit the last field is read four bytes further on. Only 32 bits are read in both
        // cases.
        if (!instance.is64Bit)
        {
            instance.eventData.ExtraPointer = new IntPtr(BitConverter.ToInt32(instance.buffer, index));
        }
        else
        {
            instance.eventData.ExtraPointer = new IntPtr(BitConverter.ToInt32(instance.buffer, index + 4));
        }
        // When nCode is negative the callback is skipped, but the message is still passed to the
        // next hook.
        if (nCode >= 0)
        {
            instance.callback.Invoke((WindowContext)instance.eventData.FirstPointer, (InputDevice)instance.eventData.SecondPointer, instance.eventData.Timestamp, instance.eventData.ExtraPointer);
        }
        return CallNextHookEx(instance.hookHandle, nCode, wParam, lParam);
    }

    #region InsideClass

    private struct HookEventData
    {
        public IntPtr FirstPointer;
        public IntPtr SecondPointer;
        public uint Timestamp;
        public IntPtr ExtraPointer;
    }

    [DllImport("user32.dll", ExactSpelling = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr SetWindowsHookEx(int p0, HookProcedure p1, IntPtr p2, uint p3);

    [DllImport("user32.dll", ExactSpelling = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern bool UnhookWindowsHookEx(IntPtr p0);

    [DllImport("user32.dll", ExactSpelling = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr CallNextHookEx(IntPtr p0, int p1, IntPtr p2, IntPtr p3);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr HookProcedure(int nCode, IntPtr wParam, IntPtr lParam);

    public void Dispose()
    {
        Dispose4(true);
        GC.SuppressFinalize(this);
    }

    ~WindowMessageHook()
    {
        Dispose4(false);
    }

    protected virtual void Dispose4(bool disposing)
    {
        // Repeated calls do nothing after the first.
        if (disposed) return;

        // Free any unmanaged objects here.
        if (instance == this) instance = null;
        UninstallHook();
        disposed = true;
    }

    #endregion
}

internal static class MessageConverter
{
    /// <summary>
    /// Null or empty input gives an empty string. No backslash, or a trailing one, returns the
    /// input unchanged. "C:\dir\a.txt" gives "a.txt".
    /// </summary>
    public static string GetFileName(string inString)
    {
        int num = default(int);
        if (inString == null || inString == string.Empty) return string.Empty;
        num = inString.LastIndexOf('\\');
        if (num < 0 || num >= inString.Length - 1) return inString;
        return inString.Substring(num + 1);
    }

    /// <summary>
    /// Code 8 maps to Begin, 7 to End, and any other value to None.
    /// </summary>
    public static DeviceMessageArgs ToKeyCategory(uint msg)
    {
        switch (msg)
        {
            case 8U:
                return DeviceMessageArgs.Begin;
            case 7U:
                return DeviceMessageArgs.End;
            default:
                return DeviceMessageArgs.None;
        }
    }
}
