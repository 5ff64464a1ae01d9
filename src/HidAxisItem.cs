using Rewired.Utils;

/// <summary>
/// Handles a value that can have a range of values.
/// </summary>
/// <remarks>
/// <para>Signed values with a bit length below 32 are sign extended from the raw data.</para>
/// </remarks>
internal class HidAxisItem : HidItemBase
{

    public readonly bool IsSigned;

    int signedMaxValue;
    int signExtendOffset;
    bool useSignExtension;

    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int NeutralValue;
    public readonly int ScaledMin;
    public readonly int ScaledMax;
    public readonly int NeutralOutput;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;

    public uint currentValue;

    public virtual int Value
    {
        get
        {

            int d = (int)currentValue;

            // Sign extend the signed value
            if (IsSigned)
            {
                // Raw data arrives zero-extended, so values above the signed maximum are wrapped
                // negative. With 8 bits, 200 becomes 200 - 256 = -56.
                if (useSignExtension && d > signedMaxValue) d += signExtendOffset;
            }

            // Return the neutral output when the value is at rest.
            if (d == NeutralValue)
            {
                return NeutralOutput;
            }

            // Scale the value into the output range
            return (int)Rescale((float)d, (float)LogicalMin, (float)LogicalMax, (float)ScaledMin, (float)ScaledMax);
        }
    }

    public HidAxisItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) 
        : base(reportId, usagePage, usage, dataIndex, bitSize)
    {

        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        // The item counts as signed whenever either logical bound is negative.
        IsSigned = logicalMin < 0 || logicalMax < 0;

        //----------------------------------------------------------------------------------------------
        // Set ranges and neutral value

        if (logicalMin > logicalMax || logicalMax - logicalMin < 2)
        {
            // No usable logical range, so derive it from the bit size

            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0)
            {
                // A zero minimum with negative maximums, both logical and physical, is treated as
                // unsigned.
                IsSigned = false;
            }

            if (bitSize > 1 && bitSize < 32)
            {
                // For bitSize 8, d is 256, so unsigned data gets range 0..255 and neutral 128.
                int d = 1 << bitSize;

                if (IsSigned)
                {
                    NeutralValue = 0;
                    LogicalMin = (d >> 1) * -1;
                    LogicalMax = (d >> 1) - 1;
                }
                else
                {
                    NeutralValue = d >> 1;
                    LogicalMin = 0;
                    LogicalMax = d - 1;
                }
            }
            else
            {
                // Force to 16 bits

                if (IsSigned)
                {
                    NeutralValue = 0;
                    LogicalMin = short.MinValue;
                    LogicalMax = short.MaxValue;
                }
                else
                {
                    NeutralValue = 32768;
                    LogicalMin = 0;
                    LogicalMax = ushort.MaxValue;
                }
            }
        }
        else
        {
            // This is the midpoint of the range. A range of 0..255 gives 127.
            NeutralValue = LogicalMin + (LogicalMax - LogicalMin) / 2;
        }

        NeutralOutput = 0;
        ScaledMin = -65535;
        // Output spans -65535..65535 around a neutral output of 0.
        ScaledMax = ushort.MaxValue;

        if (IsSigned)
        {
            EnableSignExtension();
            // Replaces any neutral set above: a signed axis rests at the sign-extended value 0.
            NeutralValue = 0;
        }

        // An axis button maps 0..LogicalMax onto 0..65535 and rests at 0.
        if (isAxisButton)
        {
            // Axis button

            LogicalMin = 0;
            NeutralValue = 0;
            ScaledMin = 0;
        }

        // Set initial state
        Clear();
    }

    public override void Clear()
    {
        // After a clear, Value reports NeutralOutput until new data is written.
        currentValue = (uint)NeutralValue;
    }

    static float Rescale(float a, float b, float n, float o, float p)
    {
        // Prevent NaN
        float d = n - b;

        // A zero-width input range returns the low end of the output range instead of dividing by
        // zero.
        if (MathTools.Approximately(d, 0)) return o;

        float c = p - o;

        // Linear interpolation
        return (a - b) * c / d + o;
    }

    static int Rescale(int a, int b, int n, int o, int p)
    {
        long result;
        int d = n - b;
        if (d == 0)
        {
            result = o;
        }
        else
        {
            // Prevent overflow by converting to long during calculation
            result = (long)(a - b) * (long)(p - o) / d + o;
        }

        return (int)result;
    }

    void EnableSignExtension()
    {

        int d;
        if (dataBitLength > 0)
        {
            // Sign extension applies only to data narrower than 32 bits. Full-width values already
            // carry their sign.
            if (dataBitLength < 32)
            {
                d = (1 << dataBitLength);

                int half = d >> 1;

                signedMaxValue = half - 1;
                signExtendOffset = d * -1;
                useSignExtension = true;
            }
        }

    }

}
