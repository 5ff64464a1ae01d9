/// <summary>
/// A byte-sized POV value: 255 means any, and zero through three name four specific directions.
/// </summary>
internal enum PovDirection : byte
{
    Any = 255,
    One = 0,
    Two = 1,
    Three = 2,
    Four = 3,
}
