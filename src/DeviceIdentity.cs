/// <summary>
/// Wraps a native user handle and reads its non-roamable id and owner type through
/// NativeGamingInput. When no handle is held, it falls back to an empty id and to LocalUser.
/// Equality goes by the wrapped handle, and the static Equal and NotEqual handle null on either
/// side before calling the typed Equals.
/// </summary>
internal sealed class DeviceIdentity : InputDeviceBase, System.IEquatable<DeviceIdentity> {
    public string NonRoamableId {
        get {
            if (!DeviceHandle.HasValue) {
                return string.Empty;
            }
            return NativeGamingInput.GetUserNonRoamableId(DeviceHandle);
        }
    }
    public DeviceOwner Owner {
        get {
            if (!DeviceHandle.HasValue) {
                return DeviceOwner.LocalUser;
            }
            return NativeGamingInput.GetUserType(DeviceHandle);
        }
    }
    public DeviceIdentity(HandleValue handle) : base(handle) {
    }
    public override bool Equals(object obj) {
        DeviceIdentity other = obj as DeviceIdentity;
        if (Equal(other, null)) {
            return false;
        }
        return DeviceHandle == other.DeviceHandle;
    }
    public override int GetHashCode() {
        return base.GetHashCode();
    }
    public bool Equals(DeviceIdentity other) {
        // This overload compares raw pointers and treats another identity with no handle as
        // unequal, while the object overload compares whole handle values. Two handle-less
        // identities are therefore not equal here.
        if (Equal(other, null) || !other.DeviceHandle.HasValue) {
            return false;
        }
        return DeviceHandle.Pointer == other.DeviceHandle.Pointer;
    }
    [System.Runtime.CompilerServices.SpecialName]
    public static bool Equal(DeviceIdentity left, DeviceIdentity right) {
        if (left == null) {
            return right == null;
        }
        return left.Equals(right);
    }
    [System.Runtime.CompilerServices.SpecialName]
    public static bool NotEqual(DeviceIdentity left, DeviceIdentity right) {
        if (left == null) {
            return right != null;
        }
        return !left.Equals(right);
    }
}
