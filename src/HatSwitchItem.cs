/// <summary>
/// Holds one hat switch reading from a HID report and turns its raw value into an angle in
/// hundredths of a degree, split over eight positions. The constructor derives a null value just
/// outside the logical range and a step size, then calls Clear so RawValue starts at that null
/// value. Degrees works the angle out from RawValue on every read.
/// </summary>
class HatSwitchItem : HidReportItem2 {
    public readonly int LogicalMinimum;
    public readonly int LogicalMaximum;
    public readonly int NullValue;
    public readonly int PhysicalMinimum;

    public readonly int PhysicalMaximum;
    public readonly int PreviousValue;

    public readonly uint Units;
    public readonly uint UnitsExponent;

    public readonly int ReportIndex;

    private readonly int valuesPerPosition;

    public uint RawValue;

    public HatSwitchItem(
        byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize,
        int logicalMin, int logicalMax,
        int physicalMin, int physicalMax,
        uint units, uint unitsExp,
        int reportIndex
        ) : base(
            reportId,
            usagePage,
            usage,
            dataIndex,
            bitSize
        ) {
        this.LogicalMinimum = logicalMin;
        this.LogicalMaximum = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;

        // The null value sits one below the logical range, or one above it when that would be
        // negative; for example 0..7 gives 8 and 1..8 gives 0.
        this.NullValue = logicalMin - 1;
        if(this.NullValue < 0)
            this.NullValue = logicalMax + 1;

        this.PreviousValue = -1;
        int count = logicalMax - logicalMin + 1;

        // This is the raw step per position, at least 1: 0..7 gives 8/8 = 1, 0..15 gives 2, and
        // 0..3 gives 4/8 = 0, which is clamped to 1.
        valuesPerPosition = Rewired.Utils.MathTools.Clamp(count / 8, 1, int.MaxValue);

        this.Clear();
    }

    public override void Clear() {
        RawValue = (uint)NullValue;
    }

    public int Degrees {
        get {
            // Out-of-range values, the null value among them, give -1.
            if((long)RawValue < LogicalMinimum || (long)RawValue > LogicalMaximum) return -1;

			// Integer division runs left to right, so raw 3 with minimum 0 and step 1 gives 3 *
			// 360 = 1080, then / 8 = 135, then * 100 = 13500.
			int tempAngle = (int)(((long)RawValue - LogicalMinimum) / valuesPerPosition * 360 / 8 * 100);

			// A range of 0..8 has step 1, so raw 8 gives 36000, which wraps to 0.
			if(tempAngle >= (360 * 100)) tempAngle = 0;
			return tempAngle;
		}
    }
}
