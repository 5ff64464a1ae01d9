/// <summary>
/// Converts a managed record into a fixed-layout native struct for unmanaged code. The caller fills
/// Size, Identifier, Child and Name, and MarshalToNative then copies Size and Identifier directly.
/// It marshals Child into a newly allocated unmanaged block and stores that block's address in
/// Handle. It then copies Name as a zero-terminated ANSI string into a 260-byte inline buffer. The
/// child block outlives the call, and NativeRecord.FreeHandle is the member that releases it.
/// </summary>
internal class ParentRecord {

	/// <summary>
	/// Backing field for Child. When it is null, no child block is allocated and the native Handle
	/// is written as zero.
	/// </summary>
	ChildRecord child;

	/// <summary>
	/// The constructor sets this to the native struct size, and MarshalToNative copies it unchanged
	/// into the native Size field. A value assigned after construction is therefore what unmanaged
	/// code sees.
	/// </summary>
	internal int Size;
	public System.Guid Identifier;
	internal System.IntPtr Handle;
	public string Name;

	/// <summary>
	/// Native mirror of the record. Handle is an IntPtr, so the struct's size depends on pointer
	/// width and Size differs between 32-bit and 64-bit processes.
	/// </summary>
	internal struct NativeRecord {
		public int Size;
		public System.Guid Identifier;
		public System.IntPtr Handle;
		/// <summary>
		/// The 260 byte fields starting here hold up to 259 name bytes plus a terminating zero. The
		/// bounds of 259 and 260 in MarshalToNative are tied to this count, so adding or removing
		/// fields requires changing both.
		/// </summary>
		public byte Padding000;
		public byte Padding001;
		public byte Padding002;
		public byte Padding003;
		public byte Padding004;
		public byte Padding005;
		public byte Padding006;
		public byte Padding007;
		public byte Padding008;
		public byte Padding009;
		public byte Padding010;
		public byte Padding011;
		public byte Padding012;
		public byte Padding013;
		public byte Padding014;
		public byte Padding015;
		public byte Padding016;
		public byte Padding017;
		public byte Padding018;
		public byte Padding019;
		public byte Padding020;
		public byte Padding021;
		public byte Padding022;
		public byte Padding023;
		public byte Padding024;
		public byte Padding025;
		public byte Padding026;
		public byte Padding027;
		public byte Padding028;
		public byte Padding029;
		public byte Padding030;
		public byte Padding031;
		public byte Padding032;
		public byte Padding033;
		public byte Padding034;
		public byte Padding035;
		public byte Padding036;
		public byte Padding037;
		public byte Padding038;
		public byte Padding039;
		public byte Padding040;
		public byte Padding041;
		public byte Padding042;
		public byte Padding043;
		public byte Padding044;
		public byte Padding045;
		public byte Padding046;
		public byte Padding047;
		public byte Padding048;
		public byte Padding049;
		public byte Padding050;
		public byte Padding051;
		public byte Padding052;
		public byte Padding053;
		public byte Padding054;
		public byte Padding055;
		public byte Padding056;
		public byte Padding057;
		public byte Padding058;
		public byte Padding059;
		public byte Padding060;
		public byte Padding061;
		public byte Padding062;
		public byte Padding063;
		public byte Padding064;
		public byte Padding065;
		public byte Padding066;
		public byte Padding067;
		public byte Padding068;
		public byte Padding069;
		public byte Padding070;
		public byte Padding071;
		public byte Padding072;
		public byte Padding073;
		public byte Padding074;
		public byte Padding075;
		public byte Padding076;
		public byte Padding077;
		public byte Padding078;
		public byte Padding079;
		public byte Padding080;
		public byte Padding081;
		public byte Padding082;
		public byte Padding083;
		public byte Padding084;
		public byte Padding085;
		public byte Padding086;
		public byte Padding087;
		public byte Padding088;
		public byte Padding089;
		public byte Padding090;
		public byte Padding091;
		public byte Padding092;
		public byte Padding093;
		public byte Padding094;
		public byte Padding095;
		public byte Padding096;
		public byte Padding097;
		public byte Padding098;
		public byte Padding099;
		public byte Padding100;
		public byte Padding101;
		public byte Padding102;
		public byte Padding103;
		public byte Padding104;
		public byte Padding105;
		public byte Padding106;
		public byte Padding107;
		public byte Padding108;
		public byte Padding109;
		public byte Padding110;
		public byte Padding111;
		public byte Padding112;
		public byte Padding113;
		public byte Padding114;
		public byte Padding115;
		public byte Padding116;
		public byte Padding117;
		public byte Padding118;
		public byte Padding119;
		public byte Padding120;
		public byte Padding121;
		public byte Padding122;
		public byte Padding123;
		public byte Padding124;
		public byte Padding125;
		public byte Padding126;
		public byte Padding127;
		public byte Padding128;
		public byte Padding129;
		public byte Padding130;
		public byte Padding131;
		public byte Padding132;
		public byte Padding133;
		public byte Padding134;
		public byte Padding135;
		public byte Padding136;
		public byte Padding137;
		public byte Padding138;
		public byte Padding139;
		public byte Padding140;
		public byte Padding141;
		public byte Padding142;
		public byte Padding143;
		public byte Padding144;
		public byte Padding145;
		public byte Padding146;
		public byte Padding147;
		public byte Padding148;
		public byte Padding149;
		public byte Padding150;
		public byte Padding151;
		public byte Padding152;
		public byte Padding153;
		public byte Padding154;
		public byte Padding155;
		public byte Padding156;
		public byte Padding157;
		public byte Padding158;
		public byte Padding159;
		public byte Padding160;
		public byte Padding161;
		public byte Padding162;
		public byte Padding163;
		public byte Padding164;
		public byte Padding165;
		public byte Padding166;
		public byte Padding167;
		public byte Padding168;
		public byte Padding169;
		public byte Padding170;
		public byte Padding171;
		public byte Padding172;
		public byte Padding173;
		public byte Padding174;
		public byte Padding175;
		public byte Padding176;
		public byte Padding177;
		public byte Padding178;
		public byte Padding179;
		public byte Padding180;
		public byte Padding181;
		public byte Padding182;
		public byte Padding183;
		public byte Padding184;
		public byte Padding185;
		public byte Padding186;
		public byte Padding187;
		public byte Padding188;
		public byte Padding189;
		public byte Padding190;
		public byte Padding191;
		public byte Padding192;
		public byte Padding193;
		public byte Padding194;
		public byte Padding195;
		public byte Padding196;
		public byte Padding197;
		public byte Padding198;
		public byte Padding199;
		public byte Padding200;
		public byte Padding201;
		public byte Padding202;
		public byte Padding203;
		public byte Padding204;
		public byte Padding205;
		public byte Padding206;
		public byte Padding207;
		public byte Padding208;
		public byte Padding209;
		public byte Padding210;
		public byte Padding211;
		public byte Padding212;
		public byte Padding213;
		public byte Padding214;
		public byte Padding215;
		public byte Padding216;
		public byte Padding217;
		public byte Padding218;
		public byte Padding219;
		public byte Padding220;
		public byte Padding221;
		public byte Padding222;
		public byte Padding223;
		public byte Padding224;
		public byte Padding225;
		public byte Padding226;
		public byte Padding227;
		public byte Padding228;
		public byte Padding229;
		public byte Padding230;
		public byte Padding231;
		public byte Padding232;
		public byte Padding233;
		public byte Padding234;
		public byte Padding235;
		public byte Padding236;
		public byte Padding237;
		public byte Padding238;
		public byte Padding239;
		public byte Padding240;
		public byte Padding241;
		public byte Padding242;
		public byte Padding243;
		public byte Padding244;
		public byte Padding245;
		public byte Padding246;
		public byte Padding247;
		public byte Padding248;
		public byte Padding249;
		public byte Padding250;
		public byte Padding251;
		public byte Padding252;
		public byte Padding253;
		public byte Padding254;
		public byte Padding255;
		public byte Padding256;
		public byte Padding257;
		public byte Padding258;
		public byte Padding259;

		/// <summary>
		/// Releases the child block that MarshalToNative allocated. A zero Handle is skipped, as
		/// when Child was null or the struct came from CreateNativeRecord. Handle is not reset to
		/// zero afterwards.
		/// </summary>
		internal void FreeHandle() {
			if(Handle != System.IntPtr.Zero) {System.Runtime.InteropServices.Marshal.FreeHGlobal(Handle);}
		}
	}
	
	/// <summary>
	/// The unsafe modifier is required only to use sizeof on the struct.
	/// </summary>
	public unsafe ParentRecord() {
		Size = sizeof(NativeRecord);
	}
	public ChildRecord Child { get {return child;} set { child = value; } }
	/// <summary>
	/// Returns a struct with only Size filled in. Identifier and Handle are zero, and the name
	/// buffer is all zero bytes, which reads as an empty name.
	/// </summary>
	static unsafe internal NativeRecord CreateNativeRecord() {return new NativeRecord() { Size = sizeof(NativeRecord)} ; }
	/// <summary>
	/// Replaces every field of w that it writes, Handle included. Any block w.Handle already
	/// references should be released with FreeHandle before calling.
	/// </summary>
	unsafe internal void MarshalToNative(ref NativeRecord w) {
		w.Size = Size;
		w.Identifier = Identifier;
		var childPointer = System.IntPtr.Zero;
		if (Child != null) {
			// The allocation size comes from the child's native struct, not the parent's. If
			// AllocHGlobal fails it throws OutOfMemoryException before w.Handle is written.
			childPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(ChildRecord.ChildRecordData));
			ChildRecord.ChildRecordData childData = new ChildRecord.ChildRecordData();
			// The child first fills a local struct, and the next statement copies that struct into
			// the unmanaged block in one assignment.
			Child.MarshalToNative(ref childData);
			*(ChildRecord.ChildRecordData*)(void*)(System.IntPtr)childPointer = childData;
		}
		// This is zero when Child is null, which FreeHandle treats as nothing to free.
		w.Handle = childPointer;
		// Conversion uses the system ANSI code page, so the number of bytes produced can differ
		// from Name.Length.
		var namePointer = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(Name);
		// The length is capped at 259 so the copy and its terminator cannot run past Padding259. The
		// count is taken from the byte size of the converted ANSI block, not from the string's
		// character count. A null Name throws here, because the string is converted before its
		// length is read.
		int nameLength = 0;
		// An empty Name skips the scan and leaves nameLength at 0, so the loop below zeroes the
		// whole buffer.
		if (Name.Length > 0) {
			while (nameLength < 259 && ((byte*)namePointer)[nameLength] != 0) nameLength++;
		}
		// Padding000 through Padding259 are 260 consecutive bytes used as the inline name buffer,
		// so the address of the first one is the start of the buffer. At most nameLength bytes are
		// copied, and bytes past the copied name are set to zero, which also terminates it.
		fixed (byte* nameBuffer = &w.Padding000) {
			// CopyMemory is given the buffer start, the ANSI block and nameLength, so the ANSI
			// terminator itself is never copied. Termination comes from the zero fill that
			// follows.
			MemoryOps.CopyMemory( (System.IntPtr)(nameBuffer), (System.IntPtr)namePointer , nameLength );
			// Example: Name "abc" gives nameLength 3, so bytes 0 to 2 hold the name and bytes 3 to
			// 259 become zero. A 300-character ASCII name gives nameLength 259, so bytes 0 to 258
			// are copied and only byte 259 is zeroed.
			for (int i = nameLength; i < 260; i++) nameBuffer[i] = 0;
		}
		// The ANSI block is only a staging copy, and it is freed here because its bytes now live
		// in w. If CopyMemory throws, execution never reaches this line.
		System.Runtime.InteropServices.Marshal.FreeHGlobal(namePointer);
	}
}
