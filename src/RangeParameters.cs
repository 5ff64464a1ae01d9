/*
 * Start, end and step integers plus a native data pointer.
 */
using System;

internal struct RangeParameters
{
    public int Start;

    public int End;

    public int Step;

    public IntPtr Data;
}
