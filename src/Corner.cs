/// <summary>
/// Four corners stored in a single byte, numbered 0 to 3, with TopLeft as the default.
/// </summary>
internal enum Corner : byte {
    TopLeft = 0,
    TopRight = 1,
    BottomLeft = 2,
    BottomRight = 3,
}
