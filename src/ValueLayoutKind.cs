/// <summary>
/// Eight value layout kinds, numbered 0 to 7 from Scalar to InterfacePointer.
/// </summary>
internal enum ValueLayoutKind : int {
    Scalar = 0,
    Vector = 1,
    MatrixRows = 2,
    MatrixColumns = 3,
    Object = 4,
    Struct = 5,
    InterfaceClass = 6,
    InterfacePointer = 7,
}
