/*
 * Declares access flags, a readable/writable pair, a sequentially laid out buffer record and a
 * phase enumeration.
 */
using System;
using System.Runtime.InteropServices;

[Flags]
internal enum AccessFlags2 : int {
	Read = 1,
	Write = 2,
	Execute = 4,
	Delete = 8,
	None = 0,
}

internal struct ReadWriteFlags {
	public bool IsReadable;
	public bool IsWritable;
}

/// <summary>
/// Field order is the marshaled layout; reordering changes the native shape.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct BufferLayout {
	internal int Kind;
	public int Length;
	internal IntPtr Buffer;
	internal int Offset;
	internal IntPtr Cursor;
	internal int Capacity;
}

internal enum ProcessPhase : int {
	None = 0,
	Dll9_1_0 = 1,
	Dll1_1 = 2,
	Dll1_2 = 3,
	Dll1_3 = 4,
	Dll1_4 = 5,
}
