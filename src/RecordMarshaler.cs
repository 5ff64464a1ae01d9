/// <summary>
/// Converts a managed record (a GUID, a name string and an optional NativeDeviceState child) into a
/// fixed-layout unmanaged struct. MarshalTo writes the size and GUID, and copies the child into a
/// newly allocated unmanaged block whose address goes into the struct. It then copies the name as
/// ANSI bytes into a 260-byte inline area. The struct owns that child block afterwards and releases
/// it through FreeNativeMemory, so each MarshalTo result needs a matching FreeNativeMemory call
/// once the native side is done with it.
/// </summary>
internal class RecordMarshaler
{
	/// <summary>
	/// Optional nested state; when it is set, MarshalTo allocates and fills an unmanaged copy of
	/// it, and when it is null, no allocation happens and the pointer stays zero.
	/// </summary>
	private NativeDeviceState child;

	/// <summary>
	/// Byte size written into NativeRecord.Size; the constructor sets it to the struct's own size,
	/// which varies with pointer width because ChildPointer is an IntPtr.
	/// </summary>
	internal int nativeSize;

	/// <summary>
	/// Copied unchanged into NativeRecord.Guid by MarshalTo.
	/// </summary>
	public System.Guid guid;

	internal System.IntPtr nestedPointer;

	/// <summary>
	/// Converted to ANSI and stored inline; only the first 259 bytes survive, so a longer name is
	/// cut short.
	/// </summary>
	public string recordName;

	public unsafe RecordMarshaler()
	{
		this.nativeSize = sizeof(RecordMarshaler.NativeRecord);
	}

	/// <summary>
	/// Read by MarshalTo to decide whether to allocate the child block.
	/// </summary>
	public NativeDeviceState Child
	{
		get
		{
			return this.child;
		}
		set
		{
			this.child = value;
		}
	}

	/// <summary>
	/// Builds a record whose Size is already set and whose other fields are zero, so its
	/// ChildPointer is zero and FreeNativeMemory on it does nothing.
	/// </summary>
	internal unsafe static RecordMarshaler.NativeRecord CreateNative()
	{
		RecordMarshaler.NativeRecord result = new RecordMarshaler.NativeRecord();
		result.Size = sizeof(RecordMarshaler.NativeRecord);
		return result;
	}

	/// <summary>
	/// Overwrites Size, Guid, ChildPointer and all 260 name bytes of the given record. The child
	/// block it allocates belongs to the record from then on, so FreeNativeMemory must be called on
	/// that record to release it.
	/// </summary>
	internal unsafe void MarshalTo(ref RecordMarshaler.NativeRecord w)
	{
		w.Size = this.nativeSize;
		w.Guid = this.guid;
		System.IntPtr intPtr = System.IntPtr.Zero;
		if (this.Child != null)
		{
			// The block is sized for exactly one NativeDeviceStateData, because the child's data
			// is copied into it as a single struct.
			intPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(NativeDeviceState.NativeDeviceStateData));
			// The child fills a zeroed local first, then the whole struct is copied into unmanaged
			// memory in a single assignment.
			NativeDeviceState.NativeDeviceStateData stateData = default(NativeDeviceState.NativeDeviceStateData);
			this.Child.WriteTo(ref stateData);
			*(NativeDeviceState.NativeDeviceStateData*)(void*)intPtr = stateData;
		}
		// Stays IntPtr.Zero when there is no child, which FreeNativeMemory treats as nothing to
		// free.
		w.ChildPointer = intPtr;
		// Temporary ANSI buffer used only as a copy source; it is freed at the end of the method,
		// so nothing in the record points into it.
		System.IntPtr hglobal = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(this.recordName);
		// Taking the address of the first name byte treats ReservedByte001 through ReservedByte260
		// as one 260-byte array, so those fields must stay consecutive and unchanged in number.
		fixed (void* ptr = &w.ReservedByte001)
		{
			// Copies the ANSI bytes up to 259 of them, then zero-fills the rest of the 260-byte
			// inline area so the name is always terminated and no earlier name remains.
			byte* src = (byte*)(void*)hglobal;
			byte* dst = (byte*)ptr;
			int byteCount = 0;
			// Scans for the terminator but stops at 259, so the count is the name length, capped
			// at 259. For example, "Pad" gives 3, and a 300-character name gives 259.
			while (byteCount < 259 && src[byteCount] != 0)
			{
				byteCount++;
			}
			// Only the counted bytes are copied; the terminator and anything past a 259-byte cut
			// are left to the zero-fill loop.
			NativeMemory.Copy((System.IntPtr)ptr, hglobal, byteCount);
			// For "Pad", bytes 3 through 259 become zero, and for a 259-byte name, only byte 259
			// does, so the last byte is always zero.
			for (int i = byteCount; i < 260; i++)
			{
				dst[i] = 0;
			}
		}
		// Frees the temporary buffer right after the copy, since the record now holds its own
		// inline bytes.
		System.Runtime.InteropServices.Marshal.FreeHGlobal(hglobal);
	}

	/// <summary>
	/// Native image of the record: a size, a GUID, a pointer to an optional child block, and a
	/// 260-byte inline name, with fields laid out in declaration order.
	/// </summary>
	internal struct NativeRecord
	{
		/// <summary>
		/// Set to the struct's byte size by both CreateNative and MarshalTo, so native code can
		/// tell which layout it received.
		/// </summary>
		public int Size;

		public System.Guid Guid;

		/// <summary>
		/// Either zero or an unmanaged block from AllocHGlobal holding one NativeDeviceStateData,
		/// which FreeNativeMemory releases.
		/// </summary>
		public System.IntPtr ChildPointer;

		/// <summary>
		/// First byte of the inline name; MarshalTo writes the whole 260-byte run through this
		/// field's address.
		/// </summary>
		public byte ReservedByte001;

		public byte ReservedByte002;

		public byte ReservedByte003;

		public byte ReservedByte004;

		public byte ReservedByte005;

		public byte ReservedByte006;

		public byte ReservedByte007;

		public byte ReservedByte008;

		public byte ReservedByte009;

		public byte ReservedByte010;

		public byte ReservedByte011;

		public byte ReservedByte012;

		public byte ReservedByte013;

		public byte ReservedByte014;

		public byte ReservedByte015;

		public byte ReservedByte016;

		public byte ReservedByte017;

		public byte ReservedByte018;

		public byte ReservedByte019;

		public byte ReservedByte020;

		public byte ReservedByte021;

		public byte ReservedByte022;

		public byte ReservedByte023;

		public byte ReservedByte024;

		public byte ReservedByte025;

		public byte ReservedByte026;

		public byte ReservedByte027;

		public byte ReservedByte028;

		public byte ReservedByte029;

		public byte ReservedByte030;

		public byte ReservedByte031;

		public byte ReservedByte032;

		public byte ReservedByte033;

		public byte ReservedByte034;

		public byte ReservedByte035;

		public byte ReservedByte036;

		public byte ReservedByte037;

		public byte ReservedByte038;

		public byte ReservedByte039;

		public byte ReservedByte040;

		public byte ReservedByte041;

		public byte ReservedByte042;

		public byte ReservedByte043;

		public byte ReservedByte044;

		public byte ReservedByte045;

		public byte ReservedByte046;

		public byte ReservedByte047;

		public byte ReservedByte048;

		public byte ReservedByte049;

		public byte ReservedByte050;

		public byte ReservedByte051;

		public byte ReservedByte052;

		public byte ReservedByte053;

		public byte ReservedByte054;

		public byte ReservedByte055;

		public byte ReservedByte056;

		public byte ReservedByte057;

		public byte ReservedByte058;

		public byte ReservedByte059;

		public byte ReservedByte060;

		public byte ReservedByte061;

		public byte ReservedByte062;

		public byte ReservedByte063;

		public byte ReservedByte064;

		public byte ReservedByte065;

		public byte ReservedByte066;

		public byte ReservedByte067;

		public byte ReservedByte068;

		public byte ReservedByte069;

		public byte ReservedByte070;

		public byte ReservedByte071;

		public byte ReservedByte072;

		public byte ReservedByte073;

		public byte ReservedByte074;

		public byte ReservedByte075;

		public byte ReservedByte076;

		public byte ReservedByte077;

		public byte ReservedByte078;

		public byte ReservedByte079;

		public byte ReservedByte080;

		public byte ReservedByte081;

		public byte ReservedByte082;

		public byte ReservedByte083;

		public byte ReservedByte084;

		public byte ReservedByte085;

		public byte ReservedByte086;

		public byte ReservedByte087;

		public byte ReservedByte088;

		public byte ReservedByte089;

		public byte ReservedByte090;

		public byte ReservedByte091;

		public byte ReservedByte092;

		public byte ReservedByte093;

		public byte ReservedByte094;

		public byte ReservedByte095;

		public byte ReservedByte096;

		public byte ReservedByte097;

		public byte ReservedByte098;

		public byte ReservedByte099;

		public byte ReservedByte100;

		public byte ReservedByte101;

		public byte ReservedByte102;

		public byte ReservedByte103;

		public byte ReservedByte104;

		public byte ReservedByte105;

		public byte ReservedByte106;

		public byte ReservedByte107;

		public byte ReservedByte108;

		public byte ReservedByte109;

		public byte ReservedByte110;

		public byte ReservedByte111;

		public byte ReservedByte112;

		public byte ReservedByte113;

		public byte ReservedByte114;

		public byte ReservedByte115;

		public byte ReservedByte116;

		public byte ReservedByte117;

		public byte ReservedByte118;

		public byte ReservedByte119;

		public byte ReservedByte120;

		public byte ReservedByte121;

		public byte ReservedByte122;

		public byte ReservedByte123;

		public byte ReservedByte124;

		public byte ReservedByte125;

		public byte ReservedByte126;

		public byte ReservedByte127;

		public byte ReservedByte128;

		public byte ReservedByte129;

		public byte ReservedByte130;

		public byte ReservedByte131;

		public byte ReservedByte132;

		public byte ReservedByte133;

		public byte ReservedByte134;

		public byte ReservedByte135;

		public byte ReservedByte136;

		public byte ReservedByte137;

		public byte ReservedByte138;

		public byte ReservedByte139;

		public byte ReservedByte140;

		public byte ReservedByte141;

		public byte ReservedByte142;

		public byte ReservedByte143;

		public byte ReservedByte144;

		public byte ReservedByte145;

		public byte ReservedByte146;

		public byte ReservedByte147;

		public byte ReservedByte148;

		public byte ReservedByte149;

		public byte ReservedByte150;

		public byte ReservedByte151;

		public byte ReservedByte152;

		public byte ReservedByte153;

		public byte ReservedByte154;

		public byte ReservedByte155;

		public byte ReservedByte156;

		public byte ReservedByte157;

		public byte ReservedByte158;

		public byte ReservedByte159;

		public byte ReservedByte160;

		public byte ReservedByte161;

		public byte ReservedByte162;

		public byte ReservedByte163;

		public byte ReservedByte164;

		public byte ReservedByte165;

		public byte ReservedByte166;

		public byte ReservedByte167;

		public byte ReservedByte168;

		public byte ReservedByte169;

		public byte ReservedByte170;

		public byte ReservedByte171;

		public byte ReservedByte172;

		public byte ReservedByte173;

		public byte ReservedByte174;

		public byte ReservedByte175;

		public byte ReservedByte176;

		public byte ReservedByte177;

		public byte ReservedByte178;

		public byte ReservedByte179;

		public byte ReservedByte180;

		public byte ReservedByte181;

		public byte ReservedByte182;

		public byte ReservedByte183;

		public byte ReservedByte184;

		public byte ReservedByte185;

		public byte ReservedByte186;

		public byte ReservedByte187;

		public byte ReservedByte188;

		public byte ReservedByte189;

		public byte ReservedByte190;

		public byte ReservedByte191;

		public byte ReservedByte192;

		public byte ReservedByte193;

		public byte ReservedByte194;

		public byte ReservedByte195;

		public byte ReservedByte196;

		public byte ReservedByte197;

		public byte ReservedByte198;

		public byte ReservedByte199;

		public byte ReservedByte200;

		public byte ReservedByte201;

		public byte ReservedByte202;

		public byte ReservedByte203;

		public byte ReservedByte204;

		public byte ReservedByte205;

		public byte ReservedByte206;

		public byte ReservedByte207;

		public byte ReservedByte208;

		public byte ReservedByte209;

		public byte ReservedByte210;

		public byte ReservedByte211;

		public byte ReservedByte212;

		public byte ReservedByte213;

		public byte ReservedByte214;

		public byte ReservedByte215;

		public byte ReservedByte216;

		public byte ReservedByte217;

		public byte ReservedByte218;

		public byte ReservedByte219;

		public byte ReservedByte220;

		public byte ReservedByte221;

		public byte ReservedByte222;

		public byte ReservedByte223;

		public byte ReservedByte224;

		public byte ReservedByte225;

		public byte ReservedByte226;

		public byte ReservedByte227;

		public byte ReservedByte228;

		public byte ReservedByte229;

		public byte ReservedByte230;

		public byte ReservedByte231;

		public byte ReservedByte232;

		public byte ReservedByte233;

		public byte ReservedByte234;

		public byte ReservedByte235;

		public byte ReservedByte236;

		public byte ReservedByte237;

		public byte ReservedByte238;

		public byte ReservedByte239;

		public byte ReservedByte240;

		public byte ReservedByte241;

		public byte ReservedByte242;

		public byte ReservedByte243;

		public byte ReservedByte244;

		public byte ReservedByte245;

		public byte ReservedByte246;

		public byte ReservedByte247;

		public byte ReservedByte248;

		public byte ReservedByte249;

		public byte ReservedByte250;

		public byte ReservedByte251;

		public byte ReservedByte252;

		public byte ReservedByte253;

		public byte ReservedByte254;

		public byte ReservedByte255;

		public byte ReservedByte256;

		public byte ReservedByte257;

		public byte ReservedByte258;

		public byte ReservedByte259;

		/// <summary>
		/// Last byte of the inline name, which MarshalTo always sets to zero because it copies at
		/// most 259 name bytes.
		/// </summary>
		public byte ReservedByte260;

		/// <summary>
		/// Releases the child block when one was allocated. It checks for zero because records
		/// without a child, or built by CreateNative, have nothing to free.
		/// </summary>
		internal void FreeNativeMemory()
		{
			if (this.ChildPointer != System.IntPtr.Zero)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(this.ChildPointer);
			}
		}
	}
}
