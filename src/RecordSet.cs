/*
 * Describes one record in two forms: a managed form that holds its text as an ordinary string, and
 * a nested form whose fields are pinned to a fixed order and size so it can be read or written as
 * one raw block of memory. Both forms start with the same handle and identifier fields. The nested
 * form has no string field. Instead it stores its text inline as a run of 260 UTF-16 characters,
 * so its size stays fixed whatever the text is. No code here moves data between the two forms, and
 * nothing checks how long the text is.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Fields are public and hold no logic, so a default instance has a default Handle, an all-zero
/// Identifier and a null Label.
/// </summary>
internal struct RecordSet {
    /// <summary>
    /// Its type is the same as NativeRecord.Handle, so this value can be copied across field for
    /// field.
    /// </summary>
    public HandleInfo Handle;
    public Guid Identifier;
    /// <summary>
    /// A reference to a managed string of any length. NativeRecord stores its text as inline
    /// characters, so text longer than its 260 slots will not fit there.
    /// </summary>
    public string Label;

    /// <summary>
    /// Sequential keeps the fields in the order they are declared. CharSet.Unicode marshals each
    /// char as two bytes, so the 260 character fields take 520 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    internal struct NativeRecord {
        /// <summary>
        /// First in the layout, so its size and alignment decide where Identifier starts.
        /// </summary>
        public HandleInfo Handle;
        /// <summary>
        /// A Guid is 16 bytes with 4-byte alignment, so the character run that follows starts on an
        /// even offset and needs no padding before it.
        /// </summary>
        public Guid Identifier;
        /// <summary>
        /// The first of 260 character slots. It is the only public one, so code outside the struct
        /// that wants the whole buffer has to start from this field's address and walk the slots
        /// that follow in memory. How the text ends or how its length is stored is not set by this
        /// struct.
        /// </summary>
        public char Initial;
        /// <summary>
        /// The Tail fields are private, so outside code cannot name them. Their only job is to
        /// reserve the remaining 259 slots, one after another, directly after Initial.
        /// </summary>
        private char Tail001;
        private char Tail002;
        private char Tail003;
        private char Tail004;
        private char Tail005;
        private char Tail006;
        private char Tail007;
        private char Tail008;
        private char Tail009;
        private char Tail010;
        private char Tail011;
        private char Tail012;
        private char Tail013;
        private char Tail014;
        private char Tail015;
        private char Tail016;
        private char Tail017;
        private char Tail018;
        private char Tail019;
        private char Tail020;
        private char Tail021;
        private char Tail022;
        private char Tail023;
        private char Tail024;
        private char Tail025;
        private char Tail026;
        private char Tail027;
        private char Tail028;
        private char Tail029;
        private char Tail030;
        private char Tail031;
        private char Tail032;
        private char Tail033;
        private char Tail034;
        private char Tail035;
        private char Tail036;
        private char Tail037;
        private char Tail038;
        private char Tail039;
        private char Tail040;
        private char Tail041;
        private char Tail042;
        private char Tail043;
        private char Tail044;
        private char Tail045;
        private char Tail046;
        private char Tail047;
        private char Tail048;
        private char Tail049;
        private char Tail050;
        private char Tail051;
        private char Tail052;
        private char Tail053;
        private char Tail054;
        private char Tail055;
        private char Tail056;
        private char Tail057;
        private char Tail058;
        private char Tail059;
        private char Tail060;
        private char Tail061;
        private char Tail062;
        private char Tail063;
        private char Tail064;
        private char Tail065;
        private char Tail066;
        private char Tail067;
        private char Tail068;
        private char Tail069;
        private char Tail070;
        private char Tail071;
        private char Tail072;
        private char Tail073;
        private char Tail074;
        private char Tail075;
        private char Tail076;
        private char Tail077;
        private char Tail078;
        private char Tail079;
        private char Tail080;
        private char Tail081;
        private char Tail082;
        private char Tail083;
        private char Tail084;
        private char Tail085;
        private char Tail086;
        private char Tail087;
        private char Tail088;
        private char Tail089;
        private char Tail090;
        private char Tail091;
        private char Tail092;
        private char Tail093;
        private char Tail094;
        private char Tail095;
        private char Tail096;
        private char Tail097;
        private char Tail098;
        private char Tail099;
        private char Tail100;
        private char Tail101;
        private char Tail102;
        private char Tail103;
        private char Tail104;
        private char Tail105;
        private char Tail106;
        private char Tail107;
        private char Tail108;
        private char Tail109;
        private char Tail110;
        private char Tail111;
        private char Tail112;
        private char Tail113;
        private char Tail114;
        private char Tail115;
        private char Tail116;
        private char Tail117;
        private char Tail118;
        private char Tail119;
        private char Tail120;
        private char Tail121;
        private char Tail122;
        private char Tail123;
        private char Tail124;
        private char Tail125;
        private char Tail126;
        private char Tail127;
        private char Tail128;
        private char Tail129;
        private char Tail130;
        private char Tail131;
        private char Tail132;
        private char Tail133;
        private char Tail134;
        private char Tail135;
        private char Tail136;
        private char Tail137;
        private char Tail138;
        private char Tail139;
        private char Tail140;
        private char Tail141;
        private char Tail142;
        private char Tail143;
        private char Tail144;
        private char Tail145;
        private char Tail146;
        private char Tail147;
        private char Tail148;
        private char Tail149;
        private char Tail150;
        private char Tail151;
        private char Tail152;
        private char Tail153;
        private char Tail154;
        private char Tail155;
        private char Tail156;
        private char Tail157;
        private char Tail158;
        private char Tail159;
        private char Tail160;
        private char Tail161;
        private char Tail162;
        private char Tail163;
        private char Tail164;
        private char Tail165;
        private char Tail166;
        private char Tail167;
        private char Tail168;
        private char Tail169;
        private char Tail170;
        private char Tail171;
        private char Tail172;
        private char Tail173;
        private char Tail174;
        private char Tail175;
        private char Tail176;
        private char Tail177;
        private char Tail178;
        private char Tail179;
        private char Tail180;
        private char Tail181;
        private char Tail182;
        private char Tail183;
        private char Tail184;
        private char Tail185;
        private char Tail186;
        private char Tail187;
        private char Tail188;
        private char Tail189;
        private char Tail190;
        private char Tail191;
        private char Tail192;
        private char Tail193;
        private char Tail194;
        private char Tail195;
        private char Tail196;
        private char Tail197;
        private char Tail198;
        private char Tail199;
        private char Tail200;
        private char Tail201;
        private char Tail202;
        private char Tail203;
        private char Tail204;
        private char Tail205;
        private char Tail206;
        private char Tail207;
        private char Tail208;
        private char Tail209;
        private char Tail210;
        private char Tail211;
        private char Tail212;
        private char Tail213;
        private char Tail214;
        private char Tail215;
        private char Tail216;
        private char Tail217;
        private char Tail218;
        private char Tail219;
        private char Tail220;
        private char Tail221;
        private char Tail222;
        private char Tail223;
        private char Tail224;
        private char Tail225;
        private char Tail226;
        private char Tail227;
        private char Tail228;
        private char Tail229;
        private char Tail230;
        private char Tail231;
        private char Tail232;
        private char Tail233;
        private char Tail234;
        private char Tail235;
        private char Tail236;
        private char Tail237;
        private char Tail238;
        private char Tail239;
        private char Tail240;
        private char Tail241;
        private char Tail242;
        private char Tail243;
        private char Tail244;
        private char Tail245;
        private char Tail246;
        private char Tail247;
        private char Tail248;
        private char Tail249;
        private char Tail250;
        private char Tail251;
        private char Tail252;
        private char Tail253;
        private char Tail254;
        private char Tail255;
        private char Tail256;
        private char Tail257;
        private char Tail258;
        /// <summary>
        /// This is the 260th and last slot, so the buffer ends with this field. Adding or removing
        /// a Tail field changes the buffer's length and the struct's total size, which moves
        /// everything for any code that reads this struct as raw memory.
        /// </summary>
        private char Tail259;
    }
}
