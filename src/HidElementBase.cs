/*
 * Holds the report ID, usage page, usage, data index and bit size of one HID report element, all
 * fixed at construction.
 */
using UnityEngine;

internal abstract class HidElementBase {

    public readonly byte reportId;
    public readonly ushort usagePage;
    public readonly ushort usage;
    public readonly int dataIndex;
    public readonly int bitSize;

    /// <summary>
    /// Each subclass defines how its own state is reset.
    /// </summary>
    public abstract void Clear();

    public HidElementBase(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        this.reportId = reportId;
        this.usagePage = usagePage;
        this.usage = usage;
        this.dataIndex = dataIndex;
        this.bitSize = bitSize;
    }
}
