/// <summary>
/// Shared constants and enumerations: a default capacity of 100, plus int- or short-backed enums
/// naming device event kinds, begin/end markers, access flags, priorities, button codes, data
/// offsets, data formats and vendor command codes. Every enum has an explicit zero member, so
/// default values always carry a name. Two of the enums are marked as flags.
/// </summary>
internal static class CollectionDefaults {
    public const int DefaultCapacity = 100;
}
internal enum DeviceEventType : int {
    None = 0,
    Added = 1,
    Removed = 2,
    Changed = 3,
    Reset = 4,
    Error = 5,
}
internal enum DeviceMessageArgs : int {
    None = 0,
    Begin = 1,
    End = 2,
}
/// <summary>
/// Bits combine with bitwise OR: Readable | Writable gives 3, and None (0) means no bit is set.
/// </summary>
[System.FlagsAttribute]
internal enum DeviceFlags2 : int {
    Readable = 1,
    Writable = 2,
    Shared = 4,
    Exclusive = 8,
    None = 0,
}
internal enum DevicePriority : int {
    Unspecified = 0,
    Primary = 1,
    Secondary = 2,
    Tertiary = 3,
}
/// <summary>
/// Names exist only for 0–5, 10–13 and 33–64, but casting any other int still gives a valid
/// ButtonCode that simply has no name.
/// </summary>
internal enum ButtonCode : int {
    None = 0,
    Button1 = 1,
    Button2 = 2,
    Button3 = 3,
    Button4 = 4,
    Button5 = 5,
    Button10 = 10,
    Button11 = 11,
    Button12 = 12,
    Button13 = 13,
    Button33 = 33,
    Button34 = 34,
    Button35 = 35,
    Button36 = 36,
    Button37 = 37,
    Button38 = 38,
    Button39 = 39,
    Button40 = 40,
    Button41 = 41,
    Button42 = 42,
    Button43 = 43,
    Button44 = 44,
    Button45 = 45,
    Button46 = 46,
    Button47 = 47,
    Button48 = 48,
    Button49 = 49,
    Button50 = 50,
    Button51 = 51,
    Button52 = 52,
    Button53 = 53,
    Button54 = 54,
    Button55 = 55,
    Button56 = 56,
    Button57 = 57,
    Button58 = 58,
    Button59 = 59,
    Button60 = 60,
    Button61 = 61,
    Button62 = 62,
    Button63 = 63,
    Button64 = 64,
}
internal enum DataOffset : int {
    Offset0 = 0,
    Offset4 = 4,
    Offset8 = 8,
    Offset12 = 12,
    Offset13 = 13,
    Offset14 = 14,
    Offset15 = 15,
    Offset16 = 16,
    Offset17 = 17,
    Offset18 = 18,
    Offset19 = 19,
}
internal enum DataFormat : int {
    Format0 = 0,
    Format1 = 1,
    Format2 = 2,
    Format3 = 3,
    Format4 = 4,
    Format5 = 5,
    Format6 = 6,
    Format7 = 7,
}
/// <summary>
/// Values come in four blocks of eight consecutive codes, starting at 22528, 22544, 22560 and
/// 22576. All of them stay below 32767, so they fit the short backing type.
/// </summary>
[System.FlagsAttribute]
internal enum VendorCommand : short {
    Code0 = 22528,
    Code1 = 22529,
    Code2 = 22530,
    Code3 = 22531,
    Code4 = 22532,
    Code5 = 22533,
    Code6 = 22534,
    Code7 = 22535,
    Code8 = 22544,
    Code9 = 22545,
    Code10 = 22546,
    Code11 = 22547,
    Code12 = 22548,
    Code13 = 22549,
    Code14 = 22550,
    Code15 = 22551,
    Code16 = 22560,
    Code17 = 22561,
    Code18 = 22562,
    Code19 = 22563,
    Code20 = 22564,
    Code21 = 22565,
    Code22 = 22566,
    Code23 = 22567,
    Code24 = 22576,
    Code25 = 22577,
    Code26 = 22578,
    Code27 = 22579,
    Code28 = 22580,
    Code29 = 22581,
    Code30 = 22582,
    Code31 = 22583,
    None = 0,
}
