using System;


#pragma warning disable 1591

internal enum ConnectionMode : int
{
    Primary = 1,
    Secondary = 2,
}
