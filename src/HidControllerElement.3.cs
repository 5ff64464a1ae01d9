/// <summary>
/// Abstract base for one element of a HID report, holding its report ID, usage page, usage, data
/// index and bit size, which subclasses must be able to clear.
/// </summary>
internal abstract class HidControllerElement {
    public readonly ushort UsagePage;

    public readonly ushort Usage;

    public readonly int DataIndex;

    public readonly int BitSize;

    public readonly byte ReportId;
    public abstract void Clear();
    public HidControllerElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        ReportId = reportId;
        UsagePage = usagePage;
        Usage = usage;
        DataIndex = dataIndex;
        BitSize = bitSize;
    }
}
