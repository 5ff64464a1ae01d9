/// <summary>
/// Converts a raw hat-switch reading into a direction in steps of 4500, or -1 when the reading
/// falls outside the logical range. The constructor puts the rest value just outside that range, so
/// Clear leaves the switch reporting -1. It also works out how many raw units make one of eight
/// steps.
/// </summary>
internal class HidHatSwitch : HidElement2 {
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int CenterValue;
    public readonly int PhysicalMin;
    public readonly int PhysicalMax;
    public readonly int NullValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    private readonly int valueStep;
    public uint RawValue;

    public int Value {
        get {
            if (RawValue < LogicalMin || RawValue > LogicalMax) return -1;
            // Example, logical 0..15: valueStep is 2, so raw 5 gives 5/2 = 2 steps, which is 9000.
            int num = (int)((RawValue - LogicalMin) / valueStep * 4500L);
            // Eight steps reach 36000, which wraps to 0.
            return (int)((num < 36000) ? num : 0);
        }
    }

    public HidHatSwitch(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize) {
        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        // Rest sits one below the range, or one above if that would be negative; for 0..7 it is 8.
        CenterValue = logicalMin - 1;
        if (CenterValue < 0) {
            CenterValue = logicalMax + 1;
        }
        NullValue = -1;
        int num = logicalMax - logicalMin + 1;
        // Ranges with fewer than eight values still get a step of 1, which avoids dividing by
        // zero.
        valueStep = Rewired.Utils.MathTools.Clamp(num / 8, 1, int.MaxValue);
        Clear();
    }

    public override void Clear() {
        RawValue = (uint)CenterValue;
    }
}
