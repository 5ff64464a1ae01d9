/*
 * Flag enums and a native struct for Windows HID interop: share and selection modes, a bit set
 * whose named masks are built from single bits, and a handle paired with a status code. Because of
 * [Flags], values combine with bitwise OR.
 */
using System;
using System.Runtime.InteropServices;

	[Flags]
	internal enum SelectionFlags {
		Default = 0b_0000_0000,
		Exclusive = 0b_0000_0001
	}

	[Flags]
	internal enum AccessModes {
		ReadShare = 1,
		WriteShare = 2,
		DeleteShare = 4
	}

	[Flags]
	internal enum DeviceFlags {
		Empty = 0b_0000_0000,
		Flag01 = 0b_0000_0000_0000_0000_0000_0000_0000_0001,
		Flag02 = 0b_0000_0000_0000_0000_0000_0000_0000_0010,
		Flag04 = 0b_0000_0000_0000_0000_0000_0000_0000_0100,
		Flag08 = 0b_0000_0000_0000_0000_0000_0000_0000_1000,
		Flag16 = 0b_0000_0000_0000_0000_0000_0000_0001_0000,
		Flag32 = 0b_0000_0000_0000_0000_0000_0000_0010_0000,
		Flag64 = 0b_0000_0000_0000_0000_0000_0000_0100_0000,
		Flag128 = 0b_0000_0000_0000_0000_0000_0000_1000_0000,
		Flag256 = 0b_0000_0000_0000_0000_0000_0001_0000_0000,
		Flag512 = 0b_0000_0000_0000_0000_0000_0010_0000_0000,
		Flag1024 = 0b_0000_0000_0000_0000_0000_0100_0000_0000,
		Flag2048 = 0b_0000_0000_0000_0000_0000_1000_0000_0000,
		Flag4096 = 0b_0000_0000_0000_0000_0001_0000_0000_0000,
		Flag8192 = 0b_0000_0000_0000_0000_0010_0000_0000_0000,
		Flag16384 = 0b_0000_0000_0000_0000_0100_0000_0000_0000,
		Flag32768 = 0b_0000_0000_0000_0000_1000_0000_0000_0000,
		Flag65536 = 0b_0000_0000_0000_0001_0000_0000_0000_0000,
		Flag131072 = 0b_0000_0000_0000_0010_0000_0000_0000_0000,
		/// <summary>
		/// Covers bits 18 through 30, the thirteen bits above Flag131072 and below the sign bit.
		/// </summary>
		HighBitsMask = 0b_0111_1111_1111_1100_0000_0000_0000_0000,
		/// <summary>
		/// The literal 0x80000000 does not fit in int, so the unchecked cast is needed to compile;
		/// the resulting value is int.MinValue.
		/// </summary>
		SignBit = unchecked((int)0b_1000_0000_0000_0000_0000_0000_0000_0000),
		Quad = (Flag04),
		Triple = (Flag01 | Flag02),
		Eleven = (Flag01 | Flag02 | Flag08),
		/// <summary>
		/// Named for its bit sum, 1 + 2 + 4 + 256 = 263, as are the other MaskN members.
		/// </summary>
		Mask263 = (Flag01 | Flag02 | Flag04 | Flag256),
		Mask51 = (Flag01 | Flag02 | Flag16 | Flag32),
		Mask59 = (Flag01 | Flag02 | Flag08 | Flag16 | Flag32),
		Mask63 = (Flag01 | Flag02 | Flag04 | Flag08 | Flag16 | Flag32),
		Mask255 = (Flag01 | Flag02 | Flag04 | Flag08 | Flag16 | Flag32 | Flag64 | Flag128),
		Mask1551 = (Flag01 | Flag02 | Flag04 | Flag08 | Flag512 | Flag1024),
		Mask1599 = (Flag01 | Flag02 | Flag04 | Flag08 | Flag16 | Flag32 | Flag512 | Flag1024)
	}

	/// <summary>
	/// Sequential layout keeps Handle before Status for marshaling; because Handle is
	/// pointer-sized, the struct's size depends on process bitness.
	/// </summary>
	[StructLayout(
		LayoutKind.Sequential
	)]
	internal struct HandleEntry {
		public nint Handle;
		public int Status;
	}
