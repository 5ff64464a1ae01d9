/// <summary>
/// Object type bits; Mask 3840 (0xF00) covers the Position, Velocity, Acceleration and Force
/// values.
/// </summary>
internal enum ObjectTypeFlags
{
	ForceFeedbackActuator = 1,

	ForceFeedbackTrigger = 2,

	Polled = 32768,

	Position = 256,

	Velocity = 512,

	Acceleration = 768,

	Force = 1024,

	Mask = 3840,

	GuidIsUsage = 65536
}
