/*
 * Groups two shorts, an integer extent and a native token.
 */
using System;

internal struct MixedRecord
{
    public short Scale;
    public short Bias;
    public int Extent;
    public IntPtr Token;
}
