// The position of one switch (hat) in a raw game controller reading. One 32-bit value per switch, filled by the native reading; centre
// is zero and the eight directions go round clockwise from up.
internal enum HidAxisOffset {
    Center = 0,
    Up = 1,
    UpRight = 2,
    Right = 3,
    DownRight = 4,
    Down = 5,
    DownLeft = 6,
    Left = 7,
    UpLeft = 8,
}
