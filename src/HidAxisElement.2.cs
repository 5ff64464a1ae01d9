/// <summary>
/// Axis element that turns a raw report value into a position on the scaled range, centered at
/// DefaultValue.
/// </summary>
internal class HidAxisElement :
    HidControllerElement {

    /// <summary>
    /// True if the logical range has negative values.
    /// </summary>
    public readonly bool IsSigned;

    // Raw values above the signed maximum are shifted down by the offset to become negative.
    int _cachedLogicalMax;
    int _signOffset;
    bool _hasSignConversion;

    /// <summary>
    /// The minimum value of the logical range.
    /// </summary>
    public readonly int LogicalMin;
    /// <summary>
    /// The maximum value of the logical range.
    /// </summary>
    public readonly int LogicalMax;
    /// <summary>
    /// The center value of the logical range.
    /// </summary>
    public readonly int CenterValue;
    /// <summary>
    /// The minimum of the range the value is scaled to.
    /// </summary>
    public readonly int ScaledMin;
    /// <summary>
    /// The maximum of the range the value is scaled to.
    /// </summary>
    public readonly int ScaledMax;
    /// <summary>
    /// The value returned when the raw value is at the center.
    /// </summary>
    public readonly int DefaultValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;

    /// <summary>
    /// The report index.
    /// </summary>
    public readonly int ReportIndex;

    /// <summary>
    /// The data value.
    /// </summary>
    public uint RawValue;

    /// <summary>
    /// The value scaled from the logical range to the scaled range.
    /// </summary>
    public virtual int Value {
        get {
            int tempValue = (int)this.RawValue;
            // Sign extension. For an 8-bit signed field, a raw 200 is above 127, so adding -256
            // gives -56.
            if(this.IsSigned && this._hasSignConversion) {
                if(tempValue > this._cachedLogicalMax)
                    tempValue += this._signOffset;
            }
            // A reading exactly at center returns DefaultValue, so the rest position comes out as
            // exactly 0 rather than a rounded lerp result.
            if(tempValue == this.CenterValue) return this.DefaultValue;
            // With logical 0..255 and scaled -65535..65535, raw 0 maps to -65535 and raw 255 maps
            // to 65535.
            return (int)Lerp(tempValue,
                this.LogicalMin, this.LogicalMax,
                this.ScaledMin, this.ScaledMax);
        }
    }

    public HidAxisElement(
        byte reportId,
        ushort usagePage,
        ushort usage,
        int dataIndex,
        int bitSize,
        int logicalMin,
        int logicalMax,
        int physicalMin,
        int physicalMax,
        uint units,
        uint unitsExp,
        int reportIndex,
        bool isAxisButton
    ) : base(reportId, usagePage, usage, dataIndex, bitSize) {

        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;

        // If either the logical min or max are negative, then it is a signed value.
        this.IsSigned = logicalMin < 0 || logicalMax < 0;

        // A range of fewer than 3 values cannot have a distinct center, so the range is derived
        // from the bit size instead.
        if(logicalMin > logicalMax || logicalMax - logicalMin < 2) {
            // If the max value is less than the min value then the logical range wasn't properly set, or contains a value that is too large to fit into a 32 bit signed integer. 
            // If logicalMin and logicalMax have the same value then it isn't set either.
            // In this case, infer settings from bit size.

            // A logical and physical range of 0 to a negative value is treated as unsigned.
            if(logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) this.IsSigned = false;

            // The shift is only taken for 2 to 31 bits, since 1 << 32 is not a usable range in an
            // int. Other sizes fall back to 16-bit limits.
            if(bitSize > 1 && bitSize < 32) {
                int bitPower = (1 << bitSize);
                if(this.IsSigned) {
                    this.CenterValue = 0;
                    this.LogicalMin = (bitPower >> 1) * -1;
                    this.LogicalMax = (bitPower >> 1) - 1;
                } else {
                    // For 8 bits, the center is 128 in the range 0..255.
                    this.CenterValue = (bitPower) >> 1;
                    this.LogicalMin = 0;
                    this.LogicalMax = bitPower - 1;
                }
            } else if(this.IsSigned) {
                this.CenterValue = 0;
                this.LogicalMin = -32768;
                this.LogicalMax = 0x7fff; // 32767
            } else {
                this.CenterValue = 0x8000;
                this.LogicalMin = 0;
                this.LogicalMax = 0xffff;
            }
        } else {
            this.CenterValue = this.LogicalMin + (this.LogicalMax - this.LogicalMin) / 2;
        }
        this.DefaultValue = 0;
        this.ScaledMin = -65535;
        this.ScaledMax = 65535;

        if(this.IsSigned) {
            this.CacheSignConversion();
            // Replaces any center set above: a signed axis rests at the sign-extended value 0.
            this.CenterValue = 0;
        }

        // Axis buttons rest at raw 0 and scale onto 0..65535 instead of a symmetric range.
        if(isAxisButton) {
            this.LogicalMin = 0;
            this.CenterValue = 0;
            this.ScaledMin = 0;
        }
        // Initialize to the center value
        this.Clear();
    }

    /// <summary>
    /// Caches the values needed to read raw values of the element's bit size as signed values.
    /// </summary>
    void CacheSignConversion() {
        if(this.BitSize <= 0) return;
        // Without conversion, signed raw values above the field's positive limit are read as large
        // positives.
        if(this.BitSize >= 32) return; // the left-shift won't work with anything 32 bits or higher, so just return
        int bitPower = (1 << this.BitSize);
        int valueShift = bitPower >> 1;

        this._cachedLogicalMax = valueShift - 1;
        // For 8 bits, the offset is -256 and the threshold is 127.
        this._signOffset = bitPower * -1;
        this._hasSignConversion = true;
    }

    public override void Clear() {
        this.RawValue = (uint)this.CenterValue;
    }

    static float Lerp(float value, float min, float max, float lower, float upper) {
        float outValue;
        float difference = max - min;
        // A zero-width logical range returns the lower bound instead of dividing by zero.
        if(Rewired.Utils.MathTools.Approximately(difference, 0.0f)) {
            outValue = lower;
        } else {
            float valueRange = upper - lower;
            outValue = ((((value - min)) * valueRange) / (difference)) + lower;
        }
        return outValue;
    }
}
