/*
 * Declares external functions that work on native handles, along with the structs and the callback
 * delegate they exchange with native code. Callers get handles as IntPtr from CreateFileW,
 * CreateIoCompletionPort or OpenDeviceByGuid, then pass them to the read, write, query and control
 * functions. Struct arguments are passed by ref, so the native side reads from and writes into the
 * caller's copy. Two static fields hold shared state: InvalidHandleValue and the mutable
 * ActiveKeyPair. Nothing in the class is ordered except that a handle must be obtained before use
 * and released with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

internal static class NativeMethods3
{
	/// <summary>
	/// Only an initializer or the static constructor may assign a static readonly field, and the
	/// constructor below is empty, so this stays IntPtr.Zero.
	/// </summary>
	internal static readonly IntPtr InvalidHandleValue;

	/// <summary>
	/// PreserveSig keeps each signature exactly as written, so results come back as raw bool, int
	/// or IntPtr values and callers must check them themselves.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool CloseHandle(IntPtr handle);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool SetHandleBinding(IntPtr handle, IntPtr target);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool IsHandleValid(IntPtr handle);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern IntPtr CreateIoCompletionPort(IntPtr handle, int flags, int key, IntPtr existingPort);

	/// <summary>
	/// The CompletionInfo argument is passed by ref, so native code sees the caller's struct in
	/// place instead of a returned copy.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern IntPtr CreateFileW(string fileName, uint desiredAccess, int shareMode, ref NativeMethods3.CompletionInfo securityInfo, int creationDisposition, int flagsAndAttributes, int templateFile);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool WaitForCompletion(IntPtr handle, [Out] IntPtr buffer, uint bufferLength, out uint bytesTransferred, IntPtr overlapped);

	/// <summary>
	/// The delegate passed here is marshaled to a function pointer, and the garbage collector does
	/// not know the native side still holds it. The caller must keep a live reference to the
	/// delegate until the completion routine has run.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool ReadFileEx(IntPtr handle, [Out] IntPtr buffer, uint bufferLength, IntPtr overlapped, NativeMethods3.CompletionRoutine completionRoutine);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern uint GetFileSize(IntPtr handle, int flags);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool ReadFile(IntPtr handle, IntPtr buffer, uint bufferLength, out uint bytesRead, IntPtr overlapped);

	/// <summary>
	/// Unlike ReadFile, this has no out count. The byte count is written to caller-supplied memory
	/// at the bytesWritten address.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool WriteFile(IntPtr handle, IntPtr buffer, uint bufferLength, IntPtr bytesWritten, IntPtr overlapped);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern void SetHandleOption(IntPtr handle, int value);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool GetOverlappedResult(IntPtr handle, IntPtr overlapped, out int bytesTransferred, bool wait);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern uint GetStdHandleFlags(int handleId, bool flag);

	/// <summary>
	/// The count and requiredSize arguments are ref, so the callee can write back sizes. Callers
	/// must read them after the call, not rely on the values they passed in.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern bool ReadDirectoryChanges(IntPtr handle, ref NativeMethods3.FileIdentifier identifier, int index, ref int count, IntPtr buffer, int bufferSize, ref int requiredSize);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern bool QueryDirectoryInfo(IntPtr handle, ref NativeMethods3.FileIdentifier identifier, ref NativeMethods3.GuidKeyPair key, ref ulong propertyType, IntPtr buffer, int bufferSize, ref int requiredSize, uint flags);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool GetFileIdentifier(IntPtr handle, int index, ref NativeMethods3.FileIdentifier identifier);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern int GetHandleType(IntPtr handle);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool GetFileIdRecord(IntPtr handle, ref NativeMethods3.FileIdentifier identifier, ref Guid guid, int index, ref NativeMethods3.FileIdRecord record);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern IntPtr OpenDeviceByGuid(ref Guid guid, string enumerator, int parent, int flags);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool QueryDeviceInfo(IntPtr handle, ref NativeMethods3.FileIdRecord record, IntPtr buffer, int bufferSize, ref int requiredSize, IntPtr info);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool QueryDeviceInfoByName(IntPtr handle, ref NativeMethods3.FileIdRecord record, ref NativeMethods3.NamedFileInfo info, int bufferSize, ref int requiredSize, IntPtr extra);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool SetFileInfo(IntPtr handle, ref NativeMethods3.FileIdentifier identifier, IntPtr buffer, uint bufferSize, out uint requiredSize);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern int GetPortStatus(out uint value, uint index, uint flags);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern int PostCompletionStatus(uint index, IntPtr buffer, int length, uint flags);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern int GetPortCount(out uint value, uint index, uint flags);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern int GetPortLimit(out uint value, uint index, uint flags);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern int GetPortTimeout(out uint value, uint index, uint flags);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool ReadCommandRecord(IntPtr handle, ref NativeMethods3.CommandRecord record);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool WriteBytes(IntPtr handle, byte[] data, int length);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool ConnectPipe(IntPtr handle, IntPtr buffer, int length);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern void ResetGuid(ref Guid guid);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool GetHandleValue(IntPtr handle, ref IntPtr value);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool IsDeviceOpen(IntPtr handle);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool SetPortKey(IntPtr handle, IntPtr buffer, int length);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern int ControlDevice(IntPtr handle, ref NativeMethods3.ShortBuffer buffer);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern int ReadShortRecord(short recordType, IntPtr data, ref short length, IntPtr buffer);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool BindPort(IntPtr handle, IntPtr buffer, int length);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool SetPortOptions(IntPtr handle, IntPtr buffer, int length);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern bool SetPortFlags(IntPtr handle, IntPtr buffer, int length);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern int WriteShortRecord(short recordType, IntPtr data, ref short length, IntPtr buffer);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern int DeviceIoControl(int kind, ushort page, ushort usage, IntPtr data, ref uint length, IntPtr info, IntPtr buffer, uint bufferLength);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern int DeviceIoControlEx(int kind, ushort page, ushort collection, ushort usage, IntPtr data, ushort count, IntPtr info, IntPtr buffer, uint bufferLength);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern int ControlSocketIo(int kind, IntPtr data, ref uint length, IntPtr info, IntPtr buffer, uint bufferLength);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern int ControlPortIo(int kind, IntPtr info);

	/// <summary>
	/// Because a static constructor is written out, the type is not marked beforefieldinit. Type
	/// initialization therefore runs exactly at first access to a static member.
	/// </summary>
	static NativeMethods3()
	{
	}

	/// <summary>
	/// Uses default sequential layout, so native code sees the fields in declaration order. The
	/// IntPtr fields are 4 or 8 bytes depending on process bitness.
	/// </summary>
	internal struct OverlappedBlock
	{
		/// <summary>
		/// Never assigned, because the static constructor is empty, so it reads as 0.
		/// </summary>
		public static readonly int HeaderSize;

		public IntPtr InternalLow;

		public IntPtr InternalHigh;

		public int OffsetLow;

		public int OffsetHigh;

		public IntPtr EventHandle;

		static OverlappedBlock()
		{
		}
	} 

	internal struct CompletionInfo
	{
		public static readonly int SizeMarker;

		public int KeyValue;

		public IntPtr KeyPointer;

		/// <summary>
		/// A bool field marshals by default as a 4-byte value, not 1 byte, which affects the native
		/// size of this struct.
		/// </summary>
		public bool IsValid;

		static CompletionInfo()
		{
		}
	} 

	/// <summary>
	/// Shares its exact field sequence with FileIdentifier: int, Guid, int, IntPtr. The two differ
	/// only in name, so each is bound to the functions that declare it.
	/// </summary>
	internal struct FileIdRecord
	{
		internal int StructSize;

		internal Guid RecordGuid;

		internal int RecordFlags;

		internal IntPtr RecordPointer;

		/// <summary>
		/// This is a property, not a field, so it takes no space in the native layout and always
		/// returns 0.
		/// </summary>
		public int RecordReserved
		{
			get
			{
				return 0;
			}
		}
	} 

	internal struct FileIdentifier
	{
		internal int IdentifierSize;

		internal Guid IdentifierGuid;

		internal int IdentifierFlags;

		internal IntPtr IdentifierPointer;

		public int IdentifierReserved
		{
			get
			{
				return 0;
			}
		}
	} 

	/// <summary>
	/// CharSet.Unicode makes the string field marshal as a pointer to a UTF-16 string, not inline
	/// characters.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct NamedFileInfo
	{
		internal int NameLength;

		internal string NameText;
	} 

	/// <summary>
	/// DeviceInfoBlock declares its fields in this order, and sequential layout depends on that
	/// order. Reordering or inserting fields changes every later offset seen by native code.
	/// </summary>
	internal struct DeviceInfoBlock
	{
		internal ushort Version;

		internal byte ClassCode;

		internal bool IsRemovable;

		internal ushort VendorId;

		internal ushort ProductId;

		internal ushort RevisionId;

		internal ushort SubDeviceId;

		internal bool HasSerial;

		internal bool HasVendor;

		internal bool HasProduct;

		internal bool HasRevision;

		internal bool HasClass;

		internal byte SubClass;

		internal ushort Reserved1;

		internal ushort Reserved2;

		/// <summary>
		/// An array field without a size attribute holds a reference, not inline elements.
		/// </summary>
		internal ushort[] Reserved3;

		internal uint SizeLow;

		internal uint SizeHigh;

		internal int Flags;

		internal int Status;

		internal int Offset;

		internal int Length;

		/// <summary>
		/// NameBuffer is a nested struct whose only field is an array reference.
		/// </summary>
		internal NativeMethods3.DeviceInfoBlock.DeviceNameBuffer NameBuffer;

		internal struct DeviceNameBuffer
		{
			internal ushort[] Characters;
		}
	} 

	/// <summary>
	/// With explicit offsets, LowWord occupies bytes 0–1 and HighWord bytes 2–3, while DwordValue
	/// starts at byte 4. For example, setting LowWord to 1 leaves DwordValue unchanged, because
	/// they share no storage.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	internal struct WordUnion
	{
		[FieldOffset(0)]
		public ushort LowWord;

		[FieldOffset(2)]
		public ushort HighWord;

		[FieldOffset(4)]
		public uint DwordValue;

		/// <summary>
		/// A computed property, so it adds no bytes to the 8-byte explicit layout.
		/// </summary>
		public uint DwordZero
		{
			get
			{
				return 0U;
			}
		}
	} 

	/// <summary>
	/// A mutable static shared by every caller. When it is passed by ref to QueryDirectoryInfo, the
	/// callee can overwrite it for all other users.
	/// </summary>
	internal static NativeMethods3.GuidKeyPair ActiveKeyPair;

	internal struct GuidKeyPair
	{
		public Guid KeyGuid;

		public ulong KeyOffset;
	} 

	/// <summary>
	/// Returns a fresh constant on each read, so callers cannot alter it.
	/// </summary>
	internal static int NoFlags
	{
		get
		{
			return 0;
		}
	}

	internal static int ZeroCount
	{
		get
		{
			return 0;
		}
	}

	/// <summary>
	/// Yields default(Guid) on each access. It is computed, not stored, so each read is a new
	/// value.
	/// </summary>
	internal static Guid NullIdentifier
	{
		get
		{
			return default(Guid);
		}
	}

	internal static Guid NullTypeId
	{
		get
		{
			return default(Guid);
		}
	}

	/// <summary>
	/// ShortBuffer holds fifteen short fields with one array reference, Elements, between Element4
	/// and Element5. In sequential layout that reference takes a pointer-sized slot in the middle
	/// of the shorts.
	/// </summary>
	internal struct ShortBuffer
	{
		internal short Element0;

		internal short Element1;

		internal short Element2;

		internal short Element3;

		internal short Element4;

		internal short[] Elements;

		internal short Element5;

		internal short Element6;

		internal short Element7;

		internal short Element8;

		internal short Element9;

		internal short Element10;

		internal short Element11;

		internal short Element12;

		internal short Element13;

		internal short Element14;
	} 

	/// <summary>
	/// StdCall tells the marshaler how native code will invoke the function pointer made from this
	/// delegate. Its three parameters are an error code, a byte count and the overlapped pointer.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	public delegate void CompletionRoutine(int dwErrorCode, int dwNumbmerOfBytesTransfered, IntPtr lpOverlapped);

	/// <summary>
	/// Repeats the leading fields of DeviceInfoBlock up to HasRevision, then diverges. From that
	/// point the offsets of the two structs differ.
	/// </summary>
	internal struct DeviceInfoExtended
	{
		internal ushort Version;

		internal byte ClassCode;

		internal bool IsRemovable;

		internal ushort VendorId;

		internal ushort ProductId;

		internal ushort RevisionId;

		internal ushort SubDeviceId;

		internal bool HasSerial;

		internal bool HasVendor;

		internal bool HasProduct;

		internal bool HasRevision;

		internal uint[] ExtraValues;

		internal NativeMethods3.DeviceInfoExtended.DeviceAttributeBuffer ExtraBuffer;

		internal struct DeviceAttributeBuffer
		{
			internal ushort[] Characters;
		}
	}

	/// <summary>
	/// Passed by ref to ReadCommandRecord, so native code fills the caller's struct directly.
	/// </summary>
	internal struct CommandRecord
	{
		internal int CommandCode;

		internal ushort CommandFlags;

		internal ushort CommandSize;

		internal short CommandData;
	}
}
