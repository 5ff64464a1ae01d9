/// <summary>
/// RegisterBase through Register5 (0x00–0x14) and Control24 through Control44 (0x18–0x2C) form one
/// run that steps by 4, though they are listed out of value order. ExtendedRegister48 through 79
/// then step by 1, and each name's number equals its value, so from 0x30 on the values are packed
/// at unit spacing instead of 4.
/// </summary>
internal enum RegisterOffset
{
    Control24 = 0x18,
    Control28 = 0x1C,
    Control32 = 0x20,
    Control36 = 0x24,
    Control40 = 0x28,
    Control44 = 0x2C,
    RegisterBase = 0,
    Register1 = 4,
    Register2 = 8,
    Register3 = 0xC,
    Register4 = 0x10,
    Register5 = 0x14,
    ExtendedRegister48 = 0x30,
    ExtendedRegister49 = 49,
    ExtendedRegister50 = 0x32,
    ExtendedRegister51 = 0x33,
    ExtendedRegister52 = 0x34,
    ExtendedRegister53 = 0x35,
    ExtendedRegister54 = 0x36,
    ExtendedRegister55 = 0x37,
    ExtendedRegister56 = 0x38,
    ExtendedRegister57 = 0x39,
    ExtendedRegister58 = 0x3A,
    ExtendedRegister59 = 0x3B,
    ExtendedRegister60 = 0x3C,
    ExtendedRegister61 = 0x3D,
    ExtendedRegister62 = 0x3E,
    ExtendedRegister63 = 0x3F,
    ExtendedRegister64 = 64,
    ExtendedRegister65 = 65,
    ExtendedRegister66 = 66,
    ExtendedRegister67 = 67,
    ExtendedRegister68 = 68,
    ExtendedRegister69 = 0x45,
    ExtendedRegister70 = 0x46,
    ExtendedRegister71 = 71,
    ExtendedRegister72 = 72,
    ExtendedRegister73 = 73,
    ExtendedRegister74 = 74,
    ExtendedRegister75 = 75,
    ExtendedRegister76 = 76,
    ExtendedRegister77 = 77,
    ExtendedRegister78 = 78,
    ExtendedRegister79 = 79
}
