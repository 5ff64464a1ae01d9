/*
 * Declares Windows input-device types: value enums, flag enums, session and notification
 * interfaces, an abstract state base and fixed-size structs for controller state. No method here
 * has a body, so behaviour comes from implementing types. Members carry Token attributes holding a
 * token string, and fields carry FieldOffset attributes holding a hex offset string; these are
 * plain annotations and set no runtime layout. The using alias binds FieldOffsetAttribute to the
 * Il2CppInspector.DLL type, so it does not clash with the InteropServices attribute of the same
 * name that is also imported.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Reflection;
using Rewired;
using UnityEngine;
using Rewired.Libraries.SharpDX.XInput;
using Il2CppInspector.DLL;
using FieldOffsetAttribute = Il2CppInspector.DLL.FieldOffsetAttribute;

/// <summary>
/// All is 0, so an unset DeviceCategory reads as All rather than as one specific category.
/// </summary>
[Token(Token = "0x0200010C")]
internal enum DeviceCategory
    {
        // Fields
        [Token(Token = "0x040009D1")]
        All = 0,
        [Token(Token = "0x040009D2")]
        Device = 1,
        [Token(Token = "0x040009D3")]
        Pointer = 2,
        [Token(Token = "0x040009D4")]
        Keyboard = 3,
        [Token(Token = "0x040009D5")]
        GameControl = 4
    }

/// <summary>
/// Mixes single-bit flags with a multi-bit field. Position 0x100, Velocity 0x200, Acceleration
/// 0x300 and Force 0x400 all lie inside Mask 0xF00, and Acceleration equals Position | Velocity, so
/// read that part as (flags &amp; Mask) == value, not bit by bit. ForceFeedbackActuator,
/// ForceFeedbackTrigger, Polled 0x8000 and GuidIsUsage 0x10000 lie outside Mask and can be tested
/// singly.
/// </summary>
[Token(Token = "0x02000111")]
internal enum DeviceObjectFlags
    {
        // Fields
        [Token(Token = "0x04000A0D")]
        ForceFeedbackActuator = 1,
        [Token(Token = "0x04000A0E")]
        ForceFeedbackTrigger = 2,
        [Token(Token = "0x04000A0F")]
        Polled = 32768, // 0x8000
        [Token(Token = "0x04000A10")]
        Position = 256,
        [Token(Token = "0x04000A11")]
        Velocity = 512,
        [Token(Token = "0x04000A12")]
        Acceleration = 768,
        [Token(Token = "0x04000A13")]
        Force = 1024,
        /// <summary>
        /// For flags 0x8300 (Polled plus Acceleration), flags &amp; Mask gives 0x300, which is
        /// Acceleration, and Polled stays set in the untouched high bits.
        /// </summary>
        [Token(Token = "0x04000A14")]
        Mask = 3840,
        [Token(Token = "0x04000A15")]
        GuidIsUsage = 65536 // 0x10000
    }

/// <summary>
/// None is 0, the default, and is separate from the two transition values.
/// </summary>
[Token(Token = "0x02000028")]
internal enum FocusState
    {
        // Fields
        [Token(Token = "0x040000D0")]
        None = 0,
        [Token(Token = "0x040000D1")]
        LostFocus = 1,
        [Token(Token = "0x040000D2")]
        GainedFocus = 2
    }

/// <summary>
/// Subclasses implement Refresh. The recorded offsets 0x10, 0x12, 0x14, 0x18 and 0x1C fit two
/// 2-byte ushorts, two 4-byte ints and a byte with no gaps. Being readonly, these fields can be
/// assigned only in DeviceStateBase's own constructors or initializers, not from a subclass's
/// Refresh.
/// </summary>
[Token(Token = "0x02000074")]
internal abstract class DeviceStateBase
    {
        // Fields
        [Token(Token = "0x040003F7")]
        [FieldOffset(Offset = "0x10")]
        public readonly ushort ReportLength;
        [Token(Token = "0x040003F8")]
        [FieldOffset(Offset = "0x12")]
        public readonly ushort ReportId;
        [Token(Token = "0x040003F9")]
        [FieldOffset(Offset = "0x14")]
        public readonly int Timestamp;
        [Token(Token = "0x040003FA")]
        [FieldOffset(Offset = "0x18")]
        public readonly int Sequence;
        [Token(Token = "0x040003FB")]
        [FieldOffset(Offset = "0x1C")]
        public readonly byte Flags;

        // Methods
        [Token(Token = "0x060003CF")]
        public abstract void Refresh();
    }

/// <summary>
/// Extends IDisposable, so implementers release the session through Dispose. IsEnabled is the only
/// property with a setter; every other property is get-only.
/// </summary>
[Token(Token = "0x0200014B")]
internal interface IDeviceSession : IDisposable
    {
        // Properties
        [Token(Token = "0x170001FA")]
        nint Handle { [Token(Token = "0x06000852")]
        get; }
        [Token(Token = "0x170001FB")]
        bool IsOpen { [Token(Token = "0x06000853")]
        get; }
        [Token(Token = "0x170001FC")]
        bool IsConnected { [Token(Token = "0x06000854")]
        get; }
        [Token(Token = "0x170001FD")]
        DeviceCapabilities Status { [Token(Token = "0x06000855")]
        get; }
        [Token(Token = "0x170001FE")]
        DeviceCapabilities2 Capabilities { [Token(Token = "0x06000856")]
        get; }
        [Token(Token = "0x170001FF")]
        string DeviceName { [Token(Token = "0x06000857")]
        get; }
        [Token(Token = "0x17000200")]
        bool IsEnabled { [Token(Token = "0x06000858")]
        get; [Token(Token = "0x06000859")]
        set; }
        [Token(Token = "0x17000201")]
        ControlReference[] Buttons { [Token(Token = "0x06000865")]
        get; }
        [Token(Token = "0x17000202")]
        ControlKey[] Axes { [Token(Token = "0x06000866")]
        get; }
        [Token(Token = "0x17000203")]
        string ProductGuid { [Token(Token = "0x06000867")]
        get; }
        [Token(Token = "0x17000204")]
        string InstanceGuid { [Token(Token = "0x06000868")]
        get; }
        [Token(Token = "0x17000205")]
        int VendorId { [Token(Token = "0x06000869")]
        get; }
        [Token(Token = "0x17000206")]
        int ProductId { [Token(Token = "0x0600086A")]
        get; }
        [Token(Token = "0x17000207")]
        bool HasForceFeedback { [Token(Token = "0x0600086B")]
        get; }
        [Token(Token = "0x17000208")]
        string Path { [Token(Token = "0x0600086C")]
        get; }
        [Token(Token = "0x17000209")]
        bool IsVirtual { [Token(Token = "0x0600086D")]
        get; }

        // Methods
        [Token(Token = "0x0600085A")]
        public bool MapInput(bool exclusive, OverlapMode overlapMode, bool background, OverlapMode secondaryOverlapMode, DeviceAccessMode accessMode);

        [Token(Token = "0x0600085B")]
        public void Reset();

        [Token(Token = "0x0600085C")]
        public bool HasCapability(DeviceFilterInfo filter, int index);
        /// <summary>
        /// reportId defaults to 0 when omitted. The MetadataOffset attribute on that parameter only
        /// records a hex offset string and does not change the default. The report bytes come back
        /// through the out parameter.
        /// </summary>
        [Token(Token = "0x0600085D")]
        public bool TryReadReport(out byte[] report, int length, [MetadataOffset(Offset = "0x01EDB4A5")] byte reportId = 0);

        /// <summary>
        /// Each string getter is paired with a Try...Report method that returns raw bytes through
        /// an out array instead of a string.
        /// </summary>
        [Token(Token = "0x0600085E")]
        public string GetManufacturerName();
        [Token(Token = "0x0600085F")]
        public bool TryGetManufacturerReport(out byte[] data);
        [Token(Token = "0x06000860")]
        public string GetProductName();
        [Token(Token = "0x06000861")]
        public bool TryGetProductReport(out byte[] data);
        [Token(Token = "0x06000862")]
        public string GetSerialNumber();
        [Token(Token = "0x06000863")]
        public bool TryGetSerialReport(out byte[] data);

        [Token(Token = "0x06000864")]
        public bool SetForceFeedback(NativeHandleInfo handleInfo, int value);
    }

[Token(Token = "0x02000025")]
internal interface IStateSource
    {
        // Properties
        [Token(Token = "0x1700004C")]
        bool IsReady { [Token(Token = "0x0600015A")]
        get; }
    }

[Token(Token = "0x02000170")]
internal enum ControllerKind
    {
        // Fields
        [Token(Token = "0x04000FB2")]
        Joystick = 0,
        [Token(Token = "0x04000FB3")]
        Gamepad = 1
    }

/// <summary>
/// Connect and disconnect handlers receive a plain EventArgs. Refresh is declared alongside the
/// events, and this interface fixes no order between subscribing and calling it.
/// </summary>
[Token(Token = "0x02000052")]
internal interface IDeviceNotifier
    {
        // Events
        [Token(Token = "0x14000009")]
        event Action<EventArgs> Connected;
        [Token(Token = "0x1400000A")]
        event Action<EventArgs> Disconnected;

        // Methods
        [Token(Token = "0x06000330")]
        public void Refresh();
    }

/// <summary>
/// The values equal the motion field of DeviceObjectFlags, so (MotionFlags)(int)(flags &amp;
/// DeviceObjectFlags.Mask) keeps its meaning. Despite [Flags], Acceleration 768 is Position |
/// Velocity, so HasFlag(Velocity) is true for Acceleration; test by equality instead.
/// </summary>
[Token(Token = "0x02000124")]
[Flags]
internal enum MotionFlags : int
    {
        // Fields
        [Token(Token = "0x04000D17")]
        None = 0,
        [Token(Token = "0x04000D18")]
        Acceleration = 768,
        [Token(Token = "0x04000D19")]
        Force = 1024,
        [Token(Token = "0x04000D1A")]
        Position = 256,
        [Token(Token = "0x04000D1B")]
        Velocity = 512
    }

/// <summary>
/// Holds a DeviceError in a private field, and no accessor for it is declared here.
/// </summary>
[Token(Token = "0x020000B3")]
internal class DeviceException : Exception
    {
        // Fields
        [Token(Token = "0x04000539")]
        [FieldOffset(Offset = "0x90")]
        private DeviceError error;
    }

/// <summary>
/// SharpDX is the only member and is 0, so default(BackendKind) is SharpDX.
/// </summary>
[Token(Token = "0x02000088")]
internal enum BackendKind
    {
        // Fields
        [Token(Token = "0x0400045A")]
        SharpDX = 0
    }

/// <summary>
/// Pack=1 with Size=8 holds exactly the two 4-byte ints, X at 0 and Y at 4, with no padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack=1, Size=8)]
[Token(Token = "0x02000063")]
internal struct IntPair2
    {
        // Fields
        [Token(Token = "0x040003AC")]
        [FieldOffset(Offset = "0x00")]
        public int X;
        [Token(Token = "0x040003AD")]
        [FieldOffset(Offset = "0x04")]
        public int Y;
    }

[Token(Token = "0x0200011C")]
internal interface IDeviceDescriptor
    {
        // Properties
        [Token(Token = "0x1700015F")]
        AxisKind Info { [Token(Token = "0x060006E6")]
        get; }
        [Token(Token = "0x17000160")]
        SessionRecord[] Channels { [Token(Token = "0x060006E7")]
        get; }
    }

/// <summary>
/// None is 0 and the versions take rising values in listed order, so numeric comparison orders
/// them; for example, XINPUT_1_4 (5) &gt; XINPUT_1_3 (4).
/// </summary>
[Token(Token = "0x020000B8")]
internal enum XInputVersion
    {
        // Fields
        [Token(Token = "0x04000544")]
        None = 0,
        [Token(Token = "0x04000545")]
        XINPUT_9_1_0 = 1,
        [Token(Token = "0x04000546")]
        XINPUT_1_1 = 2,
        [Token(Token = "0x04000547")]
        XINPUT_1_2 = 3,
        [Token(Token = "0x04000548")]
        XINPUT_1_3 = 4,
        [Token(Token = "0x04000549")]
        XINPUT_1_4 = 5
    }

/// <summary>
/// Pack=1 and Size=20. The recorded offsets give Type one byte, Subtype one byte, Battery two bytes
/// and ButtonState twelve bytes (0x04 up to 0x10). Thumbs then takes four bytes from 0x10, ending
/// exactly at 20.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack=1, Size=20)]
[Token(Token = "0x020000C4")]
internal struct ControllerState
    {
        // Fields
        [Token(Token = "0x04000581")]
        [FieldOffset(Offset = "0x00")]
        public Rewired.Libraries.SharpDX.XInput.DeviceType Type;
        [Token(Token = "0x04000582")]
        [FieldOffset(Offset = "0x01")]
        public ControllerKind2 Subtype;
        [Token(Token = "0x04000583")]
        [FieldOffset(Offset = "0x02")]
        public DeviceCapabilities3 Battery;
        [Token(Token = "0x04000584")]
        [FieldOffset(Offset = "0x04")]
        public PackedHeader ButtonState;
        [Token(Token = "0x04000585")]
        [FieldOffset(Offset = "0x10")]
        public ShortPair Thumbs;
    }

/// <summary>
/// Two unsigned 16-bit values, each from 0 to 65535, with no padding; as ControllerState.Thumbs it
/// fills that struct's last four bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack=1, Size=4)]
[Token(Token = "0x020000C6")]
internal struct ShortPair
    {
        // Fields
        [Token(Token = "0x04000588")]
        [FieldOffset(Offset = "0x00")]
        public ushort X;
        [Token(Token = "0x04000589")]
        [FieldOffset(Offset = "0x02")]
        public ushort Y;
    }

/// <summary>
/// Sealed, with a public AxisKind field that is set by name where the attribute is applied. It
/// declares no AttributeUsage, so the default targets apply.
/// </summary>
[Token(Token = "0x020000F7")]
internal sealed class DeviceInfoAttribute : Attribute
    {
        // Fields
        [Token(Token = "0x0400066F")]
        [FieldOffset(Offset = "0x10")]
        public AxisKind Metadata;
    }
