/// <summary>
/// Mask 3840 (0xF00) isolates the Position, Velocity, Acceleration and Force values.
/// </summary>
internal enum ObjectAspect
{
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
