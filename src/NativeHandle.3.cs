/*
 * Wraps a non-zero native pointer and gives it value equality, so two wrappers around the same
 * address compare equal and hash alike.
 */
using System;

internal class NativeHandle : IEquatable<NativeHandle> {

    private IntPtr _pointer;

    public IntPtr Pointer {
        get {
            return _pointer;
        }
    }

    /// <summary>
    /// The constructor rejects a zero pointer and nothing else assigns it, so this holds for every
    /// instance.
    /// </summary>
    public bool IsValid {
        get {
            return _pointer != IntPtr.Zero;
        }
    }

    public NativeHandle(IntPtr srcPtr) {
        if (srcPtr == IntPtr.Zero) {
            throw new ArgumentException("srcPtr cannot be IntPtr.Zero");
        }
        _pointer = srcPtr;
    }

    public override bool Equals(object obj) {
        if (obj == null) {
            return false;
        }
        if (!(obj is NativeHandle)) {
            return false;
        }
        return ((NativeHandle)obj)._pointer == _pointer;
    }

    /// <summary>
    /// Hashes only the pointer, matching Equals, so equal handles hash alike in dictionaries and
    /// sets.
    /// </summary>
    public override int GetHashCode() {
        return _pointer.GetHashCode();
    }

    public bool Equals(NativeHandle other) {
        // Casting to object skips the overloaded == operator, which calls Equals and would
        // recurse.
        if ((object)other == null) {
            return false;
        }
        return _pointer == other._pointer;
    }

    public static bool operator ==(NativeHandle a, NativeHandle b) {
        // Two nulls count as equal and one null as unequal, so Equals only sees non-null pairs.
        if ((object)a == null && (object)b == null) {
            return true;
        }
        if ((object)a == null || (object)b == null) {
            return false;
        }
        return a.Equals(b);
    }

    public static bool operator !=(NativeHandle a, NativeHandle b) {
        if ((object)a == null && (object)b == null) {
            return false;
        }
        if ((object)a == null || (object)b == null) {
            return true;
        }
        return !a.Equals(b);
    }
}
