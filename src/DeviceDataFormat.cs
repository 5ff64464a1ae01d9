/*
 * Describes the DirectInput data format that device state is read into. Each field's attribute
 * gives an object type GUID, an optional instance count, the object flags and an aspect, and the
 * field order fixes each value's byte offset. Six axes plus a slider pair repeat four times, once
 * each for position, velocity, acceleration and force, with the point-of-view and button blocks
 * placed after the position group. Nested fixed-size structs take the place of arrays, and every
 * object is flagged optional and any-instance.
 */
using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.DirectInput;

/// <summary>
/// Sequential layout is required, because reordering or inserting a field shifts every later
/// offset. The record spans 272 bytes: 176 for positions, sliders, POV and buttons, then three
/// 32-byte groups. AbsoluteAxis asks for axis values as absolute positions.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[DataFormat(DataFormatFlags.AbsoluteAxis)]
internal struct DeviceDataFormat {
	
	/// <summary>
	/// The six position axes take offsets 0 to 23, four bytes each. The same six GUIDs recur in
	/// each later group and differ there only by the aspect flag.
	/// </summary>
	[DataObjectFormat("a36d02e0-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Position)]
	public int AxisXPosition;

	[DataObjectFormat("a36d02e1-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Position)]
	public int AxisYPosition;

	[DataObjectFormat("a36d02e2-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Position)]
	public int AxisZPosition;

	[DataObjectFormat("a36d02f4-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Position)]
	public int AxisXRotation;

	[DataObjectFormat("a36d02f5-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Position)]
	public int AxisYRotation;

	[DataObjectFormat("a36d02e3-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Position)]
	public int AxisZRotation;

	/// <summary>
	/// Instance count 2 matches the 8-byte block: two ints at offsets 24 and 28, of which only the
	/// first is reachable by name.
	/// </summary>
	[DataObjectFormat("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Position)]
	public ReservedIntBlock8 FirstSlider;

	/// <summary>
	/// Four point-of-view entries fill 16 bytes at offsets 32 to 47. Unlike the axes, no aspect
	/// flag is given.
	/// </summary>
	[DataObjectFormat("a36d02f2-c9f3-11cf-bfc7-444553540000", 4, AxisFlags.PointOfView | AxisFlags.AnyInstance | AxisFlags.Optional)]
	public ReservedIntBlock16 PovDirections;

	/// <summary>
	/// No GUID is given here, only the Button flag. 128 one-byte states fill offsets 48 to 175.
	/// </summary>
	[DataObjectFormat(128, AxisFlags.Button | AxisFlags.AnyInstance | AxisFlags.Optional)]
	public ReservedByteBlock128 ButtonStates;
	
	/// <summary>
	/// The velocity group starts at offset 176, directly after the button block.
	/// </summary>
	[DataObjectFormat("a36d02e0-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Velocity)]
	public int VelocityX;

	[DataObjectFormat("a36d02e1-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Velocity)]
	public int VelocityY;

	[DataObjectFormat("a36d02e2-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Velocity)]
	public int VelocityZ;

	[DataObjectFormat("a36d02f4-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Velocity)]
	public int VelocityRotationX;

	[DataObjectFormat("a36d02f5-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Velocity)]
	public int VelocityRotationY;

	[DataObjectFormat("a36d02e3-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Velocity)]
	public int VelocityRotationZ;

	/// <summary>
	/// Two velocity slider ints sit at offsets 200 to 207. The Fourth block type has the same
	/// layout as ReservedIntBlock8.
	/// </summary>
	[DataObjectFormat("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Velocity)]
	public ReservedIntBlock8Fourth VelocitySliderPair;
	
	/// <summary>
	/// The acceleration group spans offsets 208 to 239, with its slider pair at 232.
	/// </summary>
	[DataObjectFormat("a36d02e0-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Acceleration)]
	public int AccelerationX;

	[DataObjectFormat("a36d02e1-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Acceleration)]
	public int AccelerationY;

	[DataObjectFormat("a36d02e2-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Acceleration)]
	public int AccelerationZ;

	[DataObjectFormat("a36d02f4-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Acceleration)]
	public int AccelerationRotationX;

	[DataObjectFormat("a36d02f5-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Acceleration)]
	public int AccelerationRotationY;

	[DataObjectFormat("a36d02e3-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Acceleration)]
	public int AccelerationRotationZ;

	[DataObjectFormat("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Acceleration)]
	public ReservedIntBlock8Third AccelerationSlider;
	
	/// <summary>
	/// The force group spans offsets 240 to 271, and ForceSlider ends the record at byte 272.
	/// </summary>
	[DataObjectFormat("a36d02e0-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Force)]
	public int ForceX;

	[DataObjectFormat("a36d02e1-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Force)]
	public int ForceY;

	[DataObjectFormat("a36d02e2-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Force)]
	public int ForceZ;

	[DataObjectFormat("a36d02f4-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Force)]
	public int ForceRotationX;

	[DataObjectFormat("a36d02f5-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Force)]
	public int ForceRotationY;

	[DataObjectFormat("a36d02e3-c9f3-11cf-bfc7-444553540000", AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Force)]
	public int ForceRotationZ;

	[DataObjectFormat("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, AxisFlags.Axis | AxisFlags.AnyInstance | AxisFlags.Optional, ObjectAspectFlags.Force)]
	public ReservedIntBlock8Second ForceSlider;

	/// <summary>
	/// Each nested block declares one field, but Size pads it to the full element count. Value is
	/// element zero, and later elements must be read by offset, for example the second int at byte
	/// 4.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[System.Runtime.CompilerServices.UnsafeValueType]
	public struct ReservedIntBlock8 {
		public int Value;
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[System.Runtime.CompilerServices.UnsafeValueType]
	public struct ReservedIntBlock8Second {
		public int Value;
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[System.Runtime.CompilerServices.UnsafeValueType]
	public struct ReservedIntBlock8Third {
		public int Value;
	}

	[StructLayout(LayoutKind.Sequential, Size = 16)]
	[System.Runtime.CompilerServices.UnsafeValueType]
	public struct ReservedIntBlock16 {
		public int Value;
	}

	/// <summary>
	/// One byte per button, padded to 128 bytes, so button n lies at byte n of the block.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 128)]
	[System.Runtime.CompilerServices.UnsafeValueType]
	public struct ReservedByteBlock128 {
		public byte Value;
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[System.Runtime.CompilerServices.UnsafeValueType]
	public struct ReservedIntBlock8Fourth {
		public int Value;
	}
}
