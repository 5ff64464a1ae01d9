/*
 * Copies one HID value-capability record (HidNative.HIDP_VALUE_CAPS) into an object whose
 * properties can only be set by its own constructor, and produces a readable text dump of it. The
 * constructor copies every scalar field, then reads the eight slots of caps.RangeUnion.Data in one
 * of two ways, chosen by IsRange: as a usage range or as a single usage. Only that one nested
 * struct is filled; the other keeps its default value with every field zero. Describe writes the
 * top-level fields line by line and then appends the Describe output of whichever nested struct
 * the IsRange flag selects.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Instances are built only through the internal constructor, and the private setters keep every
/// value fixed after construction.
/// </summary>
internal class HidReportItem {
    private ushort _UsagePage;
    private byte _ReportID;
    private bool _IsAlias;
    private ushort _BitField;
    private ushort _LinkCollection;
    private ushort _LinkUsage;
    private ushort _LinkUsagePage;
    private bool _IsRange;
    private bool _IsStringRange;
    private bool _IsDesignatorRange;
    private bool _IsAbsolute;
    private bool _HasNull;
    private byte _Reserved;
    private ushort _BitSize;
    private ushort _ReportCount;
    /// <summary>
    /// Holds whatever array caps.Reserved2 gives; Describe loops over its Length, so a null value
    /// here makes Describe throw.
    /// </summary>
    private ushort[] _Reserved2;
    private uint _UnitsExp;
    private uint _Units;
    private int _LogicalMin;
    private int _LogicalMax;
    private int _PhysicalMin;
    private int _PhysicalMax;
    /// <summary>
    /// Only one of _UsageRange and _SingleUsage carries data for a given instance, and IsRange says
    /// which one.
    /// </summary>
    private HidUsageRange _UsageRange;
    private HidSingleUsage _SingleUsage;

    /// <summary>
    /// Fields are copied in the order they are declared. IsRange must be set before the branch
    /// below, because that branch reads the property rather than caps.
    /// </summary>
    internal HidReportItem(HidNative.HIDP_VALUE_CAPS caps) {
        UsagePage = caps.UsagePage;
        ReportID = caps.ReportID;
        IsAlias = caps.IsAlias;
        BitField = caps.BitField;
        LinkCollection = caps.LinkCollection;
        LinkUsage = caps.LinkUsage;
        LinkUsagePage = caps.LinkUsagePage;
        IsRange = caps.IsRange;
        IsStringRange = caps.IsStringRange;
        IsDesignatorRange = caps.IsDesignatorRange;
        IsAbsolute = caps.IsAbsolute;
        HasNull = caps.HasNull;
        Reserved = caps.Reserved;
        BitSize = caps.BitSize;
        ReportCount = caps.ReportCount;
        Reserved2 = caps.Reserved2;
        UnitsExp = caps.UnitsExp;
        Units = caps.Units;
        LogicalMin = caps.LogicalMin;
        LogicalMax = caps.LogicalMax;
        PhysicalMin = caps.PhysicalMin;
        PhysicalMax = caps.PhysicalMax;
        // The same eight Data slots mean different things in the two cases. In the range form,
        // each pair of slots is a min and max. In the single form, the even slots hold values and
        // the odd slots are reserved.
        if (IsRange) {
            HidUsageRange range = default(HidUsageRange);
            // The slots map in order to the struct's fields: slot 0 goes to UsageMin and slot 7
            // goes to DataIndexMax. This matches the 0 to 14 byte offsets noted on HidUsageRange.
            range.UsageMin = caps.RangeUnion.Data[0];
            range.UsageMax = caps.RangeUnion.Data[1];
            range.StringMin = caps.RangeUnion.Data[2];
            range.StringMax = caps.RangeUnion.Data[3];
            range.DesignatorMin = caps.RangeUnion.Data[4];
            range.DesignatorMax = caps.RangeUnion.Data[5];
            range.DataIndexMin = caps.RangeUnion.Data[6];
            range.DataIndexMax = caps.RangeUnion.Data[7];
            UsageRange = range;
            // Returning here keeps SingleUsage at its default, so a ranged item reports all zeros
            // for SingleUsage.
            return;
        }
        // Reached only when IsRange is false, so UsageRange stays all zeros for this item.
        HidSingleUsage single = default(HidSingleUsage);
        single.Usage = caps.RangeUnion.Data[0];
        single.Reserved1 = caps.RangeUnion.Data[1];
        single.StringIndex = caps.RangeUnion.Data[2];
        single.Reserved2 = caps.RangeUnion.Data[3];
        single.DesignatorIndex = caps.RangeUnion.Data[4];
        single.Reserved3 = caps.RangeUnion.Data[5];
        single.DataIndex = caps.RangeUnion.Data[6];
        single.Reserved4 = caps.RangeUnion.Data[7];
        SingleUsage = single;
    }

    /// <summary>
    /// Each property wraps the backing field of the same name. The private setter is the only
    /// writer, and the constructor is its only caller.
    /// </summary>
    public ushort UsagePage { get { return _UsagePage; } private set { _UsagePage = value; } }
    public byte ReportID { get { return _ReportID; } private set { _ReportID = value; } }
    public bool IsAlias { get { return _IsAlias; } private set { _IsAlias = value; } }
    public ushort BitField { get { return _BitField; } private set { _BitField = value; } }
    public ushort LinkCollection { get { return _LinkCollection; } private set { _LinkCollection = value; } }
    public ushort LinkUsage { get { return _LinkUsage; } private set { _LinkUsage = value; } }
    public ushort LinkUsagePage { get { return _LinkUsagePage; } private set { _LinkUsagePage = value; } }
    public bool IsRange { get { return _IsRange; } private set { _IsRange = value; } }
    public bool IsStringRange { get { return _IsStringRange; } private set { _IsStringRange = value; } }
    public bool IsDesignatorRange { get { return _IsDesignatorRange; } private set { _IsDesignatorRange = value; } }
    public bool IsAbsolute { get { return _IsAbsolute; } private set { _IsAbsolute = value; } }
    public bool HasNull { get { return _HasNull; } private set { _HasNull = value; } }
    public byte Reserved { get { return _Reserved; } private set { _Reserved = value; } }
    public ushort BitSize { get { return _BitSize; } private set { _BitSize = value; } }
    public ushort ReportCount { get { return _ReportCount; } private set { _ReportCount = value; } }
    /// <summary>
    /// Returns the stored array reference itself, so code holding it can change its elements even
    /// though the property has no public setter.
    /// </summary>
    public ushort[] Reserved2 { get { return _Reserved2; } private set { _Reserved2 = value; } }
    public uint UnitsExp { get { return _UnitsExp; } private set { _UnitsExp = value; } }
    public uint Units { get { return _Units; } private set { _Units = value; } }
    public int LogicalMin { get { return _LogicalMin; } private set { _LogicalMin = value; } }
    public int LogicalMax { get { return _LogicalMax; } private set { _LogicalMax = value; } }
    public int PhysicalMin { get { return _PhysicalMin; } private set { _PhysicalMin = value; } }
    public int PhysicalMax { get { return _PhysicalMax; } private set { _PhysicalMax = value; } }
    /// <summary>
    /// Because these are structs, reading the property yields a copy; setting a field on that copy
    /// leaves this item unchanged.
    /// </summary>
    public HidUsageRange UsageRange { get { return _UsageRange; } private set { _UsageRange = value; } }
    public HidSingleUsage SingleUsage { get { return _SingleUsage; } private set { _SingleUsage = value; } }

    /// <summary>
    /// Builds the text one "Name = value" line at a time, each ending in "\n". Usage-type values
    /// are also shown in lowercase hex: UsagePage 12 gives "UsagePage = 12 [0xc]". Other values
    /// appear only in decimal.
    /// </summary>
    public string Describe() {
        string data = "";
        data += "UsagePage = " + UsagePage.ToString() + " [0x" + UsagePage.ToString("x") + "]\n";
        data += "ReportID = " + ReportID.ToString() + "\n";
        data += "IsAlias = " + this.IsAlias.ToString() + "\n";
        data += "BitField = " + this.BitField.ToString() + "\n";
        data += "LinkCollection = " + this.LinkCollection.ToString() + "\n";
        data += "LinkUsage = " + this.LinkUsage.ToString() + " [0x" + LinkUsage.ToString("x") + "]\n";
        data += "LinkUsagePage = " + LinkUsagePage.ToString() + " [0x" + LinkUsagePage.ToString("x") + "]\n";
        data += "IsRange = " + this.IsRange.ToString() + "\n";
        data += "IsStringRange = " + this.IsStringRange.ToString() + "\n";
        data += "IsDesignatorRange = " + this.IsDesignatorRange.ToString() + "\n";
        data += "IsAbsolute = " + this.IsAbsolute.ToString() + "\n";
        data += "HasNull = " + this.HasNull.ToString() + "\n";
        data += "Reserved = " + this.Reserved.ToString() + "\n";
        data += "BitSize = " + this.BitSize.ToString() + "\n";
        data += "ReportCount = " + this.ReportCount.ToString() + "\n";
        // Writes one line per element with its index, for example "Reserved2[0] = 0". An empty
        // array adds no lines, and a null array throws.
        for (int i = 0; i < this.Reserved2.Length; i++) {
            data += "Reserved2[" + i.ToString() + "] = " + this.Reserved2[i].ToString() + "\n";
        }
        data += "UnitsExp = " + UnitsExp.ToString() + "\n";
        data += "Units = " + Units.ToString() + "\n";
        data += "LogicalMin = " + LogicalMin.ToString() + "\n";
        data += "LogicalMax = " + LogicalMax.ToString() + "\n";
        data += "PhysicalMin = " + PhysicalMin.ToString() + "\n";
        data += "PhysicalMax = " + PhysicalMax.ToString() + "\n";
        // The nested dump comes last and follows the same flag the constructor used. It therefore
        // always describes the struct that actually holds data.
        if (IsRange == true) {
            data += this.UsageRange.Describe();
        } else {
            data += this.SingleUsage.Describe();
        }
        return data;
    }

    /// <summary>
    /// Sequential layout keeps the eight ushort fields in declared order with no padding. The whole
    /// struct is 16 bytes, as the offset comments show.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] 
    public struct HidUsageRange {
        private ushort _UsageMin;                //offset   0 (0x000)
        private ushort _UsageMax;                //offset   2 (0x002)
        private ushort _StringMin;               //offset   4 (0x004)
        private ushort _StringMax;               //offset   6 (0x006)
        private ushort _DesignatorMin;           //offset   8 (0x008)
        private ushort _DesignatorMax;           //offset  10 (0x00A)
        private ushort _DataIndexMin;            //offset  12 (0x00C)
        private ushort _DataIndexMax;            //offset  14 (0x00E)

        /// <summary>
        /// The internal setters let the outer class fill a default-initialised copy field by field
        /// before storing it.
        /// </summary>
        public ushort UsageMin { get { return _UsageMin; } internal set { _UsageMin = value; } }
        public ushort UsageMax { get { return _UsageMax; } internal set { _UsageMax = value; } }
        public ushort StringMin { get { return _StringMin; } internal set { _StringMin = value; } }
        public ushort StringMax { get { return _StringMax; } internal set { _StringMax = value; } }
        public ushort DesignatorMin { get { return _DesignatorMin; } internal set { _DesignatorMin = value; } }
        public ushort DesignatorMax { get { return _DesignatorMax; } internal set { _DesignatorMax = value; } }
        public ushort DataIndexMin { get { return _DataIndexMin; } internal set { _DataIndexMin = value; } }
        public ushort DataIndexMax { get { return _DataIndexMax; } internal set { _DataIndexMax = value; } }

        /// <summary>
        /// Only UsageMin and UsageMax get the extra hex form; the string, designator and data-index
        /// bounds are written in decimal.
        /// </summary>
        public string Describe() {
            string data = "";
            data += "UsageMin = " + UsageMin.ToString() + " [0x" + UsageMin.ToString("x") + "]\n";
            data += "UsageMax = " + UsageMax.ToString() + " [0x" + UsageMax.ToString("x") + "]\n";
            data += "StringMin = " + StringMin.ToString() + "\n";
            data += "StringMax = " + StringMax.ToString() + "\n";
            data += "DesignatorMin = " + DesignatorMin.ToString() + "\n";
            data += "DesignatorMax = " + DesignatorMax.ToString() + "\n";
            data += "DataIndexMin = " + DataIndexMin.ToString() + "\n";
            data += "DataIndexMax = " + DataIndexMax.ToString() + "\n";
            return data;
        }
    }

    /// <summary>
    /// Same 16-byte sequential layout as HidUsageRange, but the odd-numbered ushort slots are
    /// reserved. That makes this struct the single-usage reading of the same eight Data values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] 
    public struct HidSingleUsage {
        private ushort _Usage;                   //offset   0 (0x000)
        private ushort _Reserved1;               //offset   2 (0x002)
        private ushort _StringIndex;             //offset   4 (0x004)
        private ushort _Reserved2;               //offset   6 (0x006)
        private ushort _DesignatorIndex;         //offset   8 (0x008)
        private ushort _Reserved3;               //offset  10 (0x00A)
        private ushort _DataIndex;               //offset  12 (0x00C)
        private ushort _Reserved4;               //offset  14 (0x00E)

        /// <summary>
        /// The names Reserved2 and the other reserved properties here belong to this struct. They
        /// are separate from the outer class's Reserved2 array.
        /// </summary>
        public ushort Usage { get { return _Usage; } internal set { _Usage = value; } }
        public ushort Reserved1 { get { return _Reserved1; } internal set { _Reserved1 = value; } }
        public ushort StringIndex { get { return _StringIndex; } internal set { _StringIndex = value; } }
        public ushort Reserved2 { get { return _Reserved2; } internal set { _Reserved2 = value; } }
        public ushort DesignatorIndex { get { return _DesignatorIndex; } internal set { _DesignatorIndex = value; } }
        public ushort Reserved3 { get { return _Reserved3; } internal set { _Reserved3 = value; } }
        public ushort DataIndex { get { return _DataIndex; } internal set { _DataIndex = value; } }
        public ushort Reserved4 { get { return _Reserved4; } internal set { _Reserved4 = value; } }

        public string Describe() {
            string data = "";
            data += "Usage = " + Usage.ToString() + " [0x" + Usage.ToString("x") + "]\n";
            // This line shows Reserved1 only in hex, after two spaces, so a zero value prints as
            // "Reserved1 =  [0x0]". The other reserved lines below print in decimal.
            data += "Reserved1 =  [0x" + Reserved1.ToString("x") + "]\n";
            data += "StringIndex = " + StringIndex.ToString() + "\n";
            data += "Reserved2 = " + Reserved2.ToString() + "\n";
            data += "DesignatorIndex = " + DesignatorIndex.ToString() + "\n";
            data += "Reserved3 = " + Reserved3.ToString() + "\n";
            data += "DataIndex = " + DataIndex.ToString() + "\n";
            data += "Reserved4 = " + Reserved4.ToString() + "\n";
            return data;
        }
    }
}
