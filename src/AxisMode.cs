/// <summary>
/// Absolute or relative axis handling; Absolute is zero, so it is the default.
/// </summary>
internal enum AxisMode
{
	Absolute,
	Relative
}
