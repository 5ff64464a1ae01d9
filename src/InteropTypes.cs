/*
 * Declares the shared interop vocabulary: bit-flag and state enums, sequential-layout structs,
 * generic delegates, and two joystick device interfaces. The structs use LayoutKind.Sequential, so
 * their fields keep declaration order when passed to native code. IJoystickOutput extends
 * IJoystickInput, so an implementer must supply both member sets. Enum values act as plain
 * constants or as bit masks, depending on how callers test them.
 */
using Rewired;
using System;
using System.Runtime.InteropServices;

[Flags]
internal enum BlendFlags
{
    None = 0,
    /// <summary>
    /// Blend768 (0x300) equals Blend256 | Blend512 in bits, so HasFlag(Blend256) is also true for a
    /// Blend768 value.
    /// </summary>
    Blend768 = 0x300,
    Blend1024 = 0x400,
    Blend256 = 0x100,
    Blend512 = 0x200
}

[Flags]
internal enum AccessFlags2
{
    NoAccess = 0,
    ReadAccess = 1,
    WriteAccess = 2,
    /// <summary>
    /// DefaultAccess shares the value 0 with NoAccess, and HasFlag(DefaultAccess) returns true for
    /// every value.
    /// </summary>
    DefaultAccess = 0,
    ExecuteAccess = 4,
    ShareAccess = 8
}

/// <summary>
/// With sequential layout the fields stay in the order Length, Flags, Handle. The UIntPtr and
/// IntPtr widths follow process bitness, so the struct size differs between 32-bit and 64-bit
/// builds.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeBufferHeader
{
    public UIntPtr Length;
    public uint Flags;
    public IntPtr Handle;
}

internal enum RenderOptions
{
    Wireframe = 1,
    DepthTest = 2,
    /// <summary>
    /// The enum has no [Flags] attribute, but ShadingMask (0xf00) covers the Shading values. For
    /// example, (options &amp; ShadingMask) == Shading768 picks out 0x300 even when Wireframe or
    /// Overlay bits are also set.
    /// </summary>
    ShadingMask = 0xf00,
    Antialias = 0x8000,
    Shading768 = 0x300,
    Shading1024 = 0x400,
    Shading256 = 0x100,
    Shading512 = 0x200,
    Overlay = 0x10000
}

[StructLayout(LayoutKind.Sequential)]
internal struct BoundsRecord
{
    public int X;
    public int Y;
    public int Width;
    public IntPtr Tag;
}

internal enum InputFlags2
{
    Idle = 0,
    Starting = 1,
    Running = 2,
    Stopping = 3,
    Stopped = 4
}

internal enum ToggleState3
{
    Off = 0,
    On = 1
}

internal delegate void VoidHandler();

/// <summary>
/// T1 and T2 are contravariant and TResult is covariant, so a Combiner&lt;object, object,
/// string&gt; can be assigned to a Combiner&lt;string, string, object&gt;.
/// </summary>
internal delegate TResult Combiner<in T1, in T2, out TResult>(T1 paramT1, T2 paramT2);

/// <summary>
/// The values are not contiguous, and casting an int such as 9 gives an enum value with no name.
/// </summary>
internal enum RegisterSlot
{
    Slot0 = 0,
    Slot8 = 8,
    Slot12 = 12,
    Slot13 = 13,
    Slot14 = 14,
    Slot15 = 15,
    Slot16 = 0x10,
    Slot17 = 0x11,
    Slot18 = 0x12,
    Slot19 = 0x13,
    Slot4 = 4
}

internal enum LoadState2
{
    Unloaded = 0,
    /// <summary>
    /// Declaration order differs from numeric order, and Loading (1) sits between Unloaded and
    /// Loaded.
    /// </summary>
    Loaded = 2,
    Loading = 1
}

[StructLayout(LayoutKind.Sequential)]
internal struct TimedRecord
{
    public ColorValue Color;
    public int Start;
    public int Duration;
}

internal enum ChannelIndex
{
    Channel0 = 0,
    Channel1 = 1,
    Channel2 = 2,
    Channel3 = 3,
    Channel4 = 4,
    Channel5 = 5,
    Channel6 = 6,
    Channel7 = 7
}

/// <summary>
/// Because it inherits IJoystickInput, any implementer must also provide Path, Acquire, Update and
/// the rest of that interface.
/// </summary>
internal interface IJoystickOutput : IDisposable, IJoystickInput
{
    InputSource Source { get; }
    IntPtr SourceHandle { get; }
    int ButtonCount { get; }
    bool IsConnected { get; }
    bool IsEnabled { get; }
    int AxisCount { get; }
    HidDeviceBuilder Capabilities { get; }

    int VendorId { get; }

    int ProductId { get; }
    Priority SourceKind { get; }
    int DeviceIndex { get; }
    int[] AxisValues { get; }
    bool[] ButtonStates { get; }

    void SetJoystickSourceHandle(IntPtr p0);
    void SetJoystickId(int p0);
    void UpdateValue(IntPtr p0, int p1, int p2, int p3, double p4);
}

[Flags]
internal enum ButtonFlags
{
    /// <summary>
    /// Primary, Secondary and Modifier each occupy one bit (1, 2, 4), so any mix of them can be
    /// combined.
    /// </summary>
    Primary = 1,
    Modifier = 4,
    Secondary = 2
}

internal static class LimitsConfig
{
    /// <summary>
    /// As a const, the value 100 is copied into referencing code at compile time, so changing it
    /// requires recompiling those callers.
    /// </summary>
    public const int MaxEntries = 100;
}

[StructLayout(LayoutKind.Sequential)]
internal struct InputEventData
{
    /// <summary>
    /// Index and Kind are two shorts that fill four bytes, which puts Value at offset 4 under
    /// sequential layout.
    /// </summary>
    public short Index;
    public short Kind;
    public int Value;
    public IntPtr Context;
}

[StructLayout(LayoutKind.Sequential)]
internal struct AxisSnapshot
{
    public int AxisX;
    public int AxisY;
    public int AxisZ;
    public int AxisRotX;
    public int AxisRotY;
    public int AxisRotZ;
}

internal enum ControllerMode
{
    Automatic = 0,
    Gamepad = 1,
    Joystick = 2,
    Keyboard = 3,
    Mouse = 4,
    Touch = 5
}

[StructLayout(LayoutKind.Sequential)]
internal struct SlotAssignment
{
    public int SlotNumber;
    public SlotOwner Owner;
}

[StructLayout(LayoutKind.Sequential)]
internal struct SlotRecord
{
    public ColorValue Color;
    public int Start;
    public int Middle;
    public int Duration;
}

internal enum ConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2
}

internal interface IJoystickInput : IDisposable
{
    string Path { get; }
    Rewired.Windows.RawInput.DeviceType DeviceType { get; }
    Guid InterfaceGuid { get; }
    Guid ClassGuid { get; }
    int ProductCode { get; }
    bool IsKeyboard { get; }
    string InstanceName { get; }
    string ProductName { get; }
    int VendorCode { get; }
    DeviceHandle Driver { get; }
    Rewired.HID.Drivers.HIDDeviceDriver HidDriver { get; }
    Rewired.Controller.Extension Extension { get; }
    bool IsAcquired { get; }
    string Name { get; }

    void Acquire();
    bool IsAttached();
    void Update(Rewired.UpdateLoopType p0);
    void UpdateFinished();
    void Unacquire();
}

internal enum KeyCode2
{
    None = 0,
    Escape = 1,
    Tab = 2,
    Enter = 3,
    Space = 4,
    Backspace = 5,
    Digit0 = 10,
    Digit1 = 11,
    Digit2 = 12,
    Digit3 = 13,
    KeyA = 0x21,
    KeyB = 0x22,
    KeyC = 0x23,
    KeyD = 0x24,
    KeyE = 0x25,
    KeyF = 0x26,
    KeyG = 0x27,
    KeyH = 40,
    KeyI = 0x29,
    KeyJ = 0x2A,
    KeyK = 0x2B,
    KeyL = 0x2C,
    KeyM = 0x2D,
    KeyN = 0x2E,
    KeyO = 0x2F,
    KeyP = 0x30,
    KeyQ = 0x31,
    KeyR = 50,
    KeyS = 0x33,
    KeyT = 0x34,
    KeyU = 0x35,
    KeyV = 0x36,
    KeyW = 0x37,
    KeyX = 0x38,
    KeyY = 0x39,
    KeyZ = 0x3A,
    F1 = 0x3B,
    F2 = 60,
    F3 = 0x3D,
    F4 = 0x3E,
    F5 = 0x3F,
    F6 = 0x40
}

[StructLayout(LayoutKind.Sequential)]
internal struct ViewportSize
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
    public int Depth;
    public int Layer;
}

[Flags]
internal enum LayoutFlags2 : short
{
    Wrap = 4,
    None = 0
}

[StructLayout(LayoutKind.Sequential)]
internal struct ColorValue
{
    /// <summary>
    /// Red is internal while the other fields are public, but sequential layout still includes it
    /// in the marshalled data.
    /// </summary>
    internal int Red;
    public int Green;
    public int Blue;
    public StatusKind Space;
}

[Flags]
internal enum StorageFlags
{
    /// <summary>
    /// Transient and None both have the value 0, so either name can appear when the value is
    /// printed.
    /// </summary>
    Transient = 0,
    Persistent = 1,
    None = 0
}

/// <summary>
/// The value is passed by ref, so the callee can change the caller's variable or struct in place.
/// </summary>
internal delegate void ValueUpdater<T>(object obj, ref T value);

[StructLayout(LayoutKind.Sequential)]
internal struct RawKeyboardPacket
{
    public InteropBuffer Color;
    public PacketPosition Position;
}

[StructLayout(LayoutKind.Sequential)]
internal struct WindowHandleInfo
{
    public IntPtr WindowHandle;
    public uint ProcessId;
    public IntPtr ParentHandle;
    public IntPtr IconHandle;
    public uint ThreadId;
    public Rewired.Libraries.SharpDX.Point CursorPosition;
}

[Flags]
internal enum InputFlags4
{
    Shift = 1,
    Control = 2,
    /// <summary>
    /// The bits jump from 2 to 16, and the values 4 and 8 have no name.
    /// </summary>
    Alt = 16,
    Meta = 0x20,
    None = 0,
    Repeat = 0x40
}

internal enum PointStruct : byte
{
    Lowest = 0,
    Low = 1,
    Normal = 2,
    High = 3,
    /// <summary>
    /// Highest is 0xff, the largest value a byte can hold, so nothing can rank above it.
    /// </summary>
    Highest = 0xff
}
