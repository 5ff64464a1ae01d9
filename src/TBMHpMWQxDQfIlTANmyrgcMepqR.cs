using System.Runtime.InteropServices;

/// <summary>
/// HIDP_BUTTON_CAPS (72 bytes). Range and NotRange overlap at offset 56, as in the native union.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 72)]
internal struct TBMHpMWQxDQfIlTANmyrgcMepqR
{
    /// <summary>UsagePage</summary>
    [FieldOffset(0)] public ushort yhRIDoizOUQQUPaBUgYvylNFjOF;
    /// <summary>ReportID</summary>
    [FieldOffset(2)] public byte PVCFhOwZkkpxzVucPfHzGNNuOfq;
    [FieldOffset(3)] [MarshalAs(UnmanagedType.U1)] public bool IsAlias;
    [FieldOffset(4)] public ushort BitField;
    /// <summary>LinkCollection</summary>
    [FieldOffset(6)] public ushort MDTsnURdNTDHeiVFFaIaMiETFHma;
    [FieldOffset(8)] public ushort LinkUsage;
    [FieldOffset(10)] public ushort LinkUsagePage;
    /// <summary>IsRange</summary>
    [FieldOffset(12)] [MarshalAs(UnmanagedType.U1)] public bool uFFCQrBLadGQbMXHnOzOgwBwQRQ;
    [FieldOffset(13)] [MarshalAs(UnmanagedType.U1)] public bool IsStringRange;
    [FieldOffset(14)] [MarshalAs(UnmanagedType.U1)] public bool IsDesignatorRange;
    [FieldOffset(15)] [MarshalAs(UnmanagedType.U1)] public bool IsAbsolute;
    [FieldOffset(16)] public ushort ReportCount;
    /// <summary>Range</summary>
    [FieldOffset(56)] public ButtonRange OTdzyEOMMVSnjPPcWhxseuayOgbj;
    /// <summary>NotRange</summary>
    [FieldOffset(56)] public ButtonSingle GZrFQBJJUQjzlzIPQLsqnqxGnHY;

    [StructLayout(LayoutKind.Sequential)]
    public struct ButtonRange
    {
        /// <summary>UsageMin</summary>
        public ushort tgtfjZJIKJvhrJqbfccdwzsRiEF;
        /// <summary>UsageMax</summary>
        public ushort ONdXQCOZRFRNvYFPsIjXmeBHGjm;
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
        /// <summary>Usage</summary>
        public ushort eTDywWRcsSHIWQPhItzDMEmChfr;
        public ushort Reserved1;
        public ushort StringIndex;
        public ushort Reserved2;
        public ushort DesignatorIndex;
        public ushort Reserved3;
        public ushort DataIndex;
        public ushort Reserved4;
    }
}
