/// <summary>
/// Values are offsets: axes and sliders step by 4, point-of-view entries by 4 from 32, buttons by 1
/// from 48. Button31 = 79 ends the range.
/// </summary>
internal enum JoystickObjectType
{
    XAxis = 0,
    YAxis = 4,
    ZAxis = 8,
    XAxisRotation = 12, // 0x0000000C
    YAxisRotation = 16, // 0x00000010
    ZAxisRotation = 20, // 0x00000014
    Button0 = 48, // 0x00000030
    Button1 = 49, // 0x00000031
    Button2 = 50, // 0x00000032
    Button3 = 51, // 0x00000033
    Button4 = 52, // 0x00000034
    Button5 = 53, // 0x00000035
    Button6 = 54, // 0x00000036
    Button7 = 55, // 0x00000037
    Button8 = 56, // 0x00000038
    Button9 = 57, // 0x00000039
    Button10 = 58, // 0x0000003A
    Button11 = 59, // 0x0000003B
    Button12 = 60, // 0x0000003C
    Button13 = 61, // 0x0000003D
    Button14 = 62, // 0x0000003E
    Button15 = 63, // 0x0000003F
    Button16 = 64, // 0x00000040
    Button17 = 65, // 0x00000041
    Button18 = 66, // 0x00000042
    Button19 = 67, // 0x00000043
    Button20 = 68, // 0x00000044
    Button21 = 69, // 0x00000045
    Button22 = 70, // 0x00000046
    Button23 = 71, // 0x00000047
    Button24 = 72, // 0x00000048
    Button25 = 73, // 0x00000049
    Button26 = 74, // 0x0000004A
    Button27 = 75, // 0x0000004B
    Button28 = 76, // 0x0000004C
    Button29 = 77, // 0x0000004D
    Button30 = 78, // 0x0000004E
    Button31 = 79, // 0x0000004F
    Slider0 = 24, // 0x00000018
    Slider1 = 28, // 0x0000001C
    PointOfView0 = 32, // 0x00000020
    PointOfView1 = 36, // 0x00000024
    PointOfView2 = 40, // 0x00000028
    PointOfView3 = 44, // 0x0000002C
}
