/*
 * Declares a data-format layout of three int axis fields and eight byte button fields, each tagged
 * by attribute with a device-object kind. The type-level attribute selects relative axis
 * reporting. The first two axes and the first two buttons are required, and every later field
 * carries the Optional flag.
 */
using System;
using System.Runtime.InteropServices;

[DataFormat(DataFormatFlags.RelativeAxis)]
internal struct ObjectDescriptor {
    /// <summary>
    /// Each axis names its object type by GUID string, and AnyInstance lets any matching instance
    /// fill the field.
    /// </summary>
    [DeviceObject(GuidType = "a36d02e0-c9f3-11cf-bfc7-444553540000", Flags = DeviceObjectFlags.Axis | DeviceObjectFlags.AnyInstance)]
    internal int AxisPosition;
    [DeviceObject(GuidType = "a36d02e1-c9f3-11cf-bfc7-444553540000", Flags = DeviceObjectFlags.Axis | DeviceObjectFlags.AnyInstance)]
    internal int AxisRange;
    /// <summary>
    /// This axis is marked Optional, unlike the two axes above it.
    /// </summary>
    [DeviceObject(GuidType = "a36d02e2-c9f3-11cf-bfc7-444553540000", Flags = DeviceObjectFlags.Axis | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
    internal int AxisOffset;
    /// <summary>
    /// Buttons use the flags-only attribute form with no GUID and take one byte each.
    /// </summary>
    [DeviceObject(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance)]
    internal byte Button1;
    [DeviceObject(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance)]
    internal byte Button2;
    /// <summary>
    /// From this field on every button is Optional, so only Button1 and Button2 are required.
    /// </summary>
    [DeviceObject(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
    internal byte Button3;
    [DeviceObject(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
    internal byte Button4;
    [DeviceObject(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
    internal byte Button5;
    [DeviceObject(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
    internal byte Button6;
    [DeviceObject(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
    internal byte Button7;
    [DeviceObject(DeviceObjectFlags.Button | DeviceObjectFlags.AnyInstance | DeviceObjectFlags.Optional)]
    internal byte Button8;
}
