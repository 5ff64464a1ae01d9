/// <summary>
/// Lets callers ask a source whether it is available, through one read-only property.
/// </summary>
internal interface IDeviceSource
{
	bool IsAvailable
	{
		get;
	}
}
