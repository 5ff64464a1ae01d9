/// <summary>
/// Compact is 0, so a default or zeroed field reads as Compact.
/// </summary>
enum ViewMode : int
{
    Compact = 0,
    Detailed = 1,
    Full = 2
}
