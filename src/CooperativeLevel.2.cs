/// <summary>
/// Bit flags that combine, each a distinct power of two from 1 to 16.
/// </summary>
[System.FlagsAttribute]
internal enum CooperativeLevel : int {
    Exclusive = 1,
    NonExclusive = 2,
    Foreground = 4,
    Background = 8,
    NoWinKey = 16,
}
