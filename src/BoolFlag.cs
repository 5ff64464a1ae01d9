using System;
using System.Runtime.InteropServices;

// Used internally for type safety in unmanaged code

/// <summary>
/// This type is used internally. Please do not use.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=4)]
struct BoolFlag : IEquatable<BoolFlag> {
    /// <summary>
    /// A four-byte int keeps the struct at the four bytes its layout declares, so native code sees
    /// a 32-bit value.
    /// </summary>
    int value;
    
    /// <summary>
    /// This type is used internally. Please do not use.
    /// </summary>
    public BoolFlag(bool boolValue) {
        // Values built here always hold 0 or 1.
        value = (boolValue ? 1 : 0);
    }
    
    /// <summary>
    /// This type is used internally. Please do not use.
    /// </summary>
    public bool Equals(BoolFlag other) {
        return value == other.value;
    }
    
    /// <summary>
    /// This type is used internally. Please do not use.
    /// </summary>
    public override bool Equals(object obj) {
        if(object.ReferenceEquals(null, obj)) return false;
        return obj is BoolFlag && Equals((BoolFlag)obj);
    }
    
    /// <summary>
    /// This type is used internally. Please do not use.
    /// </summary>
    public override int GetHashCode() {
        // Returns the stored int, so values that Equals treats as equal hash alike.
        return value;
    }
    
    /// <summary>
    /// This type is used internally. Please do not use.
    /// </summary>
    public static bool operator == (BoolFlag left, BoolFlag right) {
        return left.Equals(right);
    }
    
    /// <summary>
    /// This type is used internally. Please do not use.
    /// </summary>
    public static bool operator != (BoolFlag left, BoolFlag right) {
        return !left.Equals(right);
    }

    /// <summary>
    /// This type is used internally. Please do not use.
    /// </summary>
    public static implicit operator bool(BoolFlag booleanValue) {
        // Any nonzero int converts to true, not only 1.
        return booleanValue.value != 0;
    }

    /// <summary>
    /// This type is used internally. Please do not use.
    /// </summary>
    public static implicit operator BoolFlag(bool boolValue) {
        return new BoolFlag(boolValue);
    }
    
    /// <summary>
    /// This type is used internally. Please do not use.
    /// </summary>
    public override string ToString() {
        // Formats the bool, not the int, so this prints True or False.
        return string.Format("{0}", value != 0);
    }
}
