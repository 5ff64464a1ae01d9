/*
 * Models single input fields of a HID report and turns their raw values into usable readings. A
 * shared abstract base holds the report ID, usage page, usage, data index and bit size. Each
 * subclass has a public RawValue, and its Clear puts that value back at a resting state. The axis
 * type repairs unusable logical ranges, sign-extends signed fields, and scales readings to
 * -65535..65535, or 0..65535 for axis buttons. The hat type turns a raw position into an angle in
 * steps of 4500, or -1 when the value is outside the logical range.
 */
using UnityEngine;
using Rewired.Utils;

internal abstract class HidInputElement {
    public abstract void Clear();

    // 16 bits
    public readonly ushort UsagePage;
    // 16 bits
    public readonly ushort Usage;

    /// <summary>
    /// DataIndex is only stored here, while BitSize also drives range repair and sign extension in
    /// HidAxisElement.
    /// </summary>
    public readonly int DataIndex;
    public readonly int BitSize;

    public readonly byte ReportId;

    public HidInputElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        this.ReportId = reportId;
        this.UsagePage = usagePage;
        this.Usage = usage;
        this.DataIndex = dataIndex;
        this.BitSize = bitSize;
    }
}

internal class HidAxisElement : HidInputElement {
    public uint RawValue;
    public readonly bool IsSigned;

    /// <summary>
    /// Sign-extension state set by PostProcessSignedLogical, where raw values above unboundOffset
    /// get unboundRangeAdjustment added; hasUnboundRange stays false for a BitSize of 0 or of 32
    /// and more.
    /// </summary>
    private int unboundOffset;
    private int unboundRangeAdjustment;
    private bool hasUnboundRange;

    public readonly int LogicalMinimum;
    public readonly int LogicalMaximum;
    public readonly int NeutralValue;

    /// <summary>
    /// Output range of Value, fixed by the constructor at -65535..65535, or 0..65535 for axis
    /// buttons; ZeroValue is what the exact neutral raw value returns.
    /// </summary>
    public readonly int CalibrationMin;
    public readonly int CalibrationMax;
    public readonly int ZeroValue;

    public readonly uint Units;
    public readonly uint UnitExponent;

    public readonly int ReportIndex;

    public virtual int Value {
        get {
            int iValue = (int)RawValue;
            // For an 8-bit signed field unboundOffset is 127 and the adjustment is -256, so a raw
            // 200 becomes -56; without this, negative readings arrive as large positives.
            if(IsSigned && hasUnboundRange) {
                if(iValue > unboundOffset) {
                    iValue += unboundRangeAdjustment;
                }
            }
            // The neutral value skips scaling because a midpoint such as 127 of 0..255 would map
            // to -257 rather than 0.
            if(iValue == NeutralValue) return ZeroValue;
            // Linear scaling from the logical range to the calibration range: for 0..255, raw 255
            // gives 65535 and raw 0 gives -65535, and the float result is truncated toward zero.
            return (int)MapRange((float)iValue, (float)LogicalMinimum, (float)LogicalMaximum, (float)CalibrationMin, (float)CalibrationMax);
        }
    }

    public HidAxisElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) : base(reportId, usagePage, usage, dataIndex, bitSize) {
        LogicalMinimum = logicalMin;
        LogicalMaximum = logicalMax;

        this.Units = units;
        this.UnitExponent = unitsExp;
        this.ReportIndex = reportIndex;

        // A range with any negative bound is treated as signed.
        IsSigned = (logicalMin < 0 || logicalMax < 0);
        if((logicalMin > logicalMax || (logicalMax - logicalMin) < 2)) { // bad logicalMin/logicalMax
            // work around devices reporting logicalMin == 0 with negative numbers
            if(logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                IsSigned = false;
            }
            // Rebuilds the range from the bit size; 8 bits gives 0..255 with neutral 128 when
            // unsigned, or -128..127 with neutral 0 when signed.
            if(bitSize > 1 && bitSize < 32) {
                int p1 = 1 << bitSize;
                if(IsSigned) {
                    NeutralValue = 0;
                    LogicalMinimum = -(p1 >> 1);
                    LogicalMaximum = (p1 >> 1) - 1;
                } else {
                    NeutralValue = p1 >> 1;
                    LogicalMinimum = 0;
                    LogicalMaximum = p1 - 1;
                }
            
            } else { // assume a 16-bit integer
                if(IsSigned) {
                    NeutralValue = 0;
                    LogicalMinimum = short.MinValue;
                    LogicalMaximum = short.MaxValue;
                } else {
                    NeutralValue = 32768;
                    LogicalMinimum = 0;
                    LogicalMaximum = ushort.MaxValue;
                }
            }
        } else {
            // The midpoint of the range. For 0..255 it gives 127.
            NeutralValue = LogicalMinimum + (LogicalMaximum - LogicalMinimum) / 2;
        }

        ZeroValue = 0;
        CalibrationMin = -65535;
        CalibrationMax = 65535;

        // Runs after the range is final and reads BitSize from the base.
        if(IsSigned) {
            PostProcessSignedLogical();
            // Replaces any neutral set above: a signed axis rests at the sign-extended value 0.
            NeutralValue = 0;
        }
        // Axis buttons rest at 0 and scale to 0..CalibrationMax, so a 0..255 button maps raw 255
        // to 65535 and raw 0 to 0.
        if(isAxisButton) { 
            LogicalMinimum = 0;
            NeutralValue = 0;
            CalibrationMin = 0;
        }
        // Puts RawValue at the neutral value, so Value reads ZeroValue until RawValue is written.
        Clear();
    }

    public override void Clear() {
        RawValue = (uint)NeutralValue;
    }

    private static float MapRange(float value, float inMin, float inMax, float outMin, float outMax) {
        float inRange = inMax - inMin;
        // A zero-width input range returns outMin instead of dividing by zero.
        if(MathTools.Approximately(inRange, 0.0f)) return outMin;
        float outRange = outMax - outMin;

        return (((value - inMin) * outRange) / inRange) + outMin;
    }
    private static int MapRange(int value, int inMin, int inMax, int outMin, int outMax) {
        int inRange = inMax - inMin;
        if(inRange == 0) {
            return outMin;
        }
        int outRange = outMax - outMin;

        return (int)((long)(value - inMin) * outRange / inRange + outMin);
    }

    /// <summary>
    /// p1 is 2 to the power BitSize; raw values above the largest positive value (p1/2 - 1) are
    /// shifted down by p1 to recover the negative ones.
    /// </summary>
    private void PostProcessSignedLogical() {
        if (BitSize > 0) {
            if (BitSize < 32) {
                int p1 = 1 << BitSize;
                unboundOffset = (p1 >> 1) - 1;
                unboundRangeAdjustment = -p1;
                hasUnboundRange = true;
            }
        }
    }
}

internal class HidHatSwitchElement : HidInputElement {
    public uint RawValue;

    public readonly int LogicalMinimum;
    public readonly int LogicalMaximum;
    public readonly int OutOfRangeValue;

    public readonly int CalibrationMin;
    public readonly int CalibrationMax;
    public readonly int NullValue;

    public readonly uint Units;
    public readonly uint UnitExponent;

    public readonly int ReportIndex;

    /// <summary>
    /// Raw steps per 4500 increment: the state count divided by 8, clamped to at least 1.
    /// </summary>
    private readonly int stepDivisor;

    public int Angle {
        get {
            // Raw values outside the logical range, including the one set by Clear, give -1, the
            // same as NullValue; the long casts compare the unsigned raw value without wrapping.
            if((long)RawValue < LogicalMinimum || (long)RawValue > LogicalMaximum) return -1; // null
            // For 0..7, raw 2 gives 9000; a 16-state range has a divisor of 2, so integer division
            // makes raw 3 give 4500.
            int angle = (int)((((long)RawValue - LogicalMinimum) / stepDivisor) * 4500L);
            // Results of 36000 or more wrap to 0.
            if(angle >= 36000) angle = 0;
            return angle;
        }
    }

    public HidHatSwitchElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize) {
        LogicalMinimum = logicalMin;
        LogicalMaximum = logicalMax;
        this.Units = units;
        this.UnitExponent = unitsExp;
        this.ReportIndex = reportIndex;
        // Just below the range, or just above it when below would be negative: 0..7 gives 8 and
        // 1..8 gives 0.
        OutOfRangeValue = logicalMin - 1;
        if(OutOfRangeValue < 0) OutOfRangeValue = logicalMax + 1;

        NullValue = -1;

        int range = logicalMax - logicalMin + 1; // the number of possible hat states

        const int bitsPerByte = 8;
    
        // Ranges of fewer than 8 states give a divisor of 0, which the clamp raises to 1.
        int divisor = range / bitsPerByte;
        stepDivisor = MathTools.Clamp(divisor, 1, int.MaxValue);
    
        Clear();
    }

    public override void Clear() {
        RawValue = (uint)OutOfRangeValue;
    }
}
