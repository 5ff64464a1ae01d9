/// <summary>
/// Object flags; Mask (3840) isolates one field in which Acceleration (768) equals Position plus
/// Velocity.
/// </summary>
internal enum DeviceObjectFlags : int {
    ForceFeedbackActuator = 1,
    ForceFeedbackTrigger = 2,
    Polled = 32768,
    Position = 256,
    Velocity = 512,
    Acceleration = 768,
    Force = 1024,
    Mask = 3840,
    GuidIsUsage = 65536,
}

/// <summary>
/// Pairs an integer id with a descriptor.
/// </summary>
internal struct PairedDescriptor {
    public int Id;
    public MFfmETWMWRHaWDHfHJTrOZgzaTSF Descriptor;
}
