/*
 * Holds the fixed layout of one input report (report ID, HID usage page and usage, data offset and
 * length), leaving Process to subclasses.
 */
#pragma warning disable 1591

abstract class RawInputReport {
    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataOffset;
    public readonly int DataLength;
    public readonly byte ReportId;

    public abstract void Process();

    /// <summary>
    /// All fields are readonly and set only here, so a report's layout cannot change after
    /// construction.
    /// </summary>
    public RawInputReport(byte reportId, ushort usagePage, ushort usage, int dataOffset, int dataLength) {
        ReportId = reportId;
        UsagePage = usagePage;
        Usage = usage;
        DataOffset = dataOffset;
        DataLength = dataLength;
    }
}
