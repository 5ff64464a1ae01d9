/*
 * Defines a record as a struct with managed fields, plus a nested fixed-layout twin, NameBuffer,
 * whose fields mirror the record's members inline. The record keeps its name as a string and its
 * entries in a lazily created five-slot Segment array. NameBuffer instead stores 260 name
 * characters and five Segment fields directly in the struct, so the whole record forms one
 * contiguous value. Visit takes a NameBuffer by reference and calls its Reset, so the large buffer
 * is worked on in place rather than copied.
 */
using System;

using System.Runtime.InteropServices;

using UnityEngine;

/// <summary>
/// Because TextRecord is a struct, assigning it copies the entryBuffer reference, not the array.
/// Copies made after Entries has been read therefore share one Segment array, and a write through
/// either copy's Entries is seen by both.
/// </summary>
internal struct TextRecord {

    /// <summary>
    /// Sequential layout keeps these fields in declaration order when marshalled. The Unicode char
    /// set marshals each char as two bytes, so the 260 name characters occupy 520 bytes before
    /// Capacity begins.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NameBuffer {
        /// <summary>
        /// Only the first character is public; the other 259, NameChar001 through NameChar259, are
        /// private. Code outside NameBuffer can therefore name only NameChar000 directly, and the
        /// full run of characters depends on the declared order of these fields.
        /// </summary>
        public char NameChar000;
        char NameChar001;
        char NameChar002;
        char NameChar003;
        char NameChar004;
        char NameChar005;
        char NameChar006;
        char NameChar007;
        char NameChar008;
        char NameChar009;
        char NameChar010;
        char NameChar011;
        char NameChar012;
        char NameChar013;
        char NameChar014;
        char NameChar015;
        char NameChar016;
        char NameChar017;
        char NameChar018;
        char NameChar019;
        char NameChar020;
        char NameChar021;
        char NameChar022;
        char NameChar023;
        char NameChar024;
        char NameChar025;
        char NameChar026;
        char NameChar027;
        char NameChar028;
        char NameChar029;
        char NameChar030;
        char NameChar031;
        char NameChar032;
        char NameChar033;
        char NameChar034;
        char NameChar035;
        char NameChar036;
        char NameChar037;
        char NameChar038;
        char NameChar039;
        char NameChar040;
        char NameChar041;
        char NameChar042;
        char NameChar043;
        char NameChar044;
        char NameChar045;
        char NameChar046;
        char NameChar047;
        char NameChar048;
        char NameChar049;
        char NameChar050;
        char NameChar051;
        char NameChar052;
        char NameChar053;
        char NameChar054;
        char NameChar055;
        char NameChar056;
        char NameChar057;
        char NameChar058;
        char NameChar059;
        char NameChar060;
        char NameChar061;
        char NameChar062;
        char NameChar063;
        char NameChar064;
        char NameChar065;
        char NameChar066;
        char NameChar067;
        char NameChar068;
        char NameChar069;
        char NameChar070;
        char NameChar071;
        char NameChar072;
        char NameChar073;
        char NameChar074;
        char NameChar075;
        char NameChar076;
        char NameChar077;
        char NameChar078;
        char NameChar079;
        char NameChar080;
        char NameChar081;
        char NameChar082;
        char NameChar083;
        char NameChar084;
        char NameChar085;
        char NameChar086;
        char NameChar087;
        char NameChar088;
        char NameChar089;
        char NameChar090;
        char NameChar091;
        char NameChar092;
        char NameChar093;
        char NameChar094;
        char NameChar095;
        char NameChar096;
        char NameChar097;
        char NameChar098;
        char NameChar099;
        char NameChar100;
        char NameChar101;
        char NameChar102;
        char NameChar103;
        char NameChar104;
        char NameChar105;
        char NameChar106;
        char NameChar107;
        char NameChar108;
        char NameChar109;
        char NameChar110;
        char NameChar111;
        char NameChar112;
        char NameChar113;
        char NameChar114;
        char NameChar115;
        char NameChar116;
        char NameChar117;
        char NameChar118;
        char NameChar119;
        char NameChar120;
        char NameChar121;
        char NameChar122;
        char NameChar123;
        char NameChar124;
        char NameChar125;
        char NameChar126;
        char NameChar127;
        char NameChar128;
        char NameChar129;
        char NameChar130;
        char NameChar131;
        char NameChar132;
        char NameChar133;
        char NameChar134;
        char NameChar135;
        char NameChar136;
        char NameChar137;
        char NameChar138;
        char NameChar139;
        char NameChar140;
        char NameChar141;
        char NameChar142;
        char NameChar143;
        char NameChar144;
        char NameChar145;
        char NameChar146;
        char NameChar147;
        char NameChar148;
        char NameChar149;
        char NameChar150;
        char NameChar151;
        char NameChar152;
        char NameChar153;
        char NameChar154;
        char NameChar155;
        char NameChar156;
        char NameChar157;
        char NameChar158;
        char NameChar159;
        char NameChar160;
        char NameChar161;
        char NameChar162;
        char NameChar163;
        char NameChar164;
        char NameChar165;
        char NameChar166;
        char NameChar167;
        char NameChar168;
        char NameChar169;
        char NameChar170;
        char NameChar171;
        char NameChar172;
        char NameChar173;
        char NameChar174;
        char NameChar175;
        char NameChar176;
        char NameChar177;
        char NameChar178;
        char NameChar179;
        char NameChar180;
        char NameChar181;
        char NameChar182;
        char NameChar183;
        char NameChar184;
        char NameChar185;
        char NameChar186;
        char NameChar187;
        char NameChar188;
        char NameChar189;
        char NameChar190;
        char NameChar191;
        char NameChar192;
        char NameChar193;
        char NameChar194;
        char NameChar195;
        char NameChar196;
        char NameChar197;
        char NameChar198;
        char NameChar199;
        char NameChar200;
        char NameChar201;
        char NameChar202;
        char NameChar203;
        char NameChar204;
        char NameChar205;
        char NameChar206;
        char NameChar207;
        char NameChar208;
        char NameChar209;
        char NameChar210;
        char NameChar211;
        char NameChar212;
        char NameChar213;
        char NameChar214;
        char NameChar215;
        char NameChar216;
        char NameChar217;
        char NameChar218;
        char NameChar219;
        char NameChar220;
        char NameChar221;
        char NameChar222;
        char NameChar223;
        char NameChar224;
        char NameChar225;
        char NameChar226;
        char NameChar227;
        char NameChar228;
        char NameChar229;
        char NameChar230;
        char NameChar231;
        char NameChar232;
        char NameChar233;
        char NameChar234;
        char NameChar235;
        char NameChar236;
        char NameChar237;
        char NameChar238;
        char NameChar239;
        char NameChar240;
        char NameChar241;
        char NameChar242;
        char NameChar243;
        char NameChar244;
        char NameChar245;
        char NameChar246;
        char NameChar247;
        char NameChar248;
        char NameChar249;
        char NameChar250;
        char NameChar251;
        char NameChar252;
        char NameChar253;
        char NameChar254;
        char NameChar255;
        char NameChar256;
        char NameChar257;
        char NameChar258;
        char NameChar259;
        /// <summary>
        /// From Capacity onward, the fields follow the same order as TextRecord's own members after
        /// Name. The name is held inline above instead of as a string reference.
        /// </summary>
        public int Capacity;
        public int Count;
        public RecordHeader Owner;
        public int StartOffset;
        public int EndOffset;
        /// <summary>
        /// Segments plus Segment1 to Segment4 give five inline slots, the same count the Entries
        /// property allocates. Only Segments is public; the other four follow it in declaration
        /// order.
        /// </summary>
        public Segment Segments;
        Segment Segment1;
        Segment Segment2;
        Segment Segment3;
        Segment Segment4;
        public RecordHeader Next;
        public int Flags;

        /// <summary>
        /// Visit calls this through its ref parameter, so it runs against the caller's own buffer
        /// rather than a copy.
        /// </summary>
        internal void Reset() {

        }
    }

    /// <summary>
    /// Holds the record's text as a string reference, whereas NameBuffer keeps its characters
    /// inline in the struct itself.
    /// </summary>
    public string Name;
    public int Capacity;
    public int Count;
    public RecordHeader Owner;
    public int StartOffset;
    public int EndOffset;
    /// <summary>
    /// Stays null until Entries is first read. Being internal, it can also be assigned directly by
    /// code in the same assembly, and Entries then returns that array whatever its length.
    /// </summary>
    internal Segment[] entryBuffer;

    /// <summary>
    /// On first access, the null-coalescing assignment creates a five-element array, stores it in
    /// entryBuffer and returns it; later reads return that same array. For example, if a TextRecord
    /// is copied before Entries is ever read, each copy still has a null entryBuffer and creates
    /// its own separate array on first access.
    /// </summary>
    public Segment[] Entries {
        get {
            return entryBuffer ?? (entryBuffer = new Segment[5]);
        }
    }

    public RecordHeader Next;
    public int Flags;

    /// <summary>
    /// Taking the buffer by ref avoids copying its 520 bytes of characters plus the fields after
    /// them. It also makes Reset act on the caller's instance, not a temporary copy.
    /// </summary>
    internal void Visit(ref NameBuffer buffer) {
        buffer.Reset();
    }

}
