/*
 * Defines a window-placement record in two shapes. The outer struct holds the caption as a string
 * and the points in a heap array. The nested fixed-size struct holds the same values inline. The
 * nested struct declares its fields in the same order as the outer one, but replaces the caption
 * with a run of 260 char fields and the point array with five Point fields. Under sequential
 * layout this makes the whole record one contiguous block. The Points getter allocates five
 * entries, matching the five inline points.
 */
using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX;
using Point = Rewired.Libraries.SharpDX.Point;
/// <summary>
/// Managed form of the record, where variable data lives in reference types instead of inline
/// fields.
/// </summary>
internal struct WindowPlacement
{
/// <summary>
/// Counterpart of the 260-char inline run in FixedTextBuffer. The string itself has no length limit
/// here.
/// </summary>
public string Caption;
public int Flags;
public int ShowCommand;
public Rectangle NormalBounds;
public int MinPositionX;
public int MinPositionY;
/// <summary>
/// Backing array for Points. It stays null until Points is first read, so a default-initialized
/// struct carries no array.
/// </summary>
internal Point[] pointBuffer;
public Rectangle RestoredBounds;
public int Revision;
/// <summary>
/// Lazily creates a five-element array on first read and returns that same array afterwards.
/// Because this is a struct, copies made after the first read share the array reference, so writes
/// through one copy's Points are seen by the others. Copies made before the first read each
/// allocate their own array.
/// </summary>
public Point[] Points
{
get
{
return pointBuffer ?? (pointBuffer = new Point[5]);
}
}
/// <summary>
/// Takes the buffer by reference so that Reset runs on the caller's storage rather than on a copy
/// of the whole fixed-size struct.
/// </summary>
internal void ResetBuffer(ref WindowPlacement.FixedTextBuffer buffer)
{
buffer.Reset();
}
/// <summary>
/// Sequential layout keeps the fields in declaration order, so the 260 char fields form one
/// contiguous text area followed by the numeric fields. CharSet.Unicode marshals each char as a
/// two-byte UTF-16 unit.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct FixedTextBuffer
{
/// <summary>
/// Start of the inline text area. FirstChar plus char001 through char259 give 260 characters. Only
/// this first field is public, so the rest of the run is reached through its position rather than
/// by name.
/// </summary>
public char FirstChar;
private char char001;
private char char002;
private char char003;
private char char004;
private char char005;
private char char006;
private char char007;
private char char008;
private char char009;
private char char010;
private char char011;
private char char012;
private char char013;
private char char014;
private char char015;
private char char016;
private char char017;
private char char018;
private char char019;
private char char020;
private char char021;
private char char022;
private char char023;
private char char024;
private char char025;
private char char026;
private char char027;
private char char028;
private char char029;
private char char030;
private char char031;
private char char032;
private char char033;
private char char034;
private char char035;
private char char036;
private char char037;
private char char038;
private char char039;
private char char040;
private char char041;
private char char042;
private char char043;
private char char044;
private char char045;
private char char046;
private char char047;
private char char048;
private char char049;
private char char050;
private char char051;
private char char052;
private char char053;
private char char054;
private char char055;
private char char056;
private char char057;
private char char058;
private char char059;
private char char060;
private char char061;
private char char062;
private char char063;
private char char064;
private char char065;
private char char066;
private char char067;
private char char068;
private char char069;
private char char070;
private char char071;
private char char072;
private char char073;
private char char074;
private char char075;
private char char076;
private char char077;
private char char078;
private char char079;
private char char080;
private char char081;
private char char082;
private char char083;
private char char084;
private char char085;
private char char086;
private char char087;
private char char088;
private char char089;
private char char090;
private char char091;
private char char092;
private char char093;
private char char094;
private char char095;
private char char096;
private char char097;
private char char098;
private char char099;
private char char100;
private char char101;
private char char102;
private char char103;
private char char104;
private char char105;
private char char106;
private char char107;
private char char108;
private char char109;
private char char110;
private char char111;
private char char112;
private char char113;
private char char114;
private char char115;
private char char116;
private char char117;
private char char118;
private char char119;
private char char120;
private char char121;
private char char122;
private char char123;
private char char124;
private char char125;
private char char126;
private char char127;
private char char128;
private char char129;
private char char130;
private char char131;
private char char132;
private char char133;
private char char134;
private char char135;
private char char136;
private char char137;
private char char138;
private char char139;
private char char140;
private char char141;
private char char142;
private char char143;
private char char144;
private char char145;
private char char146;
private char char147;
private char char148;
private char char149;
private char char150;
private char char151;
private char char152;
private char char153;
private char char154;
private char char155;
private char char156;
private char char157;
private char char158;
private char char159;
private char char160;
private char char161;
private char char162;
private char char163;
private char char164;
private char char165;
private char char166;
private char char167;
private char char168;
private char char169;
private char char170;
private char char171;
private char char172;
private char char173;
private char char174;
private char char175;
private char char176;
private char char177;
private char char178;
private char char179;
private char char180;
private char char181;
private char char182;
private char char183;
private char char184;
private char char185;
private char char186;
private char char187;
private char char188;
private char char189;
private char char190;
private char char191;
private char char192;
private char char193;
private char char194;
private char char195;
private char char196;
private char char197;
private char char198;
private char char199;
private char char200;
private char char201;
private char char202;
private char char203;
private char char204;
private char char205;
private char char206;
private char char207;
private char char208;
private char char209;
private char char210;
private char char211;
private char char212;
private char char213;
private char char214;
private char char215;
private char char216;
private char char217;
private char char218;
private char char219;
private char char220;
private char char221;
private char char222;
private char char223;
private char char224;
private char char225;
private char char226;
private char char227;
private char char228;
private char char229;
private char char230;
private char char231;
private char char232;
private char char233;
private char char234;
private char char235;
private char char236;
private char char237;
private char char238;
private char char239;
private char char240;
private char char241;
private char char242;
private char char243;
private char char244;
private char char245;
private char char246;
private char char247;
private char char248;
private char char249;
private char char250;
private char char251;
private char char252;
private char char253;
private char char254;
private char char255;
private char char256;
private char char257;
private char char258;
private char char259;
/// <summary>
/// Fields from here on repeat WindowPlacement's fields by name and order, so values can be matched
/// one-to-one between the two shapes.
/// </summary>
public int Flags;
public int ShowCommand;
public Rectangle NormalBounds;
public int MinPositionX;
public int MinPositionY;
/// <summary>
/// Start of the inline point area. FirstPoint plus point2 through point5 give five points, the same
/// count that the Points getter allocates.
/// </summary>
public Point FirstPoint;
private Point point2;
private Point point3;
private Point point4;
private Point point5;
/// <summary>
/// Follows the point area, mirroring the outer struct where RestoredBounds comes after the point
/// array.
/// </summary>
public Rectangle RestoredBounds;
public int Revision;
internal void Reset()
{
}
}
}
