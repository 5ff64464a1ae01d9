/// <summary>
/// Hat directions, each a distinct bit, although the enum is not marked Flags.
/// </summary>
internal enum HatDirection
{
    None = 0,
    Up = 1,
    Right = 2,
    Down = 4,
    Left = 8,
}
