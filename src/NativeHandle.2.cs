/*
 * Concrete NativeObject over a raw pointer; the hubs store their handler-registration tokens as
 * this type.
 */
using System;

internal class NativeHandle : NativeObject {
    public NativeHandle(IntPtr w) : base(w) { }
}
