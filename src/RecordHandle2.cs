/// <summary>
/// Holds one record's version, identifier, length, kind, state, label, offset, count and a set of
/// short and int measurements, once as an ordinary managed class and once as a nested struct with a
/// fixed native layout. Both types declare the same fields in the same order, except for the label.
/// The class keeps the label as a string. The struct stores it inline as 260 UTF-16 chars, so the
/// struct has a constant size and no references, and can be marshaled or copied as one block of
/// memory.
/// </summary>
internal class RecordHandle2 {

    // Fields
    internal int Version;
    /// <summary>
    /// A Guid is 16 bytes. In the struct's counterpart it sits right after the 4-byte Version.
    /// </summary>
    public System.Guid Identifier;
    /// <summary>
    /// The counterpart of this field lands at struct byte 20, which is 4 for Version plus 16 for
    /// Identifier.
    /// </summary>
    public int Length;
    /// <summary>
    /// The enum's underlying integer size is not fixed here. Together with Status, it decides the
    /// byte at which the struct's inline label begins.
    /// </summary>
    public RecordKind Kind;
    public RecordState Status;
    /// <summary>
    /// The string can be null or any length, but the struct's inline buffer has room for only 260
    /// chars. A longer label has no slot there beyond that count.
    /// </summary>
    public string Label;
    /// <summary>
    /// From this field down, the order matches the struct's fields after its label block. Keep both
    /// lists in step when adding or reordering fields.
    /// </summary>
    public int Offset;
    public int Count;
    /// <summary>
    /// The four shorts take 8 bytes together. This keeps the int Depth that follows on a four-byte
    /// boundary in the struct, with no padding before it.
    /// </summary>
    public short Width;
    public short Height;
    public short Left;
    public short Top;
    public int Depth;
    /// <summary>
    /// Right and Bottom come after Depth rather than beside the other shorts. The struct repeats
    /// this order, so moving them here alone would break the field-by-field match.
    /// </summary>
    public short Right;
    public short Bottom;

    /// <summary>
    /// Sequential layout keeps the fields in declared order in the marshaled form. CharSet.Unicode
    /// makes every char field marshal as a 2-byte UTF-16 unit instead of a 1-byte ANSI one, which
    /// is what makes the label block 520 bytes.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal struct NativeRecord {

        // Fields
        public int Version;
        /// <summary>
        /// Version takes bytes 0 to 3, and the Guid has four-byte alignment, so Identifier occupies
        /// bytes 4 to 19 without padding.
        /// </summary>
        public System.Guid Identifier;
        /// <summary>
        /// Length starts at byte 20. Kind and Status follow it directly.
        /// </summary>
        public int Length;
        public RecordKind Kind;
        public RecordState Status;
        /// <summary>
        /// Label is the first of 260 consecutive char fields that together form the inline text
        /// buffer. Only this first char is public. The private fields after it exist only to
        /// reserve the remaining storage.
        /// </summary>
        public char Label;
        /// <summary>
        /// labelChar1 through labelChar259 add 259 chars after Label, for 260 in all. At 2 bytes
        /// each, that is 520 bytes. Adding or removing one of these fields shifts every later field
        /// by 2 bytes.
        /// </summary>
        private char labelChar1;
        private char labelChar2;
        private char labelChar3;
        private char labelChar4;
        private char labelChar5;
        private char labelChar6;
        private char labelChar7;
        private char labelChar8;
        private char labelChar9;
        private char labelChar10;
        private char labelChar11;
        private char labelChar12;
        private char labelChar13;
        private char labelChar14;
        private char labelChar15;
        private char labelChar16;
        private char labelChar17;
        private char labelChar18;
        private char labelChar19;
        private char labelChar20;
        private char labelChar21;
        private char labelChar22;
        private char labelChar23;
        private char labelChar24;
        private char labelChar25;
        private char labelChar26;
        private char labelChar27;
        private char labelChar28;
        private char labelChar29;
        private char labelChar30;
        private char labelChar31;
        private char labelChar32;
        private char labelChar33;
        private char labelChar34;
        private char labelChar35;
        private char labelChar36;
        private char labelChar37;
        private char labelChar38;
        private char labelChar39;
        private char labelChar40;
        private char labelChar41;
        private char labelChar42;
        private char labelChar43;
        private char labelChar44;
        private char labelChar45;
        private char labelChar46;
        private char labelChar47;
        private char labelChar48;
        private char labelChar49;
        private char labelChar50;
        private char labelChar51;
        private char labelChar52;
        private char labelChar53;
        private char labelChar54;
        private char labelChar55;
        private char labelChar56;
        private char labelChar57;
        private char labelChar58;
        private char labelChar59;
        private char labelChar60;
        private char labelChar61;
        private char labelChar62;
        private char labelChar63;
        private char labelChar64;
        private char labelChar65;
        private char labelChar66;
        private char labelChar67;
        private char labelChar68;
        private char labelChar69;
        private char labelChar70;
        private char labelChar71;
        private char labelChar72;
        private char labelChar73;
        private char labelChar74;
        private char labelChar75;
        private char labelChar76;
        private char labelChar77;
        private char labelChar78;
        private char labelChar79;
        private char labelChar80;
        private char labelChar81;
        private char labelChar82;
        private char labelChar83;
        private char labelChar84;
        private char labelChar85;
        private char labelChar86;
        private char labelChar87;
        private char labelChar88;
        private char labelChar89;
        private char labelChar90;
        private char labelChar91;
        private char labelChar92;
        private char labelChar93;
        private char labelChar94;
        private char labelChar95;
        private char labelChar96;
        private char labelChar97;
        private char labelChar98;
        private char labelChar99;
        private char labelChar100;
        private char labelChar101;
        private char labelChar102;
        private char labelChar103;
        private char labelChar104;
        private char labelChar105;
        private char labelChar106;
        private char labelChar107;
        private char labelChar108;
        private char labelChar109;
        private char labelChar110;
        private char labelChar111;
        private char labelChar112;
        private char labelChar113;
        private char labelChar114;
        private char labelChar115;
        private char labelChar116;
        private char labelChar117;
        private char labelChar118;
        private char labelChar119;
        private char labelChar120;
        private char labelChar121;
        private char labelChar122;
        private char labelChar123;
        private char labelChar124;
        private char labelChar125;
        private char labelChar126;
        private char labelChar127;
        private char labelChar128;
        private char labelChar129;
        private char labelChar130;
        private char labelChar131;
        private char labelChar132;
        private char labelChar133;
        private char labelChar134;
        private char labelChar135;
        private char labelChar136;
        private char labelChar137;
        private char labelChar138;
        private char labelChar139;
        private char labelChar140;
        private char labelChar141;
        private char labelChar142;
        private char labelChar143;
        private char labelChar144;
        private char labelChar145;
        private char labelChar146;
        private char labelChar147;
        private char labelChar148;
        private char labelChar149;
        private char labelChar150;
        private char labelChar151;
        private char labelChar152;
        private char labelChar153;
        private char labelChar154;
        private char labelChar155;
        private char labelChar156;
        private char labelChar157;
        private char labelChar158;
        private char labelChar159;
        private char labelChar160;
        private char labelChar161;
        private char labelChar162;
        private char labelChar163;
        private char labelChar164;
        private char labelChar165;
        private char labelChar166;
        private char labelChar167;
        private char labelChar168;
        private char labelChar169;
        private char labelChar170;
        private char labelChar171;
        private char labelChar172;
        private char labelChar173;
        private char labelChar174;
        private char labelChar175;
        private char labelChar176;
        private char labelChar177;
        private char labelChar178;
        private char labelChar179;
        private char labelChar180;
        private char labelChar181;
        private char labelChar182;
        private char labelChar183;
        private char labelChar184;
        private char labelChar185;
        private char labelChar186;
        private char labelChar187;
        private char labelChar188;
        private char labelChar189;
        private char labelChar190;
        private char labelChar191;
        private char labelChar192;
        private char labelChar193;
        private char labelChar194;
        private char labelChar195;
        private char labelChar196;
        private char labelChar197;
        private char labelChar198;
        private char labelChar199;
        private char labelChar200;
        private char labelChar201;
        private char labelChar202;
        private char labelChar203;
        private char labelChar204;
        private char labelChar205;
        private char labelChar206;
        private char labelChar207;
        private char labelChar208;
        private char labelChar209;
        private char labelChar210;
        private char labelChar211;
        private char labelChar212;
        private char labelChar213;
        private char labelChar214;
        private char labelChar215;
        private char labelChar216;
        private char labelChar217;
        private char labelChar218;
        private char labelChar219;
        private char labelChar220;
        private char labelChar221;
        private char labelChar222;
        private char labelChar223;
        private char labelChar224;
        private char labelChar225;
        private char labelChar226;
        private char labelChar227;
        private char labelChar228;
        private char labelChar229;
        private char labelChar230;
        private char labelChar231;
        private char labelChar232;
        private char labelChar233;
        private char labelChar234;
        private char labelChar235;
        private char labelChar236;
        private char labelChar237;
        private char labelChar238;
        private char labelChar239;
        private char labelChar240;
        private char labelChar241;
        private char labelChar242;
        private char labelChar243;
        private char labelChar244;
        private char labelChar245;
        private char labelChar246;
        private char labelChar247;
        private char labelChar248;
        private char labelChar249;
        private char labelChar250;
        private char labelChar251;
        private char labelChar252;
        private char labelChar253;
        private char labelChar254;
        private char labelChar255;
        private char labelChar256;
        private char labelChar257;
        private char labelChar258;
        /// <summary>
        /// This is the last slot of the buffer. Index 259 is the 260th char when counting from
        /// Label as index 0.
        /// </summary>
        private char labelChar259;
        /// <summary>
        /// Offset is the first field after the label block. The block is 520 bytes, a multiple of
        /// four, so it adds no padding of its own. Offset sits exactly 520 bytes past the label's
        /// start whenever that start is four-byte aligned.
        /// </summary>
        public int Offset;
        public int Count;
        public short Width;
        public short Height;
        public short Left;
        public short Top;
        /// <summary>
        /// After the two ints Offset and Count and the four shorts, Depth begins 16 bytes past
        /// Offset. That keeps it four-byte aligned.
        /// </summary>
        public int Depth;
        public short Right;
        /// <summary>
        /// Right and Bottom add a final 4 bytes. The struct's total size therefore stays a multiple
        /// of its four-byte alignment without trailing padding after Bottom.
        /// </summary>
        public short Bottom;

    }

}
