/*
 * Defines a record that pairs a header with managed string text, plus a nested buffer that stores
 * a header followed by 260 UTF-16 characters inline in fixed, declared order. Because the
 * characters are individual fields and not an array, a CharBuffer value has a fixed size and holds
 * no reference to separate storage, so it can be passed or marshaled as one contiguous block. The
 * record and the buffer stay separate values, and Reset is the one method that takes both,
 * receiving the buffer by reference.
 */
using System.Runtime.InteropServices;

internal struct InteropRecord
{
    /// <summary>
    /// Sequential layout keeps fields in declared order: Header first, then Terminator, then
    /// _char001 through _char259 in ascending order. CharSet.Unicode makes the char fields marshal
    /// as two-byte UTF-16 units, not single-byte ANSI ones. Reordering, renaming into a different
    /// order, or removing any field shifts the offset of every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CharBuffer
    {
        /// <summary>
        /// Header sits at the start of the buffer, so ObjectHandle's size and alignment decide the
        /// offset where the character run begins.
        /// </summary>
        public ObjectHandle Header;

        /// <summary>
        /// Terminator is the first of 260 consecutive char slots, this one plus the 259 private
        /// ones below, and it is the only public one. Code outside the struct cannot name the
        /// others directly, so it reaches them only by addressing memory from this field onward or
        /// by treating the whole struct as raw memory.
        /// </summary>
        public char Terminator;

        /// <summary>
        /// These private fields reserve inline storage, one char each, laid out right after
        /// Terminator. Each slot is two bytes, so _charN starts 2×N bytes after Terminator. For
        /// example, _char001 is at +2, _char100 at +200 and _char259 at +518.
        /// </summary>
        private char _char001;

        private char _char002;

        private char _char003;

        private char _char004;

        private char _char005;

        private char _char006;

        private char _char007;

        private char _char008;

        private char _char009;

        private char _char010;

        private char _char011;

        private char _char012;

        private char _char013;

        private char _char014;

        private char _char015;

        private char _char016;

        private char _char017;

        private char _char018;

        private char _char019;

        private char _char020;

        private char _char021;

        private char _char022;

        private char _char023;

        private char _char024;

        private char _char025;

        private char _char026;

        private char _char027;

        private char _char028;

        private char _char029;

        private char _char030;

        private char _char031;

        private char _char032;

        private char _char033;

        private char _char034;

        private char _char035;

        private char _char036;

        private char _char037;

        private char _char038;

        private char _char039;

        private char _char040;

        private char _char041;

        private char _char042;

        private char _char043;

        private char _char044;

        private char _char045;

        private char _char046;

        private char _char047;

        private char _char048;

        private char _char049;

        private char _char050;

        private char _char051;

        private char _char052;

        private char _char053;

        private char _char054;

        private char _char055;

        private char _char056;

        private char _char057;

        private char _char058;

        private char _char059;

        private char _char060;

        private char _char061;

        private char _char062;

        private char _char063;

        private char _char064;

        private char _char065;

        private char _char066;

        private char _char067;

        private char _char068;

        private char _char069;

        private char _char070;

        private char _char071;

        private char _char072;

        private char _char073;

        private char _char074;

        private char _char075;

        private char _char076;

        private char _char077;

        private char _char078;

        private char _char079;

        private char _char080;

        private char _char081;

        private char _char082;

        private char _char083;

        private char _char084;

        private char _char085;

        private char _char086;

        private char _char087;

        private char _char088;

        private char _char089;

        private char _char090;

        private char _char091;

        private char _char092;

        private char _char093;

        private char _char094;

        private char _char095;

        private char _char096;

        private char _char097;

        private char _char098;

        private char _char099;

        private char _char100;

        private char _char101;

        private char _char102;

        private char _char103;

        private char _char104;

        private char _char105;

        private char _char106;

        private char _char107;

        private char _char108;

        private char _char109;

        private char _char110;

        private char _char111;

        private char _char112;

        private char _char113;

        private char _char114;

        private char _char115;

        private char _char116;

        private char _char117;

        private char _char118;

        private char _char119;

        private char _char120;

        private char _char121;

        private char _char122;

        private char _char123;

        private char _char124;

        private char _char125;

        private char _char126;

        private char _char127;

        private char _char128;

        private char _char129;

        private char _char130;

        private char _char131;

        private char _char132;

        private char _char133;

        private char _char134;

        private char _char135;

        private char _char136;

        private char _char137;

        private char _char138;

        private char _char139;

        private char _char140;

        private char _char141;

        private char _char142;

        private char _char143;

        private char _char144;

        private char _char145;

        private char _char146;

        private char _char147;

        private char _char148;

        private char _char149;

        private char _char150;

        private char _char151;

        private char _char152;

        private char _char153;

        private char _char154;

        private char _char155;

        private char _char156;

        private char _char157;

        private char _char158;

        private char _char159;

        private char _char160;

        private char _char161;

        private char _char162;

        private char _char163;

        private char _char164;

        private char _char165;

        private char _char166;

        private char _char167;

        private char _char168;

        private char _char169;

        private char _char170;

        private char _char171;

        private char _char172;

        private char _char173;

        private char _char174;

        private char _char175;

        private char _char176;

        private char _char177;

        private char _char178;

        private char _char179;

        private char _char180;

        private char _char181;

        private char _char182;

        private char _char183;

        private char _char184;

        private char _char185;

        private char _char186;

        private char _char187;

        private char _char188;

        private char _char189;

        private char _char190;

        private char _char191;

        private char _char192;

        private char _char193;

        private char _char194;

        private char _char195;

        private char _char196;

        private char _char197;

        private char _char198;

        private char _char199;

        private char _char200;

        private char _char201;

        private char _char202;

        private char _char203;

        private char _char204;

        private char _char205;

        private char _char206;

        private char _char207;

        private char _char208;

        private char _char209;

        private char _char210;

        private char _char211;

        private char _char212;

        private char _char213;

        private char _char214;

        private char _char215;

        private char _char216;

        private char _char217;

        private char _char218;

        private char _char219;

        private char _char220;

        private char _char221;

        private char _char222;

        private char _char223;

        private char _char224;

        private char _char225;

        private char _char226;

        private char _char227;

        private char _char228;

        private char _char229;

        private char _char230;

        private char _char231;

        private char _char232;

        private char _char233;

        private char _char234;

        private char _char235;

        private char _char236;

        private char _char237;

        private char _char238;

        private char _char239;

        private char _char240;

        private char _char241;

        private char _char242;

        private char _char243;

        private char _char244;

        private char _char245;

        private char _char246;

        private char _char247;

        private char _char248;

        private char _char249;

        private char _char250;

        private char _char251;

        private char _char252;

        private char _char253;

        private char _char254;

        private char _char255;

        private char _char256;

        private char _char257;

        private char _char258;

        /// <summary>
        /// This is the last slot, ending the character run 520 bytes after Terminator's start (260
        /// slots × 2 bytes). Adding or removing a slot changes the struct's size and every offset
        /// or size computed from it.
        /// </summary>
        private char _char259;
    }

    /// <summary>
    /// The record's own header is stored separately from CharBuffer.Header. Both live in struct
    /// values, so assigning one leaves the other unchanged.
    /// </summary>
    public ObjectHandle Header;

    /// <summary>
    /// Text is a managed string reference, unlike the buffer's inline characters. It has no fixed
    /// length and is null in a default InteropRecord, so the buffer's 260-slot limit does not apply
    /// to it.
    /// </summary>
    public string Text;

    /// <summary>
    /// The buffer is taken by ref, so the method works on the caller's own variable and does not
    /// copy the roughly 520 bytes of characters plus header. Any write it makes is seen by the
    /// caller, and the argument must be an assignable variable, not a property or a readonly field.
    /// </summary>
    internal void Reset(ref CharBuffer buffer)
    {
    }
}
