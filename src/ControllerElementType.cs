/// <summary>
/// Byte-sized element codes; the values are sparse, with gaps after 0x08, 0x0B and before 0x13.
/// </summary>
internal enum ControllerElementType : byte
{
    Element1 = 0x01,
    Element2 = 0x02,
    Element3 = 0x03,

    Element4 = 0x04,
    Element5 = 0x05,
    Element6 = 0x06,

    Element7 = 0x07,
    Element8 = 0x08,

    Element11 = 0x0B,

    Element19 = 0x13
}
