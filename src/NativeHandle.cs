/*
 * Holds a native COM pointer in a value type whose zero value means empty, and releases it through
 * NativeGamingInput.
 */
using System;
internal struct NativeHandle {
    private IntPtr _value;

    public IntPtr Value {
        get {
            return _value;
        }
    }

    public bool IsValid {
        get {
            return _value != IntPtr.Zero;
        }
    }

    public NativeHandle(IntPtr value) {
        _value = value;
    }

    /// <summary>
    /// Because this is a struct, the zeroing affects only this copy, and other copies keep the old
    /// pointer.
    /// </summary>
    public void Release() {
        if (_value == IntPtr.Zero) {
            return;
        }
        NativeGamingInput.ReleaseComObject(_value);
        _value = IntPtr.Zero;
    }

    public static implicit operator bool(NativeHandle handle) {
        return handle._value != IntPtr.Zero;
    }
}
