/// <summary>
/// Tessellation domains; Undefined is zero, which is the default value.
/// </summary>
internal enum TessellationType
{
    Undefined = 0,
    Isoline = 1,
    Triangle = 2,
    Quad = 3,
}
