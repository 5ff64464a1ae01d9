/// <summary>
/// Axis kinds start at one, so zero matches neither member.
/// </summary>
internal enum AxisType
{
    AbsoluteAxis = 1,
    RelativeAxis = 2,
}
