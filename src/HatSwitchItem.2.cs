/*
 * Describes one hat-switch control in a HID report and turns its raw reading into an angle. The
 * constructor takes the logical range and picks a null reading outside that range. It splits the
 * range into eight steps and then clears the item to the null reading. HatAngle maps readings
 * inside the range to multiples of 4500 and maps anything outside it to -1, so a cleared item
 * reads as -1.
 */
using Rewired;
using Rewired.Utils;

internal class HatSwitchItem : HidReportItem
{
	public readonly int LogicalMinimum;

	public readonly int LogicalMaximum;

	public readonly int NullValue;

	public readonly int PreviousValue;

	public readonly uint Units;

	public readonly uint UnitExponent;

	public readonly int ReportIndex;

	private readonly int unitsPerUpdate;

	public uint RawValue;

	public int HatAngle
	{
		get
		{
			// Readings outside the logical range, including the null reading, give -1.
			if ((long)this.RawValue < (long)this.LogicalMinimum || (long)this.RawValue > (long)this.LogicalMaximum)
			{
				return -1;
			}
			// For a range of 0..7 the step is 1, so a reading of 3 gives 13500; for 0..359 the
			// step is 45, so 90 gives 9000.
			int num = (int)(((long)this.RawValue - (long)this.LogicalMinimum) / (long)this.unitsPerUpdate * 4500L);
			// A ninth step lands on 36000, which wraps to 0.
			if (num >= 36000)
			{
				num = 0;
			}
			return num;
		}
	}

	public HatSwitchItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize)
	{
		this.LogicalMinimum = logicalMin;
		this.LogicalMaximum = logicalMax;
		this.Units = units;
		this.UnitExponent = unitsExp;
		this.ReportIndex = reportIndex;
		// For 0..7 this gives -1, which is negative, so the null reading becomes 8.
		this.NullValue = logicalMin - 1;
		if (this.NullValue < 0)
		{
			this.NullValue = logicalMax + 1;
		}
		this.PreviousValue = -1;
		int num = logicalMax - logicalMin + 1;
		// The clamp keeps the step at least 1 when the range has fewer than eight values, which
		// avoids dividing by zero.
		this.unitsPerUpdate = MathTools.Clamp(num / 8, 1, int.MaxValue);
		this.Clear();
	}

	public override void Clear()
	{
		this.RawValue = (uint)this.NullValue;
	}
}
