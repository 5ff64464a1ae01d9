/// <summary>
/// Enum of three explicit hexadecimal codes with no zero member.
/// </summary>
internal enum ResultCode
{
    FirstCode = 0x20000005,
    SecondCode = 0x20000007,
    ThirdCode = 0x2000000B

}
