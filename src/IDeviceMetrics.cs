/// <summary>
/// Exposes settable integer minimum, maximum, step and offset values that describe a device.
/// </summary>
internal interface IDeviceMetrics
{
	int Minimum { get; set; }

	int Maximum { get; set; }

	int Step { get; set; }

	int Offset { get; set; }
}
