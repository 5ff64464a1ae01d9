/// <summary>
/// A hat switch element that turns a raw report value into an angle in hundredths of a degree,
/// moving 4500 (45 degrees) per step. It returns -1 for values outside the logical range, including
/// the rest value, which is placed just outside that range. The logical range is split into eight
/// steps, each of at least one raw value.
/// </summary>
internal class HidHatElement : HidElement {
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int DefaultValue;

    public readonly int RelativeMin;
    public readonly int RelativeMax;
    public readonly int NullValue;

    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    private readonly int rawValuesPerStep;

    public uint RawValue;

    public int Value {
        get {
            int holder = 0;
            if ((long)(ulong)RawValue >= LogicalMin) {
                if ((long)(ulong)RawValue <= LogicalMax) {
                    // For a range of 0..15, each step is 2 raw values, so raw 5 gives 5 / 2 = 2
                    // steps, which is 9000.
                    holder = (int)(((long)(ulong)RawValue - LogicalMin) / rawValuesPerStep * 4500L);
                    // Eight steps or more wrap to 0.
                    if (holder >= 36000) {
                        holder = 0;
                    }
                } else {
                    return -1;
                }
            } else {
                return -1;
            }
            return holder;
        }
    }

    public HidHatElement(
    byte reportId,
    ushort usagePage,
    ushort usage,
    int dataIndex,
    int bitSize,
    int logicalMin,
    int logicalMax,
    int physicalMin,
    int physicalMax,
    uint units,
    uint unitsExp,
    int reportIndex) :
        base(reportId, usagePage, usage, dataIndex, bitSize) {
        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        // For a range of 0..7 the rest value is 8, so Value reads -1 after Clear.
        DefaultValue = logicalMin - 1;
        if (DefaultValue < 0) {
            DefaultValue = logicalMax + 1;
        }
        NullValue = -1;
        int a = logicalMax - logicalMin + 1;
        // Clamping to at least 1 keeps ranges of fewer than eight values from dividing by zero in
        // Value.
        rawValuesPerStep = Rewired.Utils.MathTools.Clamp(a / 8, 1, int.MaxValue);
        Clear();
    }

    public override void Clear() {
        RawValue = (uint)DefaultValue;
    }
}
