/// <summary>
/// Holds one search result as managed fields and fills it from FileNameBuffer, a fixed-layout
/// struct read through raw pointers. FileNameBuffer's memory holds 260 inline chars for the name,
/// then scalar fields, five inline ReservedEntry values, a timestamp and a depth. CopyFrom is the
/// only path from buffer to struct. It pins the buffer, turns the char run into a string, assigns
/// the scalars and block-copies the five entries into the lazily created Slots array. Both pointer
/// copies depend on FileNameBuffer keeping its declared field order, and on the counts 260 and 5
/// agreeing wherever they appear.
/// </summary>
internal struct FileSearchData
{
	/// <summary>
	/// Set by CopyFrom from the buffer's inline chars as a managed string, so it does not depend on
	/// the buffer after the copy.
	/// </summary>
	public string FileName;
	public int Attributes;
	public int Index;
	public FileTimestamp CreationTime;
	/// <summary>
	/// The size is kept as two separate 32-bit halves, exactly as they sit in the buffer; nothing
	/// in this struct combines them into one value.
	/// </summary>
	public int SizeHigh;
	public int SizeLow;
	/// <summary>
	/// Null until Slots is first read. Because this is a struct, copies made before that point each
	/// create their own array later, while copies made after it share one array reference.
	/// </summary>
	internal ReservedEntry[] slots;
	public FileTimestamp LastWriteTime;
	public int Depth;
	/// <summary>
	/// Always returns a five-element array, matching the five ReservedEntry fields of
	/// FileNameBuffer that CopyFrom copies in one block.
	/// </summary>
	public ReservedEntry[] Slots
	{
		get
		{
			// The assignment inside ?? stores the new array in this instance, so later reads on
			// the same variable return the same array.
			return slots ?? (slots = new ReservedEntry[5]);
		}
	}
	/// <summary>
	/// Takes the buffer by ref so that Reset acts on the caller's buffer, not on a copy made for
	/// the call.
	/// </summary>
	internal void ResetFrom(ref FileNameBuffer buffer)
	{
		buffer.Reset();
	}
	/// <summary>
	/// Overwrites every field of this struct from buffer; slots keeps its array and only its
	/// contents change. The buffer is passed by ref so its more than 520 bytes of chars (260 × 2)
	/// are not copied for the call, and so its address can be pinned.
	/// </summary>
	internal unsafe void CopyFrom(ref FileNameBuffer buffer)
	{
		// Pinning FileNameChar1 gives the start of the contiguous run of 260 chars. The buffer may
		// live inside a movable object, so the address is valid only within this block.
		fixed (char* namePtr = &buffer.FileNameChar1)
		{
			// The limit of 260 matches the number of char fields; a larger limit would read past
			// FileNameChar260 into Attributes and the fields after it.
			FileName = NativeMemory.ReadUnicodeString((System.IntPtr)(void*)namePtr, 260);
		}
		Attributes = buffer.Attributes;
		Index = buffer.Index;
		CreationTime = buffer.CreationTime;
		SizeHigh = buffer.SizeHigh;
		SizeLow = buffer.SizeLow;
		// Reading Slots here creates the array if it is still null, so &Slots[0] always points at
		// a five-element array. The array is pinned because the garbage collector may move it.
		fixed (void* destination = &Slots[0])
		{
			fixed (void* source = &buffer.Entry)
			{
				// One block copy moves Entry through Entry5 at once, which works only because
				// sequential layout places them back to back. For example, a 16-byte ReservedEntry
				// gives 5 × 16 = 80 bytes, exactly the size of the destination array's storage.
				NativeMemory.Copy((System.IntPtr)destination, (System.IntPtr)source, 5 * sizeof(ReservedEntry));
			}
		}
		// These two fields follow the five entries in the buffer and are copied by plain
		// assignment, outside the pinned blocks.
		LastWriteTime = buffer.LastWriteTime;
		Depth = buffer.Depth;
	}
	/// <summary>
	/// Sequential layout keeps fields in declared order, which CopyFrom relies on twice. The char
	/// fields must form one run starting at FileNameChar1, and Entry through Entry5 must form
	/// another. Reordering, inserting or removing fields in either run breaks both pointer copies.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	internal struct FileNameBuffer
	{
		/// <summary>
		/// Public only as the anchor whose address CopyFrom takes; the other 259 chars are reached
		/// solely through that pointer, which is why they can stay private.
		/// </summary>
		public char FileNameChar1;
		private char FileNameChar2;
		private char FileNameChar3;
		private char FileNameChar4;
		private char FileNameChar5;
		private char FileNameChar6;
		private char FileNameChar7;
		private char FileNameChar8;
		private char FileNameChar9;
		private char FileNameChar10;
		private char FileNameChar11;
		private char FileNameChar12;
		private char FileNameChar13;
		private char FileNameChar14;
		private char FileNameChar15;
		private char FileNameChar16;
		private char FileNameChar17;
		private char FileNameChar18;
		private char FileNameChar19;
		private char FileNameChar20;
		private char FileNameChar21;
		private char FileNameChar22;
		private char FileNameChar23;
		private char FileNameChar24;
		private char FileNameChar25;
		private char FileNameChar26;
		private char FileNameChar27;
		private char FileNameChar28;
		private char FileNameChar29;
		private char FileNameChar30;
		private char FileNameChar31;
		private char FileNameChar32;
		private char FileNameChar33;
		private char FileNameChar34;
		private char FileNameChar35;
		private char FileNameChar36;
		private char FileNameChar37;
		private char FileNameChar38;
		private char FileNameChar39;
		private char FileNameChar40;
		private char FileNameChar41;
		private char FileNameChar42;
		private char FileNameChar43;
		private char FileNameChar44;
		private char FileNameChar45;
		private char FileNameChar46;
		private char FileNameChar47;
		private char FileNameChar48;
		private char FileNameChar49;
		private char FileNameChar50;
		private char FileNameChar51;
		private char FileNameChar52;
		private char FileNameChar53;
		private char FileNameChar54;
		private char FileNameChar55;
		private char FileNameChar56;
		private char FileNameChar57;
		private char FileNameChar58;
		private char FileNameChar59;
		private char FileNameChar60;
		private char FileNameChar61;
		private char FileNameChar62;
		private char FileNameChar63;
		private char FileNameChar64;
		private char FileNameChar65;
		private char FileNameChar66;
		private char FileNameChar67;
		private char FileNameChar68;
		private char FileNameChar69;
		private char FileNameChar70;
		private char FileNameChar71;
		private char FileNameChar72;
		private char FileNameChar73;
		private char FileNameChar74;
		private char FileNameChar75;
		private char FileNameChar76;
		private char FileNameChar77;
		private char FileNameChar78;
		private char FileNameChar79;
		private char FileNameChar80;
		private char FileNameChar81;
		private char FileNameChar82;
		private char FileNameChar83;
		private char FileNameChar84;
		private char FileNameChar85;
		private char FileNameChar86;
		private char FileNameChar87;
		private char FileNameChar88;
		private char FileNameChar89;
		private char FileNameChar90;
		private char FileNameChar91;
		private char FileNameChar92;
		private char FileNameChar93;
		private char FileNameChar94;
		private char FileNameChar95;
		private char FileNameChar96;
		private char FileNameChar97;
		private char FileNameChar98;
		private char FileNameChar99;
		private char FileNameChar100;
		private char FileNameChar101;
		private char FileNameChar102;
		private char FileNameChar103;
		private char FileNameChar104;
		private char FileNameChar105;
		private char FileNameChar106;
		private char FileNameChar107;
		private char FileNameChar108;
		private char FileNameChar109;
		private char FileNameChar110;
		private char FileNameChar111;
		private char FileNameChar112;
		private char FileNameChar113;
		private char FileNameChar114;
		private char FileNameChar115;
		private char FileNameChar116;
		private char FileNameChar117;
		private char FileNameChar118;
		private char FileNameChar119;
		private char FileNameChar120;
		private char FileNameChar121;
		private char FileNameChar122;
		private char FileNameChar123;
		private char FileNameChar124;
		private char FileNameChar125;
		private char FileNameChar126;
		private char FileNameChar127;
		private char FileNameChar128;
		private char FileNameChar129;
		private char FileNameChar130;
		private char FileNameChar131;
		private char FileNameChar132;
		private char FileNameChar133;
		private char FileNameChar134;
		private char FileNameChar135;
		private char FileNameChar136;
		private char FileNameChar137;
		private char FileNameChar138;
		private char FileNameChar139;
		private char FileNameChar140;
		private char FileNameChar141;
		private char FileNameChar142;
		private char FileNameChar143;
		private char FileNameChar144;
		private char FileNameChar145;
		private char FileNameChar146;
		private char FileNameChar147;
		private char FileNameChar148;
		private char FileNameChar149;
		private char FileNameChar150;
		private char FileNameChar151;
		private char FileNameChar152;
		private char FileNameChar153;
		private char FileNameChar154;
		private char FileNameChar155;
		private char FileNameChar156;
		private char FileNameChar157;
		private char FileNameChar158;
		private char FileNameChar159;
		private char FileNameChar160;
		private char FileNameChar161;
		private char FileNameChar162;
		private char FileNameChar163;
		private char FileNameChar164;
		private char FileNameChar165;
		private char FileNameChar166;
		private char FileNameChar167;
		private char FileNameChar168;
		private char FileNameChar169;
		private char FileNameChar170;
		private char FileNameChar171;
		private char FileNameChar172;
		private char FileNameChar173;
		private char FileNameChar174;
		private char FileNameChar175;
		private char FileNameChar176;
		private char FileNameChar177;
		private char FileNameChar178;
		private char FileNameChar179;
		private char FileNameChar180;
		private char FileNameChar181;
		private char FileNameChar182;
		private char FileNameChar183;
		private char FileNameChar184;
		private char FileNameChar185;
		private char FileNameChar186;
		private char FileNameChar187;
		private char FileNameChar188;
		private char FileNameChar189;
		private char FileNameChar190;
		private char FileNameChar191;
		private char FileNameChar192;
		private char FileNameChar193;
		private char FileNameChar194;
		private char FileNameChar195;
		private char FileNameChar196;
		private char FileNameChar197;
		private char FileNameChar198;
		private char FileNameChar199;
		private char FileNameChar200;
		private char FileNameChar201;
		private char FileNameChar202;
		private char FileNameChar203;
		private char FileNameChar204;
		private char FileNameChar205;
		private char FileNameChar206;
		private char FileNameChar207;
		private char FileNameChar208;
		private char FileNameChar209;
		private char FileNameChar210;
		private char FileNameChar211;
		private char FileNameChar212;
		private char FileNameChar213;
		private char FileNameChar214;
		private char FileNameChar215;
		private char FileNameChar216;
		private char FileNameChar217;
		private char FileNameChar218;
		private char FileNameChar219;
		private char FileNameChar220;
		private char FileNameChar221;
		private char FileNameChar222;
		private char FileNameChar223;
		private char FileNameChar224;
		private char FileNameChar225;
		private char FileNameChar226;
		private char FileNameChar227;
		private char FileNameChar228;
		private char FileNameChar229;
		private char FileNameChar230;
		private char FileNameChar231;
		private char FileNameChar232;
		private char FileNameChar233;
		private char FileNameChar234;
		private char FileNameChar235;
		private char FileNameChar236;
		private char FileNameChar237;
		private char FileNameChar238;
		private char FileNameChar239;
		private char FileNameChar240;
		private char FileNameChar241;
		private char FileNameChar242;
		private char FileNameChar243;
		private char FileNameChar244;
		private char FileNameChar245;
		private char FileNameChar246;
		private char FileNameChar247;
		private char FileNameChar248;
		private char FileNameChar249;
		private char FileNameChar250;
		private char FileNameChar251;
		private char FileNameChar252;
		private char FileNameChar253;
		private char FileNameChar254;
		private char FileNameChar255;
		private char FileNameChar256;
		private char FileNameChar257;
		private char FileNameChar258;
		private char FileNameChar259;
		/// <summary>
		/// Last of the 260 name chars; the count must match the 260 passed to ReadUnicodeString in
		/// CopyFrom.
		/// </summary>
		private char FileNameChar260;
		public int Attributes;
		public int Index;
		public FileTimestamp CreationTime;
		public int SizeHigh;
		public int SizeLow;
		/// <summary>
		/// Public as the start address for the five-entry block copy; Entry2 to Entry5 are reached
		/// only through that copy.
		/// </summary>
		public ReservedEntry Entry;
		private ReservedEntry Entry2;
		private ReservedEntry Entry3;
		private ReservedEntry Entry4;
		private ReservedEntry Entry5;
		/// <summary>
		/// Sits after the entry block, so changing the number of entries shifts its offset, though
		/// CopyFrom reads it by name and is unaffected.
		/// </summary>
		public FileTimestamp LastWriteTime;
		public int Depth;
		internal void Reset()
		{
		}
	}
}
