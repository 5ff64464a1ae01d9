/// <summary>
/// Marks axis values as either absolute or relative.
/// </summary>
internal enum AxisMode
{
    Absolute = 0,
    Relative = 1,
}
