/// <summary>
/// Eight directions in 45-degree steps, so each value times 45 gives the angle, for example Deg90
/// is 2 and 2 times 45 is 90.
/// </summary>
internal enum Direction {
    Deg0 = 0,
    Deg45 = 1,
    Deg90 = 2,
    Deg135 = 3,
    Deg180 = 4,
    Deg225 = 5,
    Deg270 = 6,
    Deg315 = 7,
}
