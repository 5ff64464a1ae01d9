/// <summary>
/// Axis kinds numbered from 1, so RelativeAxis is 2 and zero is unnamed.
/// </summary>
internal enum AxisKind
{
	AbsoluteAxis = 1,
	RelativeAxis
}
