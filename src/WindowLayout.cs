/*
 * Holds a window's layout as managed fields in WindowLayout, and defines LayoutBuffer, a
 * sequentially laid out struct with a fixed 260-character inline text area followed by integer,
 * rectangle and point fields in declared order. The five Points in LayoutBuffer (Anchor and four
 * private corners) sit back to back, matching the five-element array that WindowLayout.Corners
 * hands out. ResetBuffer passes a caller's LayoutBuffer by reference to its Reset method.
 */
using Rewired.Libraries.SharpDX;
internal struct WindowLayout {
    public string Title;
    public int Width;
    public int Height;
    public Rectangle Bounds;
    public int Flags;
    public int ShowState;
    /// <summary>
    /// Allocates the five-element array on first read and reuses it after that. Because
    /// WindowLayout is a struct, copies taken after that read share one array, while copies taken
    /// before it each allocate their own.
    /// </summary>
    public Point[] Corners { get { return pointBuffer ?? (pointBuffer = new Point[5]); } }
    /// <summary>
    /// Backing field for Corners; it stays null until Corners is first read.
    /// </summary>
    internal Point[] pointBuffer;
    public Rectangle NormalBounds;
    public int Mode;
    /// <summary>
    /// Takes the buffer by ref so that Reset acts on the caller's instance rather than on a copy.
    /// </summary>
    internal void ResetBuffer(ref LayoutBuffer buffer) { buffer.Reset(); }

    /// <summary>
    /// Sequential layout keeps fields in declared order, and the Unicode charset makes each char
    /// two bytes when marshalled.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal struct LayoutBuffer {
        #pragma warning disable 169
        /// <summary>
        /// Only Char1 is public; the other 259 private fields exist to reserve space, giving 260
        /// chars inline with no array allocation.
        /// </summary>
        public char Char1; char Char2; char Char3; char Char4; char Char5; char Char6; char Char7; char Char8; char Char9; char Char10; char Char11; char Char12; char Char13; char Char14; char Char15; char Char16; char Char17; char Char18; char Char19; char Char20; char Char21; char Char22; char Char23; char Char24; char Char25; char Char26; char Char27; char Char28; char Char29; char Char30; char Char31; char Char32; char Char33; char Char34; char Char35; char Char36; char Char37; char Char38; char Char39; char Char40; char Char41; char Char42; char Char43; char Char44; char Char45; char Char46; char Char47; char Char48; char Char49; char Char50; char Char51; char Char52; char Char53; char Char54; char Char55; char Char56; char Char57; char Char58; char Char59; char Char60; char Char61; char Char62; char Char63; char Char64; char Char65; char Char66; char Char67; char Char68; char Char69; char Char70; char Char71; char Char72; char Char73; char Char74; char Char75; char Char76; char Char77; char Char78; char Char79; char Char80; char Char81; char Char82; char Char83; char Char84; char Char85; char Char86; char Char87; char Char88; char Char89; char Char90; char Char91; char Char92; char Char93; char Char94; char Char95; char Char96; char Char97; char Char98; char Char99; char Char100; char Char101; char Char102; char Char103; char Char104; char Char105; char Char106; char Char107; char Char108; char Char109; char Char110; char Char111; char Char112; char Char113; char Char114; char Char115; char Char116; char Char117; char Char118; char Char119; char Char120; char Char121; char Char122; char Char123; char Char124; char Char125; char Char126; char Char127; char Char128; char Char129; char Char130; char Char131; char Char132; char Char133; char Char134; char Char135; char Char136; char Char137; char Char138; char Char139; char Char140; char Char141; char Char142; char Char143; char Char144; char Char145; char Char146; char Char147; char Char148; char Char149; char Char150; char Char151; char Char152; char Char153; char Char154; char Char155; char Char156; char Char157; char Char158; char Char159; char Char160; char Char161; char Char162; char Char163; char Char164; char Char165; char Char166; char Char167; char Char168; char Char169; char Char170; char Char171; char Char172; char Char173; char Char174; char Char175; char Char176; char Char177; char Char178; char Char179; char Char180; char Char181; char Char182; char Char183; char Char184; char Char185; char Char186; char Char187; char Char188; char Char189; char Char190; char Char191; char Char192; char Char193; char Char194; char Char195; char Char196; char Char197; char Char198; char Char199; char Char200; char Char201; char Char202; char Char203; char Char204; char Char205; char Char206; char Char207; char Char208; char Char209; char Char210; char Char211; char Char212; char Char213; char Char214; char Char215; char Char216; char Char217; char Char218; char Char219; char Char220; char Char221; char Char222; char Char223; char Char224; char Char225; char Char226; char Char227; char Char228; char Char229; char Char230; char Char231; char Char232; char Char233; char Char234; char Char235; char Char236; char Char237; char Char238; char Char239; char Char240; char Char241; char Char242; char Char243; char Char244; char Char245; char Char246; char Char247; char Char248; char Char249; char Char250; char Char251; char Char252; char Char253; char Char254; char Char255; char Char256; char Char257; char Char258; char Char259; char Char260;
        #pragma warning restore 169
        public int Left;
        public int Top;
        /// <summary>
        /// Bounds sits between the Left/Top and Right/Bottom pairs, so its place here fixes its
        /// offset; reordering would shift every later field.
        /// </summary>
        public Rectangle Bounds;
        public int Right;
        public int Bottom;
        public Point Anchor;
        #pragma warning disable 169
        /// <summary>
        /// Together with Anchor these give five consecutive Points; they are private and never
        /// read, so warning 169 is suppressed around them.
        /// </summary>
        private Point Corner2; private Point Corner3; private Point Corner4; private Point Corner5;
        #pragma warning restore 169
        public Rectangle NormalBounds;
        public int Mode;
        internal void Reset() { }
    }
}
