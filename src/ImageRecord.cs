/*
 * Holds one record in two forms: ImageRecord keeps it as ordinary managed fields, and the nested
 * PageBuffer struct fixes the same values into a packed, sequential layout declared as 576 bytes,
 * with the text kept inline as 260 UTF-16 characters. Both types list their fields in the same
 * order, and the managed string Title stands where PageBuffer has its character run. Any field
 * added, removed or reordered has to be changed in both types to keep them matched.
 */
using System;
using System.Runtime.InteropServices;

internal class ImageRecord
{
	internal int Version;

	public Guid Identifier;

	public int ItemCount;

	public CompactValue Header;

	public DeviceObjectFlags Details;

	/// <summary>
	/// Title sits where PageBuffer has Symbol and its 259 private followers. A string is a
	/// reference, so it cannot live inside the fixed layout, and the struct spells the text out as
	/// characters instead.
	/// </summary>
	public string Title;

	public int Width;

	public int Height;

	public short OffsetX;

	public short OffsetY;

	public short ScaleX;

	public short ScaleY;

	public int Stride;

	public short Depth;

	public short Layer;

	/// <summary>
	/// Sequential keeps the fields in declaration order, Pack = 1 removes padding between them, and
	/// CharSet.Unicode makes each char two bytes. Size = 576 makes the struct at least 576 bytes
	/// long. The fields other than Header and Details add up to 568 bytes: 24 before Header, 520
	/// for the characters and 24 after them. If Header and Details together take fewer than 8
	/// bytes, the rest becomes trailing padding.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 576, Pack = 1, CharSet = CharSet.Unicode)]
	internal struct PageBuffer
	{
		/// <summary>
		/// With no padding, offsets follow from field sizes: Version is at 0, Identifier (a 16-byte
		/// Guid) at 4, ItemCount at 20 and Header at 24.
		/// </summary>
		public int Version;

		public Guid Identifier;

		public int ItemCount;

		public CompactValue Header;

		public DeviceObjectFlags Details;

		/// <summary>
		/// Symbol is the first of 260 consecutive chars (Symbol plus symbol1 through symbol259),
		/// which form a 520-byte inline text buffer. Only this first element is public. The private
		/// fields are never named elsewhere in the struct and serve to give the buffer its length.
		/// </summary>
		public char Symbol;

		/// <summary>
		/// Removing any one of these fields shifts Width and every later field two bytes earlier
		/// and shrinks the text buffer by one character.
		/// </summary>
		private char symbol1;
		private char symbol2;
		private char symbol3;
		private char symbol4;
		private char symbol5;
		private char symbol6;
		private char symbol7;
		private char symbol8;
		private char symbol9;
		private char symbol10;
		private char symbol11;
		private char symbol12;
		private char symbol13;
		private char symbol14;
		private char symbol15;
		private char symbol16;
		private char symbol17;
		private char symbol18;
		private char symbol19;
		private char symbol20;
		private char symbol21;
		private char symbol22;
		private char symbol23;
		private char symbol24;
		private char symbol25;
		private char symbol26;
		private char symbol27;
		private char symbol28;
		private char symbol29;
		private char symbol30;
		private char symbol31;
		private char symbol32;
		private char symbol33;
		private char symbol34;
		private char symbol35;
		private char symbol36;
		private char symbol37;
		private char symbol38;
		private char symbol39;
		private char symbol40;
		private char symbol41;
		private char symbol42;
		private char symbol43;
		private char symbol44;
		private char symbol45;
		private char symbol46;
		private char symbol47;
		private char symbol48;
		private char symbol49;
		private char symbol50;
		private char symbol51;
		private char symbol52;
		private char symbol53;
		private char symbol54;
		private char symbol55;
		private char symbol56;
		private char symbol57;
		private char symbol58;
		private char symbol59;
		private char symbol60;
		private char symbol61;
		private char symbol62;
		private char symbol63;
		private char symbol64;
		private char symbol65;
		private char symbol66;
		private char symbol67;
		private char symbol68;
		private char symbol69;
		private char symbol70;
		private char symbol71;
		private char symbol72;
		private char symbol73;
		private char symbol74;
		private char symbol75;
		private char symbol76;
		private char symbol77;
		private char symbol78;
		private char symbol79;
		private char symbol80;
		private char symbol81;
		private char symbol82;
		private char symbol83;
		private char symbol84;
		private char symbol85;
		private char symbol86;
		private char symbol87;
		private char symbol88;
		private char symbol89;
		private char symbol90;
		private char symbol91;
		private char symbol92;
		private char symbol93;
		private char symbol94;
		private char symbol95;
		private char symbol96;
		private char symbol97;
		private char symbol98;
		private char symbol99;
		private char symbol100;
		private char symbol101;
		private char symbol102;
		private char symbol103;
		private char symbol104;
		private char symbol105;
		private char symbol106;
		private char symbol107;
		private char symbol108;
		private char symbol109;
		private char symbol110;
		private char symbol111;
		private char symbol112;
		private char symbol113;
		private char symbol114;
		private char symbol115;
		private char symbol116;
		private char symbol117;
		private char symbol118;
		private char symbol119;
		private char symbol120;
		private char symbol121;
		private char symbol122;
		private char symbol123;
		private char symbol124;
		private char symbol125;
		private char symbol126;
		private char symbol127;
		private char symbol128;
		private char symbol129;
		private char symbol130;
		private char symbol131;
		private char symbol132;
		private char symbol133;
		private char symbol134;
		private char symbol135;
		private char symbol136;
		private char symbol137;
		private char symbol138;
		private char symbol139;
		private char symbol140;
		private char symbol141;
		private char symbol142;
		private char symbol143;
		private char symbol144;
		private char symbol145;
		private char symbol146;
		private char symbol147;
		private char symbol148;
		private char symbol149;
		private char symbol150;
		private char symbol151;
		private char symbol152;
		private char symbol153;
		private char symbol154;
		private char symbol155;
		private char symbol156;
		private char symbol157;
		private char symbol158;
		private char symbol159;
		private char symbol160;
		private char symbol161;
		private char symbol162;
		private char symbol163;
		private char symbol164;
		private char symbol165;
		private char symbol166;
		private char symbol167;
		private char symbol168;
		private char symbol169;
		private char symbol170;
		private char symbol171;
		private char symbol172;
		private char symbol173;
		private char symbol174;
		private char symbol175;
		private char symbol176;
		private char symbol177;
		private char symbol178;
		private char symbol179;
		private char symbol180;
		private char symbol181;
		private char symbol182;
		private char symbol183;
		private char symbol184;
		private char symbol185;
		private char symbol186;
		private char symbol187;
		private char symbol188;
		private char symbol189;
		private char symbol190;
		private char symbol191;
		private char symbol192;
		private char symbol193;
		private char symbol194;
		private char symbol195;
		private char symbol196;
		private char symbol197;
		private char symbol198;
		private char symbol199;
		private char symbol200;
		private char symbol201;
		private char symbol202;
		private char symbol203;
		private char symbol204;
		private char symbol205;
		private char symbol206;
		private char symbol207;
		private char symbol208;
		private char symbol209;
		private char symbol210;
		private char symbol211;
		private char symbol212;
		private char symbol213;
		private char symbol214;
		private char symbol215;
		private char symbol216;
		private char symbol217;
		private char symbol218;
		private char symbol219;
		private char symbol220;
		private char symbol221;
		private char symbol222;
		private char symbol223;
		private char symbol224;
		private char symbol225;
		private char symbol226;
		private char symbol227;
		private char symbol228;
		private char symbol229;
		private char symbol230;
		private char symbol231;
		private char symbol232;
		private char symbol233;
		private char symbol234;
		private char symbol235;
		private char symbol236;
		private char symbol237;
		private char symbol238;
		private char symbol239;
		private char symbol240;
		private char symbol241;
		private char symbol242;
		private char symbol243;
		private char symbol244;
		private char symbol245;
		private char symbol246;
		private char symbol247;
		private char symbol248;
		private char symbol249;
		private char symbol250;
		private char symbol251;
		private char symbol252;
		private char symbol253;
		private char symbol254;
		private char symbol255;
		private char symbol256;
		private char symbol257;
		private char symbol258;
		/// <summary>
		/// symbol259 closes the run at 260 characters, so the buffer holds at most 260 UTF-16 code
		/// units of text.
		/// </summary>
		private char symbol259;

		/// <summary>
		/// Width follows the character run directly, with no alignment padding. Its offset is 544
		/// plus the combined size of Header and Details.
		/// </summary>
		public int Width;

		public int Height;

		public short OffsetX;

		public short OffsetY;

		public short ScaleX;

		public short ScaleY;

		/// <summary>
		/// Stride is a 4-byte int at offset 560 plus the size of Header and Details. Pack = 1
		/// leaves it unaligned when that sum is not a multiple of four, instead of inserting
		/// padding before it.
		/// </summary>
		public int Stride;

		public short Depth;

		/// <summary>
		/// Layer is the last declared field, as its counterpart is in ImageRecord. Any bytes
		/// between its end and 576 are trailing padding.
		/// </summary>
		public short Layer;
	}
}
