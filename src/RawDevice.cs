using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Rewired.Utils;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;

// Windows

[StructLayout(LayoutKind.Explicit, Pack = 1)]
internal struct RawDevice
{

	/// <summary>
	/// All three fields overlay offset 0, so writing one changes the others.
	/// </summary>
	[FieldOffset(0)]
	private uint _value32;
	[FieldOffset(0)]
	private ulong _value64;
	[FieldOffset(0)]
	private IntPtr _pointer;

	private static readonly bool _is64Bit;
	public static readonly int PointerSize;

	static RawDevice()
	{
		PointerSize = IntPtr.Size;
		_is64Bit = PointerSize == 8;
	}

	/// <summary>
	/// The caller must supply PointerSize bytes from startIndex: 8 on 64-bit and 4 on 32-bit.
	/// </summary>
	public static RawDevice FromBytes(byte[] bytes, int startIndex)
	{
		RawDevice device = new RawDevice();

		if (_is64Bit)
		{
			device._value64 = BitConverter.ToUInt64(bytes, startIndex);
			device._pointer = new IntPtr((long)device._value64);
		}
		else
		{
			device._value32 = BitConverter.ToUInt32(bytes, startIndex);
			device._pointer = new IntPtr((int)device._value32);
		}
		return device;
	}

	public static implicit operator IntPtr (RawDevice device)
	{
		return device._pointer;
	}
	
	public static implicit operator RawDevice (IntPtr pointer)
	{
		RawDevice device = new RawDevice();
		device._pointer = pointer;
		if(_is64Bit)device._value64 = (ulong) pointer.ToInt64();
		else device._value32 = (uint) pointer.ToInt32();
		return device;
	}

	public override string ToString()
	{
		// The value prints unsigned, so a handle with the top bit set shows as a large positive
		// number.
		if(_is64Bit) return _value64.ToString();
		return _value32.ToString();
	}

	public int ToInt32()
	{
		// On 64-bit this keeps only the low 32 bits.
		if(_is64Bit) return (int) _value64;
		return (int) _value32;
	}
}
