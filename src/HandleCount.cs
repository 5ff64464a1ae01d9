/*
 * Pairs a native target pointer with an integer mode.
 */
using System;

internal struct HandleCount
{
    public IntPtr Target;
    public int Mode;
}
