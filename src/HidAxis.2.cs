/// <summary>
/// Turns a raw HID axis reading into a value on the range PhysicalMin..PhysicalMax. That range is
/// -65535..65535, or 0..65535 for axis buttons. The constructor settles the logical range, the rest
/// value and, for signed axes, sign extension. When the declared logical range is unusable, it
/// falls back to a range derived from bitSize. Value sign-extends RawValue, returns NullValue at
/// rest and otherwise maps linearly. Clear puts RawValue back at rest.
/// </summary>
internal class HidAxis : HidElement2 {
    public readonly bool IsSigned;
    /// <summary>
    /// Set only by InitSignConversion, for signed axes; raw values above signThreshold get
    /// signOffset added.
    /// </summary>
    private int signThreshold;
    private int signOffset;
    private bool signConversionEnabled;
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int CenterValue;
    public readonly int PhysicalMin;
    public readonly int PhysicalMax;
    public readonly int NullValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    public uint RawValue;

    public virtual int Value {
        get {
            int num = (int)RawValue;
            // Values above the threshold are negative in two's complement, so signOffset moves
            // them down into the negative range.
            if (IsSigned && signConversionEnabled && num > signThreshold) {
                num += signOffset;
            }
            // The rest position reports NullValue (0) instead of its remapped value.
            if (num == CenterValue) return NullValue;
            // Example, unsigned axis 0..255: CenterValue is 127, raw 255 maps to
            // 255*131070/255-65535 = 65535, and raw 0 maps to -65535.
            return (int)Remap((float)num, (float)LogicalMin, (float)LogicalMax, (float)PhysicalMin, (float)PhysicalMax);
        }
    }

    public HidAxis(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) : base(reportId, usagePage, usage, dataIndex, bitSize) {
        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        // Either declared bound below zero marks the axis signed.
        IsSigned = (logicalMin < 0 || logicalMax < 0);
        // A reversed range, or one with fewer than three values, is replaced by a range derived
        // from bitSize.
        if (logicalMin > logicalMax || (logicalMax - logicalMin) < 2) {
            // A 0..negative logical range paired with a 0..negative physical range is read as
            // unsigned.
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                IsSigned = false;
            }
            if ((bitSize > 1) && (bitSize < 32)) {
                // Example, bitSize 8: num is 256, giving -128..127 centred on 0 when signed, or
                // 0..255 centred on 128 when unsigned.
                int num = 1 << bitSize;
                if (IsSigned) {
                    CenterValue = 0;
                    LogicalMin = -1 * (num >> 1);
                    LogicalMax = (num >> 1) - 1;
                } else {
                    CenterValue = num >> 1;
                    LogicalMin = 0;
                    LogicalMax = num - 1;
                }
            }
            else {
                // A bitSize of 1 or less, or 32 or more, falls back to 16-bit ranges.
                if (IsSigned) {
                    CenterValue = 0;
                    LogicalMin = -32768;
                    LogicalMax = 32767;
                }
                else {
                    CenterValue = 32768;
                    LogicalMin = 0;
                    LogicalMax = 65535;
                }
            }
        } else {
            // The midpoint of the range, offset by LogicalMin.
            CenterValue = LogicalMin + (LogicalMax - LogicalMin) / 2;
        }
        // The physical range is always overwritten, so the physicalMin and physicalMax arguments
        // only matter for the unsigned check above.
        NullValue = 0;
        PhysicalMin = -65535;
        PhysicalMax = 65535;
        if (IsSigned) {
            InitSignConversion();
            // Replaces any center set above: a signed axis rests at the sign-extended value 0.
            CenterValue = 0;
        }
        // Axis buttons start at 0 and rest at 0, mapping onto 0..65535.
        if (isAxisButton) {
            LogicalMin = 0;
            CenterValue = 0;
            PhysicalMin = 0;
        }
        // RawValue becomes CenterValue, so Value reads NullValue until a report changes it.
        Clear();
    }

    public override void Clear() {
        RawValue = (uint)CenterValue;
    }

    /// <summary>
    /// Maps a linearly from b..n onto o..p; a source span near zero returns o instead of dividing
    /// by zero.
    /// </summary>
    private static float Remap(float a, float b, float n, float o, float p) {
        float result;
        float num1 = n - b;
        if (Rewired.Utils.MathTools.Approximately(num1, 0.0f)) {
            result = o;
        }
        else {
            float num2 = p - o;
            result = (a - b) * num2 / num1 + o;
        }
        return result;
    }

    private static int Remap(int a, int b, int n, int o, int p) {
        long num1;
        int num2 = n - b;
        if (num2 == 0) {
            num1 = o;
        }
        else {
            int num3 = p - o;
            num1 = (long)(a - b) * (long)num3 / num2 + o;
        }
        return (int)num1;
    }

    private void InitSignConversion() {
        // Runs only when the inherited value is 1 to 31. For 8, num is 256, the threshold is 127
        // and the offset is -256, so raw 200 reads as -56.
        if (EmdGwrciEqiynkaqcHLPvMtplsWM > 0 && EmdGwrciEqiynkaqcHLPvMtplsWM < 32) {
            int num = 1 << EmdGwrciEqiynkaqcHLPvMtplsWM;
            int num1 = num >> 1;
            signThreshold = num1 - 1;
            signOffset = -1 * num;
            signConversionEnabled = true;
        }
    }
}
