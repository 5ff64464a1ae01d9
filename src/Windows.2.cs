/*
 * Holds native pointers that compare by raw address. HandleValue is a copyable struct that can be
 * built from a NativeHandle and releases through NativeGamingInput.ReleaseComObject in the same
 * way. EventRegistration is a reference type that refuses a zero pointer when it is built.
 */
using System;

internal struct HandleValue : IEquatable<HandleValue> {
    public IntPtr Pointer;

    public bool HasValue {
        get {
            return Pointer != IntPtr.Zero;
        }
    }

    public HandleValue(IntPtr pointer) {
        Pointer = pointer;
    }

    public HandleValue(NativeHandle handle) {
        Pointer = handle.Value;
    }

    /// <summary>
    /// Zeroing Pointer after the release makes a second call on the same copy return early instead
    /// of releasing twice, but copies made earlier still hold the address.
    /// </summary>
    public void Release() {
        if (Pointer == IntPtr.Zero) {
            return;
        }
        NativeGamingInput.ReleaseComObject(Pointer);
        Pointer = IntPtr.Zero;
    }

    public static implicit operator IntPtr(HandleValue value) {
        return value.Pointer;
    }

    public override bool Equals(object other) {
        // The nullable cast gives no value for null or for any object that is not a boxed
        // HandleValue, so those compare unequal.
        var otherValue = other as HandleValue?;
        if (!otherValue.HasValue) {
            return false;
        }
        return otherValue.Value.Pointer == Pointer;
    }

    public override int GetHashCode() {
        return base.GetHashCode();
    }

    public bool Equals(HandleValue other) {
        return Pointer == other.Pointer;
    }

    public static bool operator ==(HandleValue left, HandleValue right) {
        return left.Equals(right);
    }

    public static bool operator !=(HandleValue left, HandleValue right) {
        return !left.Equals(right);
    }
}

internal class EventRegistration : IEquatable<EventRegistration> {
    private IntPtr _pointer;

    public IntPtr Pointer {
        get {
            return _pointer;
        }
    }

    public bool IsValid {
        get {
            return _pointer != IntPtr.Zero;
        }
    }

    /// <summary>
    /// A zero pointer is rejected here, and nothing in the class changes _pointer afterwards, so
    /// IsValid is true for every instance.
    /// </summary>
    public EventRegistration(IntPtr srcPtr) {
        if (srcPtr == IntPtr.Zero) {
            throw new ArgumentException("srcPtr cannot be IntPtr.Zero");
        }
        _pointer = srcPtr;
    }

    public override bool Equals(object other) {
        if (other == null) {
            return false;
        }
        var otherHolder = other as EventRegistration;
        if (otherHolder == null) {
            return false;
        }
        return otherHolder._pointer == _pointer;
    }

    public override int GetHashCode() {
        return _pointer.GetHashCode();
    }

    public bool Equals(EventRegistration other) {
        if (other == null) {
            return false;
        }
        return _pointer == other._pointer;
    }

    public static bool operator ==(EventRegistration left, EventRegistration right) {
        // The object casts stop these null checks from calling this operator again; two nulls are
        // equal, while exactly one null is unequal.
        if (((object)left) == null && ((object)right) == null) {
            return true;
        }
        if (((object)left) == null || ((object)right) == null) {
            return false;
        }
        return left.Equals(right);
    }

    public static bool operator !=(EventRegistration left, EventRegistration right) {
        if (((object)left) == null && ((object)right) == null) {
            return false;
        }
        if (((object)left) == null || ((object)right) == null) {
            return true;
        }
        return !left.Equals(right);
    }
}
