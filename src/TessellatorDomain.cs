/// <summary>
/// Tessellation domains: undefined, isoline, triangle or quad.
/// </summary>
internal enum TessellatorDomain
{
    Undefined = 0,
    Isoline = 1,
    Triangle = 2,
    Quad = 3,
}
