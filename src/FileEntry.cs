/*
 * Defines two shapes of one record: a managed entry that holds its name as a string, and a nested
 * struct with a fixed, sequential layout that stores the name inline as a run of 260 UTF-16
 * characters. Keeping the characters inline makes the native record one contiguous block of memory
 * with a constant size. Neither struct converts itself into the other. Code that does so must copy
 * Category into Kind, copy Identifier across, and turn the character run into a string or back
 * again.
 */
using System;
using System.Runtime.InteropServices;

#region Raw Input Internal Structs

/// <summary>
/// Managed form of the entry. Its Name field is a string reference, so this struct is not blittable
/// and cannot stand in for the native record. NativeFileEntry supplies that layout instead.
/// </summary>
internal struct FileEntry
{
    /// <summary>
    /// Holds the value the native struct calls Category. Both fields use the same enum type, so
    /// copying between them needs no conversion, only the change of name.
    /// </summary>
    public FileEntryKind Kind;
    /// <summary>
    /// Same type and meaning as NativeFileEntry.Identifier, so it copies across unchanged.
    /// </summary>
    public System.Guid Identifier;
    /// <summary>
    /// Has no length limit here, and it is null in a default-constructed entry. The native buffer
    /// holds at most 260 characters, so a longer name cannot be carried into NativeFileEntry whole.
    /// </summary>
    public string Name;

    /// <summary>
    /// Sequential layout keeps the fields in declaration order, so the 260 char fields sit side by
    /// side as one buffer. CharSet.Unicode makes each char a 2-byte UTF-16 unit, which gives a
    /// 520-byte name area. With an ANSI setting, each char would marshal as one byte and the buffer
    /// would change size and encoding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NativeFileEntry {
        /// <summary>
        /// Declared first, so it sits at the start of the record, ahead of the GUID and the name
        /// buffer.
        /// </summary>
        public FileEntryKind Category;
        /// <summary>
        /// A 16-byte GUID placed between Category and the name buffer. Its position fixes the
        /// offset at which the name characters begin.
        /// </summary>
        public System.Guid Identifier;
        /// <summary>
        /// Only the first character of the name. The 259 private fields that follow extend it to
        /// 260 contiguous characters. To read the whole name, start at this field's address and
        /// read forward, because reading Name by value yields a single char. For example, the name
        /// "ab" puts 'a' here and 'b' in nameChar001. The struct has no length field, so the reader
        /// has to work out where the text ends.
        /// </summary>
        public char Name;
        /// <summary>
        /// These private fields exist only to reserve space after Name and are never read by name.
        /// Their numbering runs from 001 to 259, so Name plus these fields gives exactly 260
        /// characters. Deleting, adding or reordering any of them changes the buffer length and the
        /// size of the whole struct.
        /// </summary>
        private char nameChar001;
        private char nameChar002;
        private char nameChar003;
        private char nameChar004;
        private char nameChar005;
        private char nameChar006;
        private char nameChar007;
        private char nameChar008;
        private char nameChar009;
        private char nameChar010;
        private char nameChar011;
        private char nameChar012;
        private char nameChar013;
        private char nameChar014;
        private char nameChar015;
        private char nameChar016;
        private char nameChar017;
        private char nameChar018;
        private char nameChar019;
        private char nameChar020;
        private char nameChar021;
        private char nameChar022;
        private char nameChar023;
        private char nameChar024;
        private char nameChar025;
        private char nameChar026;
        private char nameChar027;
        private char nameChar028;
        private char nameChar029;
        private char nameChar030;
        private char nameChar031;
        private char nameChar032;
        private char nameChar033;
        private char nameChar034;
        private char nameChar035;
        private char nameChar036;
        private char nameChar037;
        private char nameChar038;
        private char nameChar039;
        private char nameChar040;
        private char nameChar041;
        private char nameChar042;
        private char nameChar043;
        private char nameChar044;
        private char nameChar045;
        private char nameChar046;
        private char nameChar047;
        private char nameChar048;
        private char nameChar049;
        private char nameChar050;
        private char nameChar051;
        private char nameChar052;
        private char nameChar053;
        private char nameChar054;
        private char nameChar055;
        private char nameChar056;
        private char nameChar057;
        private char nameChar058;
        private char nameChar059;
        private char nameChar060;
        private char nameChar061;
        private char nameChar062;
        private char nameChar063;
        private char nameChar064;
        private char nameChar065;
        private char nameChar066;
        private char nameChar067;
        private char nameChar068;
        private char nameChar069;
        private char nameChar070;
        private char nameChar071;
        private char nameChar072;
        private char nameChar073;
        private char nameChar074;
        private char nameChar075;
        private char nameChar076;
        private char nameChar077;
        private char nameChar078;
        private char nameChar079;
        private char nameChar080;
        private char nameChar081;
        private char nameChar082;
        private char nameChar083;
        private char nameChar084;
        private char nameChar085;
        private char nameChar086;
        private char nameChar087;
        private char nameChar088;
        private char nameChar089;
        private char nameChar090;
        private char nameChar091;
        private char nameChar092;
        private char nameChar093;
        private char nameChar094;
        private char nameChar095;
        private char nameChar096;
        private char nameChar097;
        private char nameChar098;
        private char nameChar099;
        private char nameChar100;
        private char nameChar101;
        private char nameChar102;
        private char nameChar103;
        private char nameChar104;
        private char nameChar105;
        private char nameChar106;
        private char nameChar107;
        private char nameChar108;
        private char nameChar109;
        private char nameChar110;
        private char nameChar111;
        private char nameChar112;
        private char nameChar113;
        private char nameChar114;
        private char nameChar115;
        private char nameChar116;
        private char nameChar117;
        private char nameChar118;
        private char nameChar119;
        private char nameChar120;
        private char nameChar121;
        private char nameChar122;
        private char nameChar123;
        private char nameChar124;
        private char nameChar125;
        private char nameChar126;
        private char nameChar127;
        private char nameChar128;
        private char nameChar129;
        private char nameChar130;
        private char nameChar131;
        private char nameChar132;
        private char nameChar133;
        private char nameChar134;
        private char nameChar135;
        private char nameChar136;
        private char nameChar137;
        private char nameChar138;
        private char nameChar139;
        private char nameChar140;
        private char nameChar141;
        private char nameChar142;
        private char nameChar143;
        private char nameChar144;
        private char nameChar145;
        private char nameChar146;
        private char nameChar147;
        private char nameChar148;
        private char nameChar149;
        private char nameChar150;
        private char nameChar151;
        private char nameChar152;
        private char nameChar153;
        private char nameChar154;
        private char nameChar155;
        private char nameChar156;
        private char nameChar157;
        private char nameChar158;
        private char nameChar159;
        private char nameChar160;
        private char nameChar161;
        private char nameChar162;
        private char nameChar163;
        private char nameChar164;
        private char nameChar165;
        private char nameChar166;
        private char nameChar167;
        private char nameChar168;
        private char nameChar169;
        private char nameChar170;
        private char nameChar171;
        private char nameChar172;
        private char nameChar173;
        private char nameChar174;
        private char nameChar175;
        private char nameChar176;
        private char nameChar177;
        private char nameChar178;
        private char nameChar179;
        private char nameChar180;
        private char nameChar181;
        private char nameChar182;
        private char nameChar183;
        private char nameChar184;
        private char nameChar185;
        private char nameChar186;
        private char nameChar187;
        private char nameChar188;
        private char nameChar189;
        private char nameChar190;
        private char nameChar191;
        private char nameChar192;
        private char nameChar193;
        private char nameChar194;
        private char nameChar195;
        private char nameChar196;
        private char nameChar197;
        private char nameChar198;
        private char nameChar199;
        private char nameChar200;
        private char nameChar201;
        private char nameChar202;
        private char nameChar203;
        private char nameChar204;
        private char nameChar205;
        private char nameChar206;
        private char nameChar207;
        private char nameChar208;
        private char nameChar209;
        private char nameChar210;
        private char nameChar211;
        private char nameChar212;
        private char nameChar213;
        private char nameChar214;
        private char nameChar215;
        private char nameChar216;
        private char nameChar217;
        private char nameChar218;
        private char nameChar219;
        private char nameChar220;
        private char nameChar221;
        private char nameChar222;
        private char nameChar223;
        private char nameChar224;
        private char nameChar225;
        private char nameChar226;
        private char nameChar227;
        private char nameChar228;
        private char nameChar229;
        private char nameChar230;
        private char nameChar231;
        private char nameChar232;
        private char nameChar233;
        private char nameChar234;
        private char nameChar235;
        private char nameChar236;
        private char nameChar237;
        private char nameChar238;
        private char nameChar239;
        private char nameChar240;
        private char nameChar241;
        private char nameChar242;
        private char nameChar243;
        private char nameChar244;
        private char nameChar245;
        private char nameChar246;
        private char nameChar247;
        private char nameChar248;
        private char nameChar249;
        private char nameChar250;
        private char nameChar251;
        private char nameChar252;
        private char nameChar253;
        private char nameChar254;
        private char nameChar255;
        private char nameChar256;
        private char nameChar257;
        private char nameChar258;
        /// <summary>
        /// The last reserved character, and the 260th counting Name. The struct ends here, so its
        /// size is Category, then the 16-byte GUID, then 520 bytes of characters, plus any
        /// alignment padding.
        /// </summary>
        private char nameChar259;
    }
}

#endregion
