/// <summary>
/// Turns one raw HID report field into a scaled integer. The constructor fixes the logical range,
/// the resting center and the physical output range. It falls back to a range derived from the bit
/// size when the given range is inverted or spans fewer than two steps. Value sign-extends RawValue
/// for signed ranges, returns CenterOutput at CenterValue, and otherwise maps linearly from the
/// logical range to the physical range.
/// </summary>
internal class HidValueItem : HidControllerElement {

    public readonly bool IsSigned;
    private int signedMaximum;
    private int signOffset;
    private bool signExtend;
    public readonly int LogicalMinimum;
    public readonly int LogicalMaximum;
    public readonly int CenterValue;
    public readonly int PhysicalMinimum;
    public readonly int PhysicalMaximum;
    public readonly int CenterOutput;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    public uint RawValue;

    public virtual int Value {
        get {
            int value = (int)RawValue;
            // For an 8-bit field, signedMaximum is 127 and signOffset is -256, so raw 255 reads as
            // -1 and raw 100 stays 100.
            if (IsSigned && signExtend && value > signedMaximum) {
                value += signOffset;
            }
            if (value == CenterValue) {
                return CenterOutput;
            }
            // An unsigned 8-bit field (0..255) mapped to -65535..65535 gives 255 -> 65535 and 0 ->
            // -65535.
            return (int)Remap(value, LogicalMinimum, LogicalMaximum, PhysicalMinimum, PhysicalMaximum);
        }
    }

    public HidValueItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize,
            int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton)
        : base(reportId, usagePage, usage, dataIndex, bitSize) {

        LogicalMinimum = logicalMin;
        LogicalMaximum = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;

        IsSigned = (logicalMin < 0 || logicalMax < 0);

        if (logicalMin > logicalMax || logicalMax - logicalMin < 2) {
            // Zero minima with both maxima negative count as unsigned, overriding the sign test
            // above.
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                IsSigned = false;
            }

            // For 2 to 31 bits the field's full span is used: 8 bits gives 0..255 with center 128,
            // or -128..127 when signed.
            if (bitSize > 1 && bitSize < 32) {
                int range = 1 << bitSize;
                if (IsSigned) {
                    CenterValue = 0;
                    LogicalMinimum = (range >> 1) * -1;
                    LogicalMaximum = (range >> 1) - 1;
                } else {
                    CenterValue = range >> 1;
                    LogicalMinimum = 0;
                    LogicalMaximum = range - 1;
                }
            } else if (IsSigned) {
                CenterValue = 0;
                LogicalMinimum = -32768;
                LogicalMaximum = 32767;
            } else {
                CenterValue = 32768;
                LogicalMinimum = 0;
                LogicalMaximum = 65535;
            }
        } else {
            // Integer midpoint, e.g. 0..1023 gives 511.
            CenterValue = LogicalMinimum + (LogicalMaximum - LogicalMinimum) / 2;
        }

        CenterOutput = 0;
        PhysicalMinimum = -65535;
        PhysicalMaximum = 65535;

        if (IsSigned) {
            InitSignExtension();
            // Replaces any center set above: a signed axis rests at the sign-extended value 0.
            CenterValue = 0;
        }

        // An axis button maps onto 0..PhysicalMaximum and rests at raw 0, so Value reads 0 at
        // rest.
        if (isAxisButton) {
            LogicalMinimum = 0;
            CenterValue = 0;
            PhysicalMinimum = 0;
        }

        // Starts at rest, so Value returns CenterOutput until report bits are stored.
        Clear();
    }

    public override void Clear() {
        RawValue = (uint)CenterValue;
    }

    private static float Remap(float value, float fromMin, float fromMax, float toMin, float toMax) {
        float fromRange = fromMax - fromMin;
        // A zero-width source range would divide by zero, so the lower target bound is returned.
        if (Rewired.Utils.MathTools.Approximately(fromRange, 0f)) {
            return toMin;
        }
        float toRange = toMax - toMin;
        return (value - fromMin) * toRange / fromRange + toMin;
    }

    private void InitSignExtension() {
        // Without a usable bit size, signExtend stays false and Value uses the raw bits unchanged.
        if (BitSize <= 0 || BitSize >= 32) return;
        int range = 1 << BitSize;
        signedMaximum = (range >> 1) - 1;
        signOffset = range * -1;
        signExtend = true;
    }
}
