/// <summary>
/// Bit values, where 768 joins 256 and 512 and 3840 covers bits 8 through 11.
/// </summary>
enum OptionFlags2 : int
{
    FlagOne = 1,
    FlagTwo = 2,
    FlagHighBit = 32768,
    FlagByte = 256,
    FlagByteTwo = 512,
    FlagByteMask = 768,
    FlagKilo = 1024,
    FlagNibbleMask = 3840,
    FlagWord = 65536
}
