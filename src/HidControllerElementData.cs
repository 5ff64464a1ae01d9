/// <summary>
/// HID Controller axis element data.
/// </summary>
internal class HidControllerAxisElementData : HidControl {
    /// <summary>
    /// Is Logical min a negative number?
    /// </summary>
    public readonly bool IsSigned;

    private int signThreshold;
    private int signOffset;
    private bool hasSignOffset;

    /// <summary>
    /// The logical minimum value.
    /// </summary>
    public readonly int LogicalMin;
    /// <summary>
    /// The logical maximum value.
    /// </summary>
    public readonly int LogicalMax;
    /// <summary>
    /// The raw center value (2's complemented 0).
    /// </summary>
    public readonly int CenterValue;
    /// <summary>
    /// The scaled minimum value.
    /// </summary>
    public readonly int ScaledMin;
    /// <summary>
    /// The scaled maximum value.
    /// </summary>
    public readonly int ScaledMax;
    /// <summary>
    /// The value returned when the axis is centered.
    /// </summary>
    public readonly int DefaultOutput;
    /// <summary>
    /// The units of the element's input vector.
    /// </summary>
    public readonly uint Units;
    /// <summary>
    /// The unit exponent of the element's input vector.
    /// </summary>
    public readonly uint UnitsExponent;
    /// <summary>
    /// The report index.
    /// </summary>
    public readonly int ReportIndex;

    /// <summary>
    /// The current raw value.
    /// </summary>
    public uint RawValue;

    /// <summary>
    /// The current value scaled to the output range.
    /// </summary>
    public virtual int Value {
        get {
            int value = (int)RawValue;
            // Sign-extends a raw value whose top bit is set. For an 8-bit field the threshold is
            // 127 and the offset -256, so raw 200 becomes -56.
            if(IsSigned && hasSignOffset && value > signThreshold) value += signOffset;
            // Exact center returns DefaultOutput directly, so a centered axis reads 0 even where
            // the linear scale would not land exactly on it.
            if(value == CenterValue) return DefaultOutput;
            return (int)ScaleValue(value, LogicalMin, LogicalMax, ScaledMin, ScaledMax);
        }
    }

    /// <summary>
    /// Internal use only.
    /// </summary>
    public HidControllerAxisElementData(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) : base(reportId, usagePage, usage, dataIndex, bitSize) {

        /*  NOTE: 
         *  2's complements are used for axes with min bits being 0. This will consist of the negative value range and positive value range ORed together.
         *  Using this method, the axis value overlaps around the center resulting in a needed 0 offset.
         */
        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;

        // Either bound being negative marks the axis as signed. This can be cleared below for one
        // layout where both bounds look like two's complement.
        IsSigned = logicalMin < 0 || logicalMax < 0;

        // Bounds that are reversed or span fewer than three values are treated as unusable. The
        // range then comes from the bit size, or from 16 bits when the size is 1 or 32 or more.
        if(logicalMin > logicalMax || logicalMax - logicalMin < 2) {
            if(logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) IsSigned = false; // if the physical min is POSITIVE and this is a rare 2's complement axis.

            // Use bitsize to find values
            if(bitSize > 1 && bitSize < 32) {
                // Full count for the field. For 8 bits this is 256, giving an unsigned range of
                // 0..255 with center 128.
                int fullBitValue = 1 << bitSize;
                if(IsSigned) {
                    this.CenterValue = 0;
                    this.LogicalMin = (fullBitValue >> 1) * -1;
                    this.LogicalMax = (fullBitValue >> 1) - 1;
                } else {
                    this.CenterValue = fullBitValue >> 1;
                    this.LogicalMin = 0;
                    this.LogicalMax = fullBitValue - 1;
                }
            } else { // Use ushort values
                if(IsSigned) {
                    this.CenterValue = 0;
                    this.LogicalMin = -32768;
                    this.LogicalMax = 32767;
                } else {
                    this.CenterValue = 32768;
                    this.LogicalMin = 0;
                    this.LogicalMax = 65535;
                }
            }
        } else {
            // Midpoint of the logical range.
            this.CenterValue = this.LogicalMin + (this.LogicalMax - this.LogicalMin) / 2;
        }

        DefaultOutput = 0;
        ScaledMin = -65535;
        this.ScaledMax = 65535;

        if(IsSigned) {
            CalculateSignValues();
            // The center of a signed axis is the sign-extended value 0.
            CenterValue = 0;
        }

        // Axis buttons map onto 0..65535 with rest at 0, so only one direction produces output.
        if(isAxisButton) {
            this.LogicalMin = 0;
            this.CenterValue = 0;
            this.ScaledMin = 0;
        }

        // Starts the raw value at center so the first read before any report returns
        // DefaultOutput.
        Clear();
    }

    /// <summary>
    /// Clears the raw value.
    /// </summary>
    public override void Clear() {
        // Stored as uint. A negative center wraps, and Value casts it back to the same int.
        RawValue = (uint)CenterValue;
    }

    private static float ScaleValue(float value, float inMin, float inMax, float outMin, float outMax) {
        float inRange = inMax - inMin;
        // A zero input span would divide by zero, so it returns outMin instead.
        if(Rewired.Utils.MathTools.Approximately(inRange, 0f)) return outMin;
        float outRange = outMax - outMin;
        // Linear map. With input 0..255 and output -65535..65535, a value of 255 gives 65535 and 0
        // gives -65535.
        return (value - inMin) * outRange / inRange + outMin;
    }

    private void CalculateSignValues() {

        // Offsets apply only for sizes 1..31. Otherwise hasSignOffset stays false and Value skips
        // sign extension.
        if(bitSize > 0) {
            if(bitSize < 32) {
                // Shifting by bitSize, not bitSize-1, gives 2^bitSize. This is the amount
                // subtracted to sign-extend. rightBit is the sign bit itself.
                int signBit = 1 << bitSize; // Complement (2's complement) to remove sign from the data
                int rightBit = signBit >> 1;
                signThreshold = rightBit - 1;
                signOffset = signBit * -1;
                hasSignOffset = true;
            }
        }
    }
}

/// <summary>
/// HID Controller hat element data.
/// </summary>
internal class HatSwitchElement : HidControl {
    /// <summary>
    /// The logical minimum value.
    /// </summary>
    public readonly int LogicalMin;
    /// <summary>
    /// The logical maximum value.
    /// </summary>
    public readonly int LogicalMax;
    /// <summary>
    /// The raw value of the neutral position.
    /// </summary>
    public readonly int CenterValue;
    /// <summary>
    /// The value returned when the hat is neutral.
    /// </summary>
    public readonly int DefaultOutput;
    /// <summary>
    /// The units of the element's input vector.
    /// </summary>
    public readonly uint Units;
    /// <summary>
    /// The unit exponent of the element's input vector.
    /// </summary>
    public readonly uint UnitsExponent;
    /// <summary>
    /// The report index.
    /// </summary>
    public readonly int ReportIndex;

    private readonly int valuesPerStep;

    /// <summary>
    /// The current raw value.
    /// </summary>
    public uint RawValue;

    /// <summary>
    /// The current angle in hundredths of a degree, or -1 if the hat is neutral.
    /// </summary>
    public int Angle {
        get {
            long raw = RawValue;
            // Any value outside the logical range, including CenterValue, reads as neutral (-1).
            if(raw < LogicalMin || raw > LogicalMax) return -1;
            // Integer division runs first, so raw values within one step share an angle. With
            // range 0..7 and one value per step, raw 3 gives 13500.
            int angle = (int)((raw - LogicalMin) / valuesPerStep * 4500L);
            // Ranges longer than 8 steps would reach 360 degrees or more. Those wrap to 0.
            if(angle >= 36000) angle = 0;
            return angle;
        }
    }

    /// <summary>
    /// Internal use only.
    /// </summary>
    public HatSwitchElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize) {

        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;

        this.CenterValue = logicalMin - 1; // The neutral value lies outside the logical range.
        // Below-range neutral is impossible when logicalMin is 0, so neutral sits just above the
        // range instead. For 0..7 that is 8.
        if(this.CenterValue < 0) this.CenterValue = logicalMax + 1; // Find the highest value of the logical region by using range. A range from 0-7 gets 8
        DefaultOutput = -1;
        int diff = (logicalMax - logicalMin) + 1;
        // Ranges shorter than 8 would give 0 and break the division in Angle, hence the floor of
        // 1.
        valuesPerStep = Rewired.Utils.MathTools.Clamp(diff / 8, 1, int.MaxValue); // Raw values per 45 degree step, at least 1.

        Clear();
    }

    /// <summary>
    /// Clears the raw value.
    /// </summary>
    public override void Clear() {
        RawValue = (uint)CenterValue;
    }
}
