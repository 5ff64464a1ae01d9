/*
 * Two views of the same record. RawRecord carries the values as ordinary managed fields, with the
 * text held as a string in Description. The nested RawRecordLayout repeats the same numeric and
 * handle fields in the same order, but stores the text inline as 260 consecutive UTF-16 char
 * fields instead of a reference. Its sequential layout makes it suitable for passing to or from
 * native memory by value. Moving data between the two views means copying the shared fields one by
 * one and converting between Description and the char run.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Managed view of the record; it is not blittable because Description is a string reference, so it
/// cannot be copied to or from native memory as one block the way RawRecordLayout can.
/// </summary>
internal struct RawRecord
{
    /// <summary>
    /// Only Index is internal here; every other field is public, while the layout struct exposes
    /// Index publicly.
    /// </summary>
    internal int Index;

    public int Width;

    public int Height;

    public int Depth;

    /// <summary>
    /// IntPtr is 4 bytes in a 32-bit process and 8 in a 64-bit one, so every offset after this
    /// field depends on the process bitness.
    /// </summary>
    public IntPtr Handle;

    /// <summary>
    /// A Guid occupies 16 bytes and is copied by value with the record.
    /// </summary>
    public Guid ClassId;

    /// <summary>
    /// Left, Top, Right and Bottom are stored as four independent ints, and nothing here relates
    /// them to Width or Height.
    /// </summary>
    public int Left;

    public int Top;

    public int Right;

    public int Bottom;

    public IntPtr Context;

    /// <summary>
    /// Stored as a raw 64-bit count; this struct gives it no unit or epoch.
    /// </summary>
    public long Timestamp;

    public int Mode;

    /// <summary>
    /// The managed counterpart of the layout's 260-char inline buffer, and nothing here limits its
    /// length. Text longer than 260 chars cannot fit in the layout struct.
    /// </summary>
    public string Description;

    /// <summary>
    /// Sequential layout keeps the fields in declaration order with natural alignment, and
    /// CharSet.Unicode makes each char field two bytes. In a 64-bit process, Index sits at 0,
    /// Handle at 16, ClassId at 24, Context at 56, Timestamp at 64 and Mode at 72. The char run
    /// then starts at 76 and ends at 596, and the total is padded to 600 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct RawRecordLayout
    {
        /// <summary>
        /// Field order and types must stay exactly parallel to RawRecord and to whatever memory
        /// this layout maps. Inserting, removing or reordering a field shifts every offset after
        /// it.
        /// </summary>
        public int Index;

        public int Width;

        public int Height;

        public int Depth;

        /// <summary>
        /// Because this is pointer-sized, the layout's size and offsets differ between 32-bit and
        /// 64-bit processes.
        /// </summary>
        public IntPtr Handle;

        public Guid ClassId;

        public int Left;

        public int Top;

        public int Right;

        public int Bottom;

        /// <summary>
        /// Like Handle, this is pointer-sized and has no meaning outside the process or memory that
        /// produced it.
        /// </summary>
        public IntPtr Context;

        /// <summary>
        /// A long is aligned to 8 bytes in this layout, so padding may be inserted before it
        /// depending on the width of the preceding IntPtr fields.
        /// </summary>
        public long Timestamp;

        /// <summary>
        /// Mode is the last fixed field; the char run begins directly after it with only 2-byte
        /// alignment.
        /// </summary>
        public int Mode;

        /// <summary>
        /// First of 260 contiguous chars, CharBuffer000 through CharBuffer259, that together form
        /// an inline text buffer of 520 bytes. It is the only public member of the run, so the
        /// remaining slots can be reached only as offsets from its address.
        /// </summary>
        public char CharBuffer000;

        /// <summary>
        /// The other 259 slots are private and never referenced by name; they exist to reserve
        /// inline space so the struct's size and layout cover the full buffer.
        /// </summary>
        private char CharBuffer001;

        private char CharBuffer002;

        private char CharBuffer003;

        private char CharBuffer004;

        private char CharBuffer005;

        private char CharBuffer006;

        private char CharBuffer007;

        private char CharBuffer008;

        private char CharBuffer009;

        private char CharBuffer010;

        private char CharBuffer011;

        private char CharBuffer012;

        private char CharBuffer013;

        private char CharBuffer014;

        private char CharBuffer015;

        private char CharBuffer016;

        private char CharBuffer017;

        private char CharBuffer018;

        private char CharBuffer019;

        private char CharBuffer020;

        private char CharBuffer021;

        private char CharBuffer022;

        private char CharBuffer023;

        private char CharBuffer024;

        private char CharBuffer025;

        private char CharBuffer026;

        private char CharBuffer027;

        private char CharBuffer028;

        private char CharBuffer029;

        private char CharBuffer030;

        private char CharBuffer031;

        private char CharBuffer032;

        private char CharBuffer033;

        private char CharBuffer034;

        private char CharBuffer035;

        private char CharBuffer036;

        private char CharBuffer037;

        private char CharBuffer038;

        private char CharBuffer039;

        private char CharBuffer040;

        private char CharBuffer041;

        private char CharBuffer042;

        private char CharBuffer043;

        private char CharBuffer044;

        private char CharBuffer045;

        private char CharBuffer046;

        private char CharBuffer047;

        private char CharBuffer048;

        private char CharBuffer049;

        private char CharBuffer050;

        private char CharBuffer051;

        private char CharBuffer052;

        private char CharBuffer053;

        private char CharBuffer054;

        private char CharBuffer055;

        private char CharBuffer056;

        private char CharBuffer057;

        private char CharBuffer058;

        private char CharBuffer059;

        private char CharBuffer060;

        private char CharBuffer061;

        private char CharBuffer062;

        private char CharBuffer063;

        private char CharBuffer064;

        private char CharBuffer065;

        private char CharBuffer066;

        private char CharBuffer067;

        private char CharBuffer068;

        private char CharBuffer069;

        private char CharBuffer070;

        private char CharBuffer071;

        private char CharBuffer072;

        private char CharBuffer073;

        private char CharBuffer074;

        private char CharBuffer075;

        private char CharBuffer076;

        private char CharBuffer077;

        private char CharBuffer078;

        private char CharBuffer079;

        private char CharBuffer080;

        private char CharBuffer081;

        private char CharBuffer082;

        private char CharBuffer083;

        private char CharBuffer084;

        private char CharBuffer085;

        private char CharBuffer086;

        private char CharBuffer087;

        private char CharBuffer088;

        private char CharBuffer089;

        private char CharBuffer090;

        private char CharBuffer091;

        private char CharBuffer092;

        private char CharBuffer093;

        private char CharBuffer094;

        private char CharBuffer095;

        private char CharBuffer096;

        private char CharBuffer097;

        private char CharBuffer098;

        private char CharBuffer099;

        private char CharBuffer100;

        private char CharBuffer101;

        private char CharBuffer102;

        private char CharBuffer103;

        private char CharBuffer104;

        private char CharBuffer105;

        private char CharBuffer106;

        private char CharBuffer107;

        private char CharBuffer108;

        private char CharBuffer109;

        private char CharBuffer110;

        private char CharBuffer111;

        private char CharBuffer112;

        private char CharBuffer113;

        private char CharBuffer114;

        private char CharBuffer115;

        private char CharBuffer116;

        private char CharBuffer117;

        private char CharBuffer118;

        private char CharBuffer119;

        private char CharBuffer120;

        private char CharBuffer121;

        private char CharBuffer122;

        private char CharBuffer123;

        private char CharBuffer124;

        private char CharBuffer125;

        private char CharBuffer126;

        private char CharBuffer127;

        private char CharBuffer128;

        private char CharBuffer129;

        private char CharBuffer130;

        private char CharBuffer131;

        private char CharBuffer132;

        private char CharBuffer133;

        private char CharBuffer134;

        private char CharBuffer135;

        private char CharBuffer136;

        private char CharBuffer137;

        private char CharBuffer138;

        private char CharBuffer139;

        private char CharBuffer140;

        private char CharBuffer141;

        private char CharBuffer142;

        private char CharBuffer143;

        private char CharBuffer144;

        private char CharBuffer145;

        private char CharBuffer146;

        private char CharBuffer147;

        private char CharBuffer148;

        private char CharBuffer149;

        private char CharBuffer150;

        private char CharBuffer151;

        private char CharBuffer152;

        private char CharBuffer153;

        private char CharBuffer154;

        private char CharBuffer155;

        private char CharBuffer156;

        private char CharBuffer157;

        private char CharBuffer158;

        private char CharBuffer159;

        private char CharBuffer160;

        private char CharBuffer161;

        private char CharBuffer162;

        private char CharBuffer163;

        private char CharBuffer164;

        private char CharBuffer165;

        private char CharBuffer166;

        private char CharBuffer167;

        private char CharBuffer168;

        private char CharBuffer169;

        private char CharBuffer170;

        private char CharBuffer171;

        private char CharBuffer172;

        private char CharBuffer173;

        private char CharBuffer174;

        private char CharBuffer175;

        private char CharBuffer176;

        private char CharBuffer177;

        private char CharBuffer178;

        private char CharBuffer179;

        private char CharBuffer180;

        private char CharBuffer181;

        private char CharBuffer182;

        private char CharBuffer183;

        private char CharBuffer184;

        private char CharBuffer185;

        private char CharBuffer186;

        private char CharBuffer187;

        private char CharBuffer188;

        private char CharBuffer189;

        private char CharBuffer190;

        private char CharBuffer191;

        private char CharBuffer192;

        private char CharBuffer193;

        private char CharBuffer194;

        private char CharBuffer195;

        private char CharBuffer196;

        private char CharBuffer197;

        private char CharBuffer198;

        private char CharBuffer199;

        private char CharBuffer200;

        private char CharBuffer201;

        private char CharBuffer202;

        private char CharBuffer203;

        private char CharBuffer204;

        private char CharBuffer205;

        private char CharBuffer206;

        private char CharBuffer207;

        private char CharBuffer208;

        private char CharBuffer209;

        private char CharBuffer210;

        private char CharBuffer211;

        private char CharBuffer212;

        private char CharBuffer213;

        private char CharBuffer214;

        private char CharBuffer215;

        private char CharBuffer216;

        private char CharBuffer217;

        private char CharBuffer218;

        private char CharBuffer219;

        private char CharBuffer220;

        private char CharBuffer221;

        private char CharBuffer222;

        private char CharBuffer223;

        private char CharBuffer224;

        private char CharBuffer225;

        private char CharBuffer226;

        private char CharBuffer227;

        private char CharBuffer228;

        private char CharBuffer229;

        private char CharBuffer230;

        private char CharBuffer231;

        private char CharBuffer232;

        private char CharBuffer233;

        private char CharBuffer234;

        private char CharBuffer235;

        private char CharBuffer236;

        private char CharBuffer237;

        private char CharBuffer238;

        private char CharBuffer239;

        private char CharBuffer240;

        private char CharBuffer241;

        private char CharBuffer242;

        private char CharBuffer243;

        private char CharBuffer244;

        private char CharBuffer245;

        private char CharBuffer246;

        private char CharBuffer247;

        private char CharBuffer248;

        private char CharBuffer249;

        private char CharBuffer250;

        private char CharBuffer251;

        private char CharBuffer252;

        private char CharBuffer253;

        private char CharBuffer254;

        private char CharBuffer255;

        private char CharBuffer256;

        private char CharBuffer257;

        private char CharBuffer258;

        /// <summary>
        /// Last slot of the run, index 259. The struct ends here apart from trailing alignment
        /// padding, so adding a slot grows the layout by two bytes plus any padding.
        /// </summary>
        private char CharBuffer259;
    }
}
