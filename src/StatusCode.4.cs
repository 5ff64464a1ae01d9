/// <summary>
/// Enum of two explicit hexadecimal status values with no zero member.
/// </summary>
internal enum StatusCode
{
    FirstStatus = 0x10000003,
    SecondStatus = 0x10000005,
}
