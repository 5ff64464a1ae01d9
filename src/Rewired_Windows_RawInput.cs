/*
 * Declares the contracts and interop shapes for a Windows raw input layer: interfaces for generic
 * and joystick devices, a registry that looks devices up by instance path or product id, and an
 * interface for structs filled from native memory. Several structs fix their memory layout so they
 * can be copied to and from unmanaged buffers, and WindowProc carries callbacks across that
 * boundary. None of the code holds state or runs logic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Rewired;
using Rewired.Controller;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Windows.RawInput;

/// <summary>
/// Both type parameters must be structs, and TUpdate must also implement IUpdateSource. MarshalFrom
/// reads through a raw pointer, so the memory behind pData has to match the implementing struct's
/// layout.
/// </summary>
internal interface IMarshalUpdate<T, in TUpdate> 
where T : struct
where TUpdate : struct, IUpdateSource {
    void Update(TUpdate value);
    void MarshalFrom(IntPtr pData);
}

internal struct RawInputEvent {
    /// <summary>
    /// The three fields overlap: IntValue spans bytes 0 to 3, LowWord bytes 0 to 1 and HighWord
    /// bytes 2 to 3, so writing one changes the others. On little-endian Windows, IntValue
    /// 0x00020001 reads back as LowWord 1 and HighWord 2.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct RawValueUnion {
        [FieldOffset(0)]
        public int IntValue;
    
        [FieldOffset(0)]
        public short LowWord;
    
        [FieldOffset(2)]
        public short HighWord;
    }

    public short Flags;

    public RawValueUnion Payload;

    public uint Timestamp;

    public int X;

    public int Y;

    public uint Sequence;
}

[Flags]
internal enum ButtonFlags {
    None = 0,
    Button1 = 1,
    Button2 = 2,
    Button3 = 4,
    Button4 = 8,
    Button5 = 16,
    Button6 = 32,

    /// <summary>
    /// Slot1 through Slot6 share their values with Button1 through Button6, so Slot3 and Button3
    /// are both 4 and compare equal.
    /// </summary>
    Slot1 = 0x00000001,
    Slot2 = 0x00000002,
    Slot3 = 0x00000004,
    Slot4 = 0x00000008,
    Slot5 = 0x00000010,
    Slot6 = 0x00000020,
    Slot7 = 0x00000040,
    Slot8 = 0x00000080,
    Slot9 = 0x00000100,
    Slot10 = 0x00000200,
    Slot11 = 0x00000400
}

[Flags]
internal enum AxisFlags : short {
    None = 0,
    AxisX = 1,
    AxisY = 2,
    AxisZ = 4,
    AxisRx = 8,
    AxisRy = 0x0010,
    AxisRz = 0x0020,
    Slider1 = 0x0040,
    Slider2 = 0x0080,
    Hat1 = 0x0100,
    Hat2 = 0x0200,
    Hat3 = 0x0400,
    Button1 = 0x1000,
    Button2 = 0x2000,
    Button3 = 0x4000,
    /// <summary>
    /// 0x8000 exceeds short.MaxValue, so the unchecked cast stores it as the sign bit, -32768, and
    /// any mask that includes Button4 is a negative short.
    /// </summary>
    Button4 = unchecked((short)0x8000),
}

internal enum PovDirection : byte {
    Centered = 0,
    Up = 1,
    Right = 2,
    Down = 3
}

internal interface IRawInputDevice : IDisposable {
    HidDevice DeviceInfo { 
        get;
    }

    string ProductName { 
        get;
    }

    string InterfacePath { 
        get;
    }

    int VendorId { 
        get;
    }

    int ProductId { 
        get;
    }

    Guid InstanceGuid { 
        get;
    }

    Guid ClassGuid { 
        get;
    }

    DeviceType DeviceKind { 
        get;
    }

    bool IsXInput { 
        get;
    }

    string Manufacturer { 
        get;
    }

    string SerialNumber { 
        get;
    }

    HIDDeviceDriver Driver { 
        get;
    }

    Extension Extension { 
        get;
    }

    bool IsAvailable { 
        get;
    }

    void Update(UpdateLoopType loopType);
    void UpdateFinished();
    void Acquire();
    void Unacquire();
    bool IsAttached();
}

[Flags]
internal enum CapabilityFlags : short {
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4
}

internal enum ReadMode : int {
    Polled = 0,
    Buffered = 1,
    Immediate = 2,
    Deferred = 3
}

internal interface IJoystickDevice : IDisposable, IRawInputDevice {
    int Index { 
        get;
    }

    JoystickSourceType State { 
        get;
    }

    IntPtr Handle { 
        get;
    }

    bool[] ButtonStates { 
        get;
    }

    int[] AxisValues { 
        get;
    }

    int ButtonCount { 
        get;
    }

    int AxisCount { 
        get;
    }

    int HatCount { 
        get;
    }

    bool HasForceFeedback { 
        get;
    }

    bool IsAcquired { 
        get;
    }

    int Priority { 
        get;
    }

    HidAxisBuilderBase Source { 
        get;
    }

    InputSource Origin { 
        get;
    }

    void UpdateValue(IntPtr sourceHandle, int valuesInUsageListLength, int dataIndex, int usageNumber, double value);
    void SetJoystickId(int joystickId);
    void SetJoystickSourceHandle(IntPtr sourceHandle);
}

/// <summary>
/// With Pack = 2 and two ushort fields, the struct is exactly 4 bytes, with UsagePage at offset 0
/// and Usage at offset 2.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct HidUsagePair {
    public ushort UsagePage;
    public ushort Usage;
}

internal enum DriverState : int {
    Idle = 0,
    Ready = 1,
    Busy = 2,
}

[Flags]
internal enum OpenFlags : int {
    Default = 0,
    Read = 1,
    Write = 2,

    /// <summary>
    /// Inherit shares the value 0 with Default, so OR-ing it in adds no bits. Read | Write |
    /// Overlapped gives 7.
    /// </summary>
    Inherit = 0,
    Overlapped = 4,
    Hidden = 8,
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeInt32 {
    public int Value;
}

internal interface IDeviceRegistry {
    bool IsConnected(string deviceInstancePath);

    RawDevice GetDevice(string deviceInstancePath);

    IEnumerable<RawDevice> Enumerate();

    IEnumerable<RawDevice> Enumerate(string deviceInstancePath);

    /// <summary>
    /// A call with a single int binds to the Enumerate(int) overload below, because C# prefers a
    /// candidate applicable in its normal form. This params form is reached with two or more ids.
    /// </summary>
    IEnumerable<RawDevice> Enumerate(int productId, params int[] productIds);

    IEnumerable<RawDevice> Enumerate(int productId);
}

internal enum RegisterOffset : int {
    Field0 = 0,
    Field4 = 4,
    Field8 = 8,
    Field12 = 12,
    Field13 = 13,
    Field14 = 14,
    Field15 = 15,
    Field16 = 16,
    Field17 = 17,
    Field18 = 18,
    Field19 = 19,
}

internal enum ShareMode : int {
    Exclusive = 0,
    Shared = 1,
    ReadOnly = 2,
}

/// <summary>
/// These values are plain states without [Flags], so compare them for equality. Running (3) equals
/// Pending | Queued bitwise.
/// </summary>
internal enum TransferStage : int {
    Idle = 0,
    Pending = 0x0001,
    Queued = 0x0002,
    Running = 0x0003,
    Completed = 0x0004,
    Failed = 0x0005,
}

internal enum Availability : int {
    Unavailable = 0,
    Partial = 0x01,
    Available = 0x02,
}

/// <summary>
/// A delegate instance handed to native code must stay referenced from managed code for as long as
/// native code may call it, or the garbage collector can reclaim it.
/// </summary>
[UnmanagedFunctionPointer(DirectInputNative.NativeCallingConvention)]
internal delegate IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

internal delegate TResult TransformFunc<in T1, out TResult>(T1 paramT1);

internal static class DirectInputNative {
    public const CallingConvention NativeCallingConvention = CallingConvention.StdCall;
    public const string DirectInputLibrary = "Rewired_DirectInput";
}

/// <summary>
/// Each value equals the number in its name, so no two members collide: Header steps by 4 from 0 to
/// 20, Config by 4 from 24 to 44, and Payload runs from 48 to 79.
/// </summary>
internal enum ReportOffset : int {
    Payload48 = 48, 
    Payload49 = 49, 
    Payload50 = 50, 
    Payload51 = 51, 
    Payload52 = 52, 
    Payload53 = 53, 
    Payload54 = 54, 
    Payload55 = 55, 
    Payload56 = 56, 
    Payload57 = 57, 
    Payload58 = 58, 
    Payload59 = 59, 
    Payload60 = 60, 
    Payload61 = 61, 
    Payload62 = 62, 
    Payload63 = 63, 
    Payload64 = 64, 
    Payload65 = 65, 
    Payload66 = 66, 
    Payload67 = 67, 
    Payload68 = 68, 
    Payload69 = 69, 
    Payload70 = 70, 
    Payload71 = 71, 
    Payload72 = 72, 
    Payload73 = 73, 
    Payload74 = 74, 
    Payload75 = 75, 
    Payload76 = 76, 
    Payload77 = 77, 
    Payload78 = 78, 
    Payload79 = 79,
    Header0 = 0,
    Header4 = 0x0004,
    Header8 = 0x0008,
    Header12 = 0x000C,
    Header16 = 0x0010,
    Header20 = 0x0014,

    Config24 = 24,
    Config28 = 28,
    Config32 = 32,
    Config36 = 36,
    Config40 = 40,
    Config44 = 44,
}

internal delegate void TryGetHandler<T>(object obj, out T value);

internal delegate void CompletionCallback(bool success);

internal enum ConnectionState : int {
    Disconnected = 0,
    Connected = 0x00000001,
}
