/*
 * Holds the descriptor fields every HID element shares: report ID, usage page, usage, data index
 * and bit size. All are set once in the constructor, and subclasses decide what Clear resets.
 */
using Rewired.Utils;
using Rewired.Internal;
using Rewired.Data.Mapping;
using Rewired.HID;

internal abstract class HidElementBase {

    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataIndex;
    public readonly int BitSize;
    public readonly byte ReportId;

    public abstract void Clear();

    public HidElementBase(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        ReportId = reportId;
        UsagePage = usagePage;
        Usage = usage;
        DataIndex = dataIndex;
        BitSize = bitSize;
    }
}
