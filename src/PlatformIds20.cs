/// <summary>
/// Int constants in the 0x20000000 block, each Base plus an offset.
/// </summary>
internal class PlatformIds20
{
    public const int Base = 536870912;
    public const int Axis10 = 536904193;
    public const int Axis6 = 536936962;
    public const int SystemButton2 = 536888572;
    public const int SystemButton1 = 536872189;
    /// <summary>
    /// Direction4 and Direction5 keep the offsets 50412 and 50404 they have in PlatformIds1C.
    /// </summary>
    public const int Direction4 = 536921324;
    public const int Direction7 = 536954088;
    public const int Button27 = 536888327;
    public const int Direction5 = 536921316;
    public const int Button15 = 536871941;
    public const int SystemButton3 = 536888574;
    public const int Button28 = 536888326;
    public const int Button29 = 536871939;
    public const int Direction2 = 536954080;
    public const int Button30 = 536871938;
    /// <summary>
    /// Button31, 30, 29, 13 and 15 run Base + 1025 through 1029; Button28 and Button27 are 17414
    /// and 17415.
    /// </summary>
    public const int Button31 = 536871937;
    public const int Button13 = 536871940;
    public const int Button10 = 536888833;
}
