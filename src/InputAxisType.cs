/// <summary>
/// Axis kinds numbered one to five, with None as the zero default.
/// </summary>
internal enum InputAxisType
{
    None = 0x00,
    Axis1 = 0x01,
    Axis2 = 0x02,
    Axis3 = 0x03,
    Axis4 = 0x04,
    Axis5 = 0x05
}
