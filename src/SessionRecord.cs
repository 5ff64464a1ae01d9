/*
 * Holds a session's key, identifier and user name in two shapes: a managed struct whose name is an
 * ordinary string, and a nested struct laid out sequentially that carries the same key and
 * identifier followed by the name as a fixed run of 260 UTF-16 characters stored inline. The key
 * and identifier come first, in the same order, in both shapes, so converting between them means
 * copying those two fields and moving the name between the string and the character slots. Any
 * copy into the fixed run must respect its 260-character capacity.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Has no layout attribute, but as a C# struct it is laid out sequentially by default; the UserName
/// reference means its name is not a flat block of characters, which is the shape NameBuffer
/// provides.
/// </summary>
internal struct SessionRecord
{
	/// <summary>
	/// Key comes first both here and in NameBuffer, so the two structs begin with the same field
	/// order.
	/// </summary>
	public KeyData Key;

	/// <summary>
	/// Guid is a value type, so the identifier is stored inline in both shapes rather than
	/// referenced.
	/// </summary>
	public Guid SessionId;

	/// <summary>
	/// A reference to a managed string of any length, or null when unset; NameBuffer stores the
	/// name inline with a fixed capacity, so a longer name cannot fit there whole.
	/// </summary>
	public string UserName;

	/// <summary>
	/// Sequential layout keeps the fields in declaration order in marshaled form, and
	/// CharSet.Unicode makes each char field marshal as one two-byte UTF-16 unit rather than a
	/// single-byte character.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct NameBuffer
	{
		/// <summary>
		/// Same type and position as Key in the outer struct.
		/// </summary>
		public KeyData Key;

		/// <summary>
		/// Same type and position as SessionId in the outer struct.
		/// </summary>
		public Guid SessionId;

		/// <summary>
		/// Prefix is the first of 260 consecutive char slots: it is followed directly by the 259
		/// numbered fields, and because every slot is a two-byte char there is no padding between
		/// them, so the run can be treated as one contiguous character array starting at Prefix's
		/// address.
		/// </summary>
		public char Prefix;

		/// <summary>
		/// One character per field; the three-digit suffix is the offset after Prefix, so _name001
		/// sits one char past Prefix and _name259 is slot 259, making the whole run 260 chars, or
		/// 520 bytes.
		/// </summary>
		private char _name001;
		private char _name002;
		private char _name003;
		private char _name004;
		private char _name005;
		private char _name006;
		private char _name007;
		private char _name008;
		private char _name009;
		private char _name010;
		private char _name011;
		private char _name012;
		private char _name013;
		private char _name014;
		private char _name015;
		private char _name016;
		private char _name017;
		private char _name018;
		private char _name019;
		private char _name020;
		private char _name021;
		private char _name022;
		private char _name023;
		private char _name024;
		private char _name025;
		private char _name026;
		private char _name027;
		private char _name028;
		private char _name029;
		private char _name030;
		private char _name031;
		private char _name032;
		private char _name033;
		private char _name034;
		private char _name035;
		private char _name036;
		private char _name037;
		private char _name038;
		private char _name039;
		private char _name040;
		private char _name041;
		private char _name042;
		private char _name043;
		private char _name044;
		private char _name045;
		private char _name046;
		private char _name047;
		private char _name048;
		private char _name049;
		private char _name050;
		private char _name051;
		private char _name052;
		private char _name053;
		private char _name054;
		private char _name055;
		private char _name056;
		private char _name057;
		private char _name058;
		private char _name059;
		private char _name060;
		private char _name061;
		private char _name062;
		private char _name063;
		private char _name064;
		private char _name065;
		private char _name066;
		private char _name067;
		private char _name068;
		private char _name069;
		private char _name070;
		private char _name071;
		private char _name072;
		private char _name073;
		private char _name074;
		private char _name075;
		private char _name076;
		private char _name077;
		private char _name078;
		private char _name079;
		private char _name080;
		private char _name081;
		private char _name082;
		private char _name083;
		private char _name084;
		private char _name085;
		private char _name086;
		private char _name087;
		private char _name088;
		private char _name089;
		private char _name090;
		private char _name091;
		private char _name092;
		private char _name093;
		private char _name094;
		private char _name095;
		private char _name096;
		private char _name097;
		private char _name098;
		private char _name099;
		private char _name100;
		private char _name101;
		private char _name102;
		private char _name103;
		private char _name104;
		private char _name105;
		private char _name106;
		private char _name107;
		private char _name108;
		private char _name109;
		private char _name110;
		private char _name111;
		private char _name112;
		private char _name113;
		private char _name114;
		private char _name115;
		private char _name116;
		private char _name117;
		private char _name118;
		private char _name119;
		private char _name120;
		private char _name121;
		private char _name122;
		private char _name123;
		private char _name124;
		private char _name125;
		private char _name126;
		private char _name127;
		private char _name128;
		private char _name129;
		private char _name130;
		private char _name131;
		private char _name132;
		private char _name133;
		private char _name134;
		private char _name135;
		private char _name136;
		private char _name137;
		private char _name138;
		private char _name139;
		private char _name140;
		private char _name141;
		private char _name142;
		private char _name143;
		private char _name144;
		private char _name145;
		private char _name146;
		private char _name147;
		private char _name148;
		private char _name149;
		private char _name150;
		private char _name151;
		private char _name152;
		private char _name153;
		private char _name154;
		private char _name155;
		private char _name156;
		private char _name157;
		private char _name158;
		private char _name159;
		private char _name160;
		private char _name161;
		private char _name162;
		private char _name163;
		private char _name164;
		private char _name165;
		private char _name166;
		private char _name167;
		private char _name168;
		private char _name169;
		private char _name170;
		private char _name171;
		private char _name172;
		private char _name173;
		private char _name174;
		private char _name175;
		private char _name176;
		private char _name177;
		private char _name178;
		private char _name179;
		private char _name180;
		private char _name181;
		private char _name182;
		private char _name183;
		private char _name184;
		private char _name185;
		private char _name186;
		private char _name187;
		private char _name188;
		private char _name189;
		private char _name190;
		private char _name191;
		private char _name192;
		private char _name193;
		private char _name194;
		private char _name195;
		private char _name196;
		private char _name197;
		private char _name198;
		private char _name199;
		private char _name200;
		private char _name201;
		private char _name202;
		private char _name203;
		private char _name204;
		private char _name205;
		private char _name206;
		private char _name207;
		private char _name208;
		private char _name209;
		private char _name210;
		private char _name211;
		private char _name212;
		private char _name213;
		private char _name214;
		private char _name215;
		private char _name216;
		private char _name217;
		private char _name218;
		private char _name219;
		private char _name220;
		private char _name221;
		private char _name222;
		private char _name223;
		private char _name224;
		private char _name225;
		private char _name226;
		private char _name227;
		private char _name228;
		private char _name229;
		private char _name230;
		private char _name231;
		private char _name232;
		private char _name233;
		private char _name234;
		private char _name235;
		private char _name236;
		private char _name237;
		private char _name238;
		private char _name239;
		private char _name240;
		private char _name241;
		private char _name242;
		private char _name243;
		private char _name244;
		private char _name245;
		private char _name246;
		private char _name247;
		private char _name248;
		private char _name249;
		private char _name250;
		private char _name251;
		private char _name252;
		private char _name253;
		private char _name254;
		private char _name255;
		private char _name256;
		private char _name257;
		private char _name258;
		/// <summary>
		/// Last slot of the run; adding or removing a numbered field changes both the capacity and
		/// the struct's size, so any code that assumes 260 slots must change with it, and a
		/// null-terminated name fits at most 259 characters plus its terminator.
		/// </summary>
		private char _name259;
	}
}
