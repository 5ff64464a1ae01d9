/*
 * Turns raw report field values into usable numbers. ScaledAxisItem gives an axis as an integer in
 * -65535..65535, or 0..65535 for an axis button. HatSwitchItem gives a hat direction in hundredths
 * of a degree, or -1 when no direction is pressed. Each constructor fixes a range and a resting
 * center, then calls Clear so rawValue starts at that center. Callers store into rawValue and read
 * Value, which converts on every read.
 */
using System;

internal class ScaledAxisItem : ReportItem
{
  public readonly bool IsSigned;
  /// <summary>
  /// Set by RecalculateZeroValue. Raw values above zeroValue get zeroOffset added, which
  /// sign-extends a field narrower than 32 bits.
  /// </summary>
  private int zeroValue;
  private int zeroOffset;
  private bool isCalibrationSet;

  public readonly int logicalMin;
  public readonly int logicalMax;
  public readonly int centerValue;
  public readonly int capMin;
  public readonly int capMax;
  public readonly int zeroedValue;
  public readonly uint units;
  public readonly uint UnitsExponent;
  public readonly int reportIndex;
  public uint rawValue;
  public virtual int Value
  {
    get
    {
      int v = (int)rawValue;
      if (IsSigned)
      {
        if (isCalibrationSet)
        {
          // Example for an 8-bit field: zeroValue is 127 and zeroOffset is -256, so raw 255
          // becomes -1 and raw 128 becomes -128.
          if (v > zeroValue) v += zeroOffset;
        }
      }
      // A value at the resting center reports exactly zeroedValue instead of the remapped result.
      if (v == centerValue) return zeroedValue;
      // Maps the logical range linearly onto the cap range and truncates to int. With 0..255 and
      // caps -65535..65535, 255 gives 65535 and 0 gives -65535.
      return (int)RemapCapped((float)v, (float)logicalMin, (float)logicalMax, (float)capMin, (float)capMax);
    }
  }
  public ScaledAxisItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) : base(reportId, usagePage, usage, dataIndex, bitSize)
  {
    this.logicalMin = logicalMin;
    this.logicalMax = logicalMax;
    this.units = units;
    this.UnitsExponent = unitsExp;
    this.reportIndex = reportIndex;
    this.IsSigned = logicalMin < 0 || logicalMax < 0;
    // A reversed or too narrow declared range is replaced by one derived from the bit size.
    if (logicalMin > logicalMax || logicalMax - logicalMin < 2)
    {
      if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0)
      {
        this.IsSigned = false;
      }
      // Only bit sizes 2..31 derive the range by shifting. Other sizes fall back to a 16-bit
      // range.
      if (bitSize > 1 && bitSize < 32)
      {
        // For 8 bits max is 256, so signed gives -128..127 centered on 0 and unsigned gives 0..255
        // centered on 128.
        int max = 1 << bitSize;
        if (this.IsSigned)
        {
          this.centerValue = 0;
          this.logicalMin = (max >> 1) * -1;
          this.logicalMax = (max >> 1) - 1;
        }
        else
        {
          this.centerValue = max >> 1;
          this.logicalMin = 0;
          this.logicalMax = max - 1;
        }
      }
      else if (this.IsSigned)
      {
        this.centerValue = 0;
        this.logicalMin = -32768;
        this.logicalMax = 32767;
      }
      else
      {
        this.centerValue = 32768;
        this.logicalMin = 0;
        this.logicalMax = 65535;
      }
    }
    else
    {
      // The midpoint of the range. For 0..255 it gives 127.
      this.centerValue = this.logicalMin + (this.logicalMax - this.logicalMin) / 2;
    }
    this.zeroedValue = 0;
    // Output spans -65535..65535 unless the item is an axis button.
    this.capMin = -65535;
    this.capMax = 65535;
    if (this.IsSigned)
    {
      RecalculateZeroValue();
      // The center of a signed axis is the sign-extended value 0.
      this.centerValue = 0;
    }
    if (isAxisButton)
    {
      // An axis button rests at 0 and maps 0..logicalMax onto 0..65535.
      this.logicalMin = 0;
      this.centerValue = 0;
      this.capMin = 0;
    }
    Clear();
  }

  public override void Clear()
  {
    // Value reads this resting position as zeroedValue.
    rawValue = (uint)centerValue;
  }

  private static float RemapCapped(float v, float oldMin, float oldMax, float newMin, float newMax)
  {
    float oldRange = oldMax - oldMin;
    // A zero-width source range returns newMin instead of dividing by zero.
    if (Rewired.Utils.MathTools.Approximately(oldRange, 0f))
    {
      return newMin;
    }
    float newRange = newMax - newMin;
    return (v - oldMin) * newRange / oldRange + newMin;
  }

  private static int RemapCapped(int v, int oldMin, int oldMax, int newMin, int newMax)
  {
    long answer;
    int oldRange = oldMax - oldMin;
    if (oldRange == 0)
    {
      answer = newMin;
    }
    else
    {
      int newRange = newMax - newMin;
      answer = (long)(v - oldMin) * (long)newRange / oldRange + newMin;
    }
    return (int)answer;
  }

  private void RecalculateZeroValue()
  {
    // For bit sizes with no valid shift, calibration stays unset and Value does no sign extension.
    if (BitSize <= 0 || BitSize >= 32) return;
    int range = 1 << BitSize;
    int half = range >> 1;
    zeroValue = half - 1;
    zeroOffset = range * -1;
    isCalibrationSet = true;
  }
}

internal class HatSwitchItem : ReportItem
{
  public readonly int logicalMin;
  public readonly int logicalMax;
  public readonly int centerValue;
  public readonly int capMin;
  public readonly int capMax;
  public readonly int zeroedValue;
  public readonly uint units;
  public readonly uint UnitsExponent;
  public readonly int reportIndex;
  private readonly int rangeDivisor;

  public uint rawValue;
  public int Value
  {
    get
    {
      // Values outside the logical range, including the resting center, read as -1, meaning no
      // direction.
      if (rawValue < logicalMin) return -1;
      if (rawValue > logicalMax) return -1;
      // Each of the eight steps is 4500 hundredths of a degree. For 0..15 the divisor is 2, so raw
      // 5 gives 2 * 4500 = 9000.
      int returnValue = (int)(((long)rawValue - logicalMin) / rangeDivisor * 4500);
      // A step that reaches a full turn wraps to 0.
      if (returnValue >= 36000)
        returnValue = 0;
      return returnValue;
    }
  }

  public HatSwitchItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize,
      int logicalMin, int logicalMax, int physicalMin, int physicalMax,
      uint units, uint unitsExp, int reportIndex)
      : base(reportId, usagePage, usage, dataIndex, bitSize)
  {
    this.logicalMin = logicalMin;
    this.logicalMax = logicalMax;
    this.units = units;
    this.UnitsExponent = unitsExp;
    this.reportIndex = reportIndex;

    // The center sits just outside the range: below it when logicalMin is above 0, otherwise above
    // it. For 0..7 that is 8.
    this.centerValue = logicalMin - 1;
    if (this.centerValue < 0)
    {
      this.centerValue = logicalMax + 1;
    }
    this.zeroedValue = -1;

    int range = (logicalMax - logicalMin) + 1;
    // Splits the range into eight directions. A range smaller than eight still uses a divisor of
    // 1.
    this.rangeDivisor = Rewired.Utils.MathTools.Clamp(range / 8, 1, int.MaxValue);

    Clear();
  }

  public override void Clear()
  {
    rawValue = (uint)centerValue;
  }
}
