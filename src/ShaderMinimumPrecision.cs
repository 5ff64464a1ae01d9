/// <summary>
/// Precision levels numbered 0 to 5, plus two Any entries valued 240 and 241.
/// </summary>
internal enum ShaderMinimumPrecision : int {
    MinimumPrecisionDefault = 0,
    MinimumPrecisionFloat16 = 1,
    MinimumPrecisionFloat28 = 2,
    MinimumPrecisionReserved = 3,
    MinimumPrecisionSInt16 = 4,
    MinimumPrecisionUInt16 = 5,
    MinimumPrecisionAny16 = 240,
    MinimumPrecisionAny10 = 241,
}
