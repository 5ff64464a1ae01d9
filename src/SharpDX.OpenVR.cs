/*
 * Describes a display device in two shapes: a managed struct that holds a string name and a corner
 * array created on first use, and a nested sequential-layout struct that holds the same values
 * inline at fixed offsets. The nested struct writes out a 260-character name buffer and five
 * corner points as separate fields, so its size and field order are set by its declaration alone.
 * Both carry width, height, bounds, dpi, rotation, corners, work area and handle in the same
 * order. The only behaviour is the lazy corner array and a helper that passes a nested struct by
 * reference to its Clear method.
 */
using Rewired.Libraries.SharpDX;
using System.Runtime.InteropServices;

/// <summary>
/// Managed form of the device record. Because it is a struct, assignment copies every field, but
/// CornerPoints is copied as a reference, so copies made after the array exists share one corner
/// array.
/// </summary>
internal struct DisplayDeviceInfo
{
    /// <summary>
    /// Counterpart of the inline name in NativeData, which holds at most 260 characters; this
    /// string has no length limit of its own.
    /// </summary>
    public string DeviceName;
    public int Width;
    public int Height;
    public Rewired.Libraries.SharpDX.Rectangle Bounds;
    public int Dpi;
    public int Rotation;
    /// <summary>
    /// Backing storage for Corners, left null until Corners is first read. Being internal, code in
    /// the same assembly can assign or test it without forcing an allocation.
    /// </summary>
    internal Rewired.Libraries.SharpDX.Point[] CornerPoints;
    public Rewired.Libraries.SharpDX.Rectangle WorkArea;
    public int Handle;
    /// <summary>
    /// The five slots match the five inline Point fields of NativeData, Corner through corner5.
    /// </summary>
    public Rewired.Libraries.SharpDX.Point[] Corners
    {
        get
        {
            // The ?? stores a new array into this instance on the first read and returns it; later
            // reads return that same array. Because the struct is a value type, reading Corners
            // through a temporary copy, such as a method's return value or a readonly field,
            // stores the array only in that copy, so the original stays null and each such read
            // allocates again.
            return this.CornerPoints ?? (this.CornerPoints = new Rewired.Libraries.SharpDX.Point[5]);
        }
    }

    /// <summary>
    /// Takes the buffer by ref so that Clear acts on the caller's struct rather than on a copy; it
    /// reads no state of this instance.
    /// </summary>
    internal void ClearNameBuffer(ref DisplayDeviceInfo.NativeData buffer)
    {
        buffer.Clear();
    }

    /// <summary>
    /// Sequential layout fixes the field order for marshaling, and CharSet.Unicode makes each char
    /// field two bytes wide, so the name run occupies 520 bytes ahead of Width. Adding, removing or
    /// reordering any field shifts the offset of every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    internal struct NativeData
    {
        /// <summary>
        /// First of 260 consecutive char fields, Name plus nameChar1 through nameChar259, which
        /// together form a fixed-size inline name buffer. Only this one is public and marks the
        /// start of the run; character i lies 2*i bytes after it, so the last, index 259, sits 518
        /// bytes in.
        /// </summary>
        public char Name;
        /// <summary>
        /// Private filler that reserves space in the name buffer; their count, not their names,
        /// sets the buffer length of 260.
        /// </summary>
        private char nameChar1;
        private char nameChar2;
        private char nameChar3;
        private char nameChar4;
        private char nameChar5;
        private char nameChar6;
        private char nameChar7;
        private char nameChar8;
        private char nameChar9;
        private char nameChar10;
        private char nameChar11;
        private char nameChar12;
        private char nameChar13;
        private char nameChar14;
        private char nameChar15;
        private char nameChar16;
        private char nameChar17;
        private char nameChar18;
        private char nameChar19;
        private char nameChar20;
        private char nameChar21;
        private char nameChar22;
        private char nameChar23;
        private char nameChar24;
        private char nameChar25;
        private char nameChar26;
        private char nameChar27;
        private char nameChar28;
        private char nameChar29;
        private char nameChar30;
        private char nameChar31;
        private char nameChar32;
        private char nameChar33;
        private char nameChar34;
        private char nameChar35;
        private char nameChar36;
        private char nameChar37;
        private char nameChar38;
        private char nameChar39;
        private char nameChar40;
        private char nameChar41;
        private char nameChar42;
        private char nameChar43;
        private char nameChar44;
        private char nameChar45;
        private char nameChar46;
        private char nameChar47;
        private char nameChar48;
        private char nameChar49;
        private char nameChar50;
        private char nameChar51;
        private char nameChar52;
        private char nameChar53;
        private char nameChar54;
        private char nameChar55;
        private char nameChar56;
        private char nameChar57;
        private char nameChar58;
        private char nameChar59;
        private char nameChar60;
        private char nameChar61;
        private char nameChar62;
        private char nameChar63;
        private char nameChar64;
        private char nameChar65;
        private char nameChar66;
        private char nameChar67;
        private char nameChar68;
        private char nameChar69;
        private char nameChar70;
        private char nameChar71;
        private char nameChar72;
        private char nameChar73;
        private char nameChar74;
        private char nameChar75;
        private char nameChar76;
        private char nameChar77;
        private char nameChar78;
        private char nameChar79;
        private char nameChar80;
        private char nameChar81;
        private char nameChar82;
        private char nameChar83;
        private char nameChar84;
        private char nameChar85;
        private char nameChar86;
        private char nameChar87;
        private char nameChar88;
        private char nameChar89;
        private char nameChar90;
        private char nameChar91;
        private char nameChar92;
        private char nameChar93;
        private char nameChar94;
        private char nameChar95;
        private char nameChar96;
        private char nameChar97;
        private char nameChar98;
        private char nameChar99;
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
        /// Last name slot, index 259. Width follows directly at byte offset 520 from the start of
        /// the struct, which is already a multiple of four, so no padding comes between them.
        /// </summary>
        private char nameChar259;
        /// <summary>
        /// Width through Rotation mirror the managed fields of the same names, in the same order.
        /// </summary>
        public int Width;
        public int Height;
        public Rewired.Libraries.SharpDX.Rectangle Bounds;
        public int Dpi;
        public int Rotation;
        /// <summary>
        /// Corner and corner2 through corner5 form five inline points, the fixed-size counterpart
        /// of the five-element Corners array. As with Name, only the first point is public and
        /// marks the start of the run.
        /// </summary>
        public Rewired.Libraries.SharpDX.Point Corner;
        private Rewired.Libraries.SharpDX.Point corner2;
        private Rewired.Libraries.SharpDX.Point corner3;
        private Rewired.Libraries.SharpDX.Point corner4;
        private Rewired.Libraries.SharpDX.Point corner5;
        public Rewired.Libraries.SharpDX.Rectangle WorkArea;
        /// <summary>
        /// Handle is the last field, so a field appended after it leaves every earlier offset
        /// unchanged.
        /// </summary>
        public int Handle;

        /// <summary>
        /// Called by DisplayDeviceInfo.ClearNameBuffer on the buffer passed in by ref.
        /// </summary>
        internal void Clear()
        {
        }
    }
}
