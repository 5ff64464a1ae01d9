/// <summary>
/// Primitive kinds: point, line, and triangles of either winding order.
/// </summary>
internal enum PrimitiveType
{
    Undefined = 0,
    Point = 1,
    Line = 2,
    TriangleClockwise = 3,
    TriangleCounterclockwise = 4,
}
