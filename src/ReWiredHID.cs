/*
 * Models HID report elements and keyboard events for an input layer. HidAxisItem turns a raw
 * report value into a value in -65535..65535, sign-extending narrow signed fields and mapping the
 * resting center to 0. HidHatSwitchItem turns a raw hat position into an angle in hundredths of a
 * degree, or -1 when neutral. Each element's constructor ends by calling ResetValue, so RawValue
 * starts at the center. ReportCollector gathers axis items through AddReport, freezes them into an
 * array on Finish, then reads them back by index as floats in -1..1.
 */
using System;
using System.Collections.Generic;
using Rewired.Utils;

/// <summary>
/// RawValue is written from reports, and ScaledValue derives the output from the range and center
/// fixed in the constructor.
/// </summary>
internal class HidAxisItem : HidElement
{
    public readonly bool IsSigned;
    /// <summary>
    /// Set with signWrapOffset by SetupSignWrap: raw values above the threshold are read as
    /// negative two's-complement numbers.
    /// </summary>
    private int signWrapThreshold;
    private int signWrapOffset;
    private bool signWrapEnabled;
    public readonly int LogicalMinimum;
    public readonly int LogicalMaximum;
    public readonly int CenterValue;
    public readonly int PhysicalMinimum;
    public readonly int RawMaximum;
    public readonly int DefaultValue;
    public readonly uint Units;
    public readonly uint UnitExponent;
    public readonly int ReportIndex;
    public uint RawValue;

    /// <summary>
    /// For an 8-bit signed axis, raw 200 is above threshold 127 and becomes 200 - 256 = -56. A
    /// value equal to the center yields DefaultValue. Other values are mapped linearly from the
    /// logical range onto PhysicalMinimum..RawMaximum, so on 0..1023 raw 1023 gives 65535 and raw 0
    /// gives -65535.
    /// </summary>
    public virtual int ScaledValue
    {
        get
        {
            int value = (int)RawValue;
            if (IsSigned && signWrapEnabled && value > signWrapThreshold)
            {
                value += signWrapOffset;
            }
            if (value == CenterValue)
            {
                return DefaultValue;
            }
            return (int)Rescale(value, LogicalMinimum, LogicalMaximum, PhysicalMinimum, RawMaximum);
        }
    }

    public HidAxisItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton)
        : base(reportId, usagePage, usage, dataIndex, bitSize)
    {
        LogicalMinimum = logicalMin;
        LogicalMaximum = logicalMax;
        Units = units;
        UnitExponent = unitsExp;
        ReportIndex = reportIndex;
        // A negative bound marks the field as signed, which decides the sign wrap and the center
        // below.
        IsSigned = logicalMin < 0 || logicalMax < 0;

        if (logicalMin > logicalMax || logicalMax - logicalMin < 2)
        {
            // The reported logical range is unusable, derive one from the bit size
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0)
            {
                // With both minimums 0 and both maximums negative, the field is treated as
                // unsigned.
                IsSigned = false;
            }

            if (bitSize > 1 && bitSize < 32)
            {
                // For bitSize 10 the range is 1024, giving 0..1023 centered at 512 unsigned, or
                // -512..511 centered at 0 signed.
                int range = 1 << bitSize;
                if (IsSigned)
                {
                    CenterValue = 0;
                    LogicalMinimum = (range >> 1) * -1;
                    LogicalMaximum = (range >> 1) - 1;
                }
                else
                {
                    CenterValue = range >> 1;
                    LogicalMinimum = 0;
                    LogicalMaximum = range - 1;
                }
            }
            else if (IsSigned)
            {
                // Bit sizes outside 2..31 fall back to a 16-bit range.
                CenterValue = 0;
                LogicalMinimum = -32768;
                LogicalMaximum = 32767;
            }
            else
            {
                CenterValue = 32768;
                LogicalMinimum = 0;
                LogicalMaximum = 65535;
            }
        }
        else
        {
            // The midpoint of the range: 0..1023 gives 511.
            CenterValue = LogicalMinimum + (LogicalMaximum - LogicalMinimum) / 2;
        }

        // Each axis reports 0 at rest and scales onto -65535..65535 unless the axis-button branch
        // below narrows it.
        DefaultValue = 0;
        PhysicalMinimum = -65535;
        RawMaximum = 65535;

        if (IsSigned)
        {
            SetupSignWrap();
            // Overrides the center set above: a signed axis rests at the sign-extended value 0.
            CenterValue = 0;
        }

        // An axis button rests at 0 and scales only into 0..65535.
        if (isAxisButton)
        {
            LogicalMinimum = 0;
            CenterValue = 0;
            PhysicalMinimum = 0;
        }

        // ScaledValue reads the rest value before any report arrives.
        ResetValue();
    }

    public override void ResetValue()
    {
        RawValue = (uint)CenterValue;
    }

    /// <summary>
    /// A zero-width input range returns outMin instead of dividing by zero.
    /// </summary>
    private static float Rescale(float value, float inMin, float inMax, float outMin, float outMax)
    {
        float inRange = inMax - inMin;
        if (MathTools.Approximately(inRange, 0f))
        {
            return outMin;
        }
        float outRange = outMax - outMin;
        return (value - inMin) * outRange / inRange + outMin;
    }

    /// <summary>
    /// Sign wrap stays off for bit sizes outside 1..31, where raw values are used as they stand.
    /// For bitSize 12 the threshold is 2047 and the offset is -4096.
    /// </summary>
    private void SetupSignWrap()
    {
        if (bitSize <= 0 || bitSize >= 32)
        {
            return;
        }
        int range = 1 << bitSize;
        int half = range >> 1;
        signWrapThreshold = half - 1;
        signWrapOffset = range * -1;
        signWrapEnabled = true;
    }
}

/// <summary>
/// RawValue holds a position index. ScaledValue gives hundredths of a degree in steps of 4500, or
/// -1 when the raw value lies outside the logical range.
/// </summary>
internal class HidHatSwitchItem : HidElement
{
    public readonly int LogicalMinimum;
    public readonly int LogicalMaximum;
    public readonly int CenterValue;
    public readonly int DefaultValue;
    public readonly uint Units;
    public readonly uint UnitExponent;
    public readonly int ReportIndex;
    private readonly int stepSize;
    public uint RawValue;

    public int ScaledValue
    {
        get
        {
            long raw = RawValue;
            if (raw < LogicalMinimum || raw > LogicalMaximum)
            {
                return -1;
            }
            // Integer division groups raw values into eight directions. For 0..15 the step is 2,
            // so raw 5 gives 5 / 2 = 2 and an angle of 9000.
            int angle = (int)((raw - LogicalMinimum) / stepSize * 4500L);
            if (angle >= 36000)
            {
                angle = 0;
            }
            return angle;
        }
    }

    public HidHatSwitchItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex)
        : base(reportId, usagePage, usage, dataIndex, bitSize)
    {
        LogicalMinimum = logicalMin;
        LogicalMaximum = logicalMax;
        Units = units;
        UnitExponent = unitsExp;
        ReportIndex = reportIndex;
        // The rest value is placed just outside the logical range so that ScaledValue returns -1.
        // For 1..8 this gives 0; for 0..7 it would give -1, so it falls back to 8.
        CenterValue = logicalMin - 1;
        if (CenterValue < 0)
        {
            CenterValue = logicalMax + 1;
        }
        DefaultValue = -1;
        int count = logicalMax - logicalMin + 1;
        // Positions per direction, at least 1 so the division in ScaledValue never divides by
        // zero.
        stepSize = MathTools.Clamp(count / 8, 1, int.MaxValue);
        ResetValue();
    }

    public override void ResetValue()
    {
        RawValue = (uint)CenterValue;
    }
}

internal abstract class InputEventBase
{
    public uint EventId;
    public double Timestamp;
    private static uint nextEventId;

    /// <summary>
    /// Takes the next id from a counter that all events share through a static field. When the
    /// counter reaches uint.MaxValue, the event gets 0 and the counter restarts at 0 instead of
    /// overflowing.
    /// </summary>
    public void AssignEventId()
    {
        uint id;
        if (nextEventId != uint.MaxValue)
        {
            id = nextEventId;
            nextEventId = id + 1u;
        }
        else
        {
            id = 0u;
            nextEventId = id;
        }
        EventId = id;
    }

    public override string ToString()
    {
        string text = "";
        text = text + "eventId: " + EventId + "\n";
        text = text + "timestamp: " + Timestamp + "\n";
        return text;
    }

    protected InputEventBase()
    {
    }
}

internal class KeyboardInputEvent : InputEventBase
{
    public IntPtr DeviceHandle;
    public int Usage;
    public Rewired.Libraries.SharpDX.Windows.Forms.Keys Key;
    public int MakeCode;
    public Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags ScanCodeFlags;
    public Rewired.Libraries.SharpDX.RawInput.KeyState State;

    /// <summary>
    /// Overwrites every field from the captured event, then stamps ReInput.realTime and a new id,
    /// so one instance can be refilled on each capture.
    /// </summary>
    public void CaptureFrom(ref KeyboardEvent source)
    {
        DeviceHandle = source.DeviceHandle;
        Usage = source.Usage;
        Key = source.Key;
        MakeCode = source.MakeCode;
        ScanCodeFlags = source.ScanCodeFlags;
        State = source.State;
        Timestamp = Rewired.ReInput.realTime;
        AssignEventId();
    }

    public override string ToString()
    {
        string text = "";
        text = text + "device: " + DeviceHandle + "\n";
        // Usage is printed under the label extraInformation.
        text = text + "extraInformation: " + Usage + "\n";
        text = text + "key: " + Key + "\n";
        text = text + "makeCode: " + MakeCode + "\n";
        text = text + "scanCodeFlags: " + ScanCodeFlags + "\n";
        text = text + "state: " + State + "\n";
        return text + base.ToString();
    }

    public KeyboardInputEvent()
    {
    }
}

internal abstract class ReportSinkBase
{
    public abstract void AddReport(HidAxisItem item);

    public abstract void Finish();

    protected ReportSinkBase()
    {
    }
}

/// <summary>
/// Items stay in a list while they are added. Finish turns them into the array the getters index,
/// so the getters need Finish first. AddReport must come before Finish, which sets pendingItems to
/// null.
/// </summary>
internal class ReportCollector : ReportSinkBase
{
    private List<HidAxisItem> pendingItems;
    private HidAxisItem[] items;
    private bool finished;

    public ReportCollector()
    {
        pendingItems = new List<HidAxisItem>();
    }

    public override void AddReport(HidAxisItem item)
    {
        pendingItems.Add(item);
    }

    public float GetAxisValue(int index)
    {
        // Out-of-range indices read as 0 rather than throwing.
        if (index < 0 || index >= items.Length)
        {
            return 0f;
        }
        return Normalize(items[index].ScaledValue);
    }

    public int GetRawValue(int index)
    {
        if (index < 0 || index >= items.Length)
        {
            return 0;
        }
        return (int)items[index].RawValue;
    }

    public override void Finish()
    {
        // Repeat calls return early and keep the first array.
        if (finished)
        {
            return;
        }
        finished = true;
        items = pendingItems.ToArray();
        pendingItems = null;
    }

    private float Normalize(int value)
    {
        if (value == 0)
        {
            return 0f;
        }
        // Divides the magnitude by 65535, reapplies the sign and clamps to -1..1: 32767 gives
        // about 0.5, and -65535 gives -1.
        return MathTools.Clamp(MathTools.Abs(value) / 65535f * MathTools.Sign(value), -1f, 1f);
    }
}
