using System.Runtime.InteropServices;

/// <summary>
/// HIDP_BUTTON_CAPS (72 bytes). Range and NotRange overlap at offset 56, as in the native union.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 72)]
internal struct HidButtonCaps
{
    [FieldOffset(0)] public ushort UsagePage;
    [FieldOffset(2)] public byte ReportID;
    [FieldOffset(3)] [MarshalAs(UnmanagedType.U1)] public bool IsAlias;
    [FieldOffset(4)] public ushort BitField;
    [FieldOffset(6)] public ushort LinkCollection;
    [FieldOffset(8)] public ushort LinkUsage;
    [FieldOffset(10)] public ushort LinkUsagePage;
    [FieldOffset(12)] [MarshalAs(UnmanagedType.U1)] public bool IsRange;
    [FieldOffset(13)] [MarshalAs(UnmanagedType.U1)] public bool IsStringRange;
    [FieldOffset(14)] [MarshalAs(UnmanagedType.U1)] public bool IsDesignatorRange;
    [FieldOffset(15)] [MarshalAs(UnmanagedType.U1)] public bool IsAbsolute;
    [FieldOffset(16)] public ushort ReportCount;
    [FieldOffset(56)] public ButtonRange Range;
    [FieldOffset(56)] public ButtonSingle NotRange;

    [StructLayout(LayoutKind.Sequential)]
    public struct ButtonRange
    {
        public ushort UsageMin;
        public ushort UsageMax;
        public ushort StringMin;
        public ushort StringMax;
        public ushort DesignatorMin;
        public ushort DesignatorMax;
        public ushort DataIndexMin;
        public ushort DataIndexMax;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ButtonSingle
    {
        public ushort Usage;
        public ushort Reserved1;
        public ushort StringIndex;
        public ushort Reserved2;
        public ushort DesignatorIndex;
        public ushort Reserved3;
        public ushort DataIndex;
        public ushort Reserved4;
    }
}
