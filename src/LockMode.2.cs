/// <summary>
/// Lock kinds: Default is zero, followed by Shared and Exclusive.
/// </summary>
internal enum LockMode
{
    Default = 0,
    Shared = 1,
    Exclusive = 2
}
