/*
 * Defines two fixed-layout value types. Record is a 0x18-byte pair of a DeviceStateBlock2 handle
 * and a managed string name. Its nested NameBuffer is a 0x218-byte block that holds the same kind
 * of handle followed by 260 UTF-16 characters stored inline rather than by reference. Both use
 * sequential layout with Pack=1, so byte positions come only from declaration order and field
 * sizes, and the FieldOffset attributes record those positions rather than set them. Record.Reset
 * takes a NameBuffer by reference, so it works on the caller's storage instead of a copy of the
 * whole block.
 */
using Il2CppInspector.DLL;
using System.Runtime.InteropServices;
using FieldOffsetAttribute = Il2CppInspector.DLL.FieldOffsetAttribute;

/// <summary>
/// With Pack=1 nothing is padded, so Handle fills 0x00 to 0x10 and Name, an 8-byte reference in a
/// 64-bit process, fills 0x10 to 0x18. Size sets the struct to at least 0x18 bytes, so if
/// DeviceStateBlock2 were larger than 16 bytes, Name would move and the struct would grow past the
/// recorded offsets without any error. Because Name is a managed reference, Record cannot be
/// treated as a block of raw bytes the way its inline-text sibling is laid out.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack=1, Size=0x18)]
[Token(Token="0x200011A")]
internal struct Record
{
    /// <summary>
    /// Handle sits first at offset 0. Its type's size, not the attribute, decides where Name
    /// starts, so the recorded 0x10 for Name stays correct only while DeviceStateBlock2 occupies
    /// exactly 16 bytes under this packing.
    /// </summary>
    [Token(Token="0x4000B46")]
    [FieldOffset(Offset="0x00")]
    public DeviceStateBlock2 Handle;
    /// <summary>
    /// Name holds only a reference to a heap string, so its length is not bounded by this struct,
    /// unlike NameBuffer, whose 260 slots cap what it can hold inline. Copying a Record copies the
    /// reference, so both copies point at one immutable string object.
    /// </summary>
    [Token(Token="0x4000B47")]
    [FieldOffset(Offset="0x10")]
    public string Name;
    /// <summary>
    /// NameBuffer occupies 0x218 bytes: Handle at 0x00, then 260 two-byte characters from 0x10, and
    /// 0x10 + 260 * 2 = 0x10 + 0x208 = 0x218, so Size matches the fields exactly with no tail
    /// padding. CharSet.Unicode keeps each char at two bytes when marshalled. Under the default
    /// ANSI setting each char would marshal as one byte, and every character after Character00
    /// would sit half as far from 0x10 as recorded.
    /// </summary>
    [Token(Token="0x200011B")]
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=1, Size=0x218)]
    internal struct NameBuffer
    {
        /// <summary>
        /// Same handle type at the same offset 0 as Record.Handle, so the first 0x10 bytes of both
        /// structs share one layout and the text begins immediately after it.
        /// </summary>
        [Token(Token="0x4000B48")]
        [FieldOffset(Offset="0x00")]
        public DeviceStateBlock2 Handle;
        /// <summary>
        /// Character00 is the only public character, the first of 260 contiguous slots. The other
        /// 259 are private, so code outside the struct can name only this one and must reach later
        /// characters from its address, stepping 2 bytes per char. That stepping relies on Pack=1
        /// and on the unbroken declaration order below. Slot n sits at 0x10 + 2n.
        /// </summary>
        [Token(Token="0x4000B49")]
        [FieldOffset(Offset="0x10")]
        public char Character00;
        /// <summary>
        /// Character01 at 0x12 shows the step of one char. Each slot follows the previous one with
        /// no padding, so reordering, removing or inserting any field in this run shifts every
        /// later character and breaks the recorded offsets.
        /// </summary>
        [Token(Token="0x4000B4A")]
        [FieldOffset(Offset="0x12")]
        private char Character01;
        [Token(Token="0x4000B4B")]
        [FieldOffset(Offset="0x14")]
        private char Character02;
        [Token(Token="0x4000B4C")]
        [FieldOffset(Offset="0x16")]
        private char Character03;
        [Token(Token="0x4000B4D")]
        [FieldOffset(Offset="0x18")]
        private char Character04;
        [Token(Token="0x4000B4E")]
        [FieldOffset(Offset="0x1A")]
        private char Character05;
        [Token(Token="0x4000B4F")]
        [FieldOffset(Offset="0x1C")]
        private char Character06;
        [Token(Token="0x4000B50")]
        [FieldOffset(Offset="0x1E")]
        private char Character07;
        [Token(Token="0x4000B51")]
        [FieldOffset(Offset="0x20")]
        private char Character08;
        [Token(Token="0x4000B52")]
        [FieldOffset(Offset="0x22")]
        private char Character09;
        /// <summary>
        /// Offsets are hexadecimal while the names count in decimal: Character10 lands at 0x10 + 10
        /// * 2 = 0x10 + 0x14 = 0x24, not 0x30.
        /// </summary>
        [Token(Token="0x4000B53")]
        [FieldOffset(Offset="0x24")]
        private char Character10;
        [Token(Token="0x4000B54")]
        [FieldOffset(Offset="0x26")]
        private char Character11;
        [Token(Token="0x4000B55")]
        [FieldOffset(Offset="0x28")]
        private char Character12;
        [Token(Token="0x4000B56")]
        [FieldOffset(Offset="0x2A")]
        private char Character13;
        [Token(Token="0x4000B57")]
        [FieldOffset(Offset="0x2C")]
        private char Character14;
        [Token(Token="0x4000B58")]
        [FieldOffset(Offset="0x2E")]
        private char Character15;
        [Token(Token="0x4000B59")]
        [FieldOffset(Offset="0x30")]
        private char Character16;
        [Token(Token="0x4000B5A")]
        [FieldOffset(Offset="0x32")]
        private char Character17;
        [Token(Token="0x4000B5B")]
        [FieldOffset(Offset="0x34")]
        private char Character18;
        [Token(Token="0x4000B5C")]
        [FieldOffset(Offset="0x36")]
        private char Character19;
        [Token(Token="0x4000B5D")]
        [FieldOffset(Offset="0x38")]
        private char Character20;
        [Token(Token="0x4000B5E")]
        [FieldOffset(Offset="0x3A")]
        private char Character21;
        [Token(Token="0x4000B5F")]
        [FieldOffset(Offset="0x3C")]
        private char Character22;
        [Token(Token="0x4000B60")]
        [FieldOffset(Offset="0x3E")]
        private char Character23;
        [Token(Token="0x4000B61")]
        [FieldOffset(Offset="0x40")]
        private char Character24;
        [Token(Token="0x4000B62")]
        [FieldOffset(Offset="0x42")]
        private char Character25;
        [Token(Token="0x4000B63")]
        [FieldOffset(Offset="0x44")]
        private char Character26;
        [Token(Token="0x4000B64")]
        [FieldOffset(Offset="0x46")]
        private char Character27;
        [Token(Token="0x4000B65")]
        [FieldOffset(Offset="0x48")]
        private char Character28;
        [Token(Token="0x4000B66")]
        [FieldOffset(Offset="0x4A")]
        private char Character29;
        [Token(Token="0x4000B67")]
        [FieldOffset(Offset="0x4C")]
        private char Character30;
        [Token(Token="0x4000B68")]
        [FieldOffset(Offset="0x4E")]
        private char Character31;
        [Token(Token="0x4000B69")]
        [FieldOffset(Offset="0x50")]
        private char Character32;
        [Token(Token="0x4000B6A")]
        [FieldOffset(Offset="0x52")]
        private char Character33;
        [Token(Token="0x4000B6B")]
        [FieldOffset(Offset="0x54")]
        private char Character34;
        [Token(Token="0x4000B6C")]
        [FieldOffset(Offset="0x56")]
        private char Character35;
        [Token(Token="0x4000B6D")]
        [FieldOffset(Offset="0x58")]
        private char Character36;
        [Token(Token="0x4000B6E")]
        [FieldOffset(Offset="0x5A")]
        private char Character37;
        [Token(Token="0x4000B6F")]
        [FieldOffset(Offset="0x5C")]
        private char Character38;
        [Token(Token="0x4000B70")]
        [FieldOffset(Offset="0x5E")]
        private char Character39;
        /// <summary>
        /// Character40: 0x10 + 40 * 2 = 0x10 + 0x50 = 0x60. Marshal.OffsetOf on this type reports
        /// the marshalled offset of a named field, which is one way to check any of these values
        /// against the recorded ones.
        /// </summary>
        [Token(Token="0x4000B71")]
        [FieldOffset(Offset="0x60")]
        private char Character40;
        [Token(Token="0x4000B72")]
        [FieldOffset(Offset="0x62")]
        private char Character41;
        [Token(Token="0x4000B73")]
        [FieldOffset(Offset="0x64")]
        private char Character42;
        [Token(Token="0x4000B74")]
        [FieldOffset(Offset="0x66")]
        private char Character43;
        [Token(Token="0x4000B75")]
        [FieldOffset(Offset="0x68")]
        private char Character44;
        [Token(Token="0x4000B76")]
        [FieldOffset(Offset="0x6A")]
        private char Character45;
        [Token(Token="0x4000B77")]
        [FieldOffset(Offset="0x6C")]
        private char Character46;
        [Token(Token="0x4000B78")]
        [FieldOffset(Offset="0x6E")]
        private char Character47;
        [Token(Token="0x4000B79")]
        [FieldOffset(Offset="0x70")]
        private char Character48;
        [Token(Token="0x4000B7A")]
        [FieldOffset(Offset="0x72")]
        private char Character49;
        [Token(Token="0x4000B7B")]
        [FieldOffset(Offset="0x74")]
        private char Character50;
        [Token(Token="0x4000B7C")]
        [FieldOffset(Offset="0x76")]
        private char Character51;
        [Token(Token="0x4000B7D")]
        [FieldOffset(Offset="0x78")]
        private char Character52;
        [Token(Token="0x4000B7E")]
        [FieldOffset(Offset="0x7A")]
        private char Character53;
        [Token(Token="0x4000B7F")]
        [FieldOffset(Offset="0x7C")]
        private char Character54;
        [Token(Token="0x4000B80")]
        [FieldOffset(Offset="0x7E")]
        private char Character55;
        [Token(Token="0x4000B81")]
        [FieldOffset(Offset="0x80")]
        private char Character56;
        [Token(Token="0x4000B82")]
        [FieldOffset(Offset="0x82")]
        private char Character57;
        [Token(Token="0x4000B83")]
        [FieldOffset(Offset="0x84")]
        private char Character58;
        [Token(Token="0x4000B84")]
        [FieldOffset(Offset="0x86")]
        private char Character59;
        [Token(Token="0x4000B85")]
        [FieldOffset(Offset="0x88")]
        private char Character60;
        [Token(Token="0x4000B86")]
        [FieldOffset(Offset="0x8A")]
        private char Character61;
        [Token(Token="0x4000B87")]
        [FieldOffset(Offset="0x8C")]
        private char Character62;
        [Token(Token="0x4000B88")]
        [FieldOffset(Offset="0x8E")]
        private char Character63;
        /// <summary>
        /// The first 64 characters, Character00 to Character63, fill 128 bytes from 0x10 to 0x90,
        /// so Character64 starts at 0x10 + 0x80 = 0x90.
        /// </summary>
        [Token(Token="0x4000B89")]
        [FieldOffset(Offset="0x90")]
        private char Character64;
        [Token(Token="0x4000B8A")]
        [FieldOffset(Offset="0x92")]
        private char Character65;
        [Token(Token="0x4000B8B")]
        [FieldOffset(Offset="0x94")]
        private char Character66;
        [Token(Token="0x4000B8C")]
        [FieldOffset(Offset="0x96")]
        private char Character67;
        [Token(Token="0x4000B8D")]
        [FieldOffset(Offset="0x98")]
        private char Character68;
        [Token(Token="0x4000B8E")]
        [FieldOffset(Offset="0x9A")]
        private char Character69;
        [Token(Token="0x4000B8F")]
        [FieldOffset(Offset="0x9C")]
        private char Character70;
        [Token(Token="0x4000B90")]
        [FieldOffset(Offset="0x9E")]
        private char Character71;
        [Token(Token="0x4000B91")]
        [FieldOffset(Offset="0xA0")]
        private char Character72;
        [Token(Token="0x4000B92")]
        [FieldOffset(Offset="0xA2")]
        private char Character73;
        [Token(Token="0x4000B93")]
        [FieldOffset(Offset="0xA4")]
        private char Character74;
        [Token(Token="0x4000B94")]
        [FieldOffset(Offset="0xA6")]
        private char Character75;
        [Token(Token="0x4000B95")]
        [FieldOffset(Offset="0xA8")]
        private char Character76;
        [Token(Token="0x4000B96")]
        [FieldOffset(Offset="0xAA")]
        private char Character77;
        [Token(Token="0x4000B97")]
        [FieldOffset(Offset="0xAC")]
        private char Character78;
        [Token(Token="0x4000B98")]
        [FieldOffset(Offset="0xAE")]
        private char Character79;
        /// <summary>
        /// Character80: 0x10 + 80 * 2 = 0x10 + 0xA0 = 0xB0; each further ten slots adds 20 bytes,
        /// or 0x14.
        /// </summary>
        [Token(Token="0x4000B99")]
        [FieldOffset(Offset="0xB0")]
        private char Character80;
        [Token(Token="0x4000B9A")]
        [FieldOffset(Offset="0xB2")]
        private char Character81;
        [Token(Token="0x4000B9B")]
        [FieldOffset(Offset="0xB4")]
        private char Character82;
        [Token(Token="0x4000B9C")]
        [FieldOffset(Offset="0xB6")]
        private char Character83;
        [Token(Token="0x4000B9D")]
        [FieldOffset(Offset="0xB8")]
        private char Character84;
        [Token(Token="0x4000B9E")]
        [FieldOffset(Offset="0xBA")]
        private char Character85;
        [Token(Token="0x4000B9F")]
        [FieldOffset(Offset="0xBC")]
        private char Character86;
        [Token(Token="0x4000BA0")]
        [FieldOffset(Offset="0xBE")]
        private char Character87;
        [Token(Token="0x4000BA1")]
        [FieldOffset(Offset="0xC0")]
        private char Character88;
        [Token(Token="0x4000BA2")]
        [FieldOffset(Offset="0xC2")]
        private char Character89;
        [Token(Token="0x4000BA3")]
        [FieldOffset(Offset="0xC4")]
        private char Character90;
        [Token(Token="0x4000BA4")]
        [FieldOffset(Offset="0xC6")]
        private char Character91;
        [Token(Token="0x4000BA5")]
        [FieldOffset(Offset="0xC8")]
        private char Character92;
        [Token(Token="0x4000BA6")]
        [FieldOffset(Offset="0xCA")]
        private char Character93;
        [Token(Token="0x4000BA7")]
        [FieldOffset(Offset="0xCC")]
        private char Character94;
        [Token(Token="0x4000BA8")]
        [FieldOffset(Offset="0xCE")]
        private char Character95;
        [Token(Token="0x4000BA9")]
        [FieldOffset(Offset="0xD0")]
        private char Character96;
        [Token(Token="0x4000BAA")]
        [FieldOffset(Offset="0xD2")]
        private char Character97;
        [Token(Token="0x4000BAB")]
        [FieldOffset(Offset="0xD4")]
        private char Character98;
        [Token(Token="0x4000BAC")]
        [FieldOffset(Offset="0xD6")]
        private char Character99;
        /// <summary>
        /// Character100: 0x10 + 100 * 2 = 0x10 + 0xC8 = 0xD8. The decimal 100 in the name and the
        /// hexadecimal offset only line up through this formula.
        /// </summary>
        [Token(Token="0x4000BAD")]
        [FieldOffset(Offset="0xD8")]
        private char Character100;
        [Token(Token="0x4000BAE")]
        [FieldOffset(Offset="0xDA")]
        private char Character101;
        [Token(Token="0x4000BAF")]
        [FieldOffset(Offset="0xDC")]
        private char Character102;
        [Token(Token="0x4000BB0")]
        [FieldOffset(Offset="0xDE")]
        private char Character103;
        [Token(Token="0x4000BB1")]
        [FieldOffset(Offset="0xE0")]
        private char Character104;
        [Token(Token="0x4000BB2")]
        [FieldOffset(Offset="0xE2")]
        private char Character105;
        [Token(Token="0x4000BB3")]
        [FieldOffset(Offset="0xE4")]
        private char Character106;
        [Token(Token="0x4000BB4")]
        [FieldOffset(Offset="0xE6")]
        private char Character107;
        [Token(Token="0x4000BB5")]
        [FieldOffset(Offset="0xE8")]
        private char Character108;
        [Token(Token="0x4000BB6")]
        [FieldOffset(Offset="0xEA")]
        private char Character109;
        [Token(Token="0x4000BB7")]
        [FieldOffset(Offset="0xEC")]
        private char Character110;
        [Token(Token="0x4000BB8")]
        [FieldOffset(Offset="0xEE")]
        private char Character111;
        [Token(Token="0x4000BB9")]
        [FieldOffset(Offset="0xF0")]
        private char Character112;
        [Token(Token="0x4000BBA")]
        [FieldOffset(Offset="0xF2")]
        private char Character113;
        [Token(Token="0x4000BBB")]
        [FieldOffset(Offset="0xF4")]
        private char Character114;
        [Token(Token="0x4000BBC")]
        [FieldOffset(Offset="0xF6")]
        private char Character115;
        [Token(Token="0x4000BBD")]
        [FieldOffset(Offset="0xF8")]
        private char Character116;
        [Token(Token="0x4000BBE")]
        [FieldOffset(Offset="0xFA")]
        private char Character117;
        [Token(Token="0x4000BBF")]
        [FieldOffset(Offset="0xFC")]
        private char Character118;
        [Token(Token="0x4000BC0")]
        [FieldOffset(Offset="0xFE")]
        private char Character119;
        [Token(Token="0x4000BC1")]
        [FieldOffset(Offset="0x100")]
        private char Character120;
        [Token(Token="0x4000BC2")]
        [FieldOffset(Offset="0x102")]
        private char Character121;
        [Token(Token="0x4000BC3")]
        [FieldOffset(Offset="0x104")]
        private char Character122;
        [Token(Token="0x4000BC4")]
        [FieldOffset(Offset="0x106")]
        private char Character123;
        [Token(Token="0x4000BC5")]
        [FieldOffset(Offset="0x108")]
        private char Character124;
        [Token(Token="0x4000BC6")]
        [FieldOffset(Offset="0x10A")]
        private char Character125;
        [Token(Token="0x4000BC7")]
        [FieldOffset(Offset="0x10C")]
        private char Character126;
        [Token(Token="0x4000BC8")]
        [FieldOffset(Offset="0x10E")]
        private char Character127;
        /// <summary>
        /// Character128 begins the second half of the first 256 slots: 0x10 + 128 * 2 = 0x10 +
        /// 0x100 = 0x110, so from here on the offsets have three hex digits.
        /// </summary>
        [Token(Token="0x4000BC9")]
        [FieldOffset(Offset="0x110")]
        private char Character128;
        [Token(Token="0x4000BCA")]
        [FieldOffset(Offset="0x112")]
        private char Character129;
        [Token(Token="0x4000BCB")]
        [FieldOffset(Offset="0x114")]
        private char Character130;
        [Token(Token="0x4000BCC")]
        [FieldOffset(Offset="0x116")]
        private char Character131;
        [Token(Token="0x4000BCD")]
        [FieldOffset(Offset="0x118")]
        private char Character132;
        [Token(Token="0x4000BCE")]
        [FieldOffset(Offset="0x11A")]
        private char Character133;
        [Token(Token="0x4000BCF")]
        [FieldOffset(Offset="0x11C")]
        private char Character134;
        [Token(Token="0x4000BD0")]
        [FieldOffset(Offset="0x11E")]
        private char Character135;
        [Token(Token="0x4000BD1")]
        [FieldOffset(Offset="0x120")]
        private char Character136;
        [Token(Token="0x4000BD2")]
        [FieldOffset(Offset="0x122")]
        private char Character137;
        [Token(Token="0x4000BD3")]
        [FieldOffset(Offset="0x124")]
        private char Character138;
        [Token(Token="0x4000BD4")]
        [FieldOffset(Offset="0x126")]
        private char Character139;
        [Token(Token="0x4000BD5")]
        [FieldOffset(Offset="0x128")]
        private char Character140;
        [Token(Token="0x4000BD6")]
        [FieldOffset(Offset="0x12A")]
        private char Character141;
        [Token(Token="0x4000BD7")]
        [FieldOffset(Offset="0x12C")]
        private char Character142;
        [Token(Token="0x4000BD8")]
        [FieldOffset(Offset="0x12E")]
        private char Character143;
        [Token(Token="0x4000BD9")]
        [FieldOffset(Offset="0x130")]
        private char Character144;
        [Token(Token="0x4000BDA")]
        [FieldOffset(Offset="0x132")]
        private char Character145;
        [Token(Token="0x4000BDB")]
        [FieldOffset(Offset="0x134")]
        private char Character146;
        [Token(Token="0x4000BDC")]
        [FieldOffset(Offset="0x136")]
        private char Character147;
        [Token(Token="0x4000BDD")]
        [FieldOffset(Offset="0x138")]
        private char Character148;
        [Token(Token="0x4000BDE")]
        [FieldOffset(Offset="0x13A")]
        private char Character149;
        [Token(Token="0x4000BDF")]
        [FieldOffset(Offset="0x13C")]
        private char Character150;
        [Token(Token="0x4000BE0")]
        [FieldOffset(Offset="0x13E")]
        private char Character151;
        [Token(Token="0x4000BE1")]
        [FieldOffset(Offset="0x140")]
        private char Character152;
        [Token(Token="0x4000BE2")]
        [FieldOffset(Offset="0x142")]
        private char Character153;
        [Token(Token="0x4000BE3")]
        [FieldOffset(Offset="0x144")]
        private char Character154;
        [Token(Token="0x4000BE4")]
        [FieldOffset(Offset="0x146")]
        private char Character155;
        [Token(Token="0x4000BE5")]
        [FieldOffset(Offset="0x148")]
        private char Character156;
        [Token(Token="0x4000BE6")]
        [FieldOffset(Offset="0x14A")]
        private char Character157;
        [Token(Token="0x4000BE7")]
        [FieldOffset(Offset="0x14C")]
        private char Character158;
        [Token(Token="0x4000BE8")]
        [FieldOffset(Offset="0x14E")]
        private char Character159;
        /// <summary>
        /// Character160: 0x10 + 160 * 2 = 0x10 + 0x140 = 0x150.
        /// </summary>
        [Token(Token="0x4000BE9")]
        [FieldOffset(Offset="0x150")]
        private char Character160;
        [Token(Token="0x4000BEA")]
        [FieldOffset(Offset="0x152")]
        private char Character161;
        [Token(Token="0x4000BEB")]
        [FieldOffset(Offset="0x154")]
        private char Character162;
        [Token(Token="0x4000BEC")]
        [FieldOffset(Offset="0x156")]
        private char Character163;
        [Token(Token="0x4000BED")]
        [FieldOffset(Offset="0x158")]
        private char Character164;
        [Token(Token="0x4000BEE")]
        [FieldOffset(Offset="0x15A")]
        private char Character165;
        [Token(Token="0x4000BEF")]
        [FieldOffset(Offset="0x15C")]
        private char Character166;
        [Token(Token="0x4000BF0")]
        [FieldOffset(Offset="0x15E")]
        private char Character167;
        [Token(Token="0x4000BF1")]
        [FieldOffset(Offset="0x160")]
        private char Character168;
        [Token(Token="0x4000BF2")]
        [FieldOffset(Offset="0x162")]
        private char Character169;
        [Token(Token="0x4000BF3")]
        [FieldOffset(Offset="0x164")]
        private char Character170;
        [Token(Token="0x4000BF4")]
        [FieldOffset(Offset="0x166")]
        private char Character171;
        [Token(Token="0x4000BF5")]
        [FieldOffset(Offset="0x168")]
        private char Character172;
        [Token(Token="0x4000BF6")]
        [FieldOffset(Offset="0x16A")]
        private char Character173;
        [Token(Token="0x4000BF7")]
        [FieldOffset(Offset="0x16C")]
        private char Character174;
        [Token(Token="0x4000BF8")]
        [FieldOffset(Offset="0x16E")]
        private char Character175;
        [Token(Token="0x4000BF9")]
        [FieldOffset(Offset="0x170")]
        private char Character176;
        [Token(Token="0x4000BFA")]
        [FieldOffset(Offset="0x172")]
        private char Character177;
        [Token(Token="0x4000BFB")]
        [FieldOffset(Offset="0x174")]
        private char Character178;
        [Token(Token="0x4000BFC")]
        [FieldOffset(Offset="0x176")]
        private char Character179;
        [Token(Token="0x4000BFD")]
        [FieldOffset(Offset="0x178")]
        private char Character180;
        [Token(Token="0x4000BFE")]
        [FieldOffset(Offset="0x17A")]
        private char Character181;
        [Token(Token="0x4000BFF")]
        [FieldOffset(Offset="0x17C")]
        private char Character182;
        [Token(Token="0x4000C00")]
        [FieldOffset(Offset="0x17E")]
        private char Character183;
        [Token(Token="0x4000C01")]
        [FieldOffset(Offset="0x180")]
        private char Character184;
        [Token(Token="0x4000C02")]
        [FieldOffset(Offset="0x182")]
        private char Character185;
        [Token(Token="0x4000C03")]
        [FieldOffset(Offset="0x184")]
        private char Character186;
        [Token(Token="0x4000C04")]
        [FieldOffset(Offset="0x186")]
        private char Character187;
        [Token(Token="0x4000C05")]
        [FieldOffset(Offset="0x188")]
        private char Character188;
        [Token(Token="0x4000C06")]
        [FieldOffset(Offset="0x18A")]
        private char Character189;
        [Token(Token="0x4000C07")]
        [FieldOffset(Offset="0x18C")]
        private char Character190;
        [Token(Token="0x4000C08")]
        [FieldOffset(Offset="0x18E")]
        private char Character191;
        [Token(Token="0x4000C09")]
        [FieldOffset(Offset="0x190")]
        private char Character192;
        [Token(Token="0x4000C0A")]
        [FieldOffset(Offset="0x192")]
        private char Character193;
        [Token(Token="0x4000C0B")]
        [FieldOffset(Offset="0x194")]
        private char Character194;
        [Token(Token="0x4000C0C")]
        [FieldOffset(Offset="0x196")]
        private char Character195;
        [Token(Token="0x4000C0D")]
        [FieldOffset(Offset="0x198")]
        private char Character196;
        [Token(Token="0x4000C0E")]
        [FieldOffset(Offset="0x19A")]
        private char Character197;
        [Token(Token="0x4000C0F")]
        [FieldOffset(Offset="0x19C")]
        private char Character198;
        [Token(Token="0x4000C10")]
        [FieldOffset(Offset="0x19E")]
        private char Character199;
        /// <summary>
        /// Character200: 0x10 + 200 * 2 = 0x10 + 0x190 = 0x1A0.
        /// </summary>
        [Token(Token="0x4000C11")]
        [FieldOffset(Offset="0x1A0")]
        private char Character200;
        [Token(Token="0x4000C12")]
        [FieldOffset(Offset="0x1A2")]
        private char Character201;
        [Token(Token="0x4000C13")]
        [FieldOffset(Offset="0x1A4")]
        private char Character202;
        [Token(Token="0x4000C14")]
        [FieldOffset(Offset="0x1A6")]
        private char Character203;
        [Token(Token="0x4000C15")]
        [FieldOffset(Offset="0x1A8")]
        private char Character204;
        [Token(Token="0x4000C16")]
        [FieldOffset(Offset="0x1AA")]
        private char Character205;
        [Token(Token="0x4000C17")]
        [FieldOffset(Offset="0x1AC")]
        private char Character206;
        [Token(Token="0x4000C18")]
        [FieldOffset(Offset="0x1AE")]
        private char Character207;
        [Token(Token="0x4000C19")]
        [FieldOffset(Offset="0x1B0")]
        private char Character208;
        [Token(Token="0x4000C1A")]
        [FieldOffset(Offset="0x1B2")]
        private char Character209;
        [Token(Token="0x4000C1B")]
        [FieldOffset(Offset="0x1B4")]
        private char Character210;
        [Token(Token="0x4000C1C")]
        [FieldOffset(Offset="0x1B6")]
        private char Character211;
        [Token(Token="0x4000C1D")]
        [FieldOffset(Offset="0x1B8")]
        private char Character212;
        [Token(Token="0x4000C1E")]
        [FieldOffset(Offset="0x1BA")]
        private char Character213;
        [Token(Token="0x4000C1F")]
        [FieldOffset(Offset="0x1BC")]
        private char Character214;
        [Token(Token="0x4000C20")]
        [FieldOffset(Offset="0x1BE")]
        private char Character215;
        [Token(Token="0x4000C21")]
        [FieldOffset(Offset="0x1C0")]
        private char Character216;
        [Token(Token="0x4000C22")]
        [FieldOffset(Offset="0x1C2")]
        private char Character217;
        [Token(Token="0x4000C23")]
        [FieldOffset(Offset="0x1C4")]
        private char Character218;
        [Token(Token="0x4000C24")]
        [FieldOffset(Offset="0x1C6")]
        private char Character219;
        [Token(Token="0x4000C25")]
        [FieldOffset(Offset="0x1C8")]
        private char Character220;
        [Token(Token="0x4000C26")]
        [FieldOffset(Offset="0x1CA")]
        private char Character221;
        [Token(Token="0x4000C27")]
        [FieldOffset(Offset="0x1CC")]
        private char Character222;
        [Token(Token="0x4000C28")]
        [FieldOffset(Offset="0x1CE")]
        private char Character223;
        [Token(Token="0x4000C29")]
        [FieldOffset(Offset="0x1D0")]
        private char Character224;
        [Token(Token="0x4000C2A")]
        [FieldOffset(Offset="0x1D2")]
        private char Character225;
        [Token(Token="0x4000C2B")]
        [FieldOffset(Offset="0x1D4")]
        private char Character226;
        [Token(Token="0x4000C2C")]
        [FieldOffset(Offset="0x1D6")]
        private char Character227;
        [Token(Token="0x4000C2D")]
        [FieldOffset(Offset="0x1D8")]
        private char Character228;
        [Token(Token="0x4000C2E")]
        [FieldOffset(Offset="0x1DA")]
        private char Character229;
        [Token(Token="0x4000C2F")]
        [FieldOffset(Offset="0x1DC")]
        private char Character230;
        [Token(Token="0x4000C30")]
        [FieldOffset(Offset="0x1DE")]
        private char Character231;
        [Token(Token="0x4000C31")]
        [FieldOffset(Offset="0x1E0")]
        private char Character232;
        [Token(Token="0x4000C32")]
        [FieldOffset(Offset="0x1E2")]
        private char Character233;
        [Token(Token="0x4000C33")]
        [FieldOffset(Offset="0x1E4")]
        private char Character234;
        [Token(Token="0x4000C34")]
        [FieldOffset(Offset="0x1E6")]
        private char Character235;
        [Token(Token="0x4000C35")]
        [FieldOffset(Offset="0x1E8")]
        private char Character236;
        [Token(Token="0x4000C36")]
        [FieldOffset(Offset="0x1EA")]
        private char Character237;
        [Token(Token="0x4000C37")]
        [FieldOffset(Offset="0x1EC")]
        private char Character238;
        [Token(Token="0x4000C38")]
        [FieldOffset(Offset="0x1EE")]
        private char Character239;
        /// <summary>
        /// Character240: 0x10 + 240 * 2 = 0x10 + 0x1E0 = 0x1F0; twenty slots remain, taking 40
        /// bytes up to 0x218.
        /// </summary>
        [Token(Token="0x4000C39")]
        [FieldOffset(Offset="0x1F0")]
        private char Character240;
        [Token(Token="0x4000C3A")]
        [FieldOffset(Offset="0x1F2")]
        private char Character241;
        [Token(Token="0x4000C3B")]
        [FieldOffset(Offset="0x1F4")]
        private char Character242;
        [Token(Token="0x4000C3C")]
        [FieldOffset(Offset="0x1F6")]
        private char Character243;
        [Token(Token="0x4000C3D")]
        [FieldOffset(Offset="0x1F8")]
        private char Character244;
        [Token(Token="0x4000C3E")]
        [FieldOffset(Offset="0x1FA")]
        private char Character245;
        [Token(Token="0x4000C3F")]
        [FieldOffset(Offset="0x1FC")]
        private char Character246;
        [Token(Token="0x4000C40")]
        [FieldOffset(Offset="0x1FE")]
        private char Character247;
        [Token(Token="0x4000C41")]
        [FieldOffset(Offset="0x200")]
        private char Character248;
        [Token(Token="0x4000C42")]
        [FieldOffset(Offset="0x202")]
        private char Character249;
        [Token(Token="0x4000C43")]
        [FieldOffset(Offset="0x204")]
        private char Character250;
        [Token(Token="0x4000C44")]
        [FieldOffset(Offset="0x206")]
        private char Character251;
        [Token(Token="0x4000C45")]
        [FieldOffset(Offset="0x208")]
        private char Character252;
        [Token(Token="0x4000C46")]
        [FieldOffset(Offset="0x20A")]
        private char Character253;
        [Token(Token="0x4000C47")]
        [FieldOffset(Offset="0x20C")]
        private char Character254;
        /// <summary>
        /// Character255 at 0x10 + 510 = 0x20E is the 256th slot. A 256-character buffer would end
        /// at 0x210, but four more slots follow, which is why Size is 0x218.
        /// </summary>
        [Token(Token="0x4000C48")]
        [FieldOffset(Offset="0x20E")]
        private char Character255;
        /// <summary>
        /// Character256 starts the last four slots at 0x10 + 512 = 0x10 + 0x200 = 0x210.
        /// </summary>
        [Token(Token="0x4000C49")]
        [FieldOffset(Offset="0x210")]
        private char Character256;
        [Token(Token="0x4000C4A")]
        [FieldOffset(Offset="0x212")]
        private char Character257;
        [Token(Token="0x4000C4B")]
        [FieldOffset(Offset="0x214")]
        private char Character258;
        /// <summary>
        /// Character259 is the last slot, at 0x10 + 259 * 2 = 0x216, and its two bytes end at
        /// 0x218, the declared Size. Text longer than 260 UTF-16 code units cannot fit, and any
        /// character outside the Basic Multilingual Plane takes two slots as a surrogate pair.
        /// </summary>
        [Token(Token="0x4000C4C")]
        [FieldOffset(Offset="0x216")]
        private char Character259;
    }
    // Methods
    [Address(RVA="0x0A447CD0", Offset="0xA4466D0", VA="0x000000018A447CD0")]
    [Token(Token="0x60006E5")]
    internal void Reset(ref NameBuffer buffer) {
    }
}
