using System;
using System.Runtime.InteropServices;

/// <summary>
/// Managed form of a record whose fixed-layout counterpart is the nested TextBuffer. Each public
/// field here has a same-named field there, with Title and Entries standing in for the inline text
/// and Matrix slots.
/// </summary>
internal struct PackedRecord {
  /// <summary>
  /// Sequential layout keeps fields in declaration order, so reordering, adding or removing a field
  /// shifts every later offset. The Unicode charset keeps each char at two bytes.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet =
  System.Runtime.InteropServices.CharSet.Unicode)]
  internal struct TextBuffer {
    /// <summary>
    /// FirstChar starts a 260-char inline text block. The other 259 chars are private, so code
    /// reaches the text through FirstChar's address or the marshaler.
    /// </summary>
    public char FirstChar;
    /// <summary>
    /// These fields reserve room: 260 chars at two bytes each put 520 bytes before Width.
    /// </summary>
    char Char2, Char3, Char4, Char5, Char6, Char7, Char8, Char9, Char10,
    Char11, Char12, Char13, Char14, Char15, Char16, Char17, Char18, Char19, Char20,
    Char21, Char22, Char23, Char24, Char25, Char26, Char27, Char28, Char29, Char30,
    Char31, Char32, Char33, Char34, Char35, Char36, Char37, Char38, Char39, Char40,
    Char41, Char42, Char43, Char44, Char45, Char46, Char47, Char48, Char49, Char50,
    Char51, Char52, Char53, Char54, Char55, Char56, Char57, Char58, Char59, Char60,
    Char61, Char62, Char63, Char64, Char65, Char66, Char67, Char68, Char69, Char70,
    Char71, Char72, Char73, Char74, Char75, Char76, Char77, Char78, Char79, Char80,
    Char81, Char82, Char83, Char84, Char85, Char86, Char87, Char88, Char89, Char90,
    Char91, Char92, Char93, Char94, Char95, Char96, Char97, Char98, Char99, Char100,
    Char101, Char102, Char103, Char104, Char105, Char106, Char107, Char108, Char109, Char110,
    Char111, Char112, Char113, Char114, Char115, Char116, Char117, Char118, Char119, Char120,
    Char121, Char122, Char123, Char124, Char125, Char126, Char127, Char128, Char129, Char130,
    Char131, Char132, Char133, Char134, Char135, Char136, Char137, Char138, Char139, Char140,
    Char141, Char142, Char143, Char144, Char145, Char146, Char147, Char148, Char149, Char150,
    Char151, Char152, Char153, Char154, Char155, Char156, Char157, Char158, Char159, Char160,
    Char161, Char162, Char163, Char164, Char165, Char166, Char167, Char168, Char169, Char170,
    Char171, Char172, Char173, Char174, Char175, Char176, Char177, Char178, Char179, Char180,
    Char181, Char182, Char183, Char184, Char185, Char186, Char187, Char188, Char189, Char190,
    Char191, Char192, Char193, Char194, Char195, Char196, Char197, Char198, Char199, Char200,
    Char201, Char202, Char203, Char204, Char205, Char206, Char207, Char208, Char209, Char210,
    Char211, Char212, Char213, Char214, Char215, Char216, Char217, Char218, Char219, Char220,
    Char221, Char222, Char223, Char224, Char225, Char226, Char227, Char228, Char229, Char230,
    Char231, Char232, Char233, Char234, Char235, Char236, Char237, Char238, Char239, Char240,
    Char241, Char242, Char243, Char244, Char245, Char246, Char247, Char248, Char249, Char250,
    Char251, Char252, Char253, Char254, Char255, Char256, Char257, Char258, Char259, Char260;
    public int Width;
    public int Height;
    public Coordinate Origin;
    public int Left;
    public int Top;
    /// <summary>
    /// ChildItems and the four reserved fields form five consecutive Matrix slots, which keep
    /// Bounds and Flags at fixed offsets.
    /// </summary>
    public Matrix ChildItems;
    Matrix reserved1;
    Matrix reserved2;
    Matrix reserved3;
    Matrix reserved4;
    public Coordinate Bounds;
    public int Flags;
  }
  /// <summary>
  /// A string reference rather than inline chars, so this struct sets no text length.
  /// </summary>
  public string Title;
  public int Width;
  public int Height;
  public Coordinate Origin;
  public int Left;
  public int Top;
  /// <summary>
  /// An array reference in place of TextBuffer's five inline Matrix slots, and its length is not
  /// bounded here.
  /// </summary>
  internal Matrix[] Entries;
  public Coordinate Bounds;
  public int Flags;
}
