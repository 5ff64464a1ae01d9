/// <summary>
/// Enumerator progress states, with Idle as the zero default value.
/// </summary>
internal enum EnumeratorState
{
    Idle = 0,
    Working = 1,
    Success = 2,
    Fail = 3
}
