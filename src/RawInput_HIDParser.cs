/*
 * Describes HID report elements and turns an axis's raw report bits into a scaled value.
 * HidAxisItem's constructor fixes the logical range, filling one in from the bit size when the
 * descriptor's range is reversed or too narrow, sets up sign extension for signed axes, and calls
 * Clear so rawValue starts at the center. Callers then write rawValue, and Value sign-extends it,
 * maps the center to defaultValue and scales everything else to -65535..65535.
 */
using UnityEngine;
using Rewired.Utils;

/** <summary>Base class for all HID element types</summary> */
internal abstract class HidReportItem {
	public readonly ushort usagePage;
	public readonly ushort usage;
	public readonly int dataIndex;
	public readonly int bitSize;
	public readonly byte reportId;
	public abstract void Clear();
	public HidReportItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
		this.reportId = reportId;
		this.usagePage = usagePage;
		this.usage = usage;
		this.dataIndex = dataIndex;
		this.bitSize = bitSize;
	}
}

/** <summary>Contains information about an axis element from the device's HID report descriptor</summary> */
internal class HidAxisItem : HidReportItem {
	public readonly bool isSigned;
	public readonly int logicalMin;
	public readonly int logicalMax;
	public readonly int logicalCenter;
	public readonly int outputMin;
	public readonly int outputMax;
	public readonly int defaultValue;
	public readonly uint units;
	public readonly uint unitsExponent;
	public readonly int reportIndex;
	public uint rawValue;

	int signedMaxValue;
	int signedOffset;
	bool convertSigned;

	/** <summary>Requested value taking offset/scaling into account</summary> */
	public virtual int Value {
		get {
			int ret = (int)rawValue;
			// For a signed 8-bit axis signedMaxValue is 127 and signedOffset is -256, so a raw 200
			// becomes -56, while values up to 127 pass unchanged.
			if(isSigned && convertSigned && ret > signedMaxValue) {
				ret += signedOffset;
			}
			if(ret == logicalCenter) {
				return defaultValue;
			}
			// Example: for an unsigned 0..255 axis, raw 255 maps to 65535 and raw 0 to -65535; for
			// a signed -128..127 axis, a sign-extended -56 gives about -28527.
			return (int)MapRange((float)ret, (float)logicalMin, (float)logicalMax, (float)outputMin, (float)outputMax);
		}
	}

	/** <summary>Constructor</summary> */
	public HidAxisItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) : base(reportId, usagePage, usage, dataIndex, bitSize) {
		this.logicalMin = logicalMin;
		this.logicalMax = logicalMax;
		this.units = units;
		unitsExponent = unitsExp;
		this.reportIndex = reportIndex;
		isSigned = (logicalMin < 0 || logicalMax < 0);
		// A reversed range, or one spanning fewer than 2 steps, is replaced by the full range of
		// bitSize; for example, 8 unsigned bits give 0..255 with center 128, and 8 signed bits
		// give -128..127 with center 0. Sizes outside 2..31 bits fall back to 16-bit limits.
		if(logicalMin > logicalMax || (logicalMax - logicalMin) < 2) {
			// When both minima are 0 and both maxima are negative, for logical and physical values
			// alike, the axis is treated as unsigned.
			if(logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
				isSigned = false;
			}
			if(bitSize > 1 && bitSize < 32) {
				var range = 1 << bitSize;
				if(isSigned) {
					logicalCenter = 0;
					this.logicalMin = (range >> 1) * -1;
					this.logicalMax = (range >> 1) - 1;
				} else {
					logicalCenter = range / 2;
					this.logicalMin = 0;
					this.logicalMax = range - 1;
				}
			} else {
				if(isSigned) {
					logicalCenter = 0;
					this.logicalMin = -32768;
					this.logicalMax = 32767;
				} else {
					logicalCenter = 32768;
					this.logicalMin = 0;
					this.logicalMax = 65535;
				}
			}
		} else {
			// Center is the midpoint of the range, e.g. 0..255 gives 127.
			logicalCenter = this.logicalMin + (this.logicalMax - this.logicalMin) / 2;
		}
		defaultValue = 0; // axis null zone
		outputMin = -65535;
		outputMax = 65535;
		
		if(isSigned) {
			// signed
			InitSignConversion();
			// A signed axis rests at the sign-extended value 0.
			logicalCenter = 0;
		}
		if(isAxisButton) { // if this axis is really a button, reset center (neutral position)
			this.logicalMin = 0;
			logicalCenter = 0;
			outputMin = 0;
		}
		Clear();
	}

	/** <summary>Clears the requested data to the neutral (center) position</summary> */
	public override void Clear() {
		rawValue = (uint)logicalCenter;
	}

	private static float MapRange(float value, float inMin, float inMax, float outMin, float outMax) {
		float inRange = inMax - inMin;
		// Guards against division by zero when min equals max by returning the lower output bound.
		if(MathTools.Approximately(inRange, 0f)) return outMin;
		return (value - inMin) * (outMax - outMin) / inRange + outMin;
	}

	void InitSignConversion() {
		// Outside 1..31 bits convertSigned stays false, so Value uses rawValue without sign
		// extension.
		if(bitSize <= 0) return;
		if(bitSize >= 32) return;

		var range = 1 << bitSize;
		var signBit = range >> 1;

		signedMaxValue = signBit - 1;
		signedOffset = range * -1;
		convertSigned = true;
	}
}
