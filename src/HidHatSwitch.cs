/*
 * Decodes a HID hat switch into an angle. The raw value is offset from the logical minimum,
 * divided into eight direction steps and scaled to multiples of 4500 out of 36000. Values outside
 * the logical range read as -1, and that includes the null value picked in the constructor.
 */
using Rewired.Utils;

internal class HidHatSwitch : HidElementBase {

    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int NullValue;
    public readonly int PhysicalMin;
    public readonly int PhysicalMax;
    public readonly int NeutralValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    private readonly int step;
    public uint RawValue;

    public int Value {
        get {
            if (RawValue < LogicalMin) return -1;
            if (RawValue > LogicalMax) return -1;
            // For example, logical 0..7 gives step 1, so raw 2 yields 9000. A 0..8 range lets raw
            // 8 reach 36000, which the next check turns into 0.
            int angle = (int)((RawValue - LogicalMin) / step * 4500L);
            if (angle < 36000) return angle;
            return 0;
        }
    }

    public HidHatSwitch(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex)
        : base(reportId, usagePage, usage, dataIndex, bitSize) {
        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;

        NullValue = logicalMin - 1;
        if (NullValue < 0) {
            NullValue = logicalMax + 1;
        }

        NeutralValue = -1;

        int range = logicalMax - logicalMin + 1;
        step = MathTools.Clamp(range / 8, 1, int.MaxValue);

        Clear();
    }

    public override void Clear() {
        RawValue = (uint)NullValue;
    }
}
