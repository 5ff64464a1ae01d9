/*
 * Holds one HID report event. Initialize copies the report bytes into a slot of a DeviceReport
 * buffer and assigns an event id. DataPointer turns that slot back into memory, MoveTo copies the
 * bytes into another buffer, and Release drops the buffer and slot.
 */
using System;

// Structure containing the changes to process
internal class HidValueEvent : InputEventBase
{

    public int DataOffset;
    public int DataIndex;
    public IntPtr DeviceHandle;
    public int DataLength;

    DeviceReport.BufferSlot slot;
    DeviceReport report;

    /// <summary>
    /// Gives IntPtr.Zero when no report is held, as after Release or a failed MoveTo.
    /// </summary>
    public IntPtr DataPointer
    {
        get
        {
            if (report == null)
            {
                return IntPtr.Zero;
            }
            return report.GetPointer(slot);
        }
    }

    public bool Initialize(ref RawReportData reportData, DeviceReport report)
    {
        DataOffset = reportData.ByteOffset;
        DataIndex = reportData.Index;
        DeviceHandle = reportData.DeviceHandle;
        DataLength = reportData.Length;

        int length = reportData.Length;
        // A report longer than the buffer's capacity is rejected before any copy, though the
        // fields above are already overwritten.
        if (length > report.Capacity)
        {
            return false;
        }

        this.report = report;
        if (!report.TryCopy(reportData.Data, length, out slot))
        {
            return false;
        }

        // Only a successful copy gets a new event id.
        AssignEventId();
        return true;
    }

    /// <summary>
    /// Copies the bytes from the old report's slot into the new report and replaces slot. On any
    /// failure, including a null argument or no current report, the event ends with no report and a
    /// default slot.
    /// </summary>
    public bool MoveTo(DeviceReport report)
    {
        if (report != null && this.report != null)
        {
            DeviceReport previous = this.report;
            this.report = report;

            IntPtr pointer;
            if (previous.TryGetPointer(slot, out pointer))
            {
                if (report.TryCopy(pointer, slot.Length, out slot))
                {
                    return true;
                }
            }
        }

        this.report = null;
        slot = default(DeviceReport.BufferSlot);
        return false;
    }

    public void Release()
    {
        report = null;
        slot = DeviceReport.BufferSlot.None;
    }
}
