#pragma warning disable 0219
 
using System;

/// <summary>
/// Each of these 27 constants is a compile-time value copied into every place that uses it, so a
/// changed value takes effect only after that code is rebuilt. Because the class is internal, all
/// such uses lie in this assembly. The class has no instance state and serves only as a holder for
/// the names.
/// </summary>
internal class FieldTokens {

    public const int FieldToken01 = 50331648;
    public const int FieldToken02 = 50614789;
    public const int FieldToken03 = 50416134;
    public const int FieldToken04 = 50565635;
    public const int FieldToken05 = 50463236;
    public const int FieldToken06 = 50366977;
    public const int FieldToken07 = 50397698;
    public const int FieldToken08 = 50414824;
    public const int FieldToken09 = 50840812;
    public const int FieldToken10 = 50355205;
    public const int FieldToken11 = 50349310;
    public const int FieldToken12 = 50384100;
    public const int FieldToken13 = 50355204;
    public const int FieldToken14 = 50582752;
    public const int FieldToken15 = 50334722;
    public const int FieldToken16 = 50414816;
    public const int FieldToken17 = 50351110;
    public const int FieldToken18 = 50384108;
    public const int FieldToken19 = 50480356;
    public const int FieldToken20 = 50351111;
    public const int FieldToken21 = 50334721;
    public const int FieldToken22 = 50480364;
    public const int FieldToken23 = 50349308;
    public const int FieldToken24 = 50332925;
    public const int FieldToken25 = 50840804;
    public const int FieldToken26 = 50334723;
    public const int FieldToken27 = 50349569;

}

/// <summary>
/// Follows the same pattern as FieldTokens: 26 named constants and no other members. The values are
/// only read by name and are never computed here.
/// </summary>
internal class MemberTokens {

    public const int MemberToken01 = 167772160;
    public const int MemberToken02 = 167903745;
    public const int MemberToken03 = 167821827;
    public const int MemberToken04 = 167838210;
    public const int MemberToken05 = 167920868;
    public const int MemberToken06 = 167789577;
    public const int MemberToken07 = 167773186;
    public const int MemberToken08 = 167773437;
    public const int MemberToken09 = 167789578;
    public const int MemberToken10 = 167855328;
    public const int MemberToken11 = 168281324;
    public const int MemberToken12 = 168281312;
    public const int MemberToken13 = 167789575;
    public const int MemberToken14 = 167789820;
    public const int MemberToken15 = 168281316;
    public const int MemberToken16 = 167773185;
    public const int MemberToken17 = 167773189;
    public const int MemberToken18 = 167855336;
    public const int MemberToken19 = 167773188;
    public const int MemberToken20 = 167920876;
    public const int MemberToken21 = 167789574;
    public const int MemberToken22 = 167773187;
    public const int MemberToken23 = 167789576;
    public const int MemberToken24 = 167789822;
    public const int MemberToken25 = 168281320;
    public const int MemberToken26 = 167790081;

}

/// <summary>
/// Holds eighteen constants, and AttributeToken17 is the only one declared internal rather than
/// public.
/// </summary>
internal class AttributeTokens {

    public const int AttributeToken01 = 201326592;
    public const int AttributeToken02 = 201359873;
    public const int AttributeToken03 = 201392642;
    public const int AttributeToken04 = 201344006;
    public const int AttributeToken05 = 201377004;
    public const int AttributeToken06 = 201344008;
    public const int AttributeToken07 = 201344254;
    public const int AttributeToken08 = 201376996;
    public const int AttributeToken09 = 201344252;
    public const int AttributeToken10 = 201327617;
    public const int AttributeToken11 = 201327620;
    public const int AttributeToken12 = 201409768;
    public const int AttributeToken13 = 201327619;
    public const int AttributeToken14 = 201409760;
    public const int AttributeToken15 = 201327869;
    public const int AttributeToken16 = 201344007;
    /// <summary>
    /// This one is internal while its neighbours are public. The enclosing class is itself
    /// internal, so both kinds can be reached only from this assembly, and the difference does not
    /// change who can use the constant.
    /// </summary>
    internal const int AttributeToken17 = 201327618;

    public const int AttributeToken18 = 201327621;

}

/// <summary>
/// Managed form of the record: Label is a string reference and the slots sit in a heap array,
/// whereas CharBuffer keeps the same data inline. As a struct it is copied on assignment and when
/// passed by value, so changes to a copy's value fields do not reach the original. Copies made
/// after SlotStore exists share that one array, however, so slot entries written through one copy
/// are seen by the others.
/// </summary>
internal struct MarshalRecord {

    /// <summary>
    /// Null in a default-initialized record, since no code in this struct assigns it. In CharBuffer
    /// the matching place holds the 260 char cells.
    /// </summary>
    public string Label;
    public int Width;
    public int Height;
    public RecordHeader Header;
    public int OffsetX;
    public int OffsetY;

    /// <summary>
    /// Backing array for Slots, and null until Slots is first read. Because it is internal, other
    /// code in this assembly can also set or replace it directly and so skip the lazy creation.
    /// </summary>
    internal RecordSlot[] SlotStore;
    public RecordHeader Footer;
    public int Flags;
    /// <summary>
    /// Creates the array with length 5 on first access, matching the five RecordSlot fields in
    /// CharBuffer, and returns that same array afterwards. The assignment inside the getter changes
    /// only the instance the getter runs on. If the struct was copied before the first read, each
    /// copy allocates its own array, and slot writes through one are not seen in the other. A
    /// caller that stored its own array in SlotStore gets that array back, whatever its length.
    /// </summary>
    public RecordSlot[] Slots {
        get {
            return SlotStore ?? (SlotStore = new RecordSlot[5]);
        }
    }

  /// <summary>
  /// Takes the buffer by ref so that the call does not copy the 260 char cells (520 bytes on their
  /// own, at 2 bytes per UTF-16 unit) or the fields after them. It also makes Release act on the
  /// caller's own buffer. No field of this MarshalRecord is used.
  /// </summary>
  internal void ReleaseRecord(ref MarshalRecord.CharBuffer buffer) {
    buffer.Release();
  }


    /// <summary>
    /// Sequential layout keeps the fields in declaration order. CharSet.Unicode makes the char
    /// fields marshal as 2-byte UTF-16 units rather than single bytes, so the cells form one
    /// contiguous 260-unit block ahead of Width.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal struct CharBuffer {

            /// <summary>
            /// Only the first cell is public. The other 259 are private and have no accessors in
            /// this struct, so none of the code here reads or writes them by name.
            /// </summary>
            public char Cell001;
            private char Cell002;
            private char Cell003;
            private char Cell004;
            private char Cell005;
            private char Cell006;
            private char Cell007;
            private char Cell008;
            private char Cell009;
            private char Cell010;
            private char Cell011;
            private char Cell012;
            private char Cell013;
            private char Cell014;
            private char Cell015;
            private char Cell016;
            private char Cell017;
            private char Cell018;
            private char Cell019;
            private char Cell020;
            private char Cell021;
            private char Cell022;
            private char Cell023;
            private char Cell024;
            private char Cell025;
            private char Cell026;
            private char Cell027;
            private char Cell028;
            private char Cell029;
            private char Cell030;
            private char Cell031;
            private char Cell032;
            private char Cell033;
            private char Cell034;
            private char Cell035;
            private char Cell036;
            private char Cell037;
            private char Cell038;
            private char Cell039;
            private char Cell040;
            private char Cell041;
            private char Cell042;
            private char Cell043;
            private char Cell044;
            private char Cell045;
            private char Cell046;
            private char Cell047;
            private char Cell048;
            private char Cell049;
            private char Cell050;
            private char Cell051;
            private char Cell052;
            private char Cell053;
            private char Cell054;
            private char Cell055;
            private char Cell056;
            private char Cell057;
            private char Cell058;
            private char Cell059;
            private char Cell060;
            private char Cell061;
            private char Cell062;
            private char Cell063;
            private char Cell064;
            private char Cell065;
            private char Cell066;
            private char Cell067;
            private char Cell068;
            private char Cell069;
            private char Cell070;
            private char Cell071;
            private char Cell072;
            private char Cell073;
            private char Cell074;
            private char Cell075;
            private char Cell076;
            private char Cell077;
            private char Cell078;
            private char Cell079;
            private char Cell080;
            private char Cell081;
            private char Cell082;
            private char Cell083;
            private char Cell084;
            private char Cell085;
            private char Cell086;
            private char Cell087;
            private char Cell088;
            private char Cell089;
            private char Cell090;
            private char Cell091;
            private char Cell092;
            private char Cell093;
            private char Cell094;
            private char Cell095;
            private char Cell096;
            private char Cell097;
            private char Cell098;
            private char Cell099;
            private char Cell100;
            private char Cell101;
            private char Cell102;
            private char Cell103;
            private char Cell104;
            private char Cell105;
            private char Cell106;
            private char Cell107;
            private char Cell108;
            private char Cell109;
            private char Cell110;
            private char Cell111;
            private char Cell112;
            private char Cell113;
            private char Cell114;
            private char Cell115;
            private char Cell116;
            private char Cell117;
            private char Cell118;
            private char Cell119;
            private char Cell120;
            private char Cell121;
            private char Cell122;
            private char Cell123;
            private char Cell124;
            private char Cell125;
            private char Cell126;
            private char Cell127;
            private char Cell128;
            private char Cell129;
            private char Cell130;
            private char Cell131;
            private char Cell132;
            private char Cell133;
            private char Cell134;
            private char Cell135;
            private char Cell136;
            private char Cell137;
            private char Cell138;
            private char Cell139;
            private char Cell140;
            private char Cell141;
            private char Cell142;
            private char Cell143;
            private char Cell144;
            private char Cell145;
            private char Cell146;
            private char Cell147;
            private char Cell148;
            private char Cell149;
            private char Cell150;
            private char Cell151;
            private char Cell152;
            private char Cell153;
            private char Cell154;
            private char Cell155;
            private char Cell156;
            private char Cell157;
            private char Cell158;
            private char Cell159;
            private char Cell160;
            private char Cell161;
            private char Cell162;
            private char Cell163;
            private char Cell164;
            private char Cell165;
            private char Cell166;
            private char Cell167;
            private char Cell168;
            private char Cell169;
            private char Cell170;
            private char Cell171;
            private char Cell172;
            private char Cell173;
            private char Cell174;
            private char Cell175;
            private char Cell176;
            private char Cell177;
            private char Cell178;
            private char Cell179;
            private char Cell180;
            private char Cell181;
            private char Cell182;
            private char Cell183;
            private char Cell184;
            private char Cell185;
            private char Cell186;
            private char Cell187;
            private char Cell188;
            private char Cell189;
            private char Cell190;
            private char Cell191;
            private char Cell192;
            private char Cell193;
            private char Cell194;
            private char Cell195;
            private char Cell196;
            private char Cell197;
            private char Cell198;
            private char Cell199;
            private char Cell200;
            private char Cell201;
            private char Cell202;
            private char Cell203;
            private char Cell204;
            private char Cell205;
            private char Cell206;
            private char Cell207;
            private char Cell208;
            private char Cell209;
            private char Cell210;
            private char Cell211;
            private char Cell212;
            private char Cell213;
            private char Cell214;
            private char Cell215;
            private char Cell216;
            private char Cell217;
            private char Cell218;
            private char Cell219;
            private char Cell220;
            private char Cell221;
            private char Cell222;
            private char Cell223;
            private char Cell224;
            private char Cell225;
            private char Cell226;
            private char Cell227;
            private char Cell228;
            private char Cell229;
            private char Cell230;
            private char Cell231;
            private char Cell232;
            private char Cell233;
            private char Cell234;
            private char Cell235;
            private char Cell236;
            private char Cell237;
            private char Cell238;
            private char Cell239;
            private char Cell240;
            private char Cell241;
            private char Cell242;
            private char Cell243;
            private char Cell244;
            private char Cell245;
            private char Cell246;
            private char Cell247;
            private char Cell248;
            private char Cell249;
            private char Cell250;
            private char Cell251;
            private char Cell252;
            private char Cell253;
            private char Cell254;
            private char Cell255;
            private char Cell256;
            private char Cell257;
            private char Cell258;
            private char Cell259;
            private char Cell260;

            /// <summary>
            /// From here the fields follow the order of MarshalRecord's Width through Flags, with
            /// five slot fields standing in for the SlotStore array. Keeping this order matters
            /// because the sequential layout places each field by its position.
            /// </summary>
            public int Width;

            public int Height;
            public RecordHeader Header;
            public int OffsetX;
            public int OffsetY;
            /// <summary>
            /// Five RecordSlot values are stored inline, one for each entry of MarshalRecord's
            /// five-element Slots array. Only this first one is public; the other four are private.
            /// </summary>
            public RecordSlot Slot;
            private RecordSlot Slot2;
            private RecordSlot Slot3;
            private RecordSlot Slot4;
            private RecordSlot Slot5;
            public RecordHeader Footer;
            public int Flags;
            /// <summary>
            /// Has no parameters and an empty body, so calling it leaves every field as it was.
            /// ReleaseRecord is its only caller in this code.
            /// </summary>
            internal void Release() {
            }
        }
    }
