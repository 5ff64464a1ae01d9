/*
 * Turns raw HID report values into axis readings. The HidAxis constructor rebuilds degenerate
 * logical ranges from the bit size and picks a neutral raw value, which Clear stores. Value
 * sign-extends signed raw bits, maps neutral to 0 and scales the rest onto -65535..65535.
 * HidRawAxis returns the bits unscaled, and HidHatAxis maps them to 4500-unit direction steps or
 * -1.
 */
using Rewired.HID;

internal class HidAxis : HidElement {
    public readonly bool IsSigned;

    /// <summary>
    /// Sign-extension threshold and offset, turned on only by CorrectRawMinMax for signed axes.
    /// </summary>
    private int init;
    private int initOffset;
    private bool invert;
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int NeutralValue;
    public readonly int ScaledMin;
    public readonly int ScaledMax;
    public readonly int NullOutput;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    public uint CurrentRawValue;

    public virtual int Value {
        get {
            int value = (int)CurrentRawValue;
            // For 8 signed bits init is 127 and initOffset is -256, so raw 255 becomes -1.
            if (IsSigned && invert && value > init) value += initOffset;
            // Snaps neutral to exactly 0, because on an unsigned 0..255 axis scaling 128 would
            // give 257.
            if (value == NeutralValue) return NullOutput;
            // The float overload is used; for 0..255, raw 255 gives 65535 and raw 0 gives -65535.
            return (int)Scale((float)value, LogicalMin, LogicalMax, ScaledMin, ScaledMax);
        }
    }

    public HidAxis(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton)
        : base(reportId, usagePage, usage, dataIndex, bitSize) {
        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;
        this.IsSigned = logicalMin < 0 || logicalMax < 0;
        // Reversed ranges, or ranges spanning fewer than three values, are rebuilt from the bit
        // size.
        if (logicalMin > logicalMax || (logicalMax - logicalMin) < 2) {
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) this.IsSigned = false;
            // With 8 bits this gives signed -128..127 with neutral 0, or unsigned 0..255 with
            // neutral 128.
            if (bitSize > 1 && bitSize < 32) {
                int range = 1 << bitSize;
                if (this.IsSigned) {
                    NeutralValue = 0;
                    this.LogicalMin = (range >> 1) * -1;
                    this.LogicalMax = (range >> 1) - 1;
                } else {
                    NeutralValue = range >> 1;
                    this.LogicalMin = 0;
                    this.LogicalMax = range - 1;
                }
            } else {
                // Other bit sizes fall back to 16-bit bounds, and the unsigned neutral is 32768.
                if (this.IsSigned) {
                    NeutralValue = 0;
                    this.LogicalMin = short.MinValue;
                    this.LogicalMax = short.MaxValue;
                } else {
                    NeutralValue = unchecked((int)ushort.MaxValue / 2 + 1);
                    this.LogicalMin = 0;
                    this.LogicalMax = ushort.MaxValue;
                }
            }
        } else {
            // Integer midpoint, so 0..1023 gives 511.
            NeutralValue = this.LogicalMin + (this.LogicalMax - this.LogicalMin) / 2;
        }
        this.NullOutput = 0;
        this.ScaledMin = -65535;
        this.ScaledMax = ushort.MaxValue;
        if (this.IsSigned) {
            CorrectRawMinMax();
            // Replaces any neutral set above: a signed axis rests at the sign-extended value 0.
            NeutralValue = 0;
        }
        // Axis buttons rest at 0 and scale onto 0..65535 instead of -65535..65535.
        if (isAxisButton) {
            this.LogicalMin = 0;
            this.NeutralValue = 0;
            this.ScaledMin = 0;
        }
        Clear(); // initialize the default value
    }

    public override void Clear() {
        CurrentRawValue = (uint)NeutralValue;
    }

    /// <summary>
    /// A near-zero input range returns min_out instead of dividing by zero.
    /// </summary>
    private static float Scale(float value, float min, float max, float min_out, float max_out) {
        float range = max - min;
        if (Rewired.Utils.MathTools.Approximately(range, 0)) return min_out;
        float range_out = max_out - min_out;
        return ((value - min) * range_out / range) + min_out;
    }

    private static int Scale(int value, int min, int max, int min_out, int max_out) {
        int range = max - min;
        if (range == 0) return min_out;
        int range_out = max_out - min_out;
        return (int)(((value - min) * (long)range_out / range) + min_out);
    }

    /// <summary>
    /// For n bits, Value subtracts 2^n from raw values above 2^(n-1) - 1; bit sizes outside 1..31
    /// leave this off.
    /// </summary>
    private void CorrectRawMinMax() {
        if (bitSize <= 0) return;
        if (bitSize >= 32) return;
        int range = 1 << bitSize;
        int half = range >> 1;
        init = half - 1;
        initOffset = range * -1;
        invert = true;
    }
}

/// <summary>
/// Returns the raw bits as an int, with no sign extension, neutral snapping or scaling.
/// </summary>
internal class HidRawAxis : HidAxis {
    public override int Value {
        get {
            return unchecked((int)CurrentRawValue);
        }
    }

    /// <summary>
    /// All-zero arguments reach the base fallback, so the initial raw value is 32768.
    /// </summary>
    public HidRawAxis(HIDControllerElement.HIDInfo hidInfo)
        : base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0, 0, 0, false) {
    }
}

internal class HidHatAxis : HidElement {
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int NeutralValue;
    public readonly int ScaledMin;
    public readonly int ScaledMax;
    public readonly int NullOutput;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    private readonly int divisor;
    public uint CurrentRawValue;

    public int Value {
        get {
            // Out-of-range raw values, such as the neutral, give -1.
            if (CurrentRawValue < LogicalMin || CurrentRawValue > LogicalMax) return -1;
            // Integer division buckets positions: for 0..15 the divisor is 2, so raw 5 gives 9000.
            int val = (int)(((CurrentRawValue - LogicalMin) / divisor) * 4500);
            // A ninth step wraps: for 0..8 raw 8 gives 36000, which is reported as 0.
            if (val >= 36000) val = 0;
            return val;
        }
    }

    public HidHatAxis(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex)
        : base(reportId, usagePage, usage, dataIndex, bitSize) {
        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;
        // Neutral lies outside the range: below the minimum if that is non-negative, otherwise
        // above the maximum, so 0..7 gets 8.
        this.NeutralValue = logicalMin - 1;
        if (this.NeutralValue < 0) this.NeutralValue = logicalMax + 1;
        this.NullOutput = -1;
        int range = logicalMax - logicalMin + 1;
        this.divisor = Rewired.Utils.MathTools.Clamp(range / 8, 1, int.MaxValue);

        Clear(); // initialize the default value
    }

    public override void Clear() {
        CurrentRawValue = (uint)NeutralValue;
    }
}
