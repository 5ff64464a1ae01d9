/*
 * Turns a raw HID axis field into a signed output in a calibrated range. The constructor settles
 * the logical range and neutral value, deriving them from the bit size when the reported range is
 * inverted or narrower than 2. For signed axes it then sets a threshold and offset through
 * ConfigureSignExtension. Value sign-extends RawValue, returns CenterOutput at neutral, and
 * otherwise maps the logical range linearly onto CalibrationMin..CalibrationMax. Clear puts
 * RawValue back at neutral.
 */
using Rewired.Utils;

internal class HidAxisElement : HidElement
{
	public readonly bool IsSigned;

	private int signThreshold;

	private int signOffset;

	private bool signExtend;

	public readonly int LogicalMin;

	public readonly int LogicalMax;

	public readonly int NeutralValue;

	public readonly int CalibrationMin;

	public readonly int CalibrationMax;

	public readonly int CenterOutput;

	public readonly uint Units;

	public readonly uint UnitExponent;

	public readonly int ReportIndex;

	public uint RawValue;

	public virtual int Value
	{
		get
		{
			// If the report field is narrower than 32 bits, raw values above signThreshold are
			// negative numbers. For example, if BitSize is 8, the threshold is
			// 127 and the offset is -256, so raw 200 reads as -56.
			int num = (int)RawValue;
			if (IsSigned && signExtend && num > signThreshold)
			{
				num += signOffset;
			}
			if (num == NeutralValue)
			{
				return CenterOutput;
			}
			// With logical 0..255 and the default calibration -65535..65535, raw 0 gives -65535
			// and raw 255 gives 65535.
			return (int)Remap((float)num, (float)LogicalMin, (float)LogicalMax, (float)CalibrationMin, (float)CalibrationMax);
		}
	}

	public HidAxisElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton)
		: base(reportId, usagePage, usage, dataIndex, bitSize)
	{
		LogicalMin = logicalMin;
		LogicalMax = logicalMax;
		Units = units;
		UnitExponent = unitsExp;
		ReportIndex = reportIndex;
		IsSigned = logicalMin < 0 || logicalMax < 0;
		// An unusable reported range falls back to the full width of the field: 8 bits gives
		// 0..255 with neutral 128 when unsigned, or -128..127 when signed. Widths of 1 bit or 32
		// and over use 16-bit ranges.
		if (logicalMin > logicalMax || logicalMax - logicalMin < 2)
		{
			// A range that starts at 0 and ends below 0, both logically and physically, is read as
			// unsigned.
			if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0)
			{
				IsSigned = false;
			}
			if (bitSize > 1 && bitSize < 32)
			{
				int num = 1 << bitSize;
				if (IsSigned)
				{
					NeutralValue = 0;
					LogicalMin = (num >> 1) * -1;
					LogicalMax = (num >> 1) - 1;
				}
				else
				{
					NeutralValue = num >> 1;
					LogicalMin = 0;
					LogicalMax = num - 1;
				}
			}
			else if (IsSigned)
			{
				NeutralValue = 0;
				LogicalMin = -32768;
				LogicalMax = 32767;
			}
			else
			{
				NeutralValue = 32768;
				LogicalMin = 0;
				LogicalMax = 65535;
			}
		}
		else
		{
			// Integer division rounds the midpoint down, so 0..255 gives neutral 127.
			NeutralValue = LogicalMin + (LogicalMax - LogicalMin) / 2;
		}
		CenterOutput = 0;
		CalibrationMin = -65535;
		CalibrationMax = 65535;
		if (IsSigned)
		{
			ConfigureSignExtension();
			// Replaces any neutral set above: a signed axis rests at the sign-extended value 0.
			NeutralValue = 0;
		}
		// Axis buttons rest at 0 and map onto 0..65535.
		if (isAxisButton)
		{
			LogicalMin = 0;
			NeutralValue = 0;
			CalibrationMin = 0;
		}
		Clear();
	}

	public override void Clear()
	{
		RawValue = (uint)NeutralValue;
	}

	private static float Remap(float value, float inMin, float inMax, float outMin, float outMax)
	{
		float num2 = inMax - inMin;
		// A zero-width input range returns outMin instead of dividing by zero.
		if (MathTools.Approximately(num2, 0f))
		{
			return outMin;
		}
		float num = outMax - outMin;
		return (value - inMin) * num / num2 + outMin;
	}

	private void ConfigureSignExtension()
	{
		// Widths of 0 and of 32 or more leave signExtend false, so Value reads the raw bits as an
		// int unchanged.
		if (BitSize <= 0)
		{
			return;
		}
		if (BitSize >= 32)
		{
			return;
		}
		int num = 1 << BitSize;
		int num2 = num >> 1;
		signThreshold = num2 - 1;
		signOffset = num * -1;
		signExtend = true;
	}
}
