/// <summary>
/// Priority levels valued from 0 for Lowest up to 4 for Highest.
/// </summary>
internal enum Priority
{
    Lowest = 0,
    Low = 1,
    Normal = 2,
    High = 3,
    Highest = 4
}
