/// <summary>
/// Share modes with implicit values: Shared is zero and Exclusive is one.
/// </summary>
internal enum ShareMode
{
    Shared,
    Exclusive,
}
