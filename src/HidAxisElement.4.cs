/*
 * Models one HID axis read from an input report: the constructor settles the logical range, rest
 * value and output range, and Value turns the latest RawValue into a number between DeltaMin and
 * DeltaMax. Callers write RawValue, and Clear resets it to the rest value. When either logical
 * bound is negative, raw bits are sign-extended by the bit width before scaling.
 */
using UnityEngine;

using Rewired.Utils.Interfaces;
using Rewired.Utils.Classes.Utility;

internal class HidAxisElement : HidElementBase {
	public readonly bool IsSigned;
	private int signThreshold;
	private int signOffset;
	private bool signConversionEnabled;
	public readonly int LogicalMin;
	public readonly int LogicalMax;
	public readonly int CenterValue;
	public readonly int DeltaMin;
	public readonly int DeltaMax;
	public readonly int NullValue;
	public readonly uint Units;
	public readonly uint UnitsExponent;
	public readonly int ReportIndex;
	public uint RawValue;
	/// <summary>
	/// Worked example: an 8-bit unsigned axis declared 0..255 rests at 127 and maps 0 to -65535 and
	/// 255 to 65535. A reading equal to CenterValue returns NullValue (0) instead of being scaled.
	/// </summary>
	public virtual int Value
	{
		get {
			int circularString = (int) RawValue;
			if (IsSigned && signConversionEnabled && circularString > signThreshold) {
				circularString += signOffset;
			}
			if (circularString != CenterValue) {
				return (int) Remap((float) circularString, (float) LogicalMin, (float) LogicalMax, (float) DeltaMin, (float) DeltaMax);
			}
			return NullValue;
		}
	}

	public HidAxisElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) : base (reportId, usagePage, usage, dataIndex, bitSize) {
		LogicalMin = logicalMin;
		LogicalMax = logicalMax;
		Units = units;
		UnitsExponent = unitsExp;
		ReportIndex = reportIndex;
		IsSigned = (logicalMin < 0 || logicalMax < 0);
		// A reversed or too narrow declared range is replaced by one derived from the bit width,
		// e.g. an unsigned 8-bit field gets 0..255 resting at 128. Fields of 0, 1 or 32 or more
		// bits fall back to 16-bit bounds instead.
		if (logicalMin > logicalMax || (logicalMax - logicalMin < 2)) {
			// A zero minimum with a negative maximum, matched by the physical bounds, is treated
			// as unsigned.
			if ((logicalMin == 0 && logicalMax <= -1 && physicalMin == 0 && physicalMax <= -1)) {
				IsSigned = false;
			}
			if ((bitSize > 1 && bitSize < 32)) {
				int range = ((int) 1) << bitSize;
				if (IsSigned) {
					CenterValue = 0;
					LogicalMin = -range;
					LogicalMax = (range - 1);
				} else {
					CenterValue = (range >> 1);
					LogicalMin = 0;
					LogicalMax = (range - 1);
				}
			} else if (IsSigned) {
				CenterValue = 0;
				LogicalMin = (short.MinValue);
				LogicalMax = short.MaxValue;
			} else {
				CenterValue = (((int) short.MaxValue) + 1);
				LogicalMin = 0;
				LogicalMax = ushort.MaxValue;
			}
		} else {
			// The midpoint of the range: for 10..20 this gives 15.
			CenterValue = LogicalMin + (LogicalMax - LogicalMin) / 2;
		}
		NullValue = 0;
		DeltaMin = ((int) (ushort.MaxValue)) * -1;
		DeltaMax = ushort.MaxValue;
		if (IsSigned) {
			InitSignConversion();
			// Replaces any center set above: a signed axis rests at the sign-extended value 0.
			CenterValue = 0;
		}
		// Button-like axes rest at 0 and only produce values from 0 up to 65535.
		if (isAxisButton) {
			LogicalMin = 0;
			CenterValue = 0;
			DeltaMin = 0;
		}
		Clear();
	}

	public override void Clear() {
		RawValue = ((uint) CenterValue);
	}

	private static float Remap(float value, float lastFrom, float lastTo, float targetFrom, float targetTo) {
		float lastRange = lastTo - lastFrom;
		if (Rewired.Utils.MathTools.Approximately(lastRange, 0.0f)) {
			return targetFrom;
		}
		float targetRange = targetTo - targetFrom;
		return (value - lastFrom) * targetRange / lastRange + targetFrom;
	}

	private static int Remap(int value, int lastFrom, int lastTo, int targetFrom, int targetTo) {
		long result = default(long);
		{
			int lastRange = lastTo - lastFrom;
			long targetRange;
			while (true) {
				if (lastRange == 0) {
					result = ((long) targetFrom);
					break;
				}
				{
					targetRange = targetTo - targetFrom;
					result = ((long) (value - lastFrom)) * targetRange / lastRange + targetFrom;
					break;
				}
			}
		}
		return (int) result;
	}

	private void InitSignConversion() {
		if ((bitSize > 0)) {
			if ((bitSize >= 32)) {
				return;
			}
			// For 8 bits this gives threshold 127 and offset -256, so a raw 255 reads as -1 in
			// Value.
			int pointer = (int) 1 << bitSize;
			int half = pointer >> 1;
			signThreshold = half - 1;
			signOffset = pointer * -1;
			signConversionEnabled = true;
		}
	}

}
