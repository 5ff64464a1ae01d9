/*
 * Pairs a native IntPtr handle with an integer index.
 */
using System;

internal struct HandleIndexPair
{
    public IntPtr Handle;

    public int Index;
}
