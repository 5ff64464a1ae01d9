/*
 * Converts a HID hat-switch field into a direction value. The logical range is split into eight
 * steps, and each step is worth 4500 output units. Raw values outside the range read as -1. Clear
 * stores a null value just outside the range, so a cleared hat reads -1.
 */
using Rewired.Utils;

internal class HidHatSwitchElement : HidElement
{
	public readonly int LogicalMin;

	public readonly int LogicalMax;

	public readonly int NullValue;

	public readonly int CalibrationMin;

	public readonly int CalibrationMax;

	public readonly int NullOutput;

	public readonly uint Units;

	public readonly uint UnitExponent;

	public readonly int ReportIndex;

	private readonly int stepSize;

	public uint RawValue;

	public int Value
	{
		get
		{
			if ((long)(ulong)RawValue < LogicalMin)
			{
				return -1;
			}
			if ((long)(ulong)RawValue > LogicalMax)
			{
				return -1;
			}
			// With logical 0..15 the step size is 2, so raw 5 gives 5/2 = 2 steps, or 9000.
			int result = (int)(((long)(ulong)RawValue - LogicalMin) / stepSize * 4500L);
			// A value that reaches a full turn wraps to 0.
			if (result >= 36000)
			{
				result = 0;
			}
			return result;
		}
	}

	public HidHatSwitchElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex)
		: base(reportId, usagePage, usage, dataIndex, bitSize)
	{
		LogicalMin = logicalMin;
		LogicalMax = logicalMax;
		Units = units;
		UnitExponent = unitsExp;
		ReportIndex = reportIndex;
		// With logical 0..7, min - 1 is -1, which is negative, so the null value becomes 8. That
		// lies above LogicalMax and reads as -1.
		NullValue = logicalMin - 1;
		if (NullValue < 0)
		{
			NullValue = logicalMax + 1;
		}
		NullOutput = -1;
		int num = logicalMax - logicalMin + 1;
		// Ranges with fewer than eight values still get a step of at least 1.
		stepSize = MathTools.Clamp(num / 8, 1, int.MaxValue);
		Clear();
	}

	public override void Clear()
	{
		RawValue = (uint)NullValue;
	}
}
