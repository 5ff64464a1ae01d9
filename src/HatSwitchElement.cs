/// <summary>
/// Holds a hat switch's descriptor ranges and turns its raw report value into an angle in
/// hundredths of a degree, or -1 for no direction. The constructor picks a raw value outside the
/// logical range to mean "centered", and Clear stores it. Angle therefore reports -1 until a value
/// inside the range is written to RawValue.
/// </summary>
class HatSwitchElement : HidElementBase {
    public readonly int LogicalMinimum;
    public readonly int LogicalMaximum;
    public readonly int NullRawValue;
    public readonly int PhysicalMinimum;
    public readonly int PhysicalMaximum;
    public readonly int NoValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    public uint RawValue;
    private readonly int valuesPerDirection;

    public int Angle {
        get {
            if ((long)RawValue < LogicalMinimum) {
                return -1;
            }
            if ((long)RawValue > LogicalMaximum) {
                return -1;
            }
            // The range is split into eight 45-degree steps, and the division truncates before the
            // multiply: with range 0..7, raw 3 gives 3 / 1 * 4500 = 13500.
            int angle = (int)(((long)RawValue - LogicalMinimum) / valuesPerDirection * 4500L);
            // A range with more than eight values can reach a full turn, for example 0..8 with raw
            // 8 gives 36000, which wraps to 0.
            if (angle >= 36000) {
                return 0;
            }
            return angle;
        }
    }

    public HatSwitchElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize) {
        LogicalMinimum = logicalMin;
        LogicalMaximum = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        // The null value sits just below the minimum, or just above the maximum when that would be
        // negative: range 0..7 gives 8.
        NullRawValue = logicalMin - 1;
        if (NullRawValue < 0) {
            NullRawValue = logicalMax + 1;
        }
        NoValue = -1;
        // The clamp keeps ranges with fewer than eight values from making the divisor zero.
        valuesPerDirection = Rewired.Utils.MathTools.Clamp((logicalMax - logicalMin + 1) / 8, 1, int.MaxValue);
        Clear();
    }

    public override void Clear() {
        RawValue = (uint)NullRawValue;
    }
}
