/*
 * Describes one report field whose raw reading is mapped onto eight equal steps of 4500, from 0 up
 * to 31500. The constructor splits the logical range into eighths to get a step size and picks a
 * reset value outside that range. After Clear, ScaledValue therefore returns -1 until a raw value
 * inside the range is stored.
 */
using System;

internal class HidScaledItem : HidReportItem {
    public readonly Int32 LogicalMin;
    public readonly Int32 LogicalMax;
    public readonly Int32 ResetValue;
    public readonly Int32 SentinelValue;
    public readonly UInt32 Units; // units
    public readonly UInt32 UnitsExponent; // unitsExp
    public readonly Int32 ReportIndex; // report index

    private readonly Int32 stepSize;

    public UInt32 RawValue;

    public Int32 ScaledValue {
        get {
            if ( RawValue < this.LogicalMin ) return -1;
            if ( RawValue > this.LogicalMax ) return -1;
            // For a logical range of 0..359 the step is 45, so a raw 90 gives 90/45 = 2, which
            // becomes 9000.
            Int32 angle = (Int32)(((RawValue - LogicalMin) / stepSize) * 4500u);
            return angle >= 36000 ? 0 : angle;
        }
    }

    public HidScaledItem(
        Byte reportId,
        UInt16 usagePage,
        UInt16 usage,
        Int32 dataIndex,
        Int32 bitSize,
        Int32 logicalMin,
        Int32 logicalMax,
        Int32 physicalMin,
        Int32 physicalMax,
        UInt32 units,
        UInt32 unitsExp,
        Int32 reportIndex
    ) : base(reportId, usagePage, usage, dataIndex, bitSize) {

        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;

        // The reset value sits just below the minimum, or just above the maximum when below would
        // be negative. For 0..7 it becomes 8, so a cleared item reads as out of range.
        this.ResetValue = logicalMin - 1;
        if (this.ResetValue < 0) this.ResetValue = logicalMax + 1;

        this.SentinelValue = -1;
        Int32 i = (logicalMax - logicalMin) + 1;
        // The span is split into eighths and never drops below 1, so ranges narrower than eight
        // avoid dividing by zero.
        this.stepSize = Rewired.Utils.MathTools.Clamp(i / 8, 1, Int32.MaxValue);
        this.Clear();
    }

    public override void Clear() {
        this.RawValue = (UInt32)ResetValue;
    }
}
