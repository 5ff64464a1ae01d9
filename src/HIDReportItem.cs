/*
 * Wraps one HID value-capability record in a read-only object and renders it as text. The
 * constructor copies every scalar field from the capability record and then reads the record's
 * eight-slot usage array in one of two ways, chosen by IsRange: as min/max ranges or as single
 * indices with reserved slots. Only the matching struct, RangeData or SingleData, is filled; the
 * other keeps its default value. DescribeItem builds a newline-separated "Name = value" dump and
 * appends the description of whichever struct matches IsRange.
 */
using System;
using ReportCollectionSubTypeInfo = HidCapsSource.ValueCaps;

/// <summary>
/// All properties have private setters and are assigned only in the constructor, so an instance
/// does not change after it is built.
/// </summary>
internal class HidReportItem
{
    public ushort UsagePage { get; private set; }
    public byte ReportId { get; private set; }

    public bool IsAlias { get; private set; }
    public ushort BitField { get; private set; }
    public ushort LinkCollection { get; private set; }
    public ushort LinkUsage { get; private set; }
    public ushort LinkUsagePage { get; private set; }

    public bool IsRange { get; private set; }
    public bool IsStringRange { get; private set; }
    public bool IsDesignatorRange { get; private set; }
    public bool IsAbsolute { get; private set; }
    public bool HasNull { get; private set; }

    public byte Reserved { get; private set; }
    public ushort BitSize { get; private set; }
    public ushort ReportCount { get; private set; }
    public ushort[] Reserved2Items { get; private set; }
    public uint UnitsExp { get; private set; }
    public uint Units { get; private set; }

    public int LogicalMin { get; private set; }
    public int LogicalMax { get; private set; }
    public int PhysicalMin { get; private set; }
    public int PhysicalMax { get; private set; }

    /// <summary>
    /// Holds data only when IsRange is true; otherwise it stays the default struct with every field
    /// zero.
    /// </summary>
    public ItemRange RangeData { get; private set; }

    /// <summary>
    /// Holds data only when IsRange is false; otherwise it stays the default struct with every
    /// field zero.
    /// </summary>
    public ItemSingle SingleData { get; private set; }

    /// <summary>
    /// caps.RangeData.UsageMaxUnion must have at least eight elements, because both branches below
    /// read indices 0 through 7.
    /// </summary>
    internal HidReportItem(ReportCollectionSubTypeInfo caps)
    {
        this.UsagePage = caps.UsagePage;
        this.ReportId = caps.ReportId;

        this.IsAlias = caps.IsAlias;
        this.BitField = caps.BitField;
        this.LinkCollection = caps.LinkCollection;
        this.LinkUsage = caps.LinkUsage;
        this.LinkUsagePage = caps.LinkUsagePage;
        this.IsRange = caps.IsRange;
        this.IsStringRange = caps.IsStringRange;
        this.IsDesignatorRange = caps.IsDesignatorRange;
        this.IsAbsolute = caps.IsAbsolute;
        this.HasNull = caps.HasNull;
        this.Reserved = caps.Reserved;
        this.BitSize = caps.BitSize;
        this.ReportCount = caps.ReportCount;
        this.Reserved2Items = caps.Reserved2Items;
        this.UnitsExp = caps.UnitsExp;
        this.Units = caps.Units;
        this.LogicalMin = caps.LogicalMin;
        this.LogicalMax = caps.LogicalMax;
        this.PhysicalMin = caps.PhysicalMin;
        this.PhysicalMax = caps.PhysicalMax;

        // The same eight slots are read differently depending on this flag. For example, with
        // slots {48, 53, ...}, a range item gets UsageMin 48 and UsageMax 53, while a single item
        // gets Usage 48 and Reserved1 53.
        if (this.IsRange)
        {
            // Built as a local and assigned whole because ItemRange is a struct, and its setters
            // cannot be called through the RangeData property getter, which returns a copy.
            ItemRange range = new ItemRange();
            range.UsageMin = caps.RangeData.UsageMaxUnion[0];
            range.UsageMax = caps.RangeData.UsageMaxUnion[1];
            range.StringMin = caps.RangeData.UsageMaxUnion[2];
            range.StringMax = caps.RangeData.UsageMaxUnion[3];
            range.DesignatorMin = caps.RangeData.UsageMaxUnion[4];
            range.DesignatorMax = caps.RangeData.UsageMaxUnion[5];
            range.DataIndexMin = caps.RangeData.UsageMaxUnion[6];
            range.DataIndexMax = caps.RangeData.UsageMaxUnion[7];
            this.RangeData = range;
            // Returning here skips the single-item branch, so SingleData is left at its default.
            return;
        }

        // Even slots hold the usage, string, designator and data indices, and odd slots fill the
        // four reserved fields.
        ItemSingle single = new ItemSingle();
        single.Usage = caps.RangeData.UsageMaxUnion[0];
        single.Reserved1 = caps.RangeData.UsageMaxUnion[1];
        single.StringIndex = caps.RangeData.UsageMaxUnion[2];
        single.Reserved2 = caps.RangeData.UsageMaxUnion[3];
        single.DesignatorIndex = caps.RangeData.UsageMaxUnion[4];
        single.Reserved3 = caps.RangeData.UsageMaxUnion[5];
        single.DataIndex = caps.RangeData.UsageMaxUnion[6];
        single.Reserved4 = caps.RangeData.UsageMaxUnion[7];
        this.SingleData = single;
    }

    public struct ItemRange
    {
        public ushort UsageMin { get; internal set; }
        public ushort UsageMax { get; internal set; }
        public ushort StringMin { get; internal set; }
        public ushort StringMax { get; internal set; }
        public ushort DesignatorMin { get; internal set; }
        public ushort DesignatorMax { get; internal set; }
        public ushort DataIndexMin { get; internal set; }
        public ushort DataIndexMax { get; internal set; }

        /// <summary>
        /// Writes one line per field, each ending in "\n". The two usage bounds also get an
        /// unpadded lowercase hex form, for example 48 prints as "UsageMin = 48 [0x30]".
        /// </summary>
        public String DescribeRange()
        {
            string str = "";
            str += "UsageMin = " + UsageMin + " [0x" + UsageMin.ToString("x") + "]\n";
            str += "UsageMax = " + UsageMax + " [0x" + UsageMax.ToString("x") + "]\n";
            str += "StringMin = " + StringMin + "\n";
            str += "StringMax = " + StringMax + "\n";
            str += "DesignatorMin = " + DesignatorMin + "\n";
            str += "DesignatorMax = " + DesignatorMax + "\n";
            str += "DataIndexMin = " + DataIndexMin + "\n";
            str += "DataIndexMax = " + DataIndexMax + "\n";
            return str;
        }
    }

    public struct ItemSingle
    {
        public ushort Usage { get; internal set; }
        public ushort Reserved1 { get; internal set; }
        public ushort StringIndex { get; internal set; }
        public ushort Reserved2 { get; internal set; }
        public ushort DesignatorIndex { get; internal set; }
        public ushort Reserved3 { get; internal set; }
        public ushort DataIndex { get; internal set; }
        public ushort Reserved4 { get; internal set; }

        /// <summary>
        /// Follows the same line format as DescribeRange, except that Reserved1 is printed in hex
        /// only.
        /// </summary>
        public String DescribeSingle()
        {
            string str = "";
            str += "Usage = " + Usage + " [0x" + Usage.ToString("x") + "]\n";
            str += "Reserved1 =  [0x" + Reserved1.ToString("x") + "]\n";
            str += "StringIndex = " + StringIndex + "\n";
            str += "Reserved2 = " + Reserved2 + "\n";
            str += "DesignatorIndex = " + DesignatorIndex + "\n";
            str += "Reserved3 = " + Reserved3 + "\n";
            str += "DataIndex = " + DataIndex + "\n";
            str += "Reserved4 = " + Reserved4 + "\n";
            return str;
        }
    }

    /// <summary>
    /// Fields are written in the order they appear in the class. The Reserved2Items lines come
    /// between ReportCount and UnitsExp, and the range or single block comes last.
    /// </summary>
    public String DescribeItem()
    {
        string str = "";
        str += "UsagePage = " + UsagePage + " [0x" + UsagePage.ToString("x") + "]\n";
        str += "ReportID = " + ReportId + "\n";
        str += "IsAlias = " + IsAlias + "\n";
        str += "BitField = " + BitField + "\n";
        str += "LinkCollection = " + LinkCollection + "\n";
        str += "LinkUsage = " + LinkUsage + " [0x" + LinkUsage.ToString("x") + "]\n";
        str += "LinkUsagePage = " + LinkUsagePage + " [0x" + LinkUsagePage.ToString("x") + "]\n";
        str += "IsRange = " + IsRange + "\n";
        str += "IsStringRange = " + IsStringRange + "\n";
        str += "IsDesignatorRange = " + IsDesignatorRange + "\n";
        str += "IsAbsolute = " + IsAbsolute + "\n";
        str += "HasNull = " + HasNull + "\n";
        str += "Reserved = " + Reserved + "\n";
        str += "BitSize = " + BitSize + "\n";
        str += "ReportCount = " + ReportCount + "\n";

        // Writes one line per element, indexed from zero, so Reserved2Items must be non-null when
        // this runs.
        for (int i = 0; i < Reserved2Items.Length; i++)
        {
            str += "Reserved2[" + i + "] = " + Reserved2Items[i] + "\n";
        }

        str += "UnitsExp = " + UnitsExp + "\n";
        str += "Units = " + Units + "\n";
        str += "LogicalMin = " + LogicalMin + "\n";
        str += "LogicalMax = " + LogicalMax + "\n";
        str += "PhysicalMin = " + PhysicalMin + "\n";
        str += "PhysicalMax = " + PhysicalMax + "\n";
        // Tests the same flag the constructor used, so the struct being described is the one that
        // was actually filled.
        if (IsRange)
        {
            str += RangeData.DescribeRange();
        }
        else
        {
            str += SingleData.DescribeSingle();
        }

        return str;
    }
}
