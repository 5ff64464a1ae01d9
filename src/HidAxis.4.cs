/*
 * Models one HID axis element. The constructor derives the logical range, rest value and output
 * range from the descriptor values, and falls back to ranges based on the bit size when the
 * logical range is unusable. Value turns the stored raw report value into a scaled integer: it
 * sign-extends signed values when wrapping is set up and maps the rest value to NullResult. Clear
 * resets RawValue to the rest value, and the constructor calls it last.
 */
using Rewired.Utils;

internal class HidAxis : HidElementBase {
    public readonly bool IsSigned;
    private int wrapThreshold;
    private int wrapOffset;
    private bool wrapEnabled;
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int ResetValue;
    public readonly int ScaleOffset;
    public readonly int ScaleCeiling;
    public readonly int NullResult;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    public uint RawValue;
    public virtual int Value
    {
      get {
        int value = ( int ) RawValue;
        if
        ( IsSigned )
        {
          if
          ( wrapEnabled )
          {
            // For an 8-bit signed axis the threshold is 127 and the offset -256, so raw 255
            // becomes -1 and raw 128 becomes -128.
            if ( value > wrapThreshold )
            {
              value += wrapOffset;
            }
          }
        }
        if
        ( value == ResetValue ) return NullResult;
        // Maps LogicalMin..LogicalMax linearly onto ScaleOffset..ScaleCeiling, then truncates
        // toward zero; for the signed 8-bit fallback, -128 gives -65535 and 127 gives 65535.
        return ( int ) Scale ( value , LogicalMin , LogicalMax , ScaleOffset , ScaleCeiling );
      }
    }
    public HidAxis ( byte reportId , ushort usagePage , ushort usage , int dataIndex , int bitSize , int logicalMin , int logicalMax , int physicalMin , int physicalMax , uint units , uint unitsExp , int reportIndex , bool isAxisButton ) : base ( reportId , usagePage , usage , dataIndex , bitSize )
    {
      LogicalMin = logicalMin;
      LogicalMax = logicalMax;
      Units = units;
      UnitsExponent = unitsExp;
      ReportIndex = reportIndex;
      IsSigned = logicalMin < 0 || logicalMax < 0;
      if
      ( logicalMin <= logicalMax && ( logicalMax - logicalMin ) >= 2 ) // good logical range
      {
        // Half of the span, measured from zero rather than from LogicalMin: 0..255 gives 127, but
        // 100..200 gives 50.
        ResetValue = ( LogicalMax - LogicalMin ) / 2;
      }
      else // bad logical range - use bit size
      {
        // Treats a minimum of 0 with negative logical and physical maxima as unsigned, so it takes
        // the unsigned bit-size range below.
        if
        ( logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0 )
        {
          IsSigned = false;
        }
        if
        ( bitSize > 1 && bitSize < 32 )
        {
          // An 8-bit signed axis gets -128..127 here; unsigned gets 0..255 with rest 128.
          int i = 1 << bitSize;
          if
          ( IsSigned )
          {
            ResetValue = 0;
            LogicalMin = ( i >> 1 ) * -1;
            LogicalMax = ( i >> 1 ) - 1;
          }
          else
          {
            ResetValue = i >> 1;
            LogicalMin = 0;
            LogicalMax = i - 1;
          }
        }
        else if
        ( IsSigned )
        {
          ResetValue = 0;
          LogicalMin = -32768;
          LogicalMax = 32767;
        }
        else
        {
          ResetValue = 32768;
          LogicalMin = 0;
          LogicalMax = 65535;
        }
      }
      NullResult = 0;
      // The default output range is -65535..65535; an axis button below changes it to 0..65535 and
      // rests at 0.
      ScaleOffset = -65535;
      ScaleCeiling = 65535;
      if
      ( IsSigned )
      {
        // Replaces any rest value set above: a signed axis rests at the sign-extended value 0.
        InitializeWrap(); ResetValue = 0;
      }
      if
      ( isAxisButton )
      {
        LogicalMin = 0;
        ResetValue = 0;
        ScaleOffset = 0;
      }
      Clear();
    }
    public override void Clear () {
      RawValue = ( uint ) ResetValue;
    }
    /// <summary>
    /// Maps i linearly from j..k onto l..m; a zero-width input range returns l instead of dividing
    /// by zero.
    /// </summary>
    private static float Scale ( float i , float j , float k , float l , float m )
    {
      float val = 0;
      float f4 = k - j;
      if
      ( MathTools.Approximately ( f4 , 0 ) )
      {
        val = l;
        return val;
      }
      float f5 = m - l;
      val = ( i - j ) * f5 / f4 + l;
      return val;
    }
    private void InitializeWrap ()
    {
      // Wrapping stays off for bit sizes outside 1..31, where the shift would not give the field's
      // value range.
      if
      ( bitSize <= 0 || bitSize >= 32 ) return;
      int range = 1 << bitSize;
      int i5 = range >> 1;
      wrapThreshold = i5 - 1;
      wrapOffset = range * -1;
      wrapEnabled = true;
    }
}
