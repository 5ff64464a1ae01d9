/// <summary>
/// A hat switch whose reading is an angle in hundredths of a degree, or -1 when centered or out of
/// range.
/// </summary>
internal class HidHatElement : HidElement {

    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int Center;
    public readonly int PhysicalMin;
    public readonly int PhysicalMax;
    public readonly int NullValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    private readonly int stepSize;
    public uint RawValue;

    public int Value {
        get {
            if ((long)RawValue < LogicalMin ||
                (long)RawValue > LogicalMax) {
                return -1;
            }
            // Each eighth of the logical range is 45 degrees: with 0..7, raw 3 gives 13500.
            int hat = (int)(((long)RawValue - LogicalMin) / stepSize * 4500); // 45 * 100
            // Values at or past a full turn wrap to 0.
            if (hat >= 36000) hat = 0;
            return hat;
        }
    }

    public HidHatElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize,
                                           int logicalMin, int logicalMax, int physicalMin, int physicalMax,
                                           uint units, uint unitsExp,
                                           int reportIndex) :
        base(reportId, usagePage, usage, dataIndex, bitSize) {

        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;

        // The null state value should be outside the values for the hatswitch
        // We'll use the value below logical min, or if that's negative, the value above max
        Center = logicalMin - 1;
        if (Center < 0) Center = logicalMax + 1;

        NullValue = -1;

        // Eight directions are expected; a range narrower than 8 gives step 1.
        int gap = logicalMax - logicalMin + 1;
        stepSize = Rewired.Utils.MathTools.Clamp(gap / 8, 1, int.MaxValue); // use Clamp to never let divisor be 0

        Clear();
    }

    public override void Clear() {
        RawValue = (uint)Center;
    }
}
