/// <summary>
/// Turns a HID hat-switch reading into an angle. The constructor splits the logical range into
/// eight equal steps and picks a null value outside that range, and Clear sets RawValue to that
/// null value. HatAngle maps each in-range reading to a multiple of 4500 within a 36000-unit turn,
/// and returns -1 for any reading outside LogicalMin..LogicalMax, including the null value.
/// </summary>
internal class HatSwitch : ReportElement
{
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int NullValue;
    public readonly int OutputMin;
    public readonly int OutputMax;
    public readonly int OutOfRangeValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;

    private readonly int stepSize;

    public int HatAngle
    {
        get
        {
            int value = 0;

            uint newPos = RawValue;
            if ((newPos >= LogicalMin) && (newPos <= LogicalMax))
            {
                // With LogicalMin 0 and LogicalMax 7, stepSize is 1, so raw 2 gives 9000; with
                // 0..8, stepSize is still 1 and raw 8 gives 36000, which wraps to 0.
                value = (int)((newPos - LogicalMin) / stepSize * 4500);
                if (value >= 36000) value = 0;      // A full turn wraps back to 0
                return value;
            }
            else
            {
                // Centered.
                return -1;
            }
        }
    }

    public uint RawValue;

    public HatSwitch(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex)
        : base(reportId, usagePage, usage, dataIndex, bitSize)
    {
        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        // The value just below the range is used when it is not negative; for logicalMin 0 that
        // would be -1, so logicalMax + 1 is used instead.
        NullValue = logicalMin - 1;
        if (NullValue < 0)
        {
            NullValue = logicalMax + 1;
        }
        OutOfRangeValue = -1;
        int gap = logicalMax - logicalMin + 1;
        stepSize = Rewired.Utils.MathTools.Clamp(gap / 8, 1, int.MaxValue);	// Try to split value into 8 units
        Clear();
    }

    public override void Clear()
    {
        RawValue = (uint)NullValue;
    }
}
