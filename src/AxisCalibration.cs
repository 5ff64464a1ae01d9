/// <summary>
/// Calibration flag for an axis, either cleared (0) or set (1).
/// </summary>
internal enum AxisCalibration
{
	Cleared = 0,
	Set = 1
}
