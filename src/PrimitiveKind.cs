/// <summary>
/// Primitive kinds; Undefined is zero, and clockwise and counterclockwise triangles are separate
/// members.
/// </summary>
internal enum PrimitiveKind
{
    Undefined = 0,
    Point = 1,
    Line = 2,
    TriangleClockwise = 3,
    TriangleCounterclockwise = 4,
}
