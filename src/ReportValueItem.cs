using Rewired.Utils;

internal class ReportValueItem : ReportItem {
    public readonly bool IsSigned;
    private int rawValueMask; // mask for input value only
    private int rawValueSignBit;
    private bool isMaskSaturated;

    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int Offset;
    public readonly int ScaledMin;
    public readonly int ScaledMax;
    public readonly int DefaultValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;

    public readonly int ReportIndex;

    public uint CurrentValue;

    public virtual int Value {
        get {
            var v = (int)CurrentValue;

            // sign expand the raw value
            if (IsSigned && isMaskSaturated) {
                // A raw field value above the positive mask has its top bit set; adding -(1 <<
                // BitSize) sign-extends it, e.g. 8 bits: 200 becomes 200 - 256 = -56.
                if (v > rawValueMask) v += rawValueSignBit;
            }

            // A value equal to the centre offset is returned as DefaultValue (0) without scaling.
            if (v == Offset) return DefaultValue;

            // Uses the float overload; the output range is -65535..65535, or 0..65535 for axis
            // buttons.
            return (int)Remap((float)v, LogicalMin, LogicalMax, ScaledMin, ScaledMax);
        }
    }

    public ReportValueItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton)
        : base(reportId, usagePage, usage, dataIndex, bitSize) {

        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;

        // Check whether the value needs to be interpreted as signed
        this.IsSigned = logicalMin < 0 || logicalMax < 0;

        // Ranges that are inverted or span fewer than 3 values are treated as a broken descriptor
        // and rebuilt from the bit size.
        if (logicalMin > logicalMax || (logicalMax - logicalMin) < 2) {
            // Incorrect min/max report descriptor - determine correct values to use

            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) { // some bad drivers or firmware use this config
                this.IsSigned = false; // treat as unsigned
            }

            // E.g. 10 bits unsigned: maskPower 1024, range 0..1023, centre offset 512.
            if (bitSize > 1 && bitSize < 32) { // expect a more powerful axis
                var maskPower = 1 << bitSize;

                if (IsSigned) {
                    Offset = 0;
                    LogicalMin = (maskPower >> 1) * -1;
                    LogicalMax = (maskPower >> 1) - 1;
                } else {
                    Offset = maskPower >> 1;
                    LogicalMin = 0;
                    LogicalMax = maskPower - 1;
                }
            } else {
                if (IsSigned) {
                    Offset = 0;
                    // With no usable bit size a 16-bit range is assumed.
                    LogicalMin = short.MinValue; // binary size unknown. safe big value
                    LogicalMax = short.MaxValue; // binary size unknown. safe big value
                } else {
                    Offset = 32768;
                    LogicalMin = 0;
                    LogicalMax = 65535;
                }
            }
        } else {
            Offset = logicalMin + (logicalMax - logicalMin) / 2; // midpoint of the logical range
        }

        DefaultValue = 0;
        ScaledMin = -65535;
        ScaledMax = 65535;

        // Sign Expansion
        if (IsSigned) {
            CalculateSignExpansion(); // calculate masks to expand to sign bits
            // Reads the constructor arguments, not the possibly rebuilt fields; e.g. -128..127
            // gives 127 + (1 - 128) = 0.
            Offset = logicalMax + (1 + logicalMin);
        }

        // Ignore scaling on buttons that are part of a hat or axis.
        if (isAxisButton) {
            // LogicalMax and ScaledMax are kept, so an axis button maps 0..LogicalMax onto
            // 0..65535.
            LogicalMin = 0;
            Offset = 0;
            ScaledMin = 0;
        }

        // Starts the stored value at the centre offset, so an unread item reports DefaultValue.
        Clear();
    }

    public override void Clear() {
        CurrentValue = (uint)Offset;
    }

    // Scale a value from a range to another range using a linear transformation
    private static float Remap(
        float FromValue,
        float FromRangeMin,
        float FromRangeMax,
        float ToRangeMin,
        float ToRangeMax) {

        float result;
        float toRange;

        float fromRange = FromRangeMax - FromRangeMin;
        // A zero-width source range returns ToRangeMin rather than dividing by zero.
        if (!MathTools.Approximately(fromRange, 0.0f)) {
            toRange = ToRangeMax - ToRangeMin;
            result = (FromValue - FromRangeMin) * toRange / fromRange + ToRangeMin;
        } else {
            result = ToRangeMin;
        }

        return result;
    }

    // Scale a value from a range to another range using a linear transformation for 32 bit integers
    private static int Remap(
        int FromValue,
        int FromRangeMin,
        int FromRangeMax,
        int ToRangeMin,
        int ToRangeMax) {

        int toRange;
        long result;

        int fromRange = FromRangeMax - FromRangeMin;
        if (fromRange != 0) {
            toRange = ToRangeMax - ToRangeMin;
            // The product is taken in long so large 32-bit ranges don't overflow before the
            // division.
            result = ((long)(FromValue - FromRangeMin) * toRange) / fromRange + ToRangeMin;
        } else {
            result = ToRangeMin;
        }

        return (int)result;
    }

    private void CalculateSignExpansion() {
        // Sizes of 0 or 32 and above leave isMaskSaturated false, so Value never sign-extends
        // them.
        if (BitSize <= 0) return;
        if (BitSize >= 32) return;

        int a = 1 << BitSize;
        int b = a >> 1;

        rawValueMask = b - 1;
        // E.g. 8 bits: mask 127, sign bit -256.
        rawValueSignBit = a * -1;

        isMaskSaturated = true;
    }
}
