/// <summary>
/// Describes a joystick record through attributes, with relative axis mode. Under the default
/// sequential layout, the fields sit at the JoystickDataOffset positions: int axes at 0, 4 and 8,
/// then byte buttons at 12 through 19, for 20 bytes in all.
/// </summary>
[AxisModeAttribute(AxisMode.RelativeAxis)]
internal struct JoystickObjectFormat {
    /// <summary>
    /// Unlike ZAxis, XAxis and YAxis carry no Optional flag alongside Axis and AnyInstance.
    /// </summary>
    [DeviceObjectAttribute(Guid = "a36d02e0-c9f3-11cf-bfc7-444553540000", Flags = ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance)]
    internal int XAxis;
    [DeviceObjectAttribute(Guid = "a36d02e1-c9f3-11cf-bfc7-444553540000", Flags = ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance)]
    internal int YAxis;
    /// <summary>
    /// Only the third axis is Optional, yet its int still occupies offset 8 either way.
    /// </summary>
    [DeviceObjectAttribute(Guid = "a36d02e2-c9f3-11cf-bfc7-444553540000", Flags = ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional)]
    internal int ZAxis;
    /// <summary>
    /// Button attributes give flags but no GUID; Button0 and Button1 are the two buttons without
    /// Optional.
    /// </summary>
    [DeviceObjectAttribute(ObjectAttributeFlags.Button | ObjectAttributeFlags.AnyInstance)]
    internal byte Button0;
    [DeviceObjectAttribute(ObjectAttributeFlags.Button | ObjectAttributeFlags.AnyInstance)]
    internal byte Button1;
    /// <summary>
    /// Button2 through Button7 are Optional, each a single byte at offsets 14 to 19.
    /// </summary>
    [DeviceObjectAttribute(ObjectAttributeFlags.Button | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional)]
    internal byte Button2;
    [DeviceObjectAttribute(ObjectAttributeFlags.Button | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional)]
    internal byte Button3;
    [DeviceObjectAttribute(ObjectAttributeFlags.Button | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional)]
    internal byte Button4;
    [DeviceObjectAttribute(ObjectAttributeFlags.Button | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional)]
    internal byte Button5;
    [DeviceObjectAttribute(ObjectAttributeFlags.Button | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional)]
    internal byte Button6;
    [DeviceObjectAttribute(ObjectAttributeFlags.Button | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional)]
    internal byte Button7;
}
