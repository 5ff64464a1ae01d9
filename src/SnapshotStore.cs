/// <summary>
/// Holds a revision counter, a GUID identifier, a pointer-sized handle, a text label and a private
/// state object as mutable fields. It also nests a Snapshot value type that bundles a version, a
/// session GUID, a pointer-sized cookie and 260 single-byte flags. No methods or constructor are
/// declared, so nothing here reads, checks or changes these fields; a new instance starts with
/// Revision at 0, Handle at zero, and Label and state at null until other code assigns them.
/// Because the class is internal, even its public fields can be reached only from inside the
/// assembly or its friend assemblies.
/// </summary>
internal class SnapshotStore {
	private SnapshotState state;
	/// <summary>
	/// A plain int with no overflow guard: incrementing it past int.MaxValue wraps to int.MinValue
	/// in an unchecked context and throws OverflowException in a checked one.
	/// </summary>
	internal int Revision;
	/// <summary>
	/// Guid is a value type, so reading this field hands back a copy, and changing that copy leaves
	/// the field unchanged.
	/// </summary>
	public System.Guid SnapshotId;
	/// <summary>
	/// Pointer-sized: 4 bytes in a 32-bit process and 8 in a 64-bit one.
	/// </summary>
	internal System.IntPtr Handle;
	public string Label;

	/// <summary>
	/// Being a struct, every assignment, return or by-value argument copies all its fields. The
	/// payload is 4 + 16 + pointer size + 260 bytes, which is 288 bytes on a 64-bit process before
	/// padding, so pass it by ref or in where copies matter. C# gives structs sequential layout by
	/// default, so the fields sit in memory in declaration order.
	/// </summary>
	internal struct Snapshot {
		/// <summary>
		/// default(Snapshot) sets this and every other field to zero, so a zero Version alone
		/// cannot tell a filled snapshot from an unset one.
		/// </summary>
		public int Version;
		public System.Guid SessionId;
		/// <summary>
		/// Pointer-sized like Handle, so this field's width, and the offset of every flag after it,
		/// differs between 32-bit and 64-bit processes.
		/// </summary>
		public System.IntPtr Cookie;
		/// <summary>
		/// The flags are separate byte fields, not an array. All 260 therefore live inline in the
		/// struct at fixed offsets, with no heap allocation, but they cannot be indexed or looped
		/// over without naming each field.
		/// </summary>
		public byte Flag001;
		public byte Flag002;
		public byte Flag003;
		public byte Flag004;
		public byte Flag005;
		public byte Flag006;
		public byte Flag007;
		public byte Flag008;
		public byte Flag009;
		public byte Flag010;
		public byte Flag011;
		public byte Flag012;
		public byte Flag013;
		public byte Flag014;
		public byte Flag015;
		public byte Flag016;
		public byte Flag017;
		public byte Flag018;
		public byte Flag019;
		public byte Flag020;
		public byte Flag021;
		public byte Flag022;
		public byte Flag023;
		public byte Flag024;
		public byte Flag025;
		public byte Flag026;
		public byte Flag027;
		public byte Flag028;
		public byte Flag029;
		public byte Flag030;
		public byte Flag031;
		public byte Flag032;
		public byte Flag033;
		public byte Flag034;
		public byte Flag035;
		public byte Flag036;
		public byte Flag037;
		public byte Flag038;
		public byte Flag039;
		public byte Flag040;
		public byte Flag041;
		public byte Flag042;
		public byte Flag043;
		public byte Flag044;
		public byte Flag045;
		public byte Flag046;
		public byte Flag047;
		public byte Flag048;
		public byte Flag049;
		public byte Flag050;
		public byte Flag051;
		public byte Flag052;
		public byte Flag053;
		public byte Flag054;
		public byte Flag055;
		public byte Flag056;
		public byte Flag057;
		public byte Flag058;
		public byte Flag059;
		public byte Flag060;
		public byte Flag061;
		public byte Flag062;
		public byte Flag063;
		public byte Flag064;
		public byte Flag065;
		public byte Flag066;
		public byte Flag067;
		public byte Flag068;
		public byte Flag069;
		public byte Flag070;
		public byte Flag071;
		public byte Flag072;
		public byte Flag073;
		public byte Flag074;
		public byte Flag075;
		public byte Flag076;
		public byte Flag077;
		public byte Flag078;
		public byte Flag079;
		public byte Flag080;
		public byte Flag081;
		public byte Flag082;
		public byte Flag083;
		public byte Flag084;
		public byte Flag085;
		public byte Flag086;
		public byte Flag087;
		public byte Flag088;
		public byte Flag089;
		public byte Flag090;
		public byte Flag091;
		public byte Flag092;
		public byte Flag093;
		public byte Flag094;
		public byte Flag095;
		public byte Flag096;
		public byte Flag097;
		public byte Flag098;
		public byte Flag099;
		public byte Flag100;
		public byte Flag101;
		public byte Flag102;
		public byte Flag103;
		public byte Flag104;
		public byte Flag105;
		public byte Flag106;
		public byte Flag107;
		public byte Flag108;
		public byte Flag109;
		public byte Flag110;
		public byte Flag111;
		public byte Flag112;
		public byte Flag113;
		public byte Flag114;
		public byte Flag115;
		public byte Flag116;
		public byte Flag117;
		public byte Flag118;
		public byte Flag119;
		public byte Flag120;
		public byte Flag121;
		public byte Flag122;
		public byte Flag123;
		public byte Flag124;
		public byte Flag125;
		public byte Flag126;
		public byte Flag127;
		public byte Flag128;
		public byte Flag129;
		public byte Flag130;
		public byte Flag131;
		public byte Flag132;
		public byte Flag133;
		public byte Flag134;
		public byte Flag135;
		public byte Flag136;
		public byte Flag137;
		public byte Flag138;
		public byte Flag139;
		public byte Flag140;
		public byte Flag141;
		public byte Flag142;
		public byte Flag143;
		public byte Flag144;
		public byte Flag145;
		public byte Flag146;
		public byte Flag147;
		public byte Flag148;
		public byte Flag149;
		public byte Flag150;
		public byte Flag151;
		public byte Flag152;
		public byte Flag153;
		public byte Flag154;
		public byte Flag155;
		public byte Flag156;
		public byte Flag157;
		public byte Flag158;
		public byte Flag159;
		public byte Flag160;
		public byte Flag161;
		public byte Flag162;
		public byte Flag163;
		public byte Flag164;
		public byte Flag165;
		public byte Flag166;
		public byte Flag167;
		public byte Flag168;
		public byte Flag169;
		public byte Flag170;
		public byte Flag171;
		public byte Flag172;
		public byte Flag173;
		public byte Flag174;
		public byte Flag175;
		public byte Flag176;
		public byte Flag177;
		public byte Flag178;
		public byte Flag179;
		public byte Flag180;
		public byte Flag181;
		public byte Flag182;
		public byte Flag183;
		public byte Flag184;
		public byte Flag185;
		public byte Flag186;
		public byte Flag187;
		public byte Flag188;
		public byte Flag189;
		public byte Flag190;
		public byte Flag191;
		public byte Flag192;
		public byte Flag193;
		public byte Flag194;
		public byte Flag195;
		public byte Flag196;
		public byte Flag197;
		public byte Flag198;
		public byte Flag199;
		public byte Flag200;
		public byte Flag201;
		public byte Flag202;
		public byte Flag203;
		public byte Flag204;
		public byte Flag205;
		public byte Flag206;
		public byte Flag207;
		public byte Flag208;
		public byte Flag209;
		public byte Flag210;
		public byte Flag211;
		public byte Flag212;
		public byte Flag213;
		public byte Flag214;
		public byte Flag215;
		public byte Flag216;
		public byte Flag217;
		public byte Flag218;
		public byte Flag219;
		public byte Flag220;
		public byte Flag221;
		public byte Flag222;
		public byte Flag223;
		public byte Flag224;
		public byte Flag225;
		public byte Flag226;
		public byte Flag227;
		public byte Flag228;
		public byte Flag229;
		public byte Flag230;
		public byte Flag231;
		public byte Flag232;
		public byte Flag233;
		public byte Flag234;
		public byte Flag235;
		public byte Flag236;
		public byte Flag237;
		public byte Flag238;
		public byte Flag239;
		public byte Flag240;
		public byte Flag241;
		public byte Flag242;
		public byte Flag243;
		public byte Flag244;
		public byte Flag245;
		public byte Flag246;
		public byte Flag247;
		public byte Flag248;
		public byte Flag249;
		public byte Flag250;
		public byte Flag251;
		public byte Flag252;
		public byte Flag253;
		public byte Flag254;
		public byte Flag255;
		public byte Flag256;
		public byte Flag257;
		public byte Flag258;
		public byte Flag259;
		/// <summary>
		/// Flag260 ends the struct. Adding, removing or reordering any flag shifts the offsets of
		/// the fields after it and changes the struct's size.
		/// </summary>
		public byte Flag260;
	}
}
