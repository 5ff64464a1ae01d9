using Rewired.Utils;
using System;
using System.Collections.Generic;

internal class HidAxisControl : HidElementBase {
    // Calibration
    public readonly bool IsSigned;
    private int SignMask = 0;
    private int SignOffset = 0;
    private bool UseSignMask = false;

    // Calibration curve data
    public readonly int LogicalMin;
    public readonly int LogicalMax; // use to get range
    public readonly int CenterValue;
    public readonly int OutputMin;
    public readonly int OutputMax;
    public readonly int Deadzone;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;

    // Current data
    public uint rawValue;

    // Properties
    public virtual int ScaledValue {
        get {
            int value = (int)this.rawValue;
            // Restores a two's complement value read as plain binary. For 16 bits SignMask is
            // 32767 and SignOffset is -65536, so a raw 65535 becomes -1.
            if(this.IsSigned && this.UseSignMask && value > this.SignMask) value += this.SignOffset;
            // An exact centre reading skips scaling and returns the Deadzone value, which is 0.
            if(value == this.CenterValue) return this.Deadzone;
            return (int)Scale((float)value, (float)this.LogicalMin, (float)this.LogicalMax, (float)this.OutputMin, (float)this.OutputMax);
        }
    }

    public HidAxisControl(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize,
                   int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton)
                   : base(reportId, usagePage, usage, dataIndex, bitSize) {
        // Init properties
        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;
        this.IsSigned = (logicalMin < 0) || (logicalMax < 0);

        // xpad sets the following for analogue triggers - leftTrigger: LogicalMin: 0, LogicalMax: -1, PhysicalMin: 0, PhysicalMax: -1, Units: 0, UnitsExp: 0
        if(logicalMin > logicalMax || (logicalMax - logicalMin) < 2) {
            // If LogicalMax and PhysicalMax are < 0, we need to treat it as unsigned data
            if(logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                this.IsSigned = false;
            }

            // Get data info
            if(bitSize > 1 && bitSize < 32) { // bitSize of 32 bits is not possible due to C# int sign
                // Must be signed or unsigned based on IsSigned
                int maxValue = 1 << bitSize;
                if(this.IsSigned) {
                    this.CenterValue = 0;
                    this.LogicalMin = (maxValue >> 1) * -1;
                    this.LogicalMax = (maxValue >> 1) - 1;
                }
                else {
                    // For unsigned data the centre is half the code space. With 8 bits that is 256
                    // >> 1 = 128.
                    this.CenterValue = maxValue >> 1;
                    this.LogicalMin = 0;
                    this.LogicalMax = maxValue - 1;
                }

            } else {
                if(this.IsSigned) {
                    // bitSize is out of range, so just default to treating this as 16-bit Int data
                    this.CenterValue = 0;
                    this.LogicalMin = Int16.MinValue;
                    this.LogicalMax = Int16.MaxValue;
                }
                else {
                    // bitSize is out of range, so just default to treating this as 16-bit UInt data
                    this.CenterValue = (int)Int16.MaxValue + 1;
                    this.LogicalMin = 0;
                    this.LogicalMax = UInt16.MaxValue;
                }
            }

        } else {
            // This is the minimum plus half the width of the range. For 0..255 it
            // gives 127.
            this.CenterValue = this.LogicalMin + ((this.LogicalMax - this.LogicalMin) / 2);
        }

        this.Deadzone = 0;
        this.OutputMin = -65535;
        this.OutputMax = 65535;

        if(IsSigned) {
            // HID stores signed values as 2's complement
            // However the data is read in as simple binary, eg 16-bit signed int of -1 will be read in as 65535
            // So use the bit size to determine where the sign boundary is so that negative values can be restored
            SetupSignedData();
            // Replaces any centre set above: a signed axis rests at the sign-extended value 0.
            this.CenterValue = 0;
        }

        // Axis buttons rest at 0 and scale only upward, so 0..LogicalMax maps to 0..65535 and then
        // to 0..1.
        if(isAxisButton) {
            this.LogicalMin = 0;
            this.CenterValue = 0;
            this.OutputMin = 0;
        }

        // The axis starts at the centre, so it reads as rest until a report arrives.
        Clear();
    }

    public override void Clear() {
        this.rawValue = (uint)this.CenterValue;
    }

    private static float Scale(float x, float x_in_min, float x_in_max, float x_out_min, float x_out_max) {
        float x_in_range = x_in_max - x_in_min;
        // A zero-width input range would divide by zero, so it returns the lower output bound
        // instead.
        if(MathTools.Approximately(x_in_range, 0.0f)) return x_out_min;
        return (x - x_in_min) * (x_out_max - x_out_min) / x_in_range + x_out_min;
    }

    private static int Scale(int x, int x_in_min, int x_in_max, int x_out_min, int x_out_max) {
        int x_in_range = x_in_max - x_in_min;
        if(x_in_range == 0) return x_out_min;
        // The product is taken in long so that a 65535-wide output range times a large input
        // offset does not overflow int.
        return (int)(((long)(x - x_in_min) * (long)(x_out_max - x_out_min)) / x_in_range) + x_out_min;
    }

    private void SetupSignedData() {
        // assumes IsSigned = true already
        if(this.bitSize <= 0 || this.bitSize >= 32) return; // 32 bits is not possible with C# int sign
        // For 16 bits maxValue is 65536, the sign bit is 32768, and any raw value above 32767 is
        // negative.
        int maxValue = 1 << this.bitSize;
        int signBit = maxValue >> 1;
        this.SignMask = signBit - 1;
        this.SignOffset = maxValue * -1;
        this.UseSignMask = true;
    }
}

internal class HidHatSwitchControl : HidElementBase {
    // Curve data
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int CenterValue;
    public readonly int OutputMin;
    public readonly int OutputMax;
    public readonly int Deadzone;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    private readonly int StepValue;

    // Current data
    public uint rawValue;

    // Properties
    public int Degrees {
        get {
            if(this.rawValue < this.LogicalMin || this.rawValue > this.LogicalMax) return -1; // centered value out of range, use bogus value to denote "unknown"
            // Each hat position is 4500 hundredths of a degree, which is 45 degrees. With a
            // logical range of 0..7 the step is 1, so a raw 3 gives 13500. With a range of 0..15
            // the step is 2, so a raw 3 gives 4500.
            int retValue = (int)(((long)(this.rawValue - this.LogicalMin) / this.StepValue) * 4500);
            // A full turn of 36000 or more wraps back to north.
            if(retValue >= 36000) retValue = 0;
            return retValue;
        }
    }

    public HidHatSwitchControl(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize,
                  int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex)
                  : base(reportId, usagePage, usage, dataIndex, bitSize) {

        // Init properties
        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;
        this.CenterValue = logicalMin - 1;
        // The centre sits just outside the logical range, so after Clear the Degrees property
        // reports -1.
        if(this.CenterValue < 0) this.CenterValue = logicalMax + 1;
        this.Deadzone = -1;

        int bitsMax = logicalMax - logicalMin + 1;
        // Eight hat positions share the logical range. The clamp keeps the step at least 1 for
        // ranges narrower than 8, which avoids a division by zero.
        this.StepValue = MathTools.Clamp(bitsMax / 8, 1, int.MaxValue);

        Clear();
    }

    public override void Clear() {
        this.rawValue = (uint)this.CenterValue;
    }
}

internal partial class HidValueReader : JmUDkWFScFlOCBlchYNBNyrlrbgD {
    public int DataIndex;
    public int BitSize;
    public IntPtr DataPointer;
    public int ItemIndex;
    private UNaNlVoRMnSBIdTiNIURQWhhNuL.jBgBRDLsTFIOQVRYiDkYVJpJPzc usage;
    private UNaNlVoRMnSBIdTiNIURQWhhNuL report;

    public IntPtr BufferHandle {
        get {
            if(report == null) return IntPtr.Zero;
            return report.NqZkuUUqFFhTvJauBmMsqVFdJplb(usage);
        }
    }

    public bool TryBindItem(ref KZlhBMUycKQUGqcFmctYQuNsDIA buttonCaps, UNaNlVoRMnSBIdTiNIURQWhhNuL preparsedData) {
        DataIndex = buttonCaps.itTEHuUNsFDeYeBWhOxBjOCsElD;
        BitSize = buttonCaps.XvtwGQhjjkbrebmYWuqJZcybuOV;
        DataPointer = buttonCaps.nqSTKCfaJMFtDKkupTyXMXNERRJs;
        ItemIndex = buttonCaps.NFUWfKFFDmRaYirlMDPguuuXoIv;

        int numUsages = Convert.ToInt32(buttonCaps.NFUWfKFFDmRaYirlMDPguuuXoIv);
        // Binding is refused when the item count exceeds what the parsed data holds.
        if(numUsages > preparsedData.ZzIAQKgCCfMWYEgXgsAJsXlJodXu) return false;
        this.report = preparsedData;

        // The usage is only filled in when this call succeeds. On failure the method returns
        // before Clear.
        if(!preparsedData.ICaFEoCItvRZKCAeDogrxnqSEji(buttonCaps.fVNoQWhkVLLvTiaJEQfzgpSOoub, numUsages, out this.usage)) return false;
        Clear();

        return true;
    }

    // loads buffer1 into internal buffer - returns true if there's data to compare with the previous buffer
    public bool TryRebind(UNaNlVoRMnSBIdTiNIURQWhhNuL buffer1) {
        if(buffer1 != null && this.report != null) {
            // Swap report buffers so we can compare them later
            UNaNlVoRMnSBIdTiNIURQWhhNuL report1 = this.report;
            // The new buffer becomes current, and the previous buffer is kept in report1 so its
            // usage list can be rebound into it.
            this.report = buffer1;
            if(report1.VDtIctRHFramhBUxHOCYvuxZlme(this.usage, out IntPtr ptrUsageList) == true) {
                if(buffer1.ICaFEoCItvRZKCAeDogrxnqSEji(ptrUsageList, this.usage.ItuHzRLLtieeSHZlShkYyQWDAIC, out this.usage) == true) {
                    // We have data to compare
                    return true;
                }
            }
        }

        // No data to compare
        this.report = null;
        this.usage = new UNaNlVoRMnSBIdTiNIURQWhhNuL.jBgBRDLsTFIOQVRYiDkYVJpJPzc();
        return false;
    }

    public void Reset() {
        this.report = null;
        this.usage = UNaNlVoRMnSBIdTiNIURQWhhNuL.jBgBRDLsTFIOQVRYiDkYVJpJPzc.UCKEPepjyTBJIZmoYNaSQQVTaQF;
    }
}

// Base class for an axis processing algorithm
internal abstract class HidAxisBuilderBase {
    public abstract void AddAxis(HidAxisControl axis);

    public abstract void Finish();
}

// Collects axes and normalizes their scaled values
internal class HidAxisBuilder : HidAxisBuilderBase {
    List<HidAxisControl> axes;
    HidAxisControl[] axesArray;
    bool isFinished;

    public HidAxisBuilder() {
        this.axes = new List<HidAxisControl>();
    }

    public override void AddAxis(HidAxisControl axis) {
        this.axes.Add(axis);
    }

    public float GetAxisValue(int index) {
        // Out-of-range indexes read as a neutral 0 and do not throw. Finish must have run first,
        // or axesArray is null.
        if(index < 0 || index >= this.axesArray.Length) return 0.0f;
        return ApplyCalibration(this.axesArray[index].ScaledValue);
    }

    public int GetRawValue(int index) {
        if(index < 0 || index >= this.axesArray.Length) return 0;
        return (int)this.axesArray[index].rawValue;
    }

    //---------------------------------------------------------------------

    public override void Finish() {

        // Store axes as an array
        if(this.isFinished) return;
        this.isFinished = true;
        this.axesArray = this.axes.ToArray();
        this.axes = null;
    }

    // Applies calibration to an axis value
    float ApplyCalibration(int value) {

        // Calibrate axes

        // Zero center each axis and range it to -1.0f to 1.0f
        if(value == 0) return 0.0f;

        // The divisor matches OutputMin and OutputMax of ±65535, so a full deflection maps to ±1.
        // The clamp keeps any overshoot inside the range.
        return MathTools.Clamp((MathTools.Abs(value) / (float)UInt16.MaxValue) * MathTools.Sign(value), -1.0f, 1.0f);
    }
}
