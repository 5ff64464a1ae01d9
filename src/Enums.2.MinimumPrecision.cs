using System;


internal enum MinimumPrecision : int
{
    MinimumPrecisionDefault = 0,
    MinimumPrecisionFloat16 = 1,
    MinimumPrecisionFloat28 = 2,
    MinimumPrecisionReserved = 3,
    MinimumPrecisionSInt16 = 4,
    MinimumPrecisionUInt16 = 5,
    MinimumPrecisionAny16 = 240,
    MinimumPrecisionAny10 = 241,
}
