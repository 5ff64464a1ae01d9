/// <summary>
/// Hat switch element reporting angles in eighths of a circle.
/// </summary>
internal class HidHatElement :
    HidControllerElement {

    /// <summary>
    /// The minimum value of the logical range.
    /// </summary>
    public readonly int LogicalMin;
    /// <summary>
    /// The maximum value of the logical range.
    /// </summary>
    public readonly int LogicalMax;
    /// <summary>
    /// A value outside the logical range that means no direction.
    /// </summary>
    public readonly int CenterValue;
    public readonly int ScaledMin;
    public readonly int ScaledMax;
    /// <summary>
    /// The value used to indicate the directionless state.
    /// </summary>
    public readonly int DefaultValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;

    /// <summary>
    /// The report index.
    /// </summary>
    public readonly int ReportIndex;

    private readonly int _povConversionFactor;

    /// <summary>
    /// The data value.
    /// </summary>
    public uint RawValue;

    /// <summary>
    /// The hat angle in hundredths of a degree, or -1 if no direction is pressed.
    /// </summary>
    public int HatAngle {
        get {
            if(this.RawValue < this.LogicalMin) return -1;
            if(this.RawValue > this.LogicalMax) return -1;

            // With logical 0..7 the factor is 1, so raw 2 gives 9000. With 0..31 the factor is 4,
            // so raw 8 gives 9000.
            int outVal = (int)((((long)this.RawValue - this.LogicalMin) / this._povConversionFactor) * 4500);
            // A full turn wraps back to north (0).
            if(outVal >= 36000) outVal = 0;
            return outVal;
        }
    }


    public HidHatElement(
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
               int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize) {
        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;

        // The center value lies just outside the logical range.
        this.CenterValue = logicalMin - 1;
        // When logicalMin is 0, the directionless value goes above the range instead, for example
        // 8 for 0..7.
        if(this.CenterValue < 0) this.CenterValue = logicalMax + 1;

        this.DefaultValue = -1;

        int valueCount = logicalMax - logicalMin + 1;
        // Clamped to at least 1, so ranges with fewer than 8 values do not produce a zero divisor.
        this._povConversionFactor = Rewired.Utils.MathTools.Clamp(valueCount / 8, 1, int.MaxValue);

        // Initialize to the center value
        this.Clear();
    }

    public override void Clear() {
        this.RawValue = (uint)this.CenterValue;
    }
}
