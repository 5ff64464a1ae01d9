/*
 * Turns one native button-capability record into a managed, read-only item and renders it as text.
 * The constructor copies the scalar fields first. It then reads the eight-entry Range.Values array
 * of the record in one of two layouts, chosen by IsRange: as min/max pairs into HidRangeData, or
 * as single indices with reserved slots into HidNotRangeData. Only the chosen struct is filled,
 * and the other keeps its default of all zeros. ToReportString prints the scalar fields and then
 * calls DescribeRange or DescribeNotRange on the same IsRange flag, so the dump shows the layout
 * that was filled.
 */
using System;

/// <summary>
/// Fields are set only in the constructor, and every property has a private setter, so outside code
/// can read an item but not change it.
/// </summary>
internal class HidReportItem
{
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
    private uint[] _Reserved;
    /// <summary>
    /// Filled only when _IsRange is true; otherwise it stays default(HidRangeData) with every
    /// member zero.
    /// </summary>
    private HidRangeData _isRangeExt;
    /// <summary>
    /// Filled only when _IsRange is false; otherwise it stays default(HidNotRangeData) with every
    /// member zero.
    /// </summary>
    private HidNotRangeData _isNotRangeExt;

    internal HidReportItem(NativeMethods2.ButtonCapsData w)
    {
        _UsagePage = w.UsagePage;
        _ReportID = w.ReportID;
        _IsAlias = w.IsAlias;
        _BitField = w.BitField;
        _LinkCollection = w.LinkCollection;
        _LinkUsage = w.LinkUsage;
        _LinkUsagePage = w.LinkUsagePage;
        _IsRange = w.IsRange;
        _IsStringRange = w.IsStringRange;
        _IsDesignatorRange = w.IsDesignatorRange;
        _IsAbsolute = w.IsAbsolute;
        _Reserved = w.Reserved;
        // The same eight ushort slots of w.Range.Values mean different things depending on
        // IsRange, so the flag picks which struct they are decoded into. w.Range.Values must hold
        // at least eight entries, or the indexing below throws IndexOutOfRangeException.
        if (_IsRange)
        {
            // Because HidRangeData is a struct, it is filled as a local and then copied into the
            // field in one assignment.
            HidRangeData x = new HidRangeData();
            // Even slots are lower bounds and odd slots are upper bounds: 0/1 usage, 2/3 string,
            // 4/5 designator, 6/7 data index.
            x.UsageMin = w.Range.Values[0];
            x.UsageMax = w.Range.Values[1];
            x.StringMin = w.Range.Values[2];
            x.StringMax = w.Range.Values[3];
            x.DesignatorMin = w.Range.Values[4];
            x.DesignatorMax = w.Range.Values[5];
            x.DataIndexMin = w.Range.Values[6];
            x.DataIndexMax = w.Range.Values[7];
            _isRangeExt = x;
        }
        else
        {
            HidNotRangeData y = new HidNotRangeData();
            // Here the even slots carry the single usage, string, designator and data index, and
            // the odd slots go to Reserved1 through Reserved4.
            y.Usage = w.Range.Values[0];
            y.Reserved1 = w.Range.Values[1];
            y.StringIndex = w.Range.Values[2];
            y.Reserved2 = w.Range.Values[3];
            y.DesignatorIndex = w.Range.Values[4];
            y.Reserved3 = w.Range.Values[5];
            y.DataIndex = w.Range.Values[6];
            y.Reserved4 = w.Range.Values[7];
            _isNotRangeExt = y;
        }
    }

    public ushort UsagePage
    {
        get { return _UsagePage; }
        private set { _UsagePage = value; }
    }

    public byte ReportId
    {
        get { return _ReportID; }
        private set { _ReportID = value; }
    }

    public bool IsAlias
    {
        get { return _IsAlias; }
        private set { _IsAlias = value; }
    }

    public ushort BitField
    {
        get { return _BitField; }
        private set { _BitField = value; }
    }

    public ushort LinkCollection
    {
        get { return _LinkCollection; }
        private set { _LinkCollection = value; }
    }

    public ushort LinkUsage
    {
        get { return _LinkUsage; }
        private set { _LinkUsage = value; }
    }

    public ushort LinkUsagePage
    {
        get { return _LinkUsagePage; }
        private set { _LinkUsagePage = value; }
    }

    public bool IsRange
    {
        get { return _IsRange; }
        private set { _IsRange = value; }
    }

    public bool IsStringRange
    {
        get { return _IsStringRange; }
        private set { _IsStringRange = value; }
    }

    public bool IsDesignatorRange
    {
        get { return _IsDesignatorRange; }
        private set { _IsDesignatorRange = value; }
    }

    public bool IsAbsolute
    {
        get { return _IsAbsolute; }
        private set { _IsAbsolute = value; }
    }

    public uint[] Reserved
    {
        get { return _Reserved; }
        private set { _Reserved = value; }
    }

    /// <summary>
    /// Returns a copy, since HidRangeData is a value type, so setting members on the result never
    /// changes this item. The value is meaningful only when IsRange is true.
    /// </summary>
    public HidRangeData Range
    {
        get { return _isRangeExt; }
        private set { _isRangeExt = value; }
    }

    /// <summary>
    /// Returns a copy of the struct, like Range. The value is meaningful only when IsRange is
    /// false.
    /// </summary>
    public HidNotRangeData NotRange
    {
        get { return _isNotRangeExt; }
        private set { _isNotRangeExt = value; }
    }

    /// <summary>
    /// Builds a multi-line dump with one "Name = value" line per field, each ending in "\n".
    /// Usage-related fields also get lowercase, unpadded hex: a UsagePage of 12 prints as
    /// "UsagePage = 12 [0xc]".
    /// </summary>
    public string ToReportString()
    {
        string result = "";
        result += "UsagePage = " + UsagePage.ToString() + " [0x" + UsagePage.ToString("x") + "]" + "\n";
        result += "ReportID = " + ReportId.ToString() + "\n";
        result += "IsAlias = " + IsAlias.ToString() + "\n";
        result += "BitField = " + BitField.ToString() + "\n";
        result += "LinkCollection = " + LinkCollection.ToString() + "\n";
        result += "LinkUsage = " + LinkUsage.ToString() + " [0x" + LinkUsage.ToString("x") + "]" + "\n";
        result += "LinkUsagePage = " + LinkUsagePage.ToString() + " [0x" + LinkUsagePage.ToString("x") + "]" + "\n";
        result += "IsRange = " + IsRange.ToString() + "\n";
        result += "IsStringRange = " + IsStringRange.ToString() + "\n";
        result += "IsDesignatorRange = " + IsDesignatorRange.ToString() + "\n";
        result += "IsAbsolute = " + IsAbsolute.ToString() + "\n";
        // Prints one line per reserved entry, indexed from zero. Reading Reserved.Length requires
        // Reserved to be non-null.
        for (int i = 0; i < Reserved.Length; i++)
        {
            result += "Reserved[" + i.ToString() + "] = " + Reserved[i].ToString() + "\n";
        }
        // Uses the same flag as the constructor, so the appended block comes from the struct that
        // was actually filled.
        if (IsRange)
        {
            result += Range.DescribeRange();
        }
        else
        {
            result += NotRange.DescribeNotRange();
        }
        return result;
    }

    /// <summary>
    /// Holds the min/max bounds of a capability that covers a range; the constructor decodes it
    /// from slots 0 to 7.
    /// </summary>
    public struct HidRangeData
    {
        private ushort _UsageMin;
        private ushort _UsageMax;
        private ushort _StringMin;
        private ushort _StringMax;
        private ushort _DesignatorMin;
        private ushort _DesignatorMax;
        private ushort _DataIndexMin;
        private ushort _DataIndexMax;

        public ushort UsageMin
        {
            get { return _UsageMin; }
            internal set { _UsageMin = value; }
        }

        public ushort UsageMax
        {
            get { return _UsageMax; }
            internal set { _UsageMax = value; }
        }

        public ushort StringMin
        {
            get { return _StringMin; }
            internal set { _StringMin = value; }
        }

        public ushort StringMax
        {
            get { return _StringMax; }
            internal set { _StringMax = value; }
        }

        public ushort DesignatorMin
        {
            get { return _DesignatorMin; }
            internal set { _DesignatorMin = value; }
        }

        public ushort DesignatorMax
        {
            get { return _DesignatorMax; }
            internal set { _DesignatorMax = value; }
        }

        public ushort DataIndexMin
        {
            get { return _DataIndexMin; }
            internal set { _DataIndexMin = value; }
        }

        public ushort DataIndexMax
        {
            get { return _DataIndexMax; }
            internal set { _DataIndexMax = value; }
        }

        /// <summary>
        /// Returns eight lines in field order, and only the usage bounds get a hex form: a UsageMax
        /// of 255 gives "UsageMax = 255 [0xff]".
        /// </summary>
        public string DescribeRange()
        {
            string result = "";
            result += "UsageMin = " + UsageMin.ToString() + " [0x" + UsageMin.ToString("x") + "]" + "\n";
            result += "UsageMax = " + UsageMax.ToString() + " [0x" + UsageMax.ToString("x") + "]" + "\n";
            result += "StringMin = " + StringMin.ToString() + "\n";
            result += "StringMax = " + StringMax.ToString() + "\n";
            result += "DesignatorMin = " + DesignatorMin.ToString() + "\n";
            result += "DesignatorMax = " + DesignatorMax.ToString() + "\n";
            result += "DataIndexMin = " + DataIndexMin.ToString() + "\n";
            result += "DataIndexMax = " + DataIndexMax.ToString() + "\n";
            return result;
        }
    }

    /// <summary>
    /// Holds single values for a capability that is not a range, keeping the interleaved reserved
    /// slots so every native slot can be shown.
    /// </summary>
    public struct HidNotRangeData
    {
        private ushort _Usage;
        private ushort _Reserved1;
        private ushort _StringIndex;
        private ushort _Reserved2;
        private ushort _DesignatorIndex;
        private ushort _Reserved3;
        private ushort _DataIndex;
        private ushort _Reserved4;

        public ushort Usage
        {
            get { return _Usage; }
            internal set { _Usage = value; }
        }

        public ushort Reserved1
        {
            get { return _Reserved1; }
            internal set { _Reserved1 = value; }
        }

        public ushort StringIndex
        {
            get { return _StringIndex; }
            internal set { _StringIndex = value; }
        }

        public ushort Reserved2
        {
            get { return _Reserved2; }
            internal set { _Reserved2 = value; }
        }

        public ushort DesignatorIndex
        {
            get { return _DesignatorIndex; }
            internal set { _DesignatorIndex = value; }
        }

        public ushort Reserved3
        {
            get { return _Reserved3; }
            internal set { _Reserved3 = value; }
        }

        public ushort DataIndex
        {
            get { return _DataIndex; }
            internal set { _DataIndex = value; }
        }

        public ushort Reserved4
        {
            get { return _Reserved4; }
            internal set { _Reserved4 = value; }
        }

        /// <summary>
        /// Returns eight lines like DescribeRange, with hex on Usage and Reserved1. The Reserved1
        /// line has two spaces before its bracket: a Reserved1 of 16 gives "Reserved1 = 16
        /// [0x10]".
        /// </summary>
        public string DescribeNotRange()
        {
            string result = "";
            result += "Usage = " + Usage.ToString() + " [0x" + Usage.ToString("x") + "]" + "\n";
            result += "Reserved1 = " + Reserved1.ToString() + "  [0x" + Reserved1.ToString("x") + "]" + "\n";
            result += "StringIndex = " + StringIndex.ToString() + "\n";
            result += "Reserved2 = " + Reserved2.ToString() + "\n";
            result += "DesignatorIndex = " + DesignatorIndex.ToString() + "\n";
            result += "Reserved3 = " + Reserved3.ToString() + "\n";
            result += "DataIndex = " + DataIndex.ToString() + "\n";
            result += "Reserved4 = " + Reserved4.ToString() + "\n";
            return result;
        }
    }
}
