/// <summary>
/// Abstract base for one item of a HID report, holding its report ID, usage page, usage, data index
/// and bit size, fixed at construction; subclasses implement Clear.
/// </summary>
internal abstract class HidReportItem {
	public readonly byte ReportId;
	public readonly ushort UsagePage;
	public readonly ushort Usage;
	public readonly int DataIndex;
	public readonly int BitSize;

	public HidReportItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
		this.ReportId = reportId;
		this.UsagePage = usagePage;
		this.Usage = usage;
		this.DataIndex = dataIndex;
		this.BitSize = bitSize;
	}

	public abstract void Clear();
}
