/*
 * Holds one laid-out element (a label, depth and order values, bounds, spacing, margin, up to five
 * points, clip bounds and a tag) in a managed struct. It pairs that struct with a nested
 * fixed-size struct that keeps the same numeric fields after an inline block of 260 characters.
 * The managed struct holds the label as a string reference and the points in a heap array created
 * on first use. The nested struct holds both inline, so under sequential layout its contents form
 * one contiguous block. Its field order follows the managed struct, with the points where the
 * managed struct keeps its array. ResetSegment forwards to the nested struct's Reset, passing the
 * buffer by reference.
 */
using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX;

internal struct LayoutElement
{
	/// <summary>
	/// Kept as a string reference, whereas FixedCharBuffer has no string field and reserves 260
	/// inline characters in the matching position.
	/// </summary>
	public string Label;

	public int Depth;

	public int Order;

	public Rectangle Bounds;

	public int Spacing;

	public int Margin;

	/// <summary>
	/// Stays null until Points is first read; being internal, code in the same assembly can read or
	/// replace it directly without causing the allocation.
	/// </summary>
	internal Point[] PointBuffer;

	public Rectangle ClipBounds;

	public int Tag;

	public Point[] Points
	{
		get
		{
			// Creates a five-element array on the first read and stores it, so later reads on the
			// same value return that array. Because LayoutElement is a struct, a copy taken before
			// the first read still holds null and creates its own array. Copies taken afterwards
			// share one array, so a write through one copy's Points is seen by the others. Five
			// matches the five inline points in FixedCharBuffer.
			return this.PointBuffer ?? (this.PointBuffer = new Point[5]);
		}
	}

	/// <summary>
	/// The buffer is passed by ref so Reset acts on the caller's storage instead of a copy. Reset
	/// has an empty body, so the call leaves every field of the buffer as it was.
	/// </summary>
	internal void ResetSegment(ref LayoutElement.FixedCharBuffer buffer)
	{
		buffer.Reset();
	}

	/// <summary>
	/// Fixed block of 260 characters followed by layout data, laid out for native code.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct FixedCharBuffer
	{
		/// <summary>
		/// Outside the struct only this character can be named; the other 259 are private and
		/// follow it in declaration order because the layout is sequential. CharSet.Unicode keeps
		/// each one a two-byte UTF-16 unit when marshaled.
		/// </summary>
		public char FirstChar;
		private char _char1;
		private char _char2;
		private char _char3;
		private char _char4;
		private char _char5;
		private char _char6;
		private char _char7;
		private char _char8;
		private char _char9;
		private char _char10;
		private char _char11;
		private char _char12;
		private char _char13;
		private char _char14;
		private char _char15;
		private char _char16;
		private char _char17;
		private char _char18;
		private char _char19;
		private char _char20;
		private char _char21;
		private char _char22;
		private char _char23;
		private char _char24;
		private char _char25;
		private char _char26;
		private char _char27;
		private char _char28;
		private char _char29;
		private char _char30;
		private char _char31;
		private char _char32;
		private char _char33;
		private char _char34;
		private char _char35;
		private char _char36;
		private char _char37;
		private char _char38;
		private char _char39;
		private char _char40;
		private char _char41;
		private char _char42;
		private char _char43;
		private char _char44;
		private char _char45;
		private char _char46;
		private char _char47;
		private char _char48;
		private char _char49;
		private char _char50;
		private char _char51;
		private char _char52;
		private char _char53;
		private char _char54;
		private char _char55;
		private char _char56;
		private char _char57;
		private char _char58;
		private char _char59;
		private char _char60;
		private char _char61;
		private char _char62;
		private char _char63;
		private char _char64;
		private char _char65;
		private char _char66;
		private char _char67;
		private char _char68;
		private char _char69;
		private char _char70;
		private char _char71;
		private char _char72;
		private char _char73;
		private char _char74;
		private char _char75;
		private char _char76;
		private char _char77;
		private char _char78;
		private char _char79;
		private char _char80;
		private char _char81;
		private char _char82;
		private char _char83;
		private char _char84;
		private char _char85;
		private char _char86;
		private char _char87;
		private char _char88;
		private char _char89;
		private char _char90;
		private char _char91;
		private char _char92;
		private char _char93;
		private char _char94;
		private char _char95;
		private char _char96;
		private char _char97;
		private char _char98;
		private char _char99;
		private char _char100;
		private char _char101;
		private char _char102;
		private char _char103;
		private char _char104;
		private char _char105;
		private char _char106;
		private char _char107;
		private char _char108;
		private char _char109;
		private char _char110;
		private char _char111;
		private char _char112;
		private char _char113;
		private char _char114;
		private char _char115;
		private char _char116;
		private char _char117;
		private char _char118;
		private char _char119;
		private char _char120;
		private char _char121;
		private char _char122;
		private char _char123;
		private char _char124;
		private char _char125;
		private char _char126;
		private char _char127;
		private char _char128;
		private char _char129;
		private char _char130;
		private char _char131;
		private char _char132;
		private char _char133;
		private char _char134;
		private char _char135;
		private char _char136;
		private char _char137;
		private char _char138;
		private char _char139;
		private char _char140;
		private char _char141;
		private char _char142;
		private char _char143;
		private char _char144;
		private char _char145;
		private char _char146;
		private char _char147;
		private char _char148;
		private char _char149;
		private char _char150;
		private char _char151;
		private char _char152;
		private char _char153;
		private char _char154;
		private char _char155;
		private char _char156;
		private char _char157;
		private char _char158;
		private char _char159;
		private char _char160;
		private char _char161;
		private char _char162;
		private char _char163;
		private char _char164;
		private char _char165;
		private char _char166;
		private char _char167;
		private char _char168;
		private char _char169;
		private char _char170;
		private char _char171;
		private char _char172;
		private char _char173;
		private char _char174;
		private char _char175;
		private char _char176;
		private char _char177;
		private char _char178;
		private char _char179;
		private char _char180;
		private char _char181;
		private char _char182;
		private char _char183;
		private char _char184;
		private char _char185;
		private char _char186;
		private char _char187;
		private char _char188;
		private char _char189;
		private char _char190;
		private char _char191;
		private char _char192;
		private char _char193;
		private char _char194;
		private char _char195;
		private char _char196;
		private char _char197;
		private char _char198;
		private char _char199;
		private char _char200;
		private char _char201;
		private char _char202;
		private char _char203;
		private char _char204;
		private char _char205;
		private char _char206;
		private char _char207;
		private char _char208;
		private char _char209;
		private char _char210;
		private char _char211;
		private char _char212;
		private char _char213;
		private char _char214;
		private char _char215;
		private char _char216;
		private char _char217;
		private char _char218;
		private char _char219;
		private char _char220;
		private char _char221;
		private char _char222;
		private char _char223;
		private char _char224;
		private char _char225;
		private char _char226;
		private char _char227;
		private char _char228;
		private char _char229;
		private char _char230;
		private char _char231;
		private char _char232;
		private char _char233;
		private char _char234;
		private char _char235;
		private char _char236;
		private char _char237;
		private char _char238;
		private char _char239;
		private char _char240;
		private char _char241;
		private char _char242;
		private char _char243;
		private char _char244;
		private char _char245;
		private char _char246;
		private char _char247;
		private char _char248;
		private char _char249;
		private char _char250;
		private char _char251;
		private char _char252;
		private char _char253;
		private char _char254;
		private char _char255;
		private char _char256;
		private char _char257;
		private char _char258;
		private char _char259;

		/// <summary>
		/// Sequential layout places these fields after the 260 characters, in the same order as in
		/// LayoutElement, so the size of the character block fixes their offsets. Changing the
		/// character count, or reordering fields, moves the offset of everything below.
		/// </summary>
		public int Depth;

		public int Order;

		public Rectangle Bounds;

		public int Spacing;

		public int Margin;

		/// <summary>
		/// Anchor and the four private points after it form five consecutive Point values, the
		/// inline counterpart of the five-element array behind LayoutElement.Points; as with the
		/// characters, only the first is public.
		/// </summary>
		public Point Anchor;
		private Point _point1;
		private Point _point2;
		private Point _point3;
		private Point _point4;

		public Rectangle ClipBounds;

		public int Tag;

		/// <summary>
		/// Has no body, so calling it changes no field; it is the only method ResetSegment calls.
		/// </summary>
		internal void Reset()
		{
		}
	}
}
