/*
 * Declares a managed record and a fixed-layout struct with matching fields in the same order, so
 * both describe one record whose in-memory form must match a native layout. NativeRecord holds the
 * text as a string Name. The nested UnicodeRecordData holds the same text as 260 consecutive
 * UTF-16 chars, so every field after the text sits at a fixed offset. No member here copies data
 * between the two shapes, so any change to the field order or types must be made in both.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Plain holder with public fields and no logic. It mirrors UnicodeRecordData field for field,
/// except that the inline char area is replaced by the variable-length Name.
/// </summary>
internal class NativeRecord
{
	internal int Identifier;

	/// <summary>
	/// A Guid takes 16 bytes in the struct copy, so swapping it for another type would move every
	/// later offset.
	/// </summary>
	public Guid ProviderId;

	public int Size;

	public PackedInt Flags;

	public RecordState State;

	/// <summary>
	/// Stands where the struct keeps 260 inline chars. A string here has no length limit, while the
	/// struct can hold at most 260 UTF-16 code units, so longer text cannot round-trip.
	/// </summary>
	public string Name;

	public int Length;

	public int Status;

	public short Major;

	public short Minor;

	public short Build;

	public short Revision;

	public int Timestamp;

	public short Channel;

	public short Priority;

	/// <summary>
	/// Sets nothing, so a new instance has Name as null and every numeric field and the Guid at
	/// zero.
	/// </summary>
	public NativeRecord()
	{
	}

	/// <summary>
	/// Sequential layout keeps the declared field order in memory. CharSet.Unicode makes each char
	/// field marshal as a two-byte UTF-16 unit, so the text area is 520 bytes rather than 260.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct UnicodeRecordData
	{
		public int Identifier;

		public Guid ProviderId;

		public int Size;

		public PackedInt Flags;

		public RecordState State;

		/// <summary>
		/// First slot of the inline text area; Tag plus tagChar1 through tagChar259 gives 260
		/// chars. Only Tag is public, so reaching the whole text means working from Tag's address
		/// across the following private fields. Nothing in the struct records how many of the 260
		/// chars are in use.
		/// </summary>
		public char Tag;

		/// <summary>
		/// These private fields exist only to reserve space; the code never reads them by name.
		/// Removing, adding or reordering any of them shifts Length and every field after it, which
		/// would break the match with the native layout.
		/// </summary>
		private char tagChar1;
		private char tagChar2;
		private char tagChar3;
		private char tagChar4;
		private char tagChar5;
		private char tagChar6;
		private char tagChar7;
		private char tagChar8;
		private char tagChar9;
		private char tagChar10;
		private char tagChar11;
		private char tagChar12;
		private char tagChar13;
		private char tagChar14;
		private char tagChar15;
		private char tagChar16;
		private char tagChar17;
		private char tagChar18;
		private char tagChar19;
		private char tagChar20;
		private char tagChar21;
		private char tagChar22;
		private char tagChar23;
		private char tagChar24;
		private char tagChar25;
		private char tagChar26;
		private char tagChar27;
		private char tagChar28;
		private char tagChar29;
		private char tagChar30;
		private char tagChar31;
		private char tagChar32;
		private char tagChar33;
		private char tagChar34;
		private char tagChar35;
		private char tagChar36;
		private char tagChar37;
		private char tagChar38;
		private char tagChar39;
		private char tagChar40;
		private char tagChar41;
		private char tagChar42;
		private char tagChar43;
		private char tagChar44;
		private char tagChar45;
		private char tagChar46;
		private char tagChar47;
		private char tagChar48;
		private char tagChar49;
		private char tagChar50;
		private char tagChar51;
		private char tagChar52;
		private char tagChar53;
		private char tagChar54;
		private char tagChar55;
		private char tagChar56;
		private char tagChar57;
		private char tagChar58;
		private char tagChar59;
		private char tagChar60;
		private char tagChar61;
		private char tagChar62;
		private char tagChar63;
		private char tagChar64;
		private char tagChar65;
		private char tagChar66;
		private char tagChar67;
		private char tagChar68;
		private char tagChar69;
		private char tagChar70;
		private char tagChar71;
		private char tagChar72;
		private char tagChar73;
		private char tagChar74;
		private char tagChar75;
		private char tagChar76;
		private char tagChar77;
		private char tagChar78;
		private char tagChar79;
		private char tagChar80;
		private char tagChar81;
		private char tagChar82;
		private char tagChar83;
		private char tagChar84;
		private char tagChar85;
		private char tagChar86;
		private char tagChar87;
		private char tagChar88;
		private char tagChar89;
		private char tagChar90;
		private char tagChar91;
		private char tagChar92;
		private char tagChar93;
		private char tagChar94;
		private char tagChar95;
		private char tagChar96;
		private char tagChar97;
		private char tagChar98;
		private char tagChar99;
		private char tagChar100;
		private char tagChar101;
		private char tagChar102;
		private char tagChar103;
		private char tagChar104;
		private char tagChar105;
		private char tagChar106;
		private char tagChar107;
		private char tagChar108;
		private char tagChar109;
		private char tagChar110;
		private char tagChar111;
		private char tagChar112;
		private char tagChar113;
		private char tagChar114;
		private char tagChar115;
		private char tagChar116;
		private char tagChar117;
		private char tagChar118;
		private char tagChar119;
		private char tagChar120;
		private char tagChar121;
		private char tagChar122;
		private char tagChar123;
		private char tagChar124;
		private char tagChar125;
		private char tagChar126;
		private char tagChar127;
		private char tagChar128;
		private char tagChar129;
		private char tagChar130;
		private char tagChar131;
		private char tagChar132;
		private char tagChar133;
		private char tagChar134;
		private char tagChar135;
		private char tagChar136;
		private char tagChar137;
		private char tagChar138;
		private char tagChar139;
		private char tagChar140;
		private char tagChar141;
		private char tagChar142;
		private char tagChar143;
		private char tagChar144;
		private char tagChar145;
		private char tagChar146;
		private char tagChar147;
		private char tagChar148;
		private char tagChar149;
		private char tagChar150;
		private char tagChar151;
		private char tagChar152;
		private char tagChar153;
		private char tagChar154;
		private char tagChar155;
		private char tagChar156;
		private char tagChar157;
		private char tagChar158;
		private char tagChar159;
		private char tagChar160;
		private char tagChar161;
		private char tagChar162;
		private char tagChar163;
		private char tagChar164;
		private char tagChar165;
		private char tagChar166;
		private char tagChar167;
		private char tagChar168;
		private char tagChar169;
		private char tagChar170;
		private char tagChar171;
		private char tagChar172;
		private char tagChar173;
		private char tagChar174;
		private char tagChar175;
		private char tagChar176;
		private char tagChar177;
		private char tagChar178;
		private char tagChar179;
		private char tagChar180;
		private char tagChar181;
		private char tagChar182;
		private char tagChar183;
		private char tagChar184;
		private char tagChar185;
		private char tagChar186;
		private char tagChar187;
		private char tagChar188;
		private char tagChar189;
		private char tagChar190;
		private char tagChar191;
		private char tagChar192;
		private char tagChar193;
		private char tagChar194;
		private char tagChar195;
		private char tagChar196;
		private char tagChar197;
		private char tagChar198;
		private char tagChar199;
		private char tagChar200;
		private char tagChar201;
		private char tagChar202;
		private char tagChar203;
		private char tagChar204;
		private char tagChar205;
		private char tagChar206;
		private char tagChar207;
		private char tagChar208;
		private char tagChar209;
		private char tagChar210;
		private char tagChar211;
		private char tagChar212;
		private char tagChar213;
		private char tagChar214;
		private char tagChar215;
		private char tagChar216;
		private char tagChar217;
		private char tagChar218;
		private char tagChar219;
		private char tagChar220;
		private char tagChar221;
		private char tagChar222;
		private char tagChar223;
		private char tagChar224;
		private char tagChar225;
		private char tagChar226;
		private char tagChar227;
		private char tagChar228;
		private char tagChar229;
		private char tagChar230;
		private char tagChar231;
		private char tagChar232;
		private char tagChar233;
		private char tagChar234;
		private char tagChar235;
		private char tagChar236;
		private char tagChar237;
		private char tagChar238;
		private char tagChar239;
		private char tagChar240;
		private char tagChar241;
		private char tagChar242;
		private char tagChar243;
		private char tagChar244;
		private char tagChar245;
		private char tagChar246;
		private char tagChar247;
		private char tagChar248;
		private char tagChar249;
		private char tagChar250;
		private char tagChar251;
		private char tagChar252;
		private char tagChar253;
		private char tagChar254;
		private char tagChar255;
		private char tagChar256;
		private char tagChar257;
		private char tagChar258;
		/// <summary>
		/// Last reserved char: 1 for Tag plus 259 here equals 260 chars, or 520 bytes under the
		/// Unicode charset.
		/// </summary>
		private char tagChar259;

		/// <summary>
		/// Sits directly after the 520-byte text area. Any padding depends only on where Tag
		/// starts, because 520 is a multiple of 4.
		/// </summary>
		public int Length;

		public int Status;

		/// <summary>
		/// Major, Minor, Build and Revision are four consecutive shorts, 8 bytes in all. Their
		/// order is part of the layout, so widening any of them to int would move Timestamp and
		/// everything after it.
		/// </summary>
		public short Major;

		public short Minor;

		public short Build;

		public short Revision;

		public int Timestamp;

		/// <summary>
		/// Channel and Priority are the last two shorts, 4 bytes together. The struct's total size
		/// may still be rounded up to the alignment of its widest field, so trailing padding can
		/// follow them.
		/// </summary>
		public short Channel;

		public short Priority;
	}
}
