/// <summary>
/// Describes a custom DirectInput data format with two required axes, an optional third axis and
/// eight buttons. The RelativeAxis flag means axis values are reported as relative changes rather
/// than absolute positions.
/// </summary>
[DataFormat(DataFormatFlag.RelativeAxis)]
internal struct ControllerLayout
{
    /// <summary>
    /// Each axis is matched by its object GUID, and AnyInstance lets any instance of that axis type
    /// fill the field. A device that lacks an object not marked Optional cannot use this format.
    /// </summary>
    [DataObjectFormat(Guid = "a36d02e0-c9f3-11cf-bfc7-444553540000", TypeFlags = DeviceObjectTypeFlags.Axis | DeviceObjectTypeFlags.AnyInstance)]
    internal int AxisX;
    [DataObjectFormat(Guid = "a36d02e1-c9f3-11cf-bfc7-444553540000", TypeFlags = DeviceObjectTypeFlags.Axis | DeviceObjectTypeFlags.AnyInstance)]
    internal int AxisY;
    [DataObjectFormat(Guid = "a36d02e2-c9f3-11cf-bfc7-444553540000", TypeFlags = DeviceObjectTypeFlags.Axis | DeviceObjectTypeFlags.AnyInstance | DeviceObjectTypeFlags.Optional)]
    internal int AxisSlider;
    /// <summary>
    /// Each button gets one byte. The first two buttons are required, while the Optional flag on
    /// the rest lets devices with fewer buttons still use this layout.
    /// </summary>
    [DataObjectFormat(DeviceObjectTypeFlags.Button | DeviceObjectTypeFlags.AnyInstance)]
    internal byte ButtonA;
    [DataObjectFormat(DeviceObjectTypeFlags.Button | DeviceObjectTypeFlags.AnyInstance)]
    internal byte ButtonB;
    [DataObjectFormat(DeviceObjectTypeFlags.Button | DeviceObjectTypeFlags.AnyInstance | DeviceObjectTypeFlags.Optional)]
    internal byte ButtonC;
    [DataObjectFormat(DeviceObjectTypeFlags.Button | DeviceObjectTypeFlags.AnyInstance | DeviceObjectTypeFlags.Optional)]
    internal byte ButtonD;
    [DataObjectFormat(DeviceObjectTypeFlags.Button | DeviceObjectTypeFlags.AnyInstance | DeviceObjectTypeFlags.Optional)]
    internal byte ButtonE;
    [DataObjectFormat(DeviceObjectTypeFlags.Button | DeviceObjectTypeFlags.AnyInstance | DeviceObjectTypeFlags.Optional)]
    internal byte ButtonF;
    [DataObjectFormat(DeviceObjectTypeFlags.Button | DeviceObjectTypeFlags.AnyInstance | DeviceObjectTypeFlags.Optional)]
    internal byte ButtonG;
    [DataObjectFormat(DeviceObjectTypeFlags.Button | DeviceObjectTypeFlags.AnyInstance | DeviceObjectTypeFlags.Optional)]
    internal byte ButtonH;
}
