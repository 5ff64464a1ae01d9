/*
 * Builds a fixed-size native header from managed fields. NativeDescriptor holds an identifier, a
 * description and an optional NativeWriter, and WriteTo flattens them into a NativeHeader. That
 * header holds its size, the GUID, a pointer to an unmanaged NativeRecord filled by the writer,
 * and the description as up to 260 ANSI bytes stored inline. CreateHeader gives a zeroed header
 * with Size set for WriteTo to fill. The header then owns the record block from WriteTo and frees
 * it with ReleasePointer.
 */
using System;
using System.Runtime.InteropServices;

internal class NativeDescriptor
{
	/// <summary>
	/// Fields are laid out in declaration order, so the 260 InlineByte fields form one contiguous
	/// inline text area after the pointer. WriteTo addresses that area from InlineByte001, so
	/// reordering these fields or inserting others among them would break that copy.
	/// </summary>
	internal struct NativeHeader
	{
		/// <summary>
		/// Filled with sizeof(NativeHeader), either by CreateHeader or from StructSize in WriteTo.
		/// </summary>
		public int Size;

		public Guid Id;

		/// <summary>
		/// Points to an HGlobal block holding one NativeRecord when the descriptor had a Writer;
		/// otherwise it is IntPtr.Zero.
		/// </summary>
		public IntPtr PayloadPointer;

		public byte InlineByte001;

		public byte InlineByte002;

		public byte InlineByte003;

		public byte InlineByte004;

		public byte InlineByte005;

		public byte InlineByte006;

		public byte InlineByte007;

		public byte InlineByte008;

		public byte InlineByte009;

		public byte InlineByte010;

		public byte InlineByte011;

		public byte InlineByte012;

		public byte InlineByte013;

		public byte InlineByte014;

		public byte InlineByte015;

		public byte InlineByte016;

		public byte InlineByte017;

		public byte InlineByte018;

		public byte InlineByte019;

		public byte InlineByte020;

		public byte InlineByte021;

		public byte InlineByte022;

		public byte InlineByte023;

		public byte InlineByte024;

		public byte InlineByte025;

		public byte InlineByte026;

		public byte InlineByte027;

		public byte InlineByte028;

		public byte InlineByte029;

		public byte InlineByte030;

		public byte InlineByte031;

		public byte InlineByte032;

		public byte InlineByte033;

		public byte InlineByte034;

		public byte InlineByte035;

		public byte InlineByte036;

		public byte InlineByte037;

		public byte InlineByte038;

		public byte InlineByte039;

		public byte InlineByte040;

		public byte InlineByte041;

		public byte InlineByte042;

		public byte InlineByte043;

		public byte InlineByte044;

		public byte InlineByte045;

		public byte InlineByte046;

		public byte InlineByte047;

		public byte InlineByte048;

		public byte InlineByte049;

		public byte InlineByte050;

		public byte InlineByte051;

		public byte InlineByte052;

		public byte InlineByte053;

		public byte InlineByte054;

		public byte InlineByte055;

		public byte InlineByte056;

		public byte InlineByte057;

		public byte InlineByte058;

		public byte InlineByte059;

		public byte InlineByte060;

		public byte InlineByte061;

		public byte InlineByte062;

		public byte InlineByte063;

		public byte InlineByte064;

		public byte InlineByte065;

		public byte InlineByte066;

		public byte InlineByte067;

		public byte InlineByte068;

		public byte InlineByte069;

		public byte InlineByte070;

		public byte InlineByte071;

		public byte InlineByte072;

		public byte InlineByte073;

		public byte InlineByte074;

		public byte InlineByte075;

		public byte InlineByte076;

		public byte InlineByte077;

		public byte InlineByte078;

		public byte InlineByte079;

		public byte InlineByte080;

		public byte InlineByte081;

		public byte InlineByte082;

		public byte InlineByte083;

		public byte InlineByte084;

		public byte InlineByte085;

		public byte InlineByte086;

		public byte InlineByte087;

		public byte InlineByte088;

		public byte InlineByte089;

		public byte InlineByte090;

		public byte InlineByte091;

		public byte InlineByte092;

		public byte InlineByte093;

		public byte InlineByte094;

		public byte InlineByte095;

		public byte InlineByte096;

		public byte InlineByte097;

		public byte InlineByte098;

		public byte InlineByte099;

		public byte InlineByte100;

		public byte InlineByte101;

		public byte InlineByte102;

		public byte InlineByte103;

		public byte InlineByte104;

		public byte InlineByte105;

		public byte InlineByte106;

		public byte InlineByte107;

		public byte InlineByte108;

		public byte InlineByte109;

		public byte InlineByte110;

		public byte InlineByte111;

		public byte InlineByte112;

		public byte InlineByte113;

		public byte InlineByte114;

		public byte InlineByte115;

		public byte InlineByte116;

		public byte InlineByte117;

		public byte InlineByte118;

		public byte InlineByte119;

		public byte InlineByte120;

		public byte InlineByte121;

		public byte InlineByte122;

		public byte InlineByte123;

		public byte InlineByte124;

		public byte InlineByte125;

		public byte InlineByte126;

		public byte InlineByte127;

		public byte InlineByte128;

		public byte InlineByte129;

		public byte InlineByte130;

		public byte InlineByte131;

		public byte InlineByte132;

		public byte InlineByte133;

		public byte InlineByte134;

		public byte InlineByte135;

		public byte InlineByte136;

		public byte InlineByte137;

		public byte InlineByte138;

		public byte InlineByte139;

		public byte InlineByte140;

		public byte InlineByte141;

		public byte InlineByte142;

		public byte InlineByte143;

		public byte InlineByte144;

		public byte InlineByte145;

		public byte InlineByte146;

		public byte InlineByte147;

		public byte InlineByte148;

		public byte InlineByte149;

		public byte InlineByte150;

		public byte InlineByte151;

		public byte InlineByte152;

		public byte InlineByte153;

		public byte InlineByte154;

		public byte InlineByte155;

		public byte InlineByte156;

		public byte InlineByte157;

		public byte InlineByte158;

		public byte InlineByte159;

		public byte InlineByte160;

		public byte InlineByte161;

		public byte InlineByte162;

		public byte InlineByte163;

		public byte InlineByte164;

		public byte InlineByte165;

		public byte InlineByte166;

		public byte InlineByte167;

		public byte InlineByte168;

		public byte InlineByte169;

		public byte InlineByte170;

		public byte InlineByte171;

		public byte InlineByte172;

		public byte InlineByte173;

		public byte InlineByte174;

		public byte InlineByte175;

		public byte InlineByte176;

		public byte InlineByte177;

		public byte InlineByte178;

		public byte InlineByte179;

		public byte InlineByte180;

		public byte InlineByte181;

		public byte InlineByte182;

		public byte InlineByte183;

		public byte InlineByte184;

		public byte InlineByte185;

		public byte InlineByte186;

		public byte InlineByte187;

		public byte InlineByte188;

		public byte InlineByte189;

		public byte InlineByte190;

		public byte InlineByte191;

		public byte InlineByte192;

		public byte InlineByte193;

		public byte InlineByte194;

		public byte InlineByte195;

		public byte InlineByte196;

		public byte InlineByte197;

		public byte InlineByte198;

		public byte InlineByte199;

		public byte InlineByte200;

		public byte InlineByte201;

		public byte InlineByte202;

		public byte InlineByte203;

		public byte InlineByte204;

		public byte InlineByte205;

		public byte InlineByte206;

		public byte InlineByte207;

		public byte InlineByte208;

		public byte InlineByte209;

		public byte InlineByte210;

		public byte InlineByte211;

		public byte InlineByte212;

		public byte InlineByte213;

		public byte InlineByte214;

		public byte InlineByte215;

		public byte InlineByte216;

		public byte InlineByte217;

		public byte InlineByte218;

		public byte InlineByte219;

		public byte InlineByte220;

		public byte InlineByte221;

		public byte InlineByte222;

		public byte InlineByte223;

		public byte InlineByte224;

		public byte InlineByte225;

		public byte InlineByte226;

		public byte InlineByte227;

		public byte InlineByte228;

		public byte InlineByte229;

		public byte InlineByte230;

		public byte InlineByte231;

		public byte InlineByte232;

		public byte InlineByte233;

		public byte InlineByte234;

		public byte InlineByte235;

		public byte InlineByte236;

		public byte InlineByte237;

		public byte InlineByte238;

		public byte InlineByte239;

		public byte InlineByte240;

		public byte InlineByte241;

		public byte InlineByte242;

		public byte InlineByte243;

		public byte InlineByte244;

		public byte InlineByte245;

		public byte InlineByte246;

		public byte InlineByte247;

		public byte InlineByte248;

		public byte InlineByte249;

		public byte InlineByte250;

		public byte InlineByte251;

		public byte InlineByte252;

		public byte InlineByte253;

		public byte InlineByte254;

		public byte InlineByte255;

		public byte InlineByte256;

		public byte InlineByte257;

		public byte InlineByte258;

		public byte InlineByte259;

		public byte InlineByte260;

		/// <summary>
		/// Frees the NativeRecord block allocated by WriteTo, and skips a zero pointer, as left
		/// when no Writer was set. The field keeps its old value after the free, so call this once
		/// for each header that WriteTo filled.
		/// </summary>
		internal void ReleasePointer()
		{
			if (PayloadPointer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(PayloadPointer);
			}
		}
	}

	private NativeWriter writer;

	/// <summary>
	/// Set to sizeof(NativeHeader) by the constructor and copied into the header's Size by WriteTo.
	/// </summary>
	internal int StructSize;

	public Guid Identifier;

	internal IntPtr ReservedHandle;

	public string Description;

	public NativeWriter Writer
	{
		get
		{
			return writer;
		}
		set
		{
			writer = value;
		}
	}

	/// <summary>
	/// sizeof on the struct needs the unsafe context, and its result is the struct's full unmanaged
	/// size.
	/// </summary>
	public unsafe NativeDescriptor()
	{
		StructSize = sizeof(NativeHeader);
	}

	/// <summary>
	/// Every other field is left zero, so the inline bytes start zeroed before WriteTo copies the
	/// description in.
	/// </summary>
	internal static unsafe NativeHeader CreateHeader()
	{
		return new NativeHeader
		{
			Size = sizeof(NativeHeader)
		};
	}

	/// <summary>
	/// Fills a caller-supplied header. Description must be non-null, because its Length is read.
	/// Afterwards the caller owns the PayloadPointer block and releases it with ReleasePointer.
	/// </summary>
	internal unsafe void WriteTo(ref NativeHeader w)
	{
		w.Size = StructSize;
		w.Id = Identifier;
		// Stays IntPtr.Zero when there is no Writer, which gives the header a null payload
		// pointer.
		IntPtr intPtr = IntPtr.Zero;
		IntPtr intPtr2;
		if (Writer != null)
		{
			intPtr = Marshal.AllocHGlobal(sizeof(NativeWriter.NativeRecord));
			// The record is built in a managed local and filled by the writer, then copied whole
			// into the unmanaged block through the pointer cast.
			NativeWriter.NativeRecord dst = default(NativeWriter.NativeRecord);
			Writer.WriteTo(ref dst);
			*(NativeWriter.NativeRecord*)(void*)intPtr = dst;
		}
		w.PayloadPointer = intPtr;
		// Makes a temporary zero-terminated ANSI copy of the description, used only as the source
		// for the inline copy.
		intPtr2 = Marshal.StringToHGlobalAnsi(Description);
		// fixed pins the inline area so its address stays valid during the copy, even when w
		// refers to a field of a movable object.
		fixed (void* ptr = &w.InlineByte001)
		{
			// The count is capped at 260 to match the inline fields. For "abc" the count is 3, and
			// the bytes after it keep their earlier values, so a header from CreateHeader stays
			// zero-terminated. A 300-character description is cut to its first 260 bytes, with no
			// terminator inside the area.
			MemoryOps.Copy((IntPtr)ptr, intPtr2, Math.Min(Description.Length, 260));
		}
		// The inline area now holds its own copy, so the temporary ANSI buffer is freed right
		// away.
		Marshal.FreeHGlobal(intPtr2);
	}
}
