/*
 * Holds a boolean as a 4-byte sequential int and converts implicitly to and from bool.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4)]
struct Win32Bool : IEquatable<Win32Bool> {
    int value;

    public Win32Bool(bool boolValue) { value = boolValue ? 1 : 0; }
    /// <summary>
    /// Compares the stored ints directly, so equality follows the raw value rather than its truth.
    /// </summary>
    public bool Equals( Win32Bool other ) { return value == other.value; }
    public override bool Equals( object obj ) { if( object.ReferenceEquals( null, obj ) ) return false; return obj is Win32Bool && Equals( (Win32Bool)obj ); }
    public override int GetHashCode() { return value; }

    public static bool operator ==( Win32Bool left, Win32Bool right ) { return left.Equals( right ); }
    public static bool operator !=( Win32Bool left, Win32Bool right ) { return !left.Equals( right ); }
    /// <summary>
    /// Any nonzero stored value, such as -1, converts to true, though the constructor itself only
    /// stores 1 or 0.
    /// </summary>
    public static implicit operator bool( Win32Bool booleanValue ) { return booleanValue.value != 0; }
    public static implicit operator Win32Bool( bool boolValue ) { return new Win32Bool( boolValue ); }
    public override string ToString() { return string.Format( "{0}", value != 0 ); }
}
