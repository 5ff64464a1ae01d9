/// <summary>
/// Holds enabled, visible and locked states, an unsigned index range and a dirty mark.
/// </summary>
internal struct DeviceStateSnapshot
{
	public bool IsEnabled;

	public bool IsVisible;

	public bool IsLocked;

	public uint MinIndex;

	public uint MaxIndex;

	public bool IsDirty;
}
