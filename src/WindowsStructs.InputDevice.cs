using System;
using Rewired.Interfaces;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils;
using System.Runtime.InteropServices;


/// <summary>
/// The three fields overlap at offset 0, so one storage slot holds the handle on either pointer
/// size.
/// </summary>
[StructLayout(LayoutKind.Explicit, Pack = 1)]
internal struct InputDevice {
    /* Fields */

    [FieldOffset(0)]
    private uint _32bits;

    [FieldOffset(0)]
    private ulong _64bits;

    [FieldOffset(0)]
    private IntPtr baseValue;

    private static readonly bool is64Bit;

    /* Class Methods */

    // SIZE
    public static readonly int PointerSize;

    /// <summary>
    /// Runs once, fixing PointerSize at 4 or 8 for every conversion in this struct.
    /// </summary>
    static InputDevice() {
        PointerSize = IntPtr.Size;
        is64Bit = PointerSize == 8;
    }

    /* Constructors */

    public static InputDevice FromBytes(byte[] buffer, int startIndex) {
        InputDevice r = new InputDevice();
        // Reads PointerSize bytes at startIndex. BitConverter throws if fewer bytes remain in the
        // buffer.
        if(is64Bit) {
            r._64bits = BitConverter.ToUInt64(buffer, startIndex);
            r.baseValue = new IntPtr((long)r._64bits);
        } else {
            r._32bits = BitConverter.ToUInt32(buffer, startIndex);
            // A uint above int.MaxValue becomes negative here but keeps the same bits.
            r.baseValue = new IntPtr((int)r._32bits);
        }
        return r;
    }

    /* Cast */

    public static implicit operator IntPtr(InputDevice obj) {
        return obj.baseValue;
    }

    public static implicit operator InputDevice(IntPtr obj) {
        var r = new InputDevice();
        r.baseValue = obj;
        if(is64Bit) r._64bits = (ulong)obj.ToInt64();
        else r._32bits = (uint)obj.ToInt32();
        return r;
    }

    /* Methods */

    public override string ToString() {
        // Prints the unsigned value, so a handle with the top bit set shows as a large positive
        // number.
        return is64Bit ? _64bits.ToString() : _32bits.ToString();
    }

    public int ToInt32() {
        // On 64-bit, only the low 32 bits are kept.
        return is64Bit ? (int)_64bits : (int)_32bits;
    }
}
