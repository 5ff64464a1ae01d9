/*
 * Converts a raw HID axis value into an output between -65535 and 65535. The constructor fixes the
 * logical range and center. When the reported bounds are reversed or span fewer than three values,
 * it falls back to a range taken from the bit size, or to 16 bits. Signed axes also get
 * sign-extension settings. Value sign-extends the raw value, reports the center as 0 and remaps
 * everything else linearly, and Clear puts the raw value back at the center.
 */
using Rewired.Utils;

internal class HidScaledAxis : HidElementBase {

    public readonly bool IsSigned;
    private int wrapThreshold;
    private int wrapOffset;
    private bool wrapsAround;
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int Center;
    public readonly int PhysicalMin;
    public readonly int PhysicalMax;
    public readonly int NeutralValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    public uint RawValue;

    public virtual int Value {
        get {
            int value = (int)RawValue;
            // For an 8-bit signed axis the threshold is 127 and the offset is -256, so raw 200
            // becomes -56.
            if (IsSigned && wrapsAround && value > wrapThreshold) {
                value += wrapOffset;
            }
            if (value == Center) return NeutralValue;
            // For example, logical 0..255 maps raw 0 to -65535 and raw 255 to 65535. The float
            // result is truncated toward zero.
            return (int)Remap(value, LogicalMin, LogicalMax, PhysicalMin, PhysicalMax);
        }
    }

    public HidScaledAxis(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton)
        : base(reportId, usagePage, usage, dataIndex, bitSize) {
        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        IsSigned = logicalMin < 0 || logicalMax < 0;

        if (logicalMin > logicalMax || logicalMax - logicalMin < 2) {
            // Logical and physical bounds given as 0 and a negative number are treated as
            // unsigned, not signed.
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                IsSigned = false;
            }
            if (bitSize > 1 && bitSize < 32) {
                // For example, an 8-bit unsigned axis becomes 0..255 with center 128, and a signed
                // one becomes -128..127 with center 0.
                int range = 1 << bitSize;
                if (IsSigned) {
                    Center = 0;
                    LogicalMin = -(range >> 1);
                    LogicalMax = (range >> 1) - 1;
                } else {
                    Center = range >> 1;
                    LogicalMin = 0;
                    LogicalMax = range - 1;
                }
            } else if (IsSigned) {
                Center = 0;
                LogicalMin = -32768;
                LogicalMax = 32767;
            } else {
                Center = 32768;
                LogicalMin = 0;
                LogicalMax = 65535;
            }
        } else {
            Center = LogicalMin + (LogicalMax - LogicalMin) / 2;
        }

        NeutralValue = 0;
        PhysicalMin = -65535;
        PhysicalMax = 65535;

        if (IsSigned) {
            SetupSignedWrap();
            // Replaces any center set above: a signed axis rests at the sign-extended value 0.
            Center = 0;
        }

        // Axis buttons rest at 0 and map only onto 0..65535.
        if (isAxisButton) {
            LogicalMin = 0;
            Center = 0;
            PhysicalMin = 0;
        }

        Clear();
    }

    public override void Clear() {
        RawValue = (uint)Center;
    }

    private static float Remap(float value, float inMin, float inMax, float outMin, float outMax) {
        float inRange = inMax - inMin;
        if (MathTools.Approximately(inRange, 0f)) return outMin;
        float outRange = outMax - outMin;
        return (value - inMin) * outRange / inRange + outMin;
    }

    private void SetupSignedWrap() {
        if (bitSize <= 0 || bitSize >= 32) return;
        int range = 1 << bitSize;
        int half = range >> 1;
        wrapThreshold = half - 1;
        wrapOffset = -range;
        wrapsAround = true;
    }
}
