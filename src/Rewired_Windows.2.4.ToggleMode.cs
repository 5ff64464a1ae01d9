
internal enum ToggleMode
{
    Primary = 0,
    Secondary = 1
}
