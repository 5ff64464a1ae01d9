/// <summary>
/// File open modes, where NonOverlapped is zero and Overlapped is one.
/// </summary>
internal enum FileOpenMode
{
    NonOverlapped = 0,
    Overlapped = 1,
}
