/*
 * Holds one layout record in two shapes. LayoutState is a managed struct whose label is a string
 * and whose points sit in an array that is allocated lazily. The nested CharLayout keeps the same
 * data inline, with 260 separate char fields where the label would be and five separate Point
 * fields where the array would be. Both declare width, height, bounds, stride, capacity, points,
 * clip bounds and flags in the same order. ResetLayout passes a CharLayout owned by the caller to
 * that struct's Reset method by reference.
 */
using System.Runtime.InteropServices;

/// <summary>
/// As a struct, assigning or passing a LayoutState by value copies every field. Copies made after
/// pointBuffer has been allocated share the same array, because only the array reference is copied,
/// so writes to Points through one copy show up in the others.
/// </summary>
internal struct LayoutState
{
    /// <summary>
    /// A reference to a managed string. CharLayout has no string field; at this position in its
    /// field order it holds the 260-char block instead.
    /// </summary>
    public string Label;
    public int Width;
    public int Height;
    public Rewired.Libraries.SharpDX.Rectangle Bounds;
    public int Stride;
    public int Capacity;
    /// <summary>
    /// Stays null until Points is first read. Code in the same assembly can set it directly, and
    /// Points then returns that array as it is, whatever its length.
    /// </summary>
    internal Rewired.Libraries.SharpDX.Point[] pointBuffer;
    public Rewired.Libraries.SharpDX.Rectangle ClipBounds;
    public int Flags;

    /// <summary>
    /// Creates the array on first access and returns the same array on every later call. The getter
    /// stores into this, so reading it on a copy caches the array on that copy only; a copy taken
    /// before the first read still holds null and allocates its own array.
    /// </summary>
    public Rewired.Libraries.SharpDX.Point[] Points
    {
        // For example, the first read finds pointBuffer null, stores a new 5-element array whose
        // Points are all default values, and returns it. A second read finds the field set and
        // returns that same array without allocating.
        get { return pointBuffer ?? (pointBuffer = new Rewired.Libraries.SharpDX.Point[5]); }
    }

    /// <summary>
    /// Takes the buffer by ref, so Reset runs on the caller's own CharLayout and not on a copy. It
    /// changes none of this LayoutState's fields.
    /// </summary>
    internal void ResetLayout(ref CharLayout buffer)
    {
        buffer.Reset();
    }
    
    /// <summary>
    /// Sequential layout keeps the fields in declaration order when the struct is marshaled.
    /// CharSet.Unicode makes each char marshal as a 2-byte UTF-16 unit, so the inline text block
    /// takes 520 bytes.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal struct CharLayout
    {
        /// <summary>
        /// The only public field of the text block. FirstChar plus char1 through char259 gives 260
        /// consecutive char fields. The other 259 are private, so code outside the struct can reach
        /// only this first slot by name.
        /// </summary>
        public char FirstChar;

        private char char1;
        private char char2;
        private char char3;
        private char char4;
        private char char5;
        private char char6;
        private char char7;
        private char char8;
        private char char9;
        private char char10;
        private char char11;
        private char char12;
        private char char13;
        private char char14;
        private char char15;
        private char char16;
        private char char17;
        private char char18;
        private char char19;
        private char char20;
        private char char21;
        private char char22;
        private char char23;
        private char char24;
        private char char25;
        private char char26;
        private char char27;
        private char char28;
        private char char29;
        private char char30;
        private char char31;
        private char char32;
        private char char33;
        private char char34;
        private char char35;
        private char char36;
        private char char37;
        private char char38;
        private char char39;
        private char char40;
        private char char41;
        private char char42;
        private char char43;
        private char char44;
        private char char45;
        private char char46;
        private char char47;
        private char char48;
        private char char49;
        private char char50;
        private char char51;
        private char char52;
        private char char53;
        private char char54;
        private char char55;
        private char char56;
        private char char57;
        private char char58;
        private char char59;
        private char char60;
        private char char61;
        private char char62;
        private char char63;
        private char char64;
        private char char65;
        private char char66;
        private char char67;
        private char char68;
        private char char69;
        private char char70;
        private char char71;
        private char char72;
        private char char73;
        private char char74;
        private char char75;
        private char char76;
        private char char77;
        private char char78;
        private char char79;
        private char char80;
        private char char81;
        private char char82;
        private char char83;
        private char char84;
        private char char85;
        private char char86;
        private char char87;
        private char char88;
        private char char89;
        private char char90;
        private char char91;
        private char char92;
        private char char93;
        private char char94;
        private char char95;
        private char char96;
        private char char97;
        private char char98;
        private char char99;
        private char char100;
        private char char101;
        private char char102;
        private char char103;
        private char char104;
        private char char105;
        private char char106;
        private char char107;
        private char char108;
        private char char109;
        private char char110;
        private char char111;
        private char char112;
        private char char113;
        private char char114;
        private char char115;
        private char char116;
        private char char117;
        private char char118;
        private char char119;
        private char char120;
        private char char121;
        private char char122;
        private char char123;
        private char char124;
        private char char125;
        private char char126;
        private char char127;
        private char char128;
        private char char129;
        private char char130;
        private char char131;
        private char char132;
        private char char133;
        private char char134;
        private char char135;
        private char char136;
        private char char137;
        private char char138;
        private char char139;
        private char char140;
        private char char141;
        private char char142;
        private char char143;
        private char char144;
        private char char145;
        private char char146;
        private char char147;
        private char char148;
        private char char149;
        private char char150;
        private char char151;
        private char char152;
        private char char153;
        private char char154;
        private char char155;
        private char char156;
        private char char157;
        private char char158;
        private char char159;
        private char char160;
        private char char161;
        private char char162;
        private char char163;
        private char char164;
        private char char165;
        private char char166;
        private char char167;
        private char char168;
        private char char169;
        private char char170;
        private char char171;
        private char char172;
        private char char173;
        private char char174;
        private char char175;
        private char char176;
        private char char177;
        private char char178;
        private char char179;
        private char char180;
        private char char181;
        private char char182;
        private char char183;
        private char char184;
        private char char185;
        private char char186;
        private char char187;
        private char char188;
        private char char189;
        private char char190;
        private char char191;
        private char char192;
        private char char193;
        private char char194;
        private char char195;
        private char char196;
        private char char197;
        private char char198;
        private char char199;
        private char char200;
        private char char201;
        private char char202;
        private char char203;
        private char char204;
        private char char205;
        private char char206;
        private char char207;
        private char char208;
        private char char209;
        private char char210;
        private char char211;
        private char char212;
        private char char213;
        private char char214;
        private char char215;
        private char char216;
        private char char217;
        private char char218;
        private char char219;
        private char char220;
        private char char221;
        private char char222;
        private char char223;
        private char char224;
        private char char225;
        private char char226;
        private char char227;
        private char char228;
        private char char229;
        private char char230;
        private char char231;
        private char char232;
        private char char233;
        private char char234;
        private char char235;
        private char char236;
        private char char237;
        private char char238;
        private char char239;
        private char char240;
        private char char241;
        private char char242;
        private char char243;
        private char char244;
        private char char245;
        private char char246;
        private char char247;
        private char char248;
        private char char249;
        private char char250;
        private char char251;
        private char char252;
        private char char253;
        private char char254;
        private char char255;
        private char char256;
        private char char257;
        private char char258;
        private char char259;
        /// <summary>
        /// From here the fields follow LayoutState's order after Label: Width, Height, Bounds,
        /// Stride and Capacity, then the points, ClipBounds and Flags.
        /// </summary>
        public int Width;
        public int Height;
        public Rewired.Libraries.SharpDX.Rectangle Bounds;
        public int Stride;
        public int Capacity;
        /// <summary>
        /// The first of five consecutive Point fields (Points, then point1 to point4), the same
        /// count as the array that LayoutState.Points allocates. The field shares its name with
        /// that property but holds a single Point, not an array. Only this first slot is public.
        /// </summary>
        public Rewired.Libraries.SharpDX.Point Points;
        private Rewired.Libraries.SharpDX.Point point1;
        private Rewired.Libraries.SharpDX.Point point2;
        private Rewired.Libraries.SharpDX.Point point3;
        private Rewired.Libraries.SharpDX.Point point4;
        /// <summary>
        /// Placed after all five inline points, matching the position of ClipBounds after
        /// pointBuffer in LayoutState.
        /// </summary>
        public Rewired.Libraries.SharpDX.Rectangle ClipBounds;
        public int Flags;

        /// <summary>
        /// Called from ResetLayout with the caller's instance passed by ref, so any field this
        /// method assigns is written straight into the caller's storage.
        /// </summary>
        internal void Reset()
        {
        }
    }
}
