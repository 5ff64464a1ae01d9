/// <summary>
/// Tessellator partitioning kinds; Undefined is the zero default value.
/// </summary>
internal enum TessellatorPartitioning
{
    Undefined = 0,
    Integer = 1,
    PowerOfTwo = 2,
    FractionalOdd = 3,
    FractionalEven = 4
}
