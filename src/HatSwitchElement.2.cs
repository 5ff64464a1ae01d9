/*
 * Models a HID hat switch and maps its raw logical value to a direction in steps of 4500. The
 * constructor picks a null value outside the logical range and a step of one eighth of that range;
 * Clear resets the raw value to that null value.
 */
using Rewired.Utils;

internal class HatSwitchElement : HidElement
{
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int NullSentinel;
    public readonly int PhysicalMin;
    public readonly int PhysicalMax;
    public readonly int InvalidIndex;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    private readonly int rangeStep;
    public uint RawValue;
    /// <summary>
    /// With range 0 to 7 the step is 1, so RawValue 3 gives 13500. With range 0 to 15 the step is
    /// 2, so RawValue 5 gives 5 / 2 = 2, then 9000. Out-of-range values give -1.
    /// </summary>
    public int Direction
    {
        get
        {
            if (RawValue < LogicalMin) return -1;
            if (RawValue > LogicalMax) return -1;
            int result = (int)((RawValue - LogicalMin) / rangeStep * 4500L);
            return (result >= 36000) ? 0 : result;
        }
    }

    public HatSwitchElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize)
    {
        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;
        // With minimum 0, minimum - 1 is negative, so maximum + 1 is used: 0 to 7 gets 8.
        this.NullSentinel = logicalMin - 1;
        if (this.NullSentinel < 0) this.NullSentinel = logicalMax + 1;
        this.InvalidIndex = -1;

        int range = (logicalMax - logicalMin) + 1;
        this.rangeStep = MathTools.Clamp(range / 8, 1, int.MaxValue);
        Clear();
    }

    public override void Clear()
    {
        RawValue = (uint)NullSentinel;
    }
}
