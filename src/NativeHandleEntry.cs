/*
 * Pairs an object identity tag with a native pointer-sized handle.
 */
using System;

internal struct NativeHandleEntry {
    public ObjectIdentity Tag;
    public IntPtr Handle;
}
