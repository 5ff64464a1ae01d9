/*
 * Models a HID hat switch: Value turns RawValue into an angle in hundredths of a degree, in
 * 45-degree steps, or -1 when the reading lies outside the logical range, which is how the neutral
 * position shows up.
 */
using UnityEngine;

using Rewired.Utils.Interfaces;
using Rewired.Utils.Classes.Utility;

internal class HidHatElement : HidElementBase {
	public readonly int LogicalMin;
	public readonly int LogicalMax;
	public readonly int CenterValue;
	public readonly int DeltaMin;
	public readonly int DeltaMax;
	public readonly int NullValue;
	public readonly uint Units;
	public readonly uint UnitsExponent;
	public readonly int ReportIndex;
	private readonly int stepSize;
	public uint RawValue;
	public int Value
	{
		get {
			if (((long) RawValue) < LogicalMin) {
				return -1;
			} else if (((long) RawValue) > LogicalMax) {
				return -1;
			}
			// For 0..7 the step is 1, so raw 2 gives 9000; a reading that lands on a full turn
			// wraps to 0.
			int angle = (int) ((((long) RawValue) - LogicalMin) / stepSize * 4500L);
			if (angle >= 36000) {
				angle = 0;
			}
			return angle;
		}
	}

	public HidHatElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base (reportId, usagePage, usage, dataIndex, bitSize) {
		LogicalMin = logicalMin;
		LogicalMax = logicalMax;
		Units = units;
		UnitsExponent = unitsExp;
		ReportIndex = reportIndex;
		// The rest value sits just outside the range, below it when that stays non-negative, else
		// above, e.g. 0..7 rests at 8.
		CenterValue = logicalMin - 1;
		if (CenterValue < 0) {
			CenterValue = logicalMax + 1;
		}
		NullValue = -1;
		int range = logicalMax - logicalMin + 1;
		stepSize = Rewired.Utils.MathTools.Clamp((range / 8), 1, int.MaxValue);
		Clear();
	}

	public override void Clear() {
		RawValue = ((uint) CenterValue);
	}

}
