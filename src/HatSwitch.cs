using Rewired.Data;
using Rewired.Utils;

/// <summary>
/// Describes an HID report element.
/// 
/// HID Usage Tables, Version 1.11.
/// http://www.usb.org/developers/hidpage
/// </summary>
/// <remarks>All units are in their base units unless otherwise specified. SI base units are used so u = 1 DegreeKelvin for Temperature.</remarks>
internal class HatSwitch : HidElement {

    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int ResetValue;
    public readonly int PhysicalMin;
    public readonly int PhysicalMax;
    public readonly int SentinelValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;

    private readonly int countPerTurn;

    public uint RawValue;

    public HatSwitch(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex)
        : base(reportId, usagePage, usage, dataIndex, bitSize) {
        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;

        // The reset value sits just outside the logical range so HatAngle reports it as -1
        // (centered). Below LogicalMin is preferred; if that would go negative, one past
        // LogicalMax is used, e.g. range 0..7 gives 8.
        ResetValue = logicalMin - 1;
        if (ResetValue < 0) ResetValue = logicalMax + 1;

        SentinelValue = -1;
        var range = logicalMax - logicalMin + 1;
        // Eight hat positions share the logical range; for range 0..7 this is 1, for 0..15 it is
        // 2. Clamping to 1 prevents division by zero when the range is under 8.
        countPerTurn = MathTools.Clamp(range / 8, 1, int.MaxValue);

        Clear();
    }

    public override void Clear() {
        RawValue = (uint)ResetValue; // state of the element
    }

    /// <summary>
    /// Convert raw value to degrees [0-36000]
    /// </summary>
    /// <returns>an int from 0-36000 representing degrees</returns>
    public int HatAngle {
        get {
            if (RawValue < LogicalMin || RawValue > LogicalMax) { // either deadzone center position or nullstate
                return -1;
            }
            // Integer division snaps the raw value to one of eight 45-degree steps, in hundredths
            // of a degree: raw 3 with min 0 and countPerTurn 1 gives 13500.
            var deg = (int)((RawValue - LogicalMin) / countPerTurn * 4500L);
            // if value >= 36,000 then force to 0
            if (deg >= 36000) deg = 0;
            return deg;
        }
    }
}
