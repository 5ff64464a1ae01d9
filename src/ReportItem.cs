/// <summary>
/// Base for one item of a HID report. It holds the report ID, usage page, usage, data index and bit
/// size, fixed at construction; subclasses define Clear.
/// </summary>
internal abstract class ReportItem {
    public readonly ushort UsagePage;
    public readonly ushort Usage;

    public readonly int DataIndex;
    public readonly int BitSize;
    public readonly byte ReportId;

    public abstract void Clear();

    public ReportItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        this.ReportId = reportId;
        this.UsagePage = usagePage;
        this.Usage = usage;
        this.DataIndex = dataIndex;
        this.BitSize = bitSize;
    }
}
