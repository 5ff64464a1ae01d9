/// <summary>
/// Converts one HID axis field into an output on a -65535..65535 scale. The constructor checks the
/// declared logical range and replaces it with one derived from the bit size, or a 16-bit default,
/// when it is reversed or too narrow. It also picks the neutral raw value and prepares sign
/// extension for signed fields. CalibratedValue then sign-extends RawValue, returns NeutralOutput
/// when the value equals NeutralValue, and otherwise scales it linearly from LogicalMin..LogicalMax
/// onto OutputMin..OutputMax. Axis buttons start their output at 0 instead.
/// </summary>
internal class ReportAxis : ReportElement
{
    public readonly bool IsSigned;
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int NeutralValue;
    public readonly int OutputMin;
    public readonly int OutputMax;
    public readonly int NeutralOutput;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;

    private int signExtendThreshold;
    private int signExtendOffset;
    private bool signExtendEnabled;

    public virtual int CalibratedValue
    {
        get
        {
            int rawValue = (int)RawValue;

            // Handle <0 values
            if (IsSigned)
            {
                // For an 8-bit signed field the threshold is 127 and the offset -256, so raw 200
                // becomes -56; the loop stops once the value is at or below the threshold.
                while (signExtendEnabled && rawValue > signExtendThreshold)
                {
                    rawValue += signExtendOffset;
                }
            }

            // Clamp to zero if middle rawValue, otherwise scale rawValue to output min/max
            return (rawValue == NeutralValue)
                ? NeutralOutput
                : (int)Scale((float)rawValue, LogicalMin, LogicalMax, OutputMin, OutputMax);
        }
    }
    public uint RawValue;

    public ReportAxis(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton)
        : base(reportId, usagePage, usage, dataIndex, bitSize)
    {
        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        IsSigned = (logicalMin < 0 || logicalMax < 0);
        // A reversed range, or one spanning fewer than three values, is treated as unspecified and
        // replaced below.
        if (logicalMin > logicalMax || (logicalMax - logicalMin) < 2)
        {
            // Treat the axis as unsigned if neither the logical nor the
            // physical range has been specified.
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0)
            {
                IsSigned = false;
            }
            if (bitSize > 1 && bitSize < 32)
            {
                // Assume the bit size determines the expected ranges.
                int bitSizePower = (1 << bitSize);
                // For bitSize 8, the signed range becomes -256..255, and the unsigned one becomes
                // 0..255 with neutral 128.
                if (IsSigned)
                {
                    NeutralValue = 0;
                    LogicalMin = -bitSizePower;
                    LogicalMax = bitSizePower - 1;
                }
                else
                {
                    NeutralValue = (bitSizePower >> 1);
                    LogicalMin = 0;
                    LogicalMax = (bitSizePower - 1);
                }
            }
            else
            {
                // Fall back to 16 bits when no usable logical range is given.
                if (IsSigned)
                {
                    NeutralValue = 0;
                    LogicalMin = -32768;
                    LogicalMax = 32767;
                }
                else
                {
                    NeutralValue = 32768;
                    LogicalMin = 0;
                    LogicalMax = 65535;
                }
            }
        }
        else
        {
            // The midpoint between the two ends: with a range of 10 to 20 it is 15.
            NeutralValue = LogicalMin + (LogicalMax - LogicalMin) / 2;	// Use middle of range!
        }
        // With a valid range of 0 to 255, the neutral value is 127; raw 255 scales to 65535, raw 0
        // to -65535, and raw 127 returns NeutralOutput 0.
        NeutralOutput = 0;
        OutputMin = -65535;
        OutputMax = 65535;
        if (IsSigned)
        {
            SetupSignExtension();
            // Replaces any neutral set above: a signed axis rests at the sign-extended value 0.
            NeutralValue = 0;
        }

        if (isAxisButton)
        {
            // An axis button rests at 0 and scales from 0..LogicalMax onto 0..OutputMax, so raw 0
            // gives 0 and LogicalMax gives 65535.
            LogicalMin = 0;
            NeutralValue = 0;
            OutputMin = 0;
        }
        Clear();
    }

    public override void Clear()
    {
        RawValue = (uint)NeutralValue;
    }

    private static float Scale(float value, float inMin, float inMax, float outMin, float outMax)
    {
        float result;
        float inRange = inMax - inMin;
        // An input range of about zero cannot be divided by, so every value then maps to outMin.
        if (!Rewired.Utils.MathTools.Approximately(inRange, 0.0f))
        {
            float outRange = (outMax - outMin);
            result = (value - inMin) * outRange / inRange + outMin;
        }
        else
        {
            result = outMin;
        }
        return result;
    }

    private static int Scale(int value, int inMin, int inMax, int outMin, int outMax)
    {
        long result;
        // This does the same mapping in integer arithmetic; dividing after the long multiplication
        // truncates toward zero.
        int inRange = (inMax - inMin);
        if (inRange != 0)
        {
            // Multiply as long so the product cannot overflow
            result = (long)(value - inMin) * (long)(outMax - outMin) / inRange + outMin;
        }
        else
        {
            result = outMin;
        }
        return (int)result;
    }

    private void SetupSignExtension()
    {
        // Outside 1..31 bits the shift would not give a usable power of two, so sign extension
        // stays disabled and CalibratedValue uses the raw value as it is.
        if (BitSize > 0 && BitSize < 32)
        {
            int bitSizePower = (1 << BitSize);
            int bitSizePowerHalf = bitSizePower >> 1;
            signExtendThreshold = bitSizePowerHalf - 1;
            signExtendOffset = -bitSizePower;

            signExtendEnabled = true;
        }
    }
}
