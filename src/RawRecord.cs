/*
 * Defines two forms of one record. RawRecord keeps its text as a managed string. The nested
 * UnicodeRecord gives every field a fixed place in declaration order and stores the text inline as
 * 260 UTF-16 characters, so the whole record is one flat block of memory. The first thirteen
 * fields match in name, type and order across both structs, so each value has one counterpart in
 * the other. Neither struct has methods, so any copying, filling or marshaling between them is
 * done by the code that uses them.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;

/// <summary>
/// Holds the same values as UnicodeRecord, but Label is a reference to a string on the heap rather
/// than a fixed-size character area. The text therefore has no length limit of its own, Label can
/// be null, and copying the struct shares the same immutable string instance.
/// </summary>
internal struct RawRecord {
    /// <summary>
    /// Flags is internal here but public in UnicodeRecord. Its type and position are otherwise the
    /// same.
    /// </summary>
    internal int Flags;
    public int Width;
    public int Height;
    public int Stride;
    public IntPtr Handle;
    public Guid Identifier;
    public int Version;
    public int Kind;
    public int Index;
    public int Length;
    public IntPtr Address;
    public long Timestamp;
    public int Extent;
    /// <summary>
    /// Corresponds to the inline character area that starts at UnicodeRecord.Symbol. That area
    /// holds exactly 260 chars, so text longer than that has no room there, while this field has no
    /// such bound.
    /// </summary>
    public string Label;

    /// <summary>
    /// Sequential layout keeps the declared order when marshaled, with each field aligned to its
    /// own size under default packing. CharSet.Unicode makes each char field marshal as two bytes
    /// of UTF-16 instead of one ANSI byte, which doubles the size of the character area.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct UnicodeRecord {
        /// <summary>
        /// On a 64-bit process the four leading ints fill bytes 0 to 15. IntPtr there is 8 bytes,
        /// so Handle starts at 16 with no padding. In a 32-bit process IntPtr is 4 bytes, so every
        /// offset after Handle shifts.
        /// </summary>
        public int Flags;
        public int Width;
        public int Height;
        public int Stride;
        public IntPtr Handle;
        /// <summary>
        /// Guid takes 16 bytes with 4-byte alignment. On 64-bit it covers bytes 24 to 39, followed
        /// by the four ints at 40, 44, 48 and 52.
        /// </summary>
        public Guid Identifier;
        public int Version;
        public int Kind;
        public int Index;
        public int Length;
        public IntPtr Address;
        /// <summary>
        /// On 64-bit, Address covers 56 to 63, so this 8-byte value starts at 64, already on an
        /// 8-byte boundary, and needs no padding.
        /// </summary>
        public long Timestamp;
        /// <summary>
        /// Extent covers bytes 72 to 75 on 64-bit, so the character area that follows starts at
        /// byte 76.
        /// </summary>
        public int Extent;
        /// <summary>
        /// Symbol is the first of 260 consecutive char fields, 520 bytes in all, forming one inline
        /// UTF-16 buffer with no gaps between slots. On 64-bit it spans bytes 76 to 595, and the
        /// struct is padded to 600 so its size is a multiple of its 8-byte alignment.
        /// </summary>
        public char Symbol;
        /// <summary>
        /// The remaining 259 slots are private, so from outside only Symbol can be reached by name.
        /// They reserve the contiguous space after it. Adding or removing a slot changes the buffer
        /// length by one char and the unpadded size by two bytes, which also moves the end padding.
        /// </summary>
        private char symbol001;
        private char symbol002;
        private char symbol003;
        private char symbol004;
        private char symbol005;
        private char symbol006;
        private char symbol007;
        private char symbol008;
        private char symbol009;
        private char symbol010;
        private char symbol011;
        private char symbol012;
        private char symbol013;
        private char symbol014;
        private char symbol015;
        private char symbol016;
        private char symbol017;
        private char symbol018;
        private char symbol019;
        private char symbol020;
        private char symbol021;
        private char symbol022;
        private char symbol023;
        private char symbol024;
        private char symbol025;
        private char symbol026;
        private char symbol027;
        private char symbol028;
        private char symbol029;
        private char symbol030;
        private char symbol031;
        private char symbol032;
        private char symbol033;
        private char symbol034;
        private char symbol035;
        private char symbol036;
        private char symbol037;
        private char symbol038;
        private char symbol039;
        private char symbol040;
        private char symbol041;
        private char symbol042;
        private char symbol043;
        private char symbol044;
        private char symbol045;
        private char symbol046;
        private char symbol047;
        private char symbol048;
        private char symbol049;
        private char symbol050;
        private char symbol051;
        private char symbol052;
        private char symbol053;
        private char symbol054;
        private char symbol055;
        private char symbol056;
        private char symbol057;
        private char symbol058;
        private char symbol059;
        private char symbol060;
        private char symbol061;
        private char symbol062;
        private char symbol063;
        private char symbol064;
        private char symbol065;
        private char symbol066;
        private char symbol067;
        private char symbol068;
        private char symbol069;
        private char symbol070;
        private char symbol071;
        private char symbol072;
        private char symbol073;
        private char symbol074;
        private char symbol075;
        private char symbol076;
        private char symbol077;
        private char symbol078;
        private char symbol079;
        private char symbol080;
        private char symbol081;
        private char symbol082;
        private char symbol083;
        private char symbol084;
        private char symbol085;
        private char symbol086;
        private char symbol087;
        private char symbol088;
        private char symbol089;
        private char symbol090;
        private char symbol091;
        private char symbol092;
        private char symbol093;
        private char symbol094;
        private char symbol095;
        private char symbol096;
        private char symbol097;
        private char symbol098;
        private char symbol099;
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
        /// Last slot of the buffer, ending at byte 595 on 64-bit. Any field declared after it would
        /// start at 596 and change the struct's size and padding.
        /// </summary>
        private char symbol259;
    }
}
