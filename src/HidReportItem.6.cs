/// <summary>
/// Base for one field in a HID report, identified by report id, usage page and usage, and located
/// by data index and bit size.
/// </summary>
internal abstract class HidReportItem {
	public readonly ushort UsagePage;
	public readonly ushort Usage;
	public readonly int DataIndex;
	public readonly int BitSize;
	public readonly byte ReportId;

	public abstract void Clear();

	public HidReportItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
		ReportId = reportId;
		UsagePage = usagePage;
		Usage = usage;
		DataIndex = dataIndex;
		BitSize = bitSize;
	}
}
