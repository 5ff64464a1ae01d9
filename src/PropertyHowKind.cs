/// <summary>
/// Four property lookup modes numbered 0 to 3, with Device as the zero default.
/// </summary>
internal enum PropertyHowKind : int {
    Device = 0,
    Byoffset = 1,
    Byid = 2,
    Byusage = 3,
}
