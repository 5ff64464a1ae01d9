/// <summary>
/// Abstract base for one parsed HID report element; report ID, usage page, usage, data index and
/// bit size are fixed at construction, and subclasses define Clear.
/// </summary>
internal abstract class HidElement {

    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataIndex;
    public readonly int BitSize;
    public readonly byte ReportId;

    public abstract void Clear();

    public HidElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        this.ReportId = reportId;
        this.UsagePage = usagePage;
        this.Usage = usage;
        this.DataIndex = dataIndex;
        this.BitSize = bitSize;
    }
}
