/*
 * Declares two shapes for the same kind of record, both holding a RecordHeader and a Guid.
 * RecordEntry keeps its label as a managed string reference. WideRecord is a fixed-size,
 * sequentially laid out value whose label is held inline as 260 UTF-16 chars: FirstChar followed
 * by the private slots Char1 through Char259. No conversion between the two shapes appears here,
 * so any copying between them, and any length or terminator rule for the inline text, belongs to
 * the code that fills them.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Its Label field is an object reference, so this struct cannot be copied byte for byte as raw
/// memory, unlike WideRecord whose fields are all value types.
/// </summary>
internal struct RecordEntry
{
	/// <summary>
	/// Declared first in both shapes, so code that treats the two shapes alike can rely on the
	/// header coming first.
	/// </summary>
	public RecordHeader Header;

	public Guid Id;

	/// <summary>
	/// Managed string reference. In default(RecordEntry) it is null rather than empty, so readers
	/// must allow for a missing label.
	/// </summary>
	public string Label;

	/// <summary>
	/// Sequential layout fixes the field order as declared, which keeps the char slots contiguous
	/// after Id. CharSet.Unicode makes each char marshal as a two-byte UTF-16 unit, so the inline
	/// text takes 520 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct WideRecord
	{
		/// <summary>
		/// Same field order as RecordEntry up to Id, so Header and Id occupy the same relative
		/// positions in both shapes.
		/// </summary>
		public RecordHeader Header;

		public Guid Id;

		/// <summary>
		/// The only public slot of the inline text. The other 259 chars are private, so code
		/// outside the struct that needs the whole text has to reach it through this field's
		/// address.
		/// </summary>
		public char FirstChar;

		/// <summary>
		/// Char1 to Char259 reserve room for the rest of the text and are not read or written by
		/// name here. Their declared order is what places them directly after FirstChar, so
		/// reordering, removing or inserting fields shifts every later char and changes the
		/// struct's size.
		/// </summary>
		private char Char1;

		private char Char2;

		private char Char3;

		private char Char4;

		private char Char5;

		private char Char6;

		private char Char7;

		private char Char8;

		private char Char9;

		private char Char10;

		private char Char11;

		private char Char12;

		private char Char13;

		private char Char14;

		private char Char15;

		private char Char16;

		private char Char17;

		private char Char18;

		private char Char19;

		private char Char20;

		private char Char21;

		private char Char22;

		private char Char23;

		private char Char24;

		private char Char25;

		private char Char26;

		private char Char27;

		private char Char28;

		private char Char29;

		private char Char30;

		private char Char31;

		private char Char32;

		private char Char33;

		private char Char34;

		private char Char35;

		private char Char36;

		private char Char37;

		private char Char38;

		private char Char39;

		private char Char40;

		private char Char41;

		private char Char42;

		private char Char43;

		private char Char44;

		private char Char45;

		private char Char46;

		private char Char47;

		private char Char48;

		private char Char49;

		private char Char50;

		private char Char51;

		private char Char52;

		private char Char53;

		private char Char54;

		private char Char55;

		private char Char56;

		private char Char57;

		private char Char58;

		private char Char59;

		private char Char60;

		private char Char61;

		private char Char62;

		private char Char63;

		private char Char64;

		private char Char65;

		private char Char66;

		private char Char67;

		private char Char68;

		private char Char69;

		private char Char70;

		private char Char71;

		private char Char72;

		private char Char73;

		private char Char74;

		private char Char75;

		private char Char76;

		private char Char77;

		private char Char78;

		private char Char79;

		private char Char80;

		private char Char81;

		private char Char82;

		private char Char83;

		private char Char84;

		private char Char85;

		private char Char86;

		private char Char87;

		private char Char88;

		private char Char89;

		private char Char90;

		private char Char91;

		private char Char92;

		private char Char93;

		private char Char94;

		private char Char95;

		private char Char96;

		private char Char97;

		private char Char98;

		private char Char99;

		private char Char100;

		private char Char101;

		private char Char102;

		private char Char103;

		private char Char104;

		private char Char105;

		private char Char106;

		private char Char107;

		private char Char108;

		private char Char109;

		private char Char110;

		private char Char111;

		private char Char112;

		private char Char113;

		private char Char114;

		private char Char115;

		private char Char116;

		private char Char117;

		private char Char118;

		private char Char119;

		private char Char120;

		private char Char121;

		private char Char122;

		private char Char123;

		private char Char124;

		private char Char125;

		private char Char126;

		private char Char127;

		private char Char128;

		private char Char129;

		private char Char130;

		private char Char131;

		private char Char132;

		private char Char133;

		private char Char134;

		private char Char135;

		private char Char136;

		private char Char137;

		private char Char138;

		private char Char139;

		private char Char140;

		private char Char141;

		private char Char142;

		private char Char143;

		private char Char144;

		private char Char145;

		private char Char146;

		private char Char147;

		private char Char148;

		private char Char149;

		private char Char150;

		private char Char151;

		private char Char152;

		private char Char153;

		private char Char154;

		private char Char155;

		private char Char156;

		private char Char157;

		private char Char158;

		private char Char159;

		private char Char160;

		private char Char161;

		private char Char162;

		private char Char163;

		private char Char164;

		private char Char165;

		private char Char166;

		private char Char167;

		private char Char168;

		private char Char169;

		private char Char170;

		private char Char171;

		private char Char172;

		private char Char173;

		private char Char174;

		private char Char175;

		private char Char176;

		private char Char177;

		private char Char178;

		private char Char179;

		private char Char180;

		private char Char181;

		private char Char182;

		private char Char183;

		private char Char184;

		private char Char185;

		private char Char186;

		private char Char187;

		private char Char188;

		private char Char189;

		private char Char190;

		private char Char191;

		private char Char192;

		private char Char193;

		private char Char194;

		private char Char195;

		private char Char196;

		private char Char197;

		private char Char198;

		private char Char199;

		private char Char200;

		private char Char201;

		private char Char202;

		private char Char203;

		private char Char204;

		private char Char205;

		private char Char206;

		private char Char207;

		private char Char208;

		private char Char209;

		private char Char210;

		private char Char211;

		private char Char212;

		private char Char213;

		private char Char214;

		private char Char215;

		private char Char216;

		private char Char217;

		private char Char218;

		private char Char219;

		private char Char220;

		private char Char221;

		private char Char222;

		private char Char223;

		private char Char224;

		private char Char225;

		private char Char226;

		private char Char227;

		private char Char228;

		private char Char229;

		private char Char230;

		private char Char231;

		private char Char232;

		private char Char233;

		private char Char234;

		private char Char235;

		private char Char236;

		private char Char237;

		private char Char238;

		private char Char239;

		private char Char240;

		private char Char241;

		private char Char242;

		private char Char243;

		private char Char244;

		private char Char245;

		private char Char246;

		private char Char247;

		private char Char248;

		private char Char249;

		private char Char250;

		private char Char251;

		private char Char252;

		private char Char253;

		private char Char254;

		private char Char255;

		private char Char256;

		private char Char257;

		private char Char258;

		/// <summary>
		/// Last slot. FirstChar plus Char1 through Char259 gives 260 chars in all. Text longer than
		/// that has no room inline, and a shorter text leaves the remaining slots holding whatever
		/// the writer put there.
		/// </summary>
		private char Char259;
	}
}
