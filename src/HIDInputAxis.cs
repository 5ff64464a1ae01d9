/// <summary>
/// Describes HID report elements: a base holding report id, usage, data index and bit size, and
/// axis elements that turn a raw report value into a scaled int. The axis constructor replaces
/// unusable logical ranges using the bit size, picks a rest value and prepares sign extension for
/// signed axes, and Clear resets RawValue to that rest value. Value sign-extends RawValue when
/// needed, returns NullValue at rest, and otherwise maps the logical range onto
/// RelativeMin..RelativeMax. The raw variant returns RawValue unchanged.
/// </summary>
internal abstract class HidElement {
    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataIndex;
    public readonly int BitSize;
    public readonly byte ReportId;

    public abstract void Clear();

    public HidElement(
    byte reportId,
    ushort usagePage,
    ushort usage,
    int dataIndex,
    int bitSize) {
        ReportId = reportId;
        UsagePage = usagePage;
        Usage = usage;
        DataIndex = dataIndex;
        BitSize = bitSize;
    }
}

internal class HidAxisElement : HidElement {
    public readonly bool IsSigned;
    private int signedMaxRawValue;
    private int signedRawOffset;
    private bool convertSigned;

    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int DefaultValue;
    public readonly int RelativeMin;
    public readonly int RelativeMax;
    public readonly int NullValue;

    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;

    public uint RawValue;

    public virtual int Value {
        get {
            int holder = (int)RawValue;

            // Example for an 8-bit signed axis: raw 200 is above 127, so it becomes 200 - 256 =
            // -56. It then maps from -128..127 to -65535..65535 as 72 * 131070 / 255 - 65535 =
            // -28527.
            if (IsSigned && convertSigned) {
                if (holder > signedMaxRawValue) {
                    holder += signedRawOffset;
                }
            }
            if (holder == DefaultValue) {
                return NullValue;
            }
            return (int)MapRange((float)holder, (float)LogicalMin, (float)LogicalMax, (float)RelativeMin, (float)RelativeMax);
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
    bool isAxisButton) :
        base(reportId, usagePage, usage, dataIndex, bitSize) {
            LogicalMin = logicalMin;
            LogicalMax = logicalMax;
            Units = units;
            UnitsExponent = unitsExp;
            ReportIndex = reportIndex;
            IsSigned = logicalMin < 0 || logicalMax < 0;
            // A range counts as unusable when min exceeds max or when max is less than two above
            // min. It is then rebuilt from the bit size.
            if (logicalMin > logicalMax || logicalMax - logicalMin < 2) {
                // A range of 0 to a negative max, in both logical and physical terms, is read as
                // unsigned rather than signed.
                if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                    IsSigned = false;
                }
                if (bitSize > 1 && bitSize < 32) {
                    // For bitSize 8 this is 256: unsigned gives 0..255 with default 128, signed
                    // gives -128..127.
                    int point55BitSizeHl = 1 << bitSize;
                    if (IsSigned) {
                        DefaultValue = 0;
                        LogicalMin = (point55BitSizeHl >> 1) * -1;
                        LogicalMax = (point55BitSizeHl >> 1) - 1;
                    } else {
                        DefaultValue = point55BitSizeHl >> 1;
                        LogicalMin = 0;
                        LogicalMax = point55BitSizeHl - 1;
                    }
                } else if (IsSigned) {
                    DefaultValue = 0;
                    LogicalMin = -32768;
                    LogicalMax = 32767;
                } else {
                    DefaultValue = 32768;
                    LogicalMin = 0;
                    LogicalMax = 65535;
                }
            } else {
                // The midpoint of the range. For 0..255 it gives 127.
                DefaultValue = LogicalMin + (LogicalMax - LogicalMin) / 2;
            }
            NullValue = 0;
            RelativeMin = -65535;
            RelativeMax = 65535;
            if (IsSigned) {
                InitSignedConversion();
                // Replaces any default set above: a signed axis rests at the sign-extended value 0.
                DefaultValue = 0;
            }
            // For axis buttons, the minimum, the rest value and the relative minimum all become 0,
            // so the output runs from 0 to RelativeMax.
            if (isAxisButton) {
                LogicalMin = 0;
                DefaultValue = 0;
                RelativeMin = 0;
            }
            // Sets RawValue to the rest value, so a new element reads NullValue until a report
            // arrives.
            Clear();
    }

    public override void Clear() {
        RawValue = (uint)DefaultValue;
    }

    /// <summary>
    /// This is a linear rescale. A zero-width source range returns toMin instead of dividing by
    /// zero.
    /// </summary>
    private static float MapRange(float value, float fromMin, float fromMax, float toMin, float toMax) {
        float fromRange = fromMax - fromMin;
        if (Rewired.Utils.MathTools.Approximately(fromRange, 0f)) {
            return toMin;
        }
        float toRange = toMax - toMin;
        return (value - fromMin) * toRange / fromRange + toMin;
    }

    /// <summary>
    /// This integer overload widens to long, so the product of the offset and the target width
    /// cannot overflow int before the division.
    /// </summary>
    private static int MapRange(int value, int fromMin, int fromMax, int toMin, int toMax) {
        int fromRange = fromMax - fromMin;
        if (fromRange == 0) {
            return toMin;
        }
        int toRange = toMax - toMin;
        return (int)((long)(value - fromMin) * (long)toRange / fromRange + toMin);
    }

    /// <summary>
    /// For a BitSize n below 32, raw values above 2^(n-1) - 1 are shifted down by 2^n. For example,
    /// at 16 bits, 65535 becomes 65535 - 65536 = -1. A BitSize of 0 or of 32 or more leaves
    /// convertSigned false, so no conversion happens.
    /// </summary>
    private void InitSignedConversion() {
        if (BitSize > 0) {
            if (BitSize < 32) {
                int num = 1 << BitSize;
                int num2 = num >> 1;
                signedMaxRawValue = num2 - 1;
                signedRawOffset = num * -1;
                convertSigned = true;
            }
        }
    }
}

internal class HidRawAxisElement : HidAxisElement {
    public override int Value {
        get {
            return (int)RawValue;
        }
    }

    /// <summary>
    /// The all-zero arguments take the fallback path (bitSize 0, unsigned), which gives 0..65535
    /// with a rest value of 32768. Value ignores that range and returns RawValue as is.
    /// </summary>
    public HidRawAxisElement(
    Rewired.HID.HIDControllerElement.HIDInfo hidInfo) :
        base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0, 0, 0, false) {
    }
}
