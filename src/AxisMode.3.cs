/// <summary>
/// Names two axis modes, absolute as 1 and relative as 2; no member is 0, so a default AxisMode
/// matches neither.
/// </summary>
internal enum AxisMode
{
	AbsoluteAxis = 1,

	RelativeAxis = 2
}
