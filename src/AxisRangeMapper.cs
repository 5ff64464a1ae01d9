/*
 * Converts a raw report field into an output between -65535 and 65535, or 0 and 65535 when
 * zero-based. The constructor sets the input range and rest value from the logical limits. When
 * those limits are reversed or span fewer than two values, it derives them from the field's bit
 * length instead. It then calls Process, so RawStoredValue starts at the rest value. Callers write
 * RawStoredValue, and ScaledValue sign-extends it for signed fields before scaling it linearly.
 */
using Rewired;
using Rewired.Utils;

internal class AxisRangeMapper : RawInputReport
{
    public readonly bool IsSigned;
    private int signThreshold;
    private int signExtendOffset;
    private bool signExtendEnabled;
    public readonly int MinValue;
    public readonly int MaxValue;
    public readonly int CenterValue;
    public readonly int OutputMin;
    public readonly int OutputMax;
    public readonly int CenterOutput;
    public readonly uint RawSourceMask;
    public readonly uint RawSourceLimit;
    public readonly int Resolution;
    public uint RawStoredValue;

    /// <summary>
    /// Example for an 8-bit signed field with fallback limits -128..127: raw 200 becomes 200 - 256
    /// = -56, then (-56 + 128) * 131070 / 255 - 65535 = -28527. A value equal to CenterValue skips
    /// scaling and returns CenterOutput exactly.
    /// </summary>
    public virtual int ScaledValue
    {
        get
        {
            var value = (int)RawStoredValue;
            if (IsSigned && signExtendEnabled && value > signThreshold)
            {
                value += signExtendOffset;
            }

            if (value == CenterValue)
            {
                return CenterOutput;
            }

            return (int)MapRange(value, MinValue, MaxValue, OutputMin, OutputMax);
        }
    }

    public AxisRangeMapper(byte reportId, ushort usagePage, ushort usage, int dataIndex, int dataLength, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint rawSourceMask, uint rawSourceLimit, int resolution, bool zeroBased)
        : base(reportId, usagePage, usage, dataIndex, dataLength)
    {
        MinValue = logicalMin;
        MaxValue = logicalMax;
        RawSourceMask = rawSourceMask;
        RawSourceLimit = rawSourceLimit;
        Resolution = resolution;
        IsSigned = logicalMin < 0 || logicalMax < 0;
        // Fallback case: a 10-bit unsigned field gives 0..1023 with center 512, while lengths of 1
        // bit or of 32 bits or more take the 16-bit limits.
        if (logicalMin > logicalMax || logicalMax - logicalMin < 2)
        {
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0)
            {
                IsSigned = false;
            }

            if (dataLength > 1 && dataLength < 32)
            {
                int range = 1 << dataLength;
                if (IsSigned)
                {
                    CenterValue = 0;
                    MinValue = (range >> 1) * -1;
                    MaxValue = (range >> 1) - 1;
                }
                else
                {
                    CenterValue = range >> 1;
                    MinValue = 0;
                    MaxValue = range - 1;
                }
            }
            else if (IsSigned)
            {
                CenterValue = 0;
                MinValue = -32768;
                MaxValue = 32767;
            }
            else
            {
                CenterValue = 32768;
                MinValue = 0;
                MaxValue = 65535;
            }
        }
        else
        {
            // The midpoint of the range. For 0..255 it gives 127.
            CenterValue = MinValue + (MaxValue - MinValue) / 2;
        }

        CenterOutput = 0;
        OutputMin = -65535;
        OutputMax = 65535;
        if (IsSigned)
        {
            EnableSignExtension();
            // Overrides any center set above: a signed axis rests at the sign-extended value 0.
            CenterValue = 0;
        }

        // A zero-based axis rests at raw 0, which returns CenterOutput 0, the same as OutputMin.
        if (zeroBased)
        {
            MinValue = 0;
            CenterValue = 0;
            OutputMin = 0;
        }

        Process();
    }

    public override void Process()
    {
        RawStoredValue = (uint)CenterValue;
    }

    private static float MapRange(float value, float inMin, float inMax, float outMin, float outMax)
    {
        float result;
        float outRange;
        // A zero input span returns outMin instead of dividing by zero.
        float inRange = inMax - inMin;
        if (MathTools.Approximately(inRange, 0.0f))
        {
            result = outMin;
        }
        else
        {
            outRange = outMax - outMin;
            result = ((value - inMin) * outRange) / inRange + outMin;
        }

        return result;
    }

    private void EnableSignExtension()
    {
        // Outside 1..31 bits the flag stays false, and ScaledValue uses the raw value unchanged.
        if (DataLength <= 0 || DataLength >= 32)
        {
            return;
        }

        int range = 1 << DataLength;
        int half = range >> 1;
        // For 8 bits the threshold is 127 and the offset is -256, so raw values 128..255 read as
        // -128..-1.
        signThreshold = half - 1;
        signExtendOffset = range * -1;
        signExtendEnabled = true;
    }
}
