/// <summary>
/// Pairs a ChunkHeader with a string label, and nests CharBlock, a value type that puts a
/// ChunkHeader ahead of a run of 260 chars. CharBlock's Sequential layout with the Unicode
/// character set fixes that run as 260 two-byte UTF-16 units in declaration order, with Tag first.
/// The run therefore acts as an inline fixed-size char array declared without the fixed keyword.
/// BlockBuffer itself has no layout attribute and holds a string reference, so copying a
/// BlockBuffer copies the reference to Label's text rather than the text.
/// </summary>
internal struct BlockBuffer {

    /// <summary>
    /// Set independently of Label; default(BlockBuffer) leaves this at ChunkHeader's own default
    /// value.
    /// </summary>
    public ChunkHeader Header;

    /// <summary>
    /// A reference field, so an unset or default BlockBuffer has Label null, and any code that
    /// reads it must allow for that. Because strings are immutable, sharing the reference between
    /// copies of the struct cannot let one copy change the other's text.
    /// </summary>
    public string Label;

    /// <summary>
    /// Sequential keeps the fields in declaration order when the struct is marshaled, and
    /// CharSet.Unicode makes each char marshal as two bytes. Together they give every char in the
    /// run a fixed, contiguous offset. Reordering, inserting or removing any field below shifts the
    /// offset of every field after it.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(
        System.Runtime.InteropServices.LayoutKind.Sequential,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal struct CharBlock
    {

        /// <summary>
        /// Declared first, so Tag's offset equals the marshaled size of ChunkHeader plus any
        /// padding needed to align a two-byte char.
        /// </summary>
        public ChunkHeader Header;

        /// <summary>
        /// Tag is element 0 of the 260-char run and the only public one. The other 259 are private,
        /// so code outside CharBlock cannot name them and has to reach them through the struct's
        /// layout, counting from Tag.
        /// </summary>
        public char Tag;

        /// <summary>
        /// The three-digit suffix on each name equals the field's index in the run, counting Tag as
        /// index 0, so Char001 sits directly after Tag.
        /// </summary>
        private char Char001;

        private char Char002;

        private char Char003;

        private char Char004;

        private char Char005;

        private char Char006;

        private char Char007;

        private char Char008;

        private char Char009;

        private char Char010;

        private char Char011;

        private char Char012;

        private char Char013;

        private char Char014;

        private char Char015;

        private char Char016;

        private char Char017;

        private char Char018;

        private char Char019;

        private char Char020;

        private char Char021;

        private char Char022;

        private char Char023;

        private char Char024;

        private char Char025;

        private char Char026;

        private char Char027;

        private char Char028;

        private char Char029;

        private char Char030;

        private char Char031;

        private char Char032;

        private char Char033;

        private char Char034;

        private char Char035;

        private char Char036;

        private char Char037;

        private char Char038;

        private char Char039;

        private char Char040;

        private char Char041;

        private char Char042;

        private char Char043;

        private char Char044;

        private char Char045;

        private char Char046;

        private char Char047;

        private char Char048;

        private char Char049;

        private char Char050;

        private char Char051;

        private char Char052;

        private char Char053;

        private char Char054;

        private char Char055;

        private char Char056;

        private char Char057;

        private char Char058;

        private char Char059;

        private char Char060;

        private char Char061;

        private char Char062;

        private char Char063;

        private char Char064;

        private char Char065;

        private char Char066;

        private char Char067;

        private char Char068;

        private char Char069;

        private char Char070;

        private char Char071;

        private char Char072;

        private char Char073;

        private char Char074;

        private char Char075;

        private char Char076;

        private char Char077;

        private char Char078;

        private char Char079;

        private char Char080;

        private char Char081;

        private char Char082;

        private char Char083;

        private char Char084;

        private char Char085;

        private char Char086;

        private char Char087;

        private char Char088;

        private char Char089;

        private char Char090;

        private char Char091;

        private char Char092;

        private char Char093;

        private char Char094;

        private char Char095;

        private char Char096;

        private char Char097;

        private char Char098;

        private char Char099;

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

        /// <summary>
        /// Worked offset: at two bytes per char, Char128 lies 128 × 2 = 256 bytes past Tag. The
        /// whole run, Tag included, spans 260 × 2 = 520 bytes.
        /// </summary>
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
        /// Char259 closes the run at index 259, which makes 260 chars in all. default(CharBlock)
        /// leaves every one of them as '\0'. Because CharBlock is a value type, passing or
        /// assigning it by value copies the header and all 520 bytes of chars, whereas passing it
        /// by ref avoids that copy.
        /// </summary>
        private char Char259;
    }
}
