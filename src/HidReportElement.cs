/// <summary>
/// An element located inside a HID input report.
/// </summary>
internal abstract class HidReportElement {

    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataIndex;
    public readonly int BitSize;
    public readonly byte ReportId;

    /// <summary>
    /// Subclasses decide what state Clear resets; the fields set here are readonly and cannot be
    /// cleared.
    /// </summary>
    public abstract void Clear();

    /// <summary>
    /// Stores every argument as given, without range or consistency checks.
    /// </summary>
    public HidReportElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        ReportId = reportId;
        UsagePage = usagePage;
        Usage = usage;
        DataIndex = dataIndex;
        BitSize = bitSize;
    }
}
