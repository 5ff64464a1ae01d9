/// <summary>
/// Abstract base for one element of a HID report, holding its report ID, usage page and usage, data
/// index and bit size. Subclasses must define Clear.
/// </summary>
internal abstract class HidElement {

    public readonly ushort usagePage;
    public readonly ushort usage;
    public readonly int dataIndex;
    public readonly int bitSize;
    public readonly byte reportId;

    public abstract void Clear();

    public HidElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        this.reportId = reportId;
        this.usagePage = usagePage;
        this.usage = usage;
        this.dataIndex = dataIndex;
        this.bitSize = bitSize;
    }
}
