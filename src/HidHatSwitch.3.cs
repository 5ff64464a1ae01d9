/*
 * Models a HID hat switch and turns its raw report value into an angle in hundredths of a degree.
 * The constructor picks a rest value just outside the logical range and a step size for eight
 * directions. Angle returns -1 for any value outside the range, including the rest value that
 * Clear stores.
 */
using Rewired.Utils;


internal class HidHatSwitch : HidElementBase {
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int ResetValue;
    public readonly int NullResult;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    private readonly int stepSize;
    public uint RawValue;
    public int Angle {
      get {
        if
        ( ( long ) RawValue < LogicalMin ) return -1;
        if
        ( ( long ) RawValue > LogicalMax ) return -1;
        // With range 0..7 the step is 1, so raw 3 gives 13500; with range 0..15 the step is 2, so
        // raw 3 gives 4500 after integer division.
        int i = ( int ) ( ( ( long ) RawValue - LogicalMin ) / stepSize * 4500L );
        // A value that reaches a full turn wraps to 0.
        if
        ( i >= 36000 ) return 0;
        return i;
      }
    }
    public HidHatSwitch ( byte reportId , ushort usagePage , ushort usage , int dataIndex , int bitSize , int logicalMin , int logicalMax , int physicalMin , int physicalMax , uint units , uint unitsExp , int reportIndex ) : base ( reportId , usagePage , usage , dataIndex , bitSize )
    {
      LogicalMin = logicalMin;
      LogicalMax = logicalMax;
      Units = units;
      UnitsExponent = unitsExp;
      ReportIndex = reportIndex;
      // Uses one below the minimum; if that is negative, as with a minimum of 0, it uses one above
      // the maximum.
      ResetValue = logicalMin - 1;
      if
      ( ResetValue < 0 )
      {
        ResetValue = logicalMax + 1;
      }
      NullResult = -1;
      int i = logicalMax - logicalMin + 1;
      // A range of fewer than eight values still gets a step of 1.
      stepSize = MathTools.Clamp ( i / 8 , 1 , int.MaxValue );
      Clear();
    }
    public override void Clear () {
      RawValue = ( uint ) ResetValue;
    }
}
