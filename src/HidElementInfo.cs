/// <summary>
/// Stores the fixed identity of one HID report element: report id, usage page, usage, data index
/// and bit size. Subclasses define what Clear resets.
/// </summary>
internal abstract class HidElementInfo {

    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataIndex; 
    public readonly int BitSize;
    public readonly byte ReportId;

    public abstract void Clear();

    public HidElementInfo(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        this.ReportId = reportId;
        this.UsagePage = usagePage;
        this.Usage = usage;
        this.DataIndex = dataIndex;
        this.BitSize = bitSize;
    }
}
