/// <summary>
/// Turns a raw HID axis reading into a signed value on a fixed -65535..65535 scale, or 0..65535 for
/// axis buttons. The constructor settles the logical range, the center and whether the axis is
/// signed. An inverted or too-narrow declared range is replaced by one derived from the bit size,
/// and signed axes get their sign-extension setup from InitSignedConversion. RawValue is written
/// from outside. Value reads it, sign-extends it, reports NullValue at the center and otherwise
/// scales it linearly. Clear parks RawValue at the center.
/// </summary>
internal class HidAxisElement : HidElement {

    public readonly bool IsSigned;
    private int signedMax;
    private int signedOffset;
    private bool convertSigned = false;
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int Center;
    public readonly int PhysicalMin;
    public readonly int PhysicalMax;
    public readonly int NullValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    public uint RawValue;

    public virtual int Value {
        get {
            int value = (int)RawValue;
            // Sign extension: for an 8-bit axis signedMax is 127 and signedOffset is -256, so raw
            // 255 becomes -1.
            if (IsSigned && convertSigned && value > signedMax) {
                value += signedOffset;
            }
            // This check runs before scaling so the rest position reads exactly 0; for 0..1023 the
            // center 511 would otherwise map to about -64.
            if (value == Center)
                return NullValue;
            return (int)MapRange(
                (float)value, 
                (float)LogicalMin,
                (float)LogicalMax,
                (float)PhysicalMin, 
                (float)PhysicalMax
            );
        }
    }
    public HidAxisElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) :
        base(reportId, usagePage, usage, dataIndex, bitSize) {

        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        IsSigned = logicalMin < 0 || logicalMax < 0;
        // A reversed range, or one less than two wide, is rebuilt from the bit size; unsigned 10
        // bits gives 0..1023 with center 512, and signed 8 bits gives -128..127 with center 0.
        if (logicalMin > logicalMax || (logicalMax - logicalMin) < 2) {
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                IsSigned = false;
            }
            if (bitSize > 1 && bitSize < 32) {
                int range = 1 << bitSize;
                if (IsSigned) {
                    Center = 0;
                    LogicalMin = (range >> 1) * -1;
                    LogicalMax = (range >> 1) - 1;
                }
                else {
                    Center = range >> 1;
                    LogicalMin = 0;
                    LogicalMax = range - 1;
                }
            }
            else if (IsSigned) {
                Center = 0;
                LogicalMin = short.MinValue;
                LogicalMax = short.MaxValue;
            }
            else {
                Center = 32768;
                LogicalMin = 0;
                LogicalMax = ushort.MaxValue;
            }
        }
        else {
            // The midpoint of the range: for 0..1023 this gives 511.
            Center = LogicalMin + (LogicalMax - LogicalMin) / 2;
        }
        NullValue = 0;
        // The physical range is set here whatever physicalMin and physicalMax were passed; those
        // arguments only matter in the unsigned check above.
        PhysicalMin = -65535;
        PhysicalMax = 65535;
        if (IsSigned) {
            InitSignedConversion();
            // Replaces any center set above: a signed axis rests at the sign-extended value 0.
            Center = 0;
        }
        // Axis buttons rest at 0 and scale 0..LogicalMax onto 0..65535.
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

    private static float MapRange(float value, float fromMin, float fromMax, float toMin, float toMax) {
        float p;
        float q = fromMax - fromMin;
        // A zero-width source range returns toMin instead of dividing by zero.
        if (Rewired.Utils.MathTools.Approximately(q, 0f)) p = toMin;
        else {
            float r = toMax - toMin;
            p = (value - fromMin) * r / q + toMin;
        }
        return p;
    }

    private static int MapRange(int value, int fromMin, int fromMax, int toMin, int toMax) {
        long p;
        int q = fromMax - fromMin;
        if (q == 0) p = toMin;
        else {
            int r = toMax - toMin;
            // The product is taken in long so wide ranges don't overflow int; the division
            // truncates toward zero.
            p = (long)(value - fromMin) * r / q + toMin;
        }
        return (int)p;
    }

    private void InitSignedConversion() {
        if (BitSize <= 0) return;
        int range;
        // Bit widths of 0 or of 32 and above leave convertSigned false, so Value uses raw values
        // without sign extension.
        if (BitSize >= 32) return;
        range = 1 << BitSize;
        int temp = range >> 1;
        signedMax = temp - 1;
        signedOffset = range * -1;
        convertSigned = true;
    }
}
