/// <summary>
/// Byte-sized hat values: Any is 255, and the other four run from zero.
/// </summary>
internal enum HatDirection : byte
{
    Any = 255, // 0xFF
    One = 0,
    Two = 1,
    Three = 2,
    Four = 3,
}
