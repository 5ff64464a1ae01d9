using System;
using System.Runtime.InteropServices;

/// <summary>
/// Fixed at four bytes with sequential layout, so it occupies the same space as a 32-bit integer in
/// marshalled data.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct Win32Bool : IEquatable<Win32Bool> {

    #region Fields

    private int value;

    #endregion

    public Win32Bool(bool boolValue) {
        // Values built from a bool are always 1 or 0, so two such values with the same truth
        // compare equal.
        value = boolValue ? 1 : 0;
    }

    public bool Equals(Win32Bool other) {
        // Compares the raw integers, so 1 and 2 are unequal even though both convert to true.
        return value == other.value;
    }

    public override bool Equals(object obj) {
        if(ReferenceEquals(null, obj)) return false;
        return obj is Win32Bool && Equals((Win32Bool)obj);
    }

    public override int GetHashCode() {
        return value;
    }

    public static bool operator ==(Win32Bool left, Win32Bool right) {
        return left.Equals(right);
    }

    public static bool operator !=(Win32Bool left, Win32Bool right) {
        return !left.Equals(right);
    }

    public static implicit operator bool(Win32Bool booleanValue) {
        // Any nonzero integer reads as true, e.g. 2 or -1.
        return booleanValue.value != 0;
    }

    public static implicit operator Win32Bool(bool boolValue) {
        return new Win32Bool(boolValue);
    }

    public override string ToString() {
        // Prints True or False from the nonzero test, not the stored integer.
        return string.Format("{0}", value != 0);
    }
}
