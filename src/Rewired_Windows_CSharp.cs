/*
 * Declares enumerations, one sequential-layout struct and several small interfaces, with no method
 * bodies, so all behavior lives in whatever implements or consumes them. The types marked Flags
 * hold bit values that callers combine with bitwise OR and test with AND. The other enumerations
 * are plain numbered codes whose integer values are fixed by their explicit initializers.
 */
using System;
using System.Runtime.InteropServices;

[Flags]
enum VibrationState : short {
    Flag4 = 4,
    None = 0,
}
/// <summary>
/// The GUID is the standard IUnknown interface identifier, and the members are declared in
/// IUnknown's slot order: QueryInterface, then AddRef, then Release.
/// </summary>
[System.Runtime.InteropServices.GuidAttribute("00000000-0000-0000-C000-000000000046")]
interface IComUnknown {
    HResult QueryInterface(ref System.Guid interfaceId, out nint handle);
    int AddReference();
    int Release();
}
enum TouchPoint : int {
    Step0 = 0,
    Step1 = 1,
    Step2 = 2,
    Step3 = 3,
    Step4 = 4,
    Step5 = 5,
    Step6 = 6,
    Step7 = 7,
    Step8 = 8,
    Step9 = 9,
    Step10 = 10,
}
[Flags]
enum DeviceObjectFlags : int {
    None = 0,
    Bit0 = 1,
    Bit1 = 2,
    /// <summary>
    /// Composite mask equal to Bit0 | Bit1, so a test against it succeeds when either low bit is
    /// set.
    /// </summary>
    Bits0To1 = 3,
    Bit2 = 4,
    Bit3 = 8,
    Bits2To3 = 12,
    Bit4 = 16,
    Bit6 = 64,
    Bit7 = 128,
    /// <summary>
    /// 16776960 is 0x00FFFF00, covering bits 8 through 23 inclusive; there is no member for bit 5
    /// (32).
    /// </summary>
    Bits8To23 = 16776960,
    Bit24 = 16777216,
    Bit25 = 33554432,
    Bit28 = 268435456,
    Bit26 = 67108864,
    Bit27 = 134217728,
    /// <summary>
    /// This is int.MinValue, the sign bit, so a value carrying it is negative and must be tested
    /// with AND rather than compared against zero.
    /// </summary>
    Bit31 = -2147483648,
}
[Flags]
enum AccessFlags3 : int {
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
}
enum Status8 : byte {
    Idle = 0,
    Active = 1,
    Paused = 2,
    Stopped = 3,
    Unknown = 255,
}
interface IAxisState {
    int MinimumValue {
        get;
        set;
    }
    int MaximumValue {
        get;
        set;
    }
    int CenterValue {
        get;
        set;
    }
    int DeadZone {
        get;
        set;
    }

}
interface IItemMatcher {
    /// <summary>
    /// The item is passed by ref, so an implementation can change the caller's MatchItem while
    /// testing it.
    /// </summary>
    bool Matches(ref MatchItem item);
}
enum TimestampInfo : int {
    Key1 = 1,
    Key2 = 2,
    Key3 = 3,
    /// <summary>
    /// No member has the value 4, so a cast from 4 produces an unnamed value.
    /// </summary>
    Key5 = 5,
    Key6 = 6,
    Key7 = 7,
    Key8 = 8,
    Key9 = 9,
    Key10 = 10,
    Key11 = 11,
    Key12 = 12,
    Key13 = 13,
    Key14 = 14,
    Key15 = 15,
    Key16 = 16,
    Key17 = 17,
    Key18 = 18,
    Key19 = 19,
    Key20 = 20,
    Key21 = 21,
    Key22 = 22,
    Key23 = 23,
    Key24 = 24,
    Key25 = 25,
    Key26 = 26,
    Key27 = 27,
    Key28 = 28,
    Key29 = 29,
    Key30 = 30,
    Key31 = 31,
    Key32 = 32,
    Key33 = 33,
    Key34 = 34,
    Key35 = 35,
    Key36 = 36,
    Key37 = 37,
    Key38 = 38,
    Key39 = 39,
    Key40 = 40,
    Key41 = 41,
    Key42 = 42,
    Key43 = 43,
    Key44 = 44,
    Key45 = 45,
    Key46 = 46,
    Key47 = 47,
    Key48 = 48,
    Key49 = 49,
    Key50 = 50,
    Key51 = 51,
    Key52 = 52,
    Key53 = 53,
    Key54 = 54,
    Key55 = 55,
    Key56 = 56,
    Key57 = 57,
    Key58 = 58,
    Key59 = 59,
    Key60 = 60,
    Key61 = 61,
    Key62 = 62,
    Key63 = 63,
    Key64 = 64,
    Key65 = 65,
    Key66 = 66,
    Key67 = 67,
    Key68 = 68,
    Key69 = 69,
    Key70 = 70,
    Key71 = 71,
    Key72 = 72,
    Key73 = 73,
    Key74 = 74,
    Key75 = 75,
    Key76 = 76,
    Key77 = 77,
    Key78 = 78,
    Key79 = 79,
    Key80 = 80,
    Key81 = 81,
    Key82 = 82,
    Key83 = 83,
    Key84 = 84,
    Key85 = 85,
    Key86 = 86,
    Key87 = 87,
    Key88 = 88,
    Key89 = 89,
    Key90 = 90,
    Key91 = 91,
    Key92 = 92,
    Key93 = 93,
    Key94 = 94,
    Key95 = 95,
    Key96 = 96,
    Key97 = 97,
    Key98 = 98,
    Key99 = 99,
    Key100 = 100,
    Key101 = 101,
}
interface IControllerInput {
    bool IsEnabled {
        set;
    }

}
enum AxisCode : int {
    Axis0 = 0,
    Axis1 = 1,
    Axis2 = 2,
    Axis3 = 3,
    Axis4 = 4,
    Axis5 = 5,
    Axis6 = 6,
    Axis7 = 7,
    Axis8 = 8,
    Axis9 = 9,
    Axis10 = 10,
    Axis11 = 11,
}
[StructLayout(LayoutKind.Sequential)]
struct IdHolder {
    /// <summary>
    /// With sequential layout and one int field, the marshalled struct is 4 bytes with Value at
    /// offset 0.
    /// </summary>
    public int Value;
}
[Flags]
enum ReportFlags : int {
    None = 0,
    Report1 = 1,
    Report2 = 2,
    /// <summary>
    /// Unlike most members, 3 and 5 are not single bits: Report3 equals Report1 | Report2, and
    /// Report5 equals Report1 | Report4.
    /// </summary>
    Report3 = 3,
    Report4 = 4,
    Report5 = 5,
    Report255 = 255,
    Report512 = 512,
    Report1024 = 1024,
    Report2048 = 2048,
    Report4096 = 4096,
    Report8192 = 8192,
    Report16384 = 16384,
    Report32768 = 32768,
    Empty = 0,
}
enum PowerState : int {
    Off = 0,
    Standby = 1,
    Low = 2,
    Full = 3,
}
[Flags]
enum ProfileFlags : int {
    Profile1 = 1,
    Profile2 = 2,
    Profile4 = 4,
    Profile8 = 8,
    Profile16 = 16,
    Profile32 = 32,
    Profile64 = 64,
    Profile128 = 128,
    Profile256 = 256,
    Profile512 = 512,
    Profile1024 = 1024,
    Profile2048 = 2048,
    Profile4096 = 4096,
    Profile8192 = 8192,
    Profile16384 = 16384,
    Profile32768 = 32768,
    Profile65536 = 65536,
    Profile131072 = 131072,
    /// <summary>
    /// 2147221504 is 0x7FFC0000, setting bits 18 through 30.
    /// </summary>
    ProfileMixed = 2147221504,
    ProfileHighBit = -2147483648,
    Profile4Alias = 4,
    ProfileMask3 = 3,
    ProfileMask11 = 11,
    ProfileMask263 = 263,
    ProfileMask51 = 51,
    ProfileMask59 = 59,
    ProfileMask63 = 63,
    ProfileMask255 = 255,
    /// <summary>
    /// 1551 is 1024 + 512 + 15, combining bits 0 to 3 with bits 9 and 10; ProfileMask1599 adds 32
    /// and 16 to it.
    /// </summary>
    ProfileMask1551 = 1551,
    ProfileMask1599 = 1599,
    None = 0,
}
enum MouseData : byte {
    /// <summary>
    /// 255 is the byte maximum; default(MouseData) is still 0, which is Zero.
    /// </summary>
    Lowest = 255,
    Zero = 0,
    Normal = 1,
    High = 2,
    Critical = 3,
}
[Flags]
enum ChannelFlags : int {
    /// <summary>
    /// There is no zero member, so default(ChannelFlags) has no name.
    /// </summary>
    Channel1 = 1,
    Channel2 = 2,
    Channel4 = 4,
}
