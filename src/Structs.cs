/*
 * Declares plain data structs with no behaviour that carry timing, buffer, surface, region, size,
 * notification and bounds values. The last one uses explicit field offsets to lay three payload
 * views over the same bytes, which are read after a type code and a header.
 */
using System;
using System.Runtime.InteropServices;

internal struct ForceSample {
	public TimeStamp Kind;
	public float Magnitude;
	public float Direction;
	public bool IsAbsolute;
}

internal struct CaptureBuffer {
	public IntPtr OwnerHandle;
	public uint ByteCount;
	public IntPtr Buffer;
	public IntPtr Cursor;
	public uint Flags;
	public EffectEnvelope Format;
}

internal struct SurfaceOptions {
	public bool IsFullscreen;
	public bool IsTopmost;
	public bool IsVisible;
	public uint Width;
	public uint Height;
	public bool IsResizable;
}

internal struct RegionDescriptor {
	public int Left;
	public int Top;
	public int Depth;
	public EffectTrigger Tag;
	public EffectRepeat Extra;
}

internal struct Dimensions {
	public int Width;
	public int Height;
}

internal struct ChangeNotification {
	public RawInputHeader Kind;
	public int Flags;
	public IntPtr SourceHandle;
	public IntPtr TargetHandle;
}

internal struct WindowBounds {
	public int Left;
	public int Top;
	internal int Right;
	internal int Bottom;
	internal IntPtr Context;
}

/// <summary>
/// Explicit layout puts Type at byte 0 and Header at byte 4. MouseInput, KeyboardInput and
/// HardwareInput all begin at byte 8 and share that memory, so writing any one of them changes the
/// bytes the other two read.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct InputEventUnion {
	[FieldOffset(0)]
	public int Type;
	[FieldOffset(4)]
	public RawInputHeader Header;
	[FieldOffset(8)]
	public MouseRawData MouseInput;
	[FieldOffset(8)]
	public KeyboardRawData KeyboardInput;
	[FieldOffset(8)]
	public RegionDescriptor HardwareInput;
}
