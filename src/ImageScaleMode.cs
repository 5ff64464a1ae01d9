/// <summary>
/// Image scaling strategies; Undefined comes first, so it is the default value.
/// </summary>
internal enum ImageScaleMode {
    Undefined,
    Integer,
    PowerOfTwo,
    FractionalOdd,
    FractionalEven
}
