using System;


internal enum ScanMode : int
{
    Off = 0,
    On = 1,
    Auto = 2,
}
