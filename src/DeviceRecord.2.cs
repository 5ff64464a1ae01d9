/// <summary>
/// Holds one device entry in two shapes. The outer struct keeps its text as a managed string in
/// Title. The nested UnicodeRecord repeats the same thirteen numeric and handle fields in the same
/// order, then reserves 260 UTF-16 characters inline where that string would be. Because the nested
/// struct uses sequential layout and holds no references, its fields sit at fixed offsets in
/// declaration order, so it can be copied to or from unmanaged memory as one block. Keeping the two
/// shapes in step means changing both whenever a field is added, removed or moved.
/// </summary>
internal struct DeviceRecord {
  /// <summary>
  /// Unlike the other fields, Kind is internal, so code outside this assembly can't reach it here,
  /// while its counterpart in UnicodeRecord is public.
  /// </summary>
  internal int Kind;

  public int Width;

  public int Height;

  public int Depth;

  /// <summary>
  /// Handle and Address are nint, so each is 4 bytes in a 32-bit process and 8 bytes in a 64-bit
  /// one, and the offsets of every field after them differ between the two.
  /// </summary>
  public nint Handle;

  /// <summary>
  /// System.Guid is a 16-byte value type, so Uid is stored inline in the struct rather than
  /// referenced.
  /// </summary>
  public System.Guid Uid;

  public int Offset;

  public int Length;

  public int Stride;

  public int Pitch;

  public nint Address;

  /// <summary>
  /// Timestamp is 8 bytes, and under sequential layout the runtime may insert padding before it to
  /// keep it aligned.
  /// </summary>
  public long Timestamp;

  public int Status;

  /// <summary>
  /// Title is the only reference field, which makes DeviceRecord non-blittable. In a
  /// default-initialized record it is null, not an empty string.
  /// </summary>
  public string Title;

  /// <summary>
  /// Sequential layout keeps the marshaled field order equal to declaration order. CharSet.Unicode
  /// makes each char marshal as a 2-byte UTF-16 unit, so the trailing text area is 260 × 2 = 520
  /// bytes.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  internal struct UnicodeRecord
  {
    /// <summary>
    /// These leading fields match DeviceRecord one for one, in the same order and types, so the two
    /// shapes differ only in how the text is held.
    /// </summary>
    public int Kind;

    public int Width;

    public int Height;

    public int Depth;

    /// <summary>
    /// Being nint, Handle keeps this struct's size and later offsets dependent on the process
    /// bitness, just as in the outer struct.
    /// </summary>
    public nint Handle;

    public System.Guid Uid;

    public int Offset;

    public int Length;

    public int Stride;

    public int Pitch;

    public nint Address;

    public long Timestamp;

    public int Status;

    /// <summary>
    /// Caption is the first of 260 consecutive char fields that together form one inline text area.
    /// Only Caption is public, so outside code sees a single character by name; the full text lies
    /// in the memory that follows it.
    /// </summary>
    public char Caption;

    /// <summary>
    /// No member shown here reads this or any of the other private characters by name. They exist
    /// to reserve space in the layout directly after Caption.
    /// </summary>
    private char captionChar001;

    private char captionChar002;

    private char captionChar003;

    private char captionChar004;

    private char captionChar005;

    private char captionChar006;

    private char captionChar007;

    private char captionChar008;

    private char captionChar009;

    private char captionChar010;

    private char captionChar011;

    private char captionChar012;

    private char captionChar013;

    private char captionChar014;

    private char captionChar015;

    private char captionChar016;

    private char captionChar017;

    private char captionChar018;

    private char captionChar019;

    private char captionChar020;

    private char captionChar021;

    private char captionChar022;

    private char captionChar023;

    private char captionChar024;

    private char captionChar025;

    private char captionChar026;

    private char captionChar027;

    private char captionChar028;

    private char captionChar029;

    private char captionChar030;

    private char captionChar031;

    private char captionChar032;

    private char captionChar033;

    private char captionChar034;

    private char captionChar035;

    private char captionChar036;

    private char captionChar037;

    private char captionChar038;

    private char captionChar039;

    private char captionChar040;

    private char captionChar041;

    private char captionChar042;

    private char captionChar043;

    private char captionChar044;

    private char captionChar045;

    private char captionChar046;

    private char captionChar047;

    private char captionChar048;

    private char captionChar049;

    private char captionChar050;

    private char captionChar051;

    private char captionChar052;

    private char captionChar053;

    private char captionChar054;

    private char captionChar055;

    private char captionChar056;

    private char captionChar057;

    private char captionChar058;

    private char captionChar059;

    private char captionChar060;

    private char captionChar061;

    private char captionChar062;

    private char captionChar063;

    private char captionChar064;

    private char captionChar065;

    private char captionChar066;

    private char captionChar067;

    private char captionChar068;

    private char captionChar069;

    private char captionChar070;

    private char captionChar071;

    private char captionChar072;

    private char captionChar073;

    private char captionChar074;

    private char captionChar075;

    private char captionChar076;

    private char captionChar077;

    private char captionChar078;

    private char captionChar079;

    private char captionChar080;

    private char captionChar081;

    private char captionChar082;

    private char captionChar083;

    private char captionChar084;

    private char captionChar085;

    private char captionChar086;

    private char captionChar087;

    private char captionChar088;

    private char captionChar089;

    private char captionChar090;

    private char captionChar091;

    private char captionChar092;

    private char captionChar093;

    private char captionChar094;

    private char captionChar095;

    private char captionChar096;

    private char captionChar097;

    private char captionChar098;

    private char captionChar099;

    private char captionChar100;

    private char captionChar101;

    private char captionChar102;

    private char captionChar103;

    private char captionChar104;

    private char captionChar105;

    private char captionChar106;

    private char captionChar107;

    private char captionChar108;

    private char captionChar109;

    private char captionChar110;

    private char captionChar111;

    private char captionChar112;

    private char captionChar113;

    private char captionChar114;

    private char captionChar115;

    private char captionChar116;

    private char captionChar117;

    private char captionChar118;

    private char captionChar119;

    private char captionChar120;

    private char captionChar121;

    private char captionChar122;

    private char captionChar123;

    private char captionChar124;

    private char captionChar125;

    private char captionChar126;

    private char captionChar127;

    private char captionChar128;

    private char captionChar129;

    /// <summary>
    /// Renaming these private fields changes nothing. Inserting, deleting or retyping one, however,
    /// changes the struct size and the length of the text area.
    /// </summary>
    private char captionChar130;

    private char captionChar131;

    private char captionChar132;

    private char captionChar133;

    private char captionChar134;

    private char captionChar135;

    private char captionChar136;

    private char captionChar137;

    private char captionChar138;

    private char captionChar139;

    private char captionChar140;

    private char captionChar141;

    private char captionChar142;

    private char captionChar143;

    private char captionChar144;

    private char captionChar145;

    private char captionChar146;

    private char captionChar147;

    private char captionChar148;

    private char captionChar149;

    private char captionChar150;

    private char captionChar151;

    private char captionChar152;

    private char captionChar153;

    private char captionChar154;

    private char captionChar155;

    private char captionChar156;

    private char captionChar157;

    private char captionChar158;

    private char captionChar159;

    private char captionChar160;

    private char captionChar161;

    private char captionChar162;

    private char captionChar163;

    private char captionChar164;

    private char captionChar165;

    private char captionChar166;

    private char captionChar167;

    private char captionChar168;

    private char captionChar169;

    private char captionChar170;

    private char captionChar171;

    private char captionChar172;

    private char captionChar173;

    private char captionChar174;

    private char captionChar175;

    private char captionChar176;

    private char captionChar177;

    private char captionChar178;

    private char captionChar179;

    private char captionChar180;

    private char captionChar181;

    private char captionChar182;

    private char captionChar183;

    private char captionChar184;

    private char captionChar185;

    private char captionChar186;

    private char captionChar187;

    private char captionChar188;

    private char captionChar189;

    private char captionChar190;

    private char captionChar191;

    private char captionChar192;

    private char captionChar193;

    private char captionChar194;

    private char captionChar195;

    private char captionChar196;

    private char captionChar197;

    private char captionChar198;

    private char captionChar199;

    private char captionChar200;

    private char captionChar201;

    private char captionChar202;

    private char captionChar203;

    private char captionChar204;

    private char captionChar205;

    private char captionChar206;

    private char captionChar207;

    private char captionChar208;

    private char captionChar209;

    private char captionChar210;

    private char captionChar211;

    private char captionChar212;

    private char captionChar213;

    private char captionChar214;

    private char captionChar215;

    private char captionChar216;

    private char captionChar217;

    private char captionChar218;

    private char captionChar219;

    private char captionChar220;

    private char captionChar221;

    private char captionChar222;

    private char captionChar223;

    private char captionChar224;

    private char captionChar225;

    private char captionChar226;

    private char captionChar227;

    private char captionChar228;

    private char captionChar229;

    private char captionChar230;

    private char captionChar231;

    private char captionChar232;

    private char captionChar233;

    private char captionChar234;

    private char captionChar235;

    private char captionChar236;

    private char captionChar237;

    private char captionChar238;

    private char captionChar239;

    private char captionChar240;

    private char captionChar241;

    private char captionChar242;

    private char captionChar243;

    private char captionChar244;

    private char captionChar245;

    private char captionChar246;

    private char captionChar247;

    private char captionChar248;

    private char captionChar249;

    private char captionChar250;

    private char captionChar251;

    private char captionChar252;

    private char captionChar253;

    private char captionChar254;

    private char captionChar255;

    private char captionChar256;

    private char captionChar257;

    private char captionChar258;

    /// <summary>
    /// This is the last reserved character: Caption plus these 259 gives 260 characters, ending the
    /// struct at 520 bytes past Caption's offset.
    /// </summary>
    private char captionChar259;
  }
}
