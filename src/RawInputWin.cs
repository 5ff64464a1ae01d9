/*
 * Declares user32 raw input entry points as pointer-level P/Invoke signatures, plus enums and
 * structs describing devices, queries and buffered input records. The extern methods are private
 * to the partial RawInputNative class, so only members of that class can call them. Callers pass
 * raw pointers and byte sizes and so own buffer allocation and lifetime.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Rewired.Libraries.SharpDX;
using Point = Rewired.Libraries.SharpDX.Point;

internal static partial class RawInputNative
{
    /// <summary>
    /// The count arrives as a pointer that user32 reads and writes, and cbSize must equal the size
    /// of one list element.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceList", CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    private static extern unsafe int GetRawInputDeviceList(void* pRawInputDeviceList, void* numDevices, int cbSize);

    [DllImport("user32.dll", EntryPoint = "GetRegisteredRawInputDevices", CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    private static extern unsafe int GetRegisteredRawInputDevices(void* pRawInputDevices, void* numDevices, int cbSize);

    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW", CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    private static extern unsafe int GetRawInputDeviceInfoW(void* device, int command, void* data, void* dataSize);

    /// <summary>
    /// The native int result is marshalled directly as RawInputRegistration.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "RegisterRawInputDevices", CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    private static extern unsafe RawInputRegistration RegisterRawInputDevices(void* pRawInputDevices, int uiDevices, int cbSize);

    /// <summary>
    /// Passing null data asks Win32 to write the required size through dataSize, allowing a size
    /// query before the real read.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetRawInputBuffer", CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    private static extern unsafe int GetRawInputBuffer(void* data, void* dataSize, int sizeHeader);

    [DllImport("user32.dll", EntryPoint = "GetRawInputData", CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    private static extern unsafe int GetRawInputData(
        void* hRawInput,
        int uiCommand,
        void* pData,
        void* pcbSize,
        int cbSizeHeader);
}

internal enum RawInputDeviceKind
{
    None = 0,
    Mouse = 1,
    Keyboard = 2,
    Hid = 3,
}

/// <summary>
/// Bit flags combine, so Enabled with Extended gives 17.
/// </summary>
[Flags]
internal enum RawInputFlags
{
    None = 0,
    Enabled = 1,
    Extended = 16,
}

/// <summary>
/// Sequential layout keeps Header before Data when mapped onto native memory.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RawInputPair
{
    public RawInputCursor Header;
    public PayloadUnion Data;
}

internal enum RawInputQuery
{
    Default = 0,
    Device = 1,
    Name = 2,
    Info = 3,
    Data = 4,
}

/// <summary>
/// IntPtr fields make this struct's size differ between 32-bit and 64-bit processes.
/// </summary>
internal struct RawInputData
{
    public IntPtr Handle;
    public uint Sequence;
    public IntPtr Reserved;
    public IntPtr Payload;
    public uint Count;
    public Point Position;
}

/// <summary>
/// Bit flags combine, so Primary with Capture gives 5.
/// </summary>
[Flags]
internal enum RawInputCapabilities
{
    None = 0,
    Primary = 1,
    Secondary = 2,
    Capture = 4,
    Background = 8,
}
