/*
 * Declares the integer-backed enumerations shared by the input code. They cover option and filter
 * bit sets, joystick and gamepad element codes, resource dimensions, scopes, connection kinds,
 * query and report codes, controller button identities and playback state. Types marked Flags
 * combine with bitwise OR and are tested with AND; the others hold a single value.
 */
using System;

[Flags]
internal enum ParseOptions : int
{
    None = 0,
    IncludeNonStandard = 1,
    ModidyIfNeeded = 16,
}

internal enum JoystickElement : int
{
    /// <summary>
    /// Axis values are spaced 4 apart (0, 4, 8), and button values follow 1 apart from 12, right
    /// after Z's span.
    /// </summary>
    X = 0,
    Y = 4,
    Z = 8,
    Button0 = 12,
    Button1 = 13,
    Button2 = 14,
    Button3 = 15,
    Button4 = 16,
    Button5 = 17,
    Button6 = 18,
    Button7 = 19,
}

[Flags]
internal enum GamepadButtons : short
{
    DPadUp = 1,
    DPadDown = 2,
    DPadLeft = 4,
    DPadRight = 8,
    Start = 16,
    Back = 32,
    LeftThumb = 64,
    RightThumb = 128,
    LeftShoulder = 256,
    RightShoulder = 512,
    Guide = 1024,
    A = 4096,
    B = 8192,
    X = 16384,
    /// <summary>
    /// The enum is backed by short, so bit 15 can only be written as -32768. A value holding Y is
    /// negative, and so is any combination that includes it.
    /// </summary>
    Y = -32768,
    None = 0,
}

internal enum ResourceDimension : int
{
    Unknown = 0,
    Buffer = 1,
    Texture1D = 2,
    Texture1DArray = 3,
    Texture2D = 4,
    Texture2DArray = 5,
    Texture2DMultisampled = 6,
    Texture2DMultisampledArray = 7,
    Texture3D = 8,
    TextureCube = 9,
    TextureCubeArray = 10,
    ExtendedBuffer = 11,
}

internal enum ConfigurationScope : int
{
    Configuration = 1,
    Overlay = 2,
}

internal enum WindowOverlapMode : int
{
    NonOverlapped = 0,
    Overlapped = 1,
}

internal enum LocationScope : int
{
    Local = 0,
    System = 1,
}

[Flags]
internal enum InputFilterFlags : int
{
    Remove = 1,
    Exclude = 16,
    PageOnly = 32,
    /// <summary>
    /// 48 equals Exclude | PageOnly (16 + 32), so HasFlag(NoLegacy) is true only when both of those
    /// bits are set.
    /// </summary>
    NoLegacy = 48,
    InputSink = 256,
    CaptureMouse = 512,
    /// <summary>
    /// This shares 512 with CaptureMouse, so a stored value cannot show which of the two names was
    /// meant.
    /// </summary>
    NoHotKeys = 512,
    AppKeys = 1024,
    ExclusiveInputSink = 4096,
    DeviceNotify = 8192,
    None = 0,
}

[Flags]
internal enum CacheWriteFlags : int
{
    Default = 0,
    Overwrite = 1,
    OnlyCurrent = 2,
    DangerouslyCommitMerelyToDiskCache = 4,
    Consolidate = 8,
}

internal enum ConnectionType : int
{
    Unknown = 0,
    USB = 1,
    Bluetooth = 2,
}

internal enum DeviceQueryType : int
{
    PreparsedData = 0x20000005,
    DeviceName = 0x20000007,
    DeviceInfo = 0x2000000B,
}

internal enum HidReportType : int
{
    Input = 0x10000003,
    Header = 0x10000005,
}

internal enum ControllerButton : int
{
    /// <summary>
    /// None is 0 and the rest run without gaps from 1 to 68, so a value can index a 69-entry table.
    /// </summary>
    None = 0,
    XboxBack = 1,
    XboxStart = 2,
    XboxMenu = 3,
    XboxView = 4,
    XboxUp = 5,
    XboxDown = 6,
    XboxLeft = 7,
    XboxRight = 8,
    XboxA = 9,
    XboxB = 10,
    XboxX = 11,
    XboxY = 12,
    XboxLeftBumper = 13,
    XboxLeftTrigger = 14,
    XboxLeftStickButton = 15,
    XboxRightBumper = 16,
    XboxRightTrigger = 17,
    XboxRightStickButton = 18,
    XboxPaddle1 = 19,
    XboxPaddle2 = 20,
    XboxPaddle3 = 21,
    XboxPaddle4 = 22,
    Mode = 23,
    Select = 24,
    Menu = 25,
    View = 26,
    Back = 27,
    Start = 28,
    Options = 29,
    Share = 30,
    Up = 31,
    Down = 32,
    Left = 33,
    Right = 34,
    LetterA = 35,
    LetterB = 36,
    LetterC = 37,
    LetterL = 38,
    LetterR = 39,
    LetterX = 40,
    LetterY = 41,
    LetterZ = 42,
    Cross = 43,
    Circle = 44,
    Square = 45,
    Triangle = 46,
    LeftBumper = 47,
    LeftTrigger = 48,
    LeftStickButton = 49,
    Left1 = 50,
    Left2 = 51,
    Left3 = 52,
    RightBumper = 53,
    RightTrigger = 54,
    RightStickButton = 55,
    Right1 = 56,
    Right2 = 57,
    Right3 = 58,
    Paddle1 = 59,
    Paddle2 = 60,
    Paddle3 = 61,
    Paddle4 = 62,
    Plus = 63,
    Minus = 64,
    DownLeftArrow = 65,
    DialLeft = 66,
    DialRight = 67,
    Suspension = 68,
}

[Flags]
internal enum PlaybackState : int
{
    /// <summary>
    /// Playing and Emulated are separate bits: 3 means both, and None (0) means neither.
    /// </summary>
    Playing = 1,
    Emulated = 2,
    None = 0,
}
