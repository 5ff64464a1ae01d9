/// <summary>
/// Internal class - not for public use.
/// </summary>
internal abstract class HidElement {
    /// <summary>
    /// All five fields are readonly and set only by the constructor, so an element's report id,
    /// usage page, usage, data index and bit size never change afterwards.
    /// </summary>
    public readonly ushort usagePage;
    public readonly ushort usage;
    public readonly int dataIndex;
    public readonly int bitSize;
    public readonly byte reportId;

    /// <summary>
    /// Each subclass decides what resetting means, since this base class holds no value of its own.
    /// </summary>
    public abstract void ResetValue();

    public HidElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        this.reportId = reportId;
        this.usagePage = usagePage;
        this.usage = usage;
        this.dataIndex = dataIndex;
        this.bitSize = bitSize;
    }
}
