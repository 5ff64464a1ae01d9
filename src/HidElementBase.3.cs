/// <summary>
/// Base for a single HID report element: it holds the element's report ID, usage page and usage,
/// its data index and bit size, and subclasses must implement Clear.
/// </summary>
internal abstract class HidElementBase {
    public readonly ushort usagePage;
    public readonly ushort usage;
    public readonly int dataIndex;
    public readonly int bitSize;
    public readonly byte reportId;

    public abstract void Clear();

    public HidElementBase(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        this.reportId = reportId;
        this.usagePage = usagePage;
        this.usage = usage;
        this.dataIndex = dataIndex;
        this.bitSize = bitSize;
    }
}
