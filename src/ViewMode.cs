/// <summary>
/// Mouse is 0, so a default or zeroed field reads as Mouse.
/// </summary>
enum ViewMode : int
{
    Mouse = 0,
    Keyboard = 1,
    Hid = 2
}
