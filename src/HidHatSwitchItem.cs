/// <summary>
/// Holds one hat-switch field parsed from a HID report and turns its raw value into a direction
/// angle. The constructor keeps the logical range and picks a null value and an eighth-of-range
/// step size. Clear resets RawValue to that null value. The Angle property maps in-range raw values
/// to multiples of 4500 and returns -1 for any value outside the logical range.
/// </summary>
internal class HidHatSwitchItem : HidReportItem
{
	public readonly int LogicalMin;

	public readonly int LogicalMax;

	public readonly int NullValue;

	public readonly int PhysicalMin;

	public readonly int PhysicalMax;

	public readonly int ElementIndex;

	public readonly uint Units;

	public readonly uint UnitsExponent;

	public readonly int ReportIndex;

	private readonly int stepSize;

	public uint RawValue;

	public int Angle
	{
		get
		{
			if ((long)this.RawValue < (long)this.LogicalMin)
			{
				return -1;
			}
			if ((long)this.RawValue > (long)this.LogicalMax)
			{
				return -1;
			}
			// Example: logical range 1..8 gives step 1, so raw 8 yields (8-1)/1*4500 = 31500, and
			// raw 1 yields 0.
			int result = (int)(((long)(ulong)this.RawValue - (long)this.LogicalMin) / (long)this.stepSize * 4500L);
			if (result < 36000)
			{
				return result;
			}
			return 0;
		}
	}

	public HidHatSwitchItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize)
	{
		this.LogicalMin = logicalMin;
		this.LogicalMax = logicalMax;
		this.Units = units;
		this.UnitsExponent = unitsExp;
		this.ReportIndex = reportIndex;
		// The null value sits just outside the logical range, so a cleared item reads as -1 from
		// Angle. Range 1..8 gives 0, while range 0..7 would give -1 and so falls back to 8.
		this.NullValue = logicalMin - 1;
		if (this.NullValue < 0)
		{
			this.NullValue = logicalMax + 1;
		}
		this.ElementIndex = -1;
		int num = logicalMax - logicalMin + 1;
		// Integer division splits the range into eight directions. Range 0..359 gives step 45, so
		// raw 90 maps to 2*4500 = 9000. The clamp keeps ranges of fewer than 8 values at step 1.
		this.stepSize = Rewired.Utils.MathTools.Clamp(num / 8, 1, 2147483647);
		this.Clear();
	}

	public override void Clear()
	{
		this.RawValue = (uint)this.NullValue;
	}
}
