/// <summary>
/// Base for fields parsed from a HID report, storing report id, usage page and usage, and the
/// field's data index and bit width.
/// </summary>
internal abstract class HidReportItem
{
	public readonly ushort UsagePage;

	public readonly ushort Usage;

	public readonly int DataIndex;

	public readonly int BitSize;

	public readonly byte ReportId;

	/// <summary>
	/// Each subclass resets its own value state here.
	/// </summary>
	public abstract void Clear();

	public HidReportItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize)
	{
		this.ReportId = reportId;
		this.UsagePage = usagePage;
		this.Usage = usage;
		this.DataIndex = dataIndex;
		this.BitSize = bitSize;
	}
}
