/*
 * Holds one shape's state in two parallel forms. ShapeState uses managed fields: a string name and
 * a lazily created five-element corner array. The nested TextBuffer lays the same kind of data out
 * inline, with 260 char cells in place of the string and five Point fields in place of the array,
 * so the struct has a fixed size and a fixed field order. ShapeState.ClearText is the one link
 * between them: it hands a caller's buffer, by reference, to that buffer's own Clear method.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// As a struct, ShapeState is copied on assignment and when passed by value. Each copy then has its
/// own Left, Top, Bounds and the other scalar fields, while Name and CornerStorage are references
/// that copies share.
/// </summary>
internal struct ShapeState
{
    /// <summary>
    /// Null in a default-constructed instance; nothing in this struct checks or sets it.
    /// </summary>
    public string Name;
    public int Left;
    public int Top;
    public Rewired.Libraries.SharpDX.Rectangle Bounds;
    public int Mode;
    public int Index;
    /// <summary>
    /// On first access the getter allocates five default Points and caches them in CornerStorage,
    /// and later reads return that same array. Because the owner is a struct, the cached array is
    /// written into whichever instance the getter runs on. Reading Corners on a temporary copy
    /// stores the array only in that copy, so the original allocates its own array on its next
    /// access. Five matches the five inline Point fields (Origin and Corner2 to Corner5) in
    /// TextBuffer.
    /// </summary>
    public Rewired.Libraries.SharpDX.Point[] Corners { get { return CornerStorage ?? (CornerStorage = new Rewired.Libraries.SharpDX.Point[5]); } } internal Rewired.Libraries.SharpDX.Point[] CornerStorage;
    public Rewired.Libraries.SharpDX.Rectangle ClipBounds;
    public int Tag;
    /// <summary>
    /// The buffer is taken by ref so that Clear acts on the caller's variable; calling a method on
    /// a struct passed by value would touch only a local copy. The method reads and writes no field
    /// of this ShapeState, so it behaves the same on any instance.
    /// </summary>
    internal void ClearText(ref TextBuffer buffer)
    {
        buffer.Clear();
    }

    /// <summary>
    /// Sequential layout keeps the fields in memory in declaration order, which the char cells
    /// below depend on. CharSet.Unicode makes each char marshal as a two-byte UTF-16 unit. Under
    /// the default Ansi setting each char would marshal as one byte, which would halve the text
    /// area and move every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TextBuffer
    {
        /// <summary>
        /// Only this first cell is public, and the other 259 are private, so code outside the
        /// struct sees just this one field. With sequential layout all 260 cells sit back to back,
        /// making 520 bytes at two bytes each.
        /// </summary>
        public char CharacterCell001;

        /// <summary>
        /// Each private cell from here to CharacterCell260 is one more slot of the same contiguous
        /// run. None is read or written anywhere in this struct, so adding, removing or reordering
        /// cells changes the size of the text area and the offset of every later field.
        /// </summary>
        private char CharacterCell002;

        private char CharacterCell003;

        private char CharacterCell004;

        private char CharacterCell005;

        private char CharacterCell006;

        private char CharacterCell007;

        private char CharacterCell008;

        private char CharacterCell009;

        private char CharacterCell010;

        private char CharacterCell011;

        private char CharacterCell012;

        private char CharacterCell013;

        private char CharacterCell014;

        private char CharacterCell015;

        private char CharacterCell016;

        private char CharacterCell017;

        private char CharacterCell018;

        private char CharacterCell019;

        private char CharacterCell020;

        private char CharacterCell021;

        private char CharacterCell022;

        private char CharacterCell023;

        private char CharacterCell024;

        private char CharacterCell025;

        private char CharacterCell026;

        private char CharacterCell027;

        private char CharacterCell028;

        private char CharacterCell029;

        private char CharacterCell030;

        private char CharacterCell031;

        private char CharacterCell032;

        private char CharacterCell033;

        private char CharacterCell034;

        private char CharacterCell035;

        private char CharacterCell036;

        private char CharacterCell037;

        private char CharacterCell038;

        private char CharacterCell039;

        private char CharacterCell040;

        private char CharacterCell041;

        private char CharacterCell042;

        private char CharacterCell043;

        private char CharacterCell044;

        private char CharacterCell045;

        private char CharacterCell046;

        private char CharacterCell047;

        private char CharacterCell048;

        private char CharacterCell049;

        private char CharacterCell050;

        private char CharacterCell051;

        private char CharacterCell052;

        private char CharacterCell053;

        private char CharacterCell054;

        private char CharacterCell055;

        private char CharacterCell056;

        private char CharacterCell057;

        private char CharacterCell058;

        private char CharacterCell059;

        private char CharacterCell060;

        private char CharacterCell061;

        private char CharacterCell062;

        private char CharacterCell063;

        private char CharacterCell064;

        private char CharacterCell065;

        private char CharacterCell066;

        private char CharacterCell067;

        private char CharacterCell068;

        private char CharacterCell069;

        private char CharacterCell070;

        private char CharacterCell071;

        private char CharacterCell072;

        private char CharacterCell073;

        private char CharacterCell074;

        private char CharacterCell075;

        private char CharacterCell076;

        private char CharacterCell077;

        private char CharacterCell078;

        private char CharacterCell079;

        private char CharacterCell080;

        private char CharacterCell081;

        private char CharacterCell082;

        private char CharacterCell083;

        private char CharacterCell084;

        private char CharacterCell085;

        private char CharacterCell086;

        private char CharacterCell087;

        private char CharacterCell088;

        private char CharacterCell089;

        private char CharacterCell090;

        private char CharacterCell091;

        private char CharacterCell092;

        private char CharacterCell093;

        private char CharacterCell094;

        private char CharacterCell095;

        private char CharacterCell096;

        private char CharacterCell097;

        private char CharacterCell098;

        private char CharacterCell099;

        private char CharacterCell100;

        private char CharacterCell101;

        private char CharacterCell102;

        private char CharacterCell103;

        private char CharacterCell104;

        private char CharacterCell105;

        private char CharacterCell106;

        private char CharacterCell107;

        private char CharacterCell108;

        private char CharacterCell109;

        private char CharacterCell110;

        private char CharacterCell111;

        private char CharacterCell112;

        private char CharacterCell113;

        private char CharacterCell114;

        private char CharacterCell115;

        private char CharacterCell116;

        private char CharacterCell117;

        private char CharacterCell118;

        private char CharacterCell119;

        private char CharacterCell120;

        private char CharacterCell121;

        private char CharacterCell122;

        private char CharacterCell123;

        private char CharacterCell124;

        private char CharacterCell125;

        private char CharacterCell126;

        private char CharacterCell127;

        private char CharacterCell128;

        private char CharacterCell129;

        private char CharacterCell130;

        private char CharacterCell131;

        private char CharacterCell132;

        private char CharacterCell133;

        private char CharacterCell134;

        private char CharacterCell135;

        private char CharacterCell136;

        private char CharacterCell137;

        private char CharacterCell138;

        private char CharacterCell139;

        private char CharacterCell140;

        private char CharacterCell141;

        private char CharacterCell142;

        private char CharacterCell143;

        private char CharacterCell144;

        private char CharacterCell145;

        private char CharacterCell146;

        private char CharacterCell147;

        private char CharacterCell148;

        private char CharacterCell149;

        private char CharacterCell150;

        private char CharacterCell151;

        private char CharacterCell152;

        private char CharacterCell153;

        private char CharacterCell154;

        private char CharacterCell155;

        private char CharacterCell156;

        private char CharacterCell157;

        private char CharacterCell158;

        private char CharacterCell159;

        private char CharacterCell160;

        private char CharacterCell161;

        private char CharacterCell162;

        private char CharacterCell163;

        private char CharacterCell164;

        private char CharacterCell165;

        private char CharacterCell166;

        private char CharacterCell167;

        private char CharacterCell168;

        private char CharacterCell169;

        private char CharacterCell170;

        private char CharacterCell171;

        private char CharacterCell172;

        private char CharacterCell173;

        private char CharacterCell174;

        private char CharacterCell175;

        private char CharacterCell176;

        private char CharacterCell177;

        private char CharacterCell178;

        private char CharacterCell179;

        private char CharacterCell180;

        private char CharacterCell181;

        private char CharacterCell182;

        private char CharacterCell183;

        private char CharacterCell184;

        private char CharacterCell185;

        private char CharacterCell186;

        private char CharacterCell187;

        private char CharacterCell188;

        private char CharacterCell189;

        private char CharacterCell190;

        private char CharacterCell191;

        private char CharacterCell192;

        private char CharacterCell193;

        private char CharacterCell194;

        private char CharacterCell195;

        private char CharacterCell196;

        private char CharacterCell197;

        private char CharacterCell198;

        private char CharacterCell199;

        private char CharacterCell200;

        private char CharacterCell201;

        private char CharacterCell202;

        private char CharacterCell203;

        private char CharacterCell204;

        private char CharacterCell205;

        private char CharacterCell206;

        private char CharacterCell207;

        private char CharacterCell208;

        private char CharacterCell209;

        private char CharacterCell210;

        private char CharacterCell211;

        private char CharacterCell212;

        private char CharacterCell213;

        private char CharacterCell214;

        private char CharacterCell215;

        private char CharacterCell216;

        private char CharacterCell217;

        private char CharacterCell218;

        private char CharacterCell219;

        private char CharacterCell220;

        private char CharacterCell221;

        private char CharacterCell222;

        private char CharacterCell223;

        private char CharacterCell224;

        private char CharacterCell225;

        private char CharacterCell226;

        private char CharacterCell227;

        private char CharacterCell228;

        private char CharacterCell229;

        private char CharacterCell230;

        private char CharacterCell231;

        private char CharacterCell232;

        private char CharacterCell233;

        private char CharacterCell234;

        private char CharacterCell235;

        private char CharacterCell236;

        private char CharacterCell237;

        private char CharacterCell238;

        private char CharacterCell239;

        private char CharacterCell240;

        private char CharacterCell241;

        private char CharacterCell242;

        private char CharacterCell243;

        private char CharacterCell244;

        private char CharacterCell245;

        private char CharacterCell246;

        private char CharacterCell247;

        private char CharacterCell248;

        private char CharacterCell249;

        private char CharacterCell250;

        private char CharacterCell251;

        private char CharacterCell252;

        private char CharacterCell253;

        private char CharacterCell254;

        private char CharacterCell255;

        private char CharacterCell256;

        private char CharacterCell257;

        private char CharacterCell258;

        private char CharacterCell259;

        private char CharacterCell260;

        /// <summary>
        /// The text area ends at 520 bytes, a multiple of four, so under sequential layout this int
        /// follows the last cell with no padding. Left and the fields after it mirror ShapeState's
        /// members of the same names, in the same order.
        /// </summary>
        public int Left;
        public int Top;
        public Rewired.Libraries.SharpDX.Rectangle Bounds;
        public int Mode;
        public int Index;
        /// <summary>
        /// Origin is the only public corner, and Corner2 to Corner5 follow it privately. This is
        /// the same pattern as the char cells: five Points stored inline, matching the length of
        /// ShapeState's Corners array, with only the first one named outside the struct.
        /// </summary>
        public Rewired.Libraries.SharpDX.Point Origin;

        /// <summary>
        /// Like the char cells, Corner2 to Corner5 are private and not used inside the struct, so
        /// their declaration order sets where each one sits after Origin.
        /// </summary>
        private Rewired.Libraries.SharpDX.Point Corner2;

        private Rewired.Libraries.SharpDX.Point Corner3;

        private Rewired.Libraries.SharpDX.Point Corner4;

        private Rewired.Libraries.SharpDX.Point Corner5;

        /// <summary>
        /// ClipBounds and Tag come after the corners, as they do in ShapeState, so every field
        /// shared by the two structs appears in the same relative order.
        /// </summary>
        public Rewired.Libraries.SharpDX.Rectangle ClipBounds;
        public int Tag;

        /// <summary>
        /// ShapeState.ClearText reaches this method through a ref parameter, so any change it makes
        /// to the fields lands on the caller's buffer and not on a copy.
        /// </summary>
        internal void Clear()
        {
        }
    }
}
