/// <summary>
/// Declares the Windows raw input functions imported from user32.dll, along with the enums,
/// structs, interfaces and delegates that describe devices, packets and their flag bits. The file
/// contains no logic, so the behaviour lies in the layout attributes and numeric values. The extern
/// methods take untyped pointers, so every caller must pass buffers and sizes that match the struct
/// it reads or writes. Structs holding nint fields change size between 32-bit and 64-bit processes,
/// so their sizes must be measured at run time rather than written in as numbers.
/// </summary>
internal static class NativeRawInput {
    /// <summary>
    /// Following Win32 convention, a null deviceList makes the call write only the device count
    /// into deviceCount; a second call with a buffer of count × entrySize bytes fills it. An int
    /// return lets the -1 error result be checked directly.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetRawInputDeviceList", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    private static extern unsafe int GetRawInputDeviceList(void* deviceList, void* deviceCount, int entrySize);
    /// <summary>
    /// Uses the same two-call pattern as GetRawInputDeviceList, but lists only the registrations
    /// this process has made.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetRegisteredRawInputDevices", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    private static extern unsafe int GetRegisteredRawInputDevices(void* devices, void* deviceCount, int entrySize);
    /// <summary>
    /// Binds the wide-character entry point, so name queries return UTF-16 text. dataSize is
    /// in/out, and a null data pointer asks for the required size, which is counted in characters
    /// for names and in bytes otherwise.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    private static extern unsafe int GetRawInputDeviceInfo(void* device, int command, void* data, void* dataSize);
    /// <summary>
    /// Unlike the query functions above, deviceCount is passed by value, because the caller already
    /// knows how many registration records it is submitting.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "RegisterRawInputDevices", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    private static extern unsafe RegistrationResult RegisterRawInputDevices(void* devices, int deviceCount, int entrySize);
    /// <summary>
    /// headerSize must equal the size of the native header for the current process bitness, or the
    /// call fails. dataSize is in/out.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetRawInputBuffer", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    private static extern unsafe int GetRawInputBuffer(void* data, void* dataSize, int headerSize);
    /// <summary>
    /// Reads one input item identified by the rawInput handle. The command argument decides whether
    /// only the header or the whole item is copied, and a null data pointer returns the size
    /// needed.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetRawInputData", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute]
    private static extern unsafe int GetRawInputData(void* rawInput, int command, void* data, void* dataSize, int headerSize);
}
/// <summary>
/// The underlying values are large constants rather than small ordinals, so compare against the
/// members and never against 0 or 1.
/// </summary>
internal enum DeviceStatus : int {
    Success = 536870917,
    Pending = 536870919,
    Failed = 536870923,
}
/// <summary>
/// The request is passed by ref, so an implementation can change it in place as well as returning
/// its bool result.
/// </summary>
internal interface IRawInputFilter {
    bool Filter(ref RawInputRequest request);
}
internal struct RawInputEventData {
    public nint Handle;
    public uint DeviceType;
    public nint WParam;
    public nint LParam;
    public uint Timestamp;
    public Rewired.Libraries.SharpDX.Point Location;
}
/// <summary>
/// Marked as flags, so Connected | Disconnected combines to 3, and None (0) matches no bit.
/// </summary>
[System.FlagsAttribute]
internal enum ConnectionFlags : int {
    None = 0,
    Connected = 1,
    Disconnected = 2,
}
internal enum HidUsagePage : int {
    Undefined = 0,
    Generic = 1,
    Simulation = 2,
    Vr = 3,
    Sport = 4,
    Game = 5,
    Vendor = 240,
    VendorExtended = 241,
}
internal interface IAxisValues {
    int AxisX {
        get;
        set;
    }
    int AxisY {
        get;
        set;
    }
    int AxisZ {
        get;
        set;
    }
    int AxisRotation {
        get;
        set;
    }
}
/// <summary>
/// Button1Down and Button1Up share the value 512, so ToString and HasFlag cannot tell them apart.
/// AttributesChanged (48) equals Relative (16) | VirtualDesktop (32), so HasFlag(AttributesChanged)
/// is true only when both bits are set.
/// </summary>
[System.FlagsAttribute]
internal enum InputFlags : int {
    Absolute = 1,
    Relative = 16,
    VirtualDesktop = 32,
    AttributesChanged = 48,
    Flag256 = 256,
    Button1Down = 512,
    Button1Up = 512,
    Button2Down = 1024,
    Wheel = 4096,
    HorizontalWheel = 8192,
    Default = 0,
}
[System.FlagsAttribute]
internal enum ReadFlags : int {
    None = 0,
    InputOnly = 1,
    Sink = 16,
}
[System.FlagsAttribute]
internal enum ModifierKeys : int {
    Shift = 1,
    Control = 2,
    Alt = 4,
    Win = 8,
    CapsLock = 16,
}
/// <summary>
/// Declared covariant, so a factory that returns a derived type can be assigned where a factory of
/// the base type is expected.
/// </summary>
internal delegate TResult ResultFactory<out TResult>();
/// <summary>
/// The two nint fields make this header larger in 64-bit processes, so any headerSize passed to the
/// imports should come from sizeof or Marshal.SizeOf and not a fixed number.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct RawInputHeader {
    public RawDeviceType DeviceInfo;
    public int DataSize;
    public nint DeviceHandle;
    public nint Data;
}
/// <summary>
/// Pack = 1 fixes the size at 8 bytes, with no padding between X and Y.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
internal struct CoordinatePair {
    public int X;
    public int Y;
}
internal struct RawHidReport {
    public short Usage;
    public RawHidReport.RawValueUnion Payload;
    public uint Flags;
    public int Count;
    public int Length;
    public uint Reserved;
    /// <summary>
    /// Overlays three views of the same 4 bytes. On a little-endian machine, AsInt = 0x00020001
    /// reads as LowWord = 1 and HighWord = 2, and writing either half changes AsInt.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    internal struct RawValueUnion {
        [System.Runtime.InteropServices.FieldOffset(0)]
        public int AsInt;
        [System.Runtime.InteropServices.FieldOffset(0)]
        public short LowWord;
        [System.Runtime.InteropServices.FieldOffset(2)]
        public short HighWord;
    }
}
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct DimensionPair {
    public int Width;
    public int Height;
}
/// <summary>
/// The byte base type keeps the value to one byte, which is what lets ButtonPair stay 2 bytes long.
/// </summary>
internal enum DeviceClass : byte {
    Unknown = 0,
    Keyboard = 1,
    Mouse = 2,
    Hid = 3,
}
internal enum HidUsageId : int {
    Id1 = 1,
    Id2 = 2,
    Id3 = 3,
    Id4 = 4,
    Id5 = 5,
    Id6 = 6,
    Id7 = 7,
    Id8 = 8,
}
/// <summary>
/// Relative and Default are both 0, so HasFlag(Relative) is true for every value. Test for Absolute
/// instead.
/// </summary>
[System.FlagsAttribute]
internal enum InputMode : int {
    Relative = 0,
    Absolute = 1,
    Default = 0,
}
/// <summary>
/// Cancel uses 255, the largest byte value, which keeps it apart from the small sequential states.
/// </summary>
internal enum PointerAction : byte {
    None = 0,
    Press = 1,
    Release = 2,
    Hold = 3,
    Cancel = 255,
}
internal enum VirtualKeyCode : int {
    Code0 = 0,
    Code1 = 1,
    Code2 = 2,
    Code3 = 3,
    Code4 = 4,
    Code5 = 5,
    Code6 = 6,
    Code7 = 7,
    Code8 = 8,
    Code9 = 9,
    Code10 = 10,
    Code11 = 11,
    Code12 = 12,
    Code13 = 13,
    Code14 = 14,
    Code15 = 15,
    Code16 = 16,
    Code17 = 17,
    Code18 = 18,
    Code19 = 19,
    Code20 = 20,
    Code21 = 21,
    Code22 = 22,
    Code23 = 23,
    Code24 = 24,
    Code25 = 25,
    Code26 = 26,
    Code27 = 27,
    Code28 = 28,
    Code29 = 29,
    Code30 = 30,
    Code31 = 31,
    Code32 = 32,
    Code33 = 33,
    Code34 = 34,
    Code35 = 35,
    Code36 = 36,
    Code37 = 37,
    Code38 = 38,
    Code39 = 39,
    Code40 = 40,
    Code41 = 41,
    Code42 = 42,
    Code43 = 43,
    Code44 = 44,
    Code45 = 45,
    Code46 = 46,
    Code47 = 47,
    Code48 = 48,
    Code49 = 49,
    Code50 = 50,
    Code51 = 51,
    Code52 = 52,
    Code53 = 53,
    Code54 = 54,
    Code55 = 55,
    Code56 = 56,
    Code57 = 57,
}
/// <summary>
/// Body starts right after Header, so its offset moves with the header's pointer-sized fields.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct RawInputPacket {
    public RawInputHeader Header;
    public RawInputData Body;
}
internal enum RawInputCommand : int {
    Read = 0,
    Buffer = 1,
    Flush = 2,
}
/// <summary>
/// Pack = 1 with two byte-sized enums gives exactly 2 bytes.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
internal struct ButtonPair {
    public PointerAction ButtonState;
    public DeviceClass ButtonFlags;
}
internal enum ScanCodeSet : int {
    Set0 = 0,
    Set1 = 1,
    Set2 = 2,
    Set3 = 3,
    Set4 = 4,
    Set5 = 5,
    Set6 = 6,
    Set7 = 7,
}
internal enum AxisMode : int {
    None = 0,
    Digital = 1,
    Analog = 2,
}
/// <summary>
/// Pack = 2 keeps the two ushorts adjacent, for a total of 4 bytes.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 2)]
internal struct WordPair {
    public ushort MakeCode;
    public ushort VirtualKey;
}
/// <summary>
/// This is not marked as flags, but the values overlap as bits. Digitizer (768) = Pen (256) | Touch
/// (512), and Joystick (3840) covers the bits 256, 512, 1024 and 2048, so it includes Pen, Touch
/// and Gamepad.
/// </summary>
internal enum DeviceCapabilities : int {
    Keyboard = 1,
    Mouse = 2,
    Wheel = 32768,
    Pen = 256,
    Touch = 512,
    Digitizer = 768,
    Gamepad = 1024,
    Joystick = 3840,
    Sensor = 65536,
}
/// <summary>
/// The bool fields make this struct non-blittable, so it cannot be pinned and passed straight to
/// native code.
/// </summary>
internal struct BoolPair {
    public bool IsPressed;
    public bool IsReleased;
}
internal enum DeviceCategory : int {
    Unknown = 0,
    Keyboard = 1,
    Mouse = 2,
    Gamepad = 3,
    Hid = 4,
    Other = 5,
}
internal enum CursorMode : int {
    Absolute = 1,
    Relative = 2,
}
internal delegate void OutValueHandler<T>(object obj, out T value);
/// <summary>
/// The layout is two shorts, an int and an nint, which comes to 12 bytes in a 32-bit process and 16
/// in a 64-bit one.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct RawEventHeader {
    public short Type;
    public short Code;
    public int Value;
    public nint Extra;
}
internal enum ScanKeyId : byte {
    Key1 = 1,
    Key2 = 2,
    Key3 = 3,
    Key4 = 4,
    Key5 = 5,
    Key6 = 6,
    Key7 = 7,
    Key8 = 8,
    Key11 = 11,
    Key19 = 19,
}
/// <summary>
/// The Mask members are combinations of single bits. Mask3 = Flag1 | Flag2, Mask59 = Mask51
/// (32+16+2+1) | Flag8, and Mask1599 = Mask1551 | 48. Mask4 repeats Flag4, so ToString may print
/// either name. FlagSignBit makes any value that contains it negative.
/// </summary>
[System.FlagsAttribute]
internal enum RawInputFlags : int {
    Flag1 = 1,
    Flag2 = 2,
    Flag4 = 4,
    Flag8 = 8,
    Flag16 = 16,
    Flag32 = 32,
    Flag64 = 64,
    Flag128 = 128,
    Flag256 = 256,
    Flag512 = 512,
    Flag1024 = 1024,
    Flag2048 = 2048,
    Flag4096 = 4096,
    Flag8192 = 8192,
    Flag16384 = 16384,
    Flag32768 = 32768,
    Flag65536 = 65536,
    Flag131072 = 131072,
    FlagHighBits = 2147221504,
    FlagSignBit = -2147483648,
    Mask4 = 4,
    Mask3 = 3,
    Mask11 = 11,
    Mask263 = 263,
    Mask51 = 51,
    Mask59 = 59,
    Mask63 = 63,
    Mask255 = 255,
    Mask1551 = 1551,
    Mask1599 = 1599,
    None = 0,
}
/// <summary>
/// Values jump from 0 to 4, 8 and 12, then run one by one from 12 to 19, so the members cannot be
/// treated as a dense index.
/// </summary>
internal enum ReportOffset : int {
    Offset0 = 0,
    Offset4 = 4,
    Offset8 = 8,
    Offset12 = 12,
    Offset13 = 13,
    Offset14 = 14,
    Offset15 = 15,
    Offset16 = 16,
    Offset17 = 17,
    Offset18 = 18,
    Offset19 = 19,
}
internal static class RawInputConstants {
    public const int DefaultBufferSize = 100;
}
/// <summary>
/// Event3 = Event1 | Event2 and Event5 = Event1 | Event4. EventAll (255) covers only the low eight
/// bits, so it does not include Event512 or any member above it.
/// </summary>
[System.FlagsAttribute]
internal enum DeviceEventFlags : int {
    None = 0,
    Event1 = 1,
    Event2 = 2,
    Event3 = 3,
    Event4 = 4,
    Event5 = 5,
    EventAll = 255,
    Event512 = 512,
    Event1024 = 1024,
    Event2048 = 2048,
    Event4096 = 4096,
    Event8192 = 8192,
    Event16384 = 16384,
    Event32768 = 32768,
    Default = 0,
}
internal delegate void RawInputCallback();
[System.FlagsAttribute]
internal enum HookFlags : int {
    Enabled = 1,
    None = 0,
}
/// <summary>
/// Every value is a multiple of 256, so the low byte is always zero. For example, 37120 = 145 ×
/// 256.
/// </summary>
internal enum ResponseCode : int {
    Code37120 = 37120,
    Code37376 = 37376,
    Code37632 = 37632,
    Code40960 = 40960,
    Code41216 = 41216,
    Code45056 = 45056,
    Code45312 = 45312,
}
/// <summary>
/// Absolute occupies the sign bit, so any combination that includes it is a negative int.
/// </summary>
[System.FlagsAttribute]
internal enum MouseEventFlags : int {
    Move = 1,
    LeftDown = 2,
    LeftUp = 4,
    RightDown = 16,
    RightUp = 32,
    MiddleDown = 64,
    MiddleUp = 128,
    XDown = 256,
    XUp = 512,
    Wheel = 1024,
    HorizontalWheel = 2048,
    Absolute = -2147483648,
}
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct RawDeviceRect {
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
/// <summary>
/// Combines disposal with IInputDevice, so holders of a joystick are responsible for disposing it.
/// UpdateValue takes a sourceHandle alongside the element type, index, value and timestamp.
/// </summary>
internal interface IJoystickDevice : System.IDisposable, IInputDevice {
    int DeviceIndex {
        get;
    }
    JoystickSourceType State {
        get;
    }
    nint SourceHandle {
        get;
    }
    bool[] ButtonStates {
        get;
    }
    int[] AxisValues {
        get;
    }
    int PovCount {
        get;
    }
    int ButtonCount {
        get;
    }
    int AxisCount {
        get;
    }
    bool IsConnected {
        get;
    }
    bool IsVirtual {
        get;
    }
    int Priority {
        get;
    }
    AxisBuilderBase Mapping {
        get;
    }
    Rewired.InputSource Source {
        get;
    }
    void UpdateValue(nint sourceHandle, int elementType, int elementIndex, int value, double timestamp);
    void SetJoystickId(int joystickId);
    void SetJoystickSourceHandle(nint sourceHandle);
}
/// <summary>
/// The handler receives a raw pointer rather than a copy, so it reads whatever memory the caller
/// supplies and should not keep the pointer unless that memory outlives the call.
/// </summary>
internal unsafe delegate void RawInputHandler(RawInputPacket* rawInput);
/// <summary>
/// None and Default are both 0, so either one means no capture bits are set.
/// </summary>
[System.FlagsAttribute]
internal enum RawInputCaptureFlags : int {
    None = 0,
    Input = 1,
    Sink = 2,
    Default = 0,
    Foreground = 4,
    Background = 8,
}
