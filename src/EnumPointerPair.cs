/*
 * Pairs an entry kind with a native handle.
 */
using System;

internal struct EnumPointerPair
{
    public EntryKind Kind;
    public IntPtr Handle;
}
