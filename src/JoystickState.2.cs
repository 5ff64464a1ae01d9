/// <summary>
/// Describes a joystick data layout through attributes, in which the field order and types set the
/// buffer shape: three int axes followed by eight byte buttons, with the struct marked for
/// relative-axis data. Each field's ObjectInfo gives its object flags, and the axes also carry a
/// type GUID. MarshalFlags, declared after it, holds bit flags for marshalling.
/// </summary>
[DeviceObject(DataFormatFlags.RelativeAxis)]
internal struct JoystickState {
	[ObjectInfo(Guid = "a36d02e0-c9f3-11cf-bfc7-444553540000", Flags = DeviceObjectFlags.Axis | DeviceObjectFlags.AnyInstance)]
	internal int AxisX;
	[ObjectInfo(Guid = "a36d02e1-c9f3-11cf-bfc7-444553540000", Flags = DeviceObjectFlags.Axis | DeviceObjectFlags.AnyInstance)]
	internal int AxisY;
	/// <summary>
	/// Only the Z axis is marked Optional, while X and Y are required.
	/// </summary>
	[ObjectInfo(Guid = "a36d02e2-c9f3-11cf-bfc7-444553540000", Flags = DeviceObjectFlags.Axis | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
	internal int AxisZ;
	[ObjectInfo(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance)]
	internal byte Button0;
	[ObjectInfo(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance)]
	internal byte Button1;
	/// <summary>
	/// Buttons 0 and 1 are required, and Buttons 2 through 7 are all marked Optional.
	/// </summary>
	[ObjectInfo(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
	internal byte Button2;
	[ObjectInfo(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
	internal byte Button3;
	[ObjectInfo(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
	internal byte Button4;
	[ObjectInfo(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
	internal byte Button5;
	[ObjectInfo(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
	internal byte Button6;
	[ObjectInfo(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
	internal byte Button7;
};

/// <summary>
/// Each named value is a distinct bit, so they can be combined, and None is zero.
/// </summary>
[System.Flags]
internal enum MarshalFlags : int {
	Userpacked = 1,
	Used = 2,
	InterfacePointer = 4,
	InterfaceParameter = 8,
	None = 0,
};
