/*
 * Holds one point-of-view hat field from a raw report and turns its raw position into an angle.
 * The constructor picks an out-of-range reset position and calls Process, so a new axis reads -1
 * until RawPosition is written.
 */
using Rewired;
using Rewired.Utils;

internal class PovHatAxis : RawInputReport
{
    public readonly int RangeMin;
    public readonly int RangeMax;
    public readonly int ResetPosition;
    public readonly int SentinelValue;
    public readonly int BaseIndex;
    public readonly int LastReportedIndex;
    public readonly uint RawRangeMin;
    public readonly uint RawRangeMax;
    public readonly int Granularity;
    private readonly int stepSize;
    public uint RawPosition;

    public int HatAngle
    {
        get
        {
            if (RawPosition < RangeMin || RawPosition > RangeMax)
            {
                return -1;
            }

            // stepSize groups the logical positions into eight directions; logical 0..15 gives
            // step 2, so raw 5 reads 5/2 * 4500 = 9000.
            var angle = (int)(((long)RawPosition - RangeMin) / stepSize * 4500L);
            if (angle >= 36000)
            {
                angle = 0;
            }

            return angle;
        }
    }

    public PovHatAxis(byte reportId, ushort usagePage, ushort usage, int dataIndex, int dataLength, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint rawRangeMin, uint rawRangeMax, int granularity)
        : base(reportId, usagePage, usage, dataIndex, dataLength)
    {
        RangeMin = logicalMin;
        RangeMax = logicalMax;
        RawRangeMin = rawRangeMin;
        RawRangeMax = rawRangeMax;
        Granularity = granularity;
        // One below the minimum, or one above the maximum when that would be negative: logical
        // 0..7 resets to 8.
        ResetPosition = logicalMin - 1;
        if (ResetPosition < 0)
        {
            ResetPosition = logicalMax + 1;
        }

        LastReportedIndex = -1;
        int positionCount = logicalMax - logicalMin + 1;
        stepSize = MathTools.Clamp(positionCount / 8, 1, int.MaxValue);
        Process();
    }

    public override void Process()
    {
        RawPosition = (uint)ResetPosition;
    }
}
