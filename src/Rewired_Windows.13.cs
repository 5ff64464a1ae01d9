/*
 * Holds decoded HID input elements and captured input events. CalibratedAxisElement keeps an
 * axis's raw value in CurrentValue; on read it sign-extends that value and maps it from the
 * logical range set up in its constructor onto -65535..65535. HidInfoAxisElement keeps the same
 * state but returns the raw value. HatSwitchElement turns a raw hat value into an angle, or -1
 * when the value is out of range. The event classes share one static id counter; DeviceEvent finds
 * its report through a DeviceHandle and can move to another handle, while RawInputEvent copies
 * mouse fields from a managed struct or a native snapshot.
 */
using Rewired;
using Rewired.HID;

internal class CalibratedAxisElement : HidElementInfo
{
    public readonly bool IsSigned;
    public readonly int MinValue;
    public readonly int MaxValue;
    public readonly int CenterValue;
    public readonly int CalibratedMin;
    public readonly int CalibratedMax;
    public readonly int DefaultValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    /// <summary>
    /// These three are set only by ConfigureSignExtension and read by CalibratedValue.
    /// </summary>
    private int signThreshold;
    private int signOffset;
    private bool signExtend;
    public uint CurrentValue;

    public virtual int CalibratedValue
    {
        get
        {
            // Sign extension, traced for an 8-bit signed axis: the threshold is 127 and the offset
            // is -256, so raw 200 becomes -56 while raw 100 stays 100.
            var rawValue = (int)CurrentValue;
            if (this.IsSigned)
            {
                if (this.signExtend && rawValue > this.signThreshold)
                {
                    rawValue += signOffset;
                }
            }

            // The rest value skips the remap; otherwise the 0..255 midpoint 127 would map to -257
            // instead of 0.
            if (rawValue == this.CenterValue)
            {
                return DefaultValue;
            }

            // With a 0..255 range, raw 0 gives -65535, raw 255 gives 65535 and raw 128 gives 257.
            // The int cast truncates toward zero.
            return (int)Remap((float)rawValue, (float)MinValue, (float)MaxValue,
                (float)CalibratedMin, (float)CalibratedMax);
        }
    }

    public CalibratedAxisElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin,
        int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) : base(reportId, usagePage, usage, dataIndex, bitSize)
    {
        int rangeSize;
        MinValue = logicalMin;
        MaxValue = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        IsSigned = logicalMin < 0 || logicalMax < 0;

        // The midpoint path needs at least three ascending values; any other range is rebuilt from
        // the bit size.
        if (logicalMin <= logicalMax && logicalMax - logicalMin >= 2)
        {
            // The centre is the midpoint of the range: 0..255 gives 127.
            CenterValue = MinValue + (MaxValue - MinValue) / 2;
        }
        else
        {
            // Logical and physical ranges that both run from 0 to a negative maximum select the
            // unsigned layout below.
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0)
            {
                IsSigned = false;
            }

            // Fields of 2..31 bits use their full range. For example, 8 bits gives -128..127
            // centred at 0, or 0..255 centred at 128. Sizes 0, 1 and 32 fall back to 16-bit
            // ranges.
            if (bitSize > 1 && bitSize < 32)
            {
                rangeSize = 1 << bitSize;
                if (IsSigned)
                {
                    CenterValue = 0;
                    MinValue = (rangeSize >> 1) * -1;
                    MaxValue = (rangeSize >> 1) - 1;
                }
                else
                {
                    CenterValue = rangeSize >> 1;
                    MinValue = 0;
                    MaxValue = rangeSize - 1;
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

        DefaultValue = 0;
        CalibratedMin = -65535;
        CalibratedMax = 65535;

        if (IsSigned)
        {
            ConfigureSignExtension();
            // For signed axes this replaces the centre chosen above: a signed axis rests at the
            // sign-extended value 0.
            CenterValue = 0;
        }

        // Raising MinValue and CalibratedMin to 0 maps raw 0..MaxValue onto 0..65535, with rest at
        // 0.
        if (isAxisButton)
        {
            MinValue = 0;
            CenterValue = 0;
            CalibratedMin = 0;
        }

        // Clear runs last so that CurrentValue starts from the final CenterValue.
        Clear();
    }

    /// <summary>
    /// Maps a from b..o onto r..s. A source range of near-zero width returns r instead of dividing
    /// by zero.
    /// </summary>
    private static float Remap(float a, float b, float o, float r, float s)
    {
        float result;
        var diffO = o - b;
        if (Rewired.Utils.MathTools.Approximately(diffO, 0f))
        {
            result = r;
        }
        else
        {
            var diffS = s - r;
            result = ((a - b) * diffS) / diffO + r;
        }

        return result;
    }

    /// <summary>
    /// Integer form of the same mapping, with the multiplication done in long.
    /// </summary>
    private static int Remap(int a, int b, int o, int r, int s)
    {
        long lResult;
        var diffO = o - b;
        if (diffO == 0)
        {
            lResult = r;
        }
        else
        {
            var diffS = s - r;
            lResult = (long) (a - b) * diffS / diffO + r;
        }

        return (int) lResult;
    }

    /// <summary>
    /// For BitSize 1..31, the threshold is the largest positive value and the offset is -2^BitSize.
    /// BitSize 0 or 32 leaves sign extension off.
    /// </summary>
    private void ConfigureSignExtension()
    {
        if (BitSize > 0)
        {
            if (BitSize < 32)
            {
                int signBit = 1 << BitSize;
                int mask = signBit >> 1;
                signThreshold = mask - 1;
                signOffset = signBit * -1;
                signExtend = true;
            }
        }
    }

    public override void Clear()
    {
        CurrentValue = (uint) CenterValue;
    }
}

internal class HidInfoAxisElement : CalibratedAxisElement
{
    /// <summary>
    /// Zero ranges and a zero bit size put the base constructor on its unsigned 16-bit fallback:
    /// 0..65535, centre 32768.
    /// </summary>
    public HidInfoAxisElement(HIDControllerElement.HIDInfo hidInfo)
        : base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0, 0, 0, false)
    {
    }

    public override int CalibratedValue
    {
        get
        {
            // Sign extension and remapping are skipped here.
            return (int)CurrentValue;
        }
    }
}

internal class HatSwitchElement : HidElementInfo
{
    public readonly int MinValue;
    public readonly int MaxValue;
    public readonly int CenterValue;
    public readonly int CalibratedMin;
    public readonly int CalibratedMax;
    public readonly int DefaultValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    private readonly int stepSize;
    public uint CurrentValue;

    public int Angle
    {
        get
        {
            // The uint and int operands compare as long, so negative minimums work. The rest value
            // lies outside the range and reads as -1.
            if (CurrentValue < MinValue || CurrentValue > MaxValue)
            {
                return -1;
            }

            // Each step adds 4500, and 36000 is a full turn. For 0..7, raw 2 gives 9000. Results
            // of 36000 or more wrap to 0.
            var result = (int)(((long) CurrentValue - MinValue) / stepSize * 4500L);
            if (result >= 36000)
            {
                result = 0;
            }

            return result;
        }
    }

    public HatSwitchElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin,
        int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize)
    {
        MinValue = logicalMin;
        MaxValue = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        // The rest value sits one below the minimum, or one above the maximum if that would be
        // negative; for example, 0..7 rests at 8.
        CenterValue = logicalMin - 1;
        if (CenterValue < 0)
        {
            CenterValue = logicalMax + 1;
        }

        DefaultValue = -1;

        var fullRangeSize = logicalMax - logicalMin + 1;
        // The step size is the range divided by eight, with a minimum of 1. For example, 0..15
        // gives 2, and 0..3 gives 0, which is raised to 1.
        stepSize = Rewired.Utils.MathTools.Clamp(fullRangeSize / 8, 1, int.MaxValue);
        Clear();
    }

    public override void Clear()
    {
        CurrentValue = (uint)CenterValue;
    }
}

internal abstract class InputEventBase
{
    public uint EventId;
    public float Timestamp;
    static private uint nextEventId;

    public void AssignEventId()
    {
        // Issues the counter's value, then increments it. When the counter reaches uint.MaxValue,
        // it resets and 0 is issued instead.
        this.EventId = nextEventId == uint.MaxValue ? nextEventId = 0U : nextEventId++;
    }

    public override string ToString()
    {
        string result = "";
        result = result + "eventId: ";
        result = result + this.EventId + "\n";
        result = result + "timestamp: ";
        result = result + this.Timestamp + "\n";

        return result;
    }
}

internal class DeviceEvent : InputEventBase
{
    public int ReportX;
    public int ReportY;
    public nint Handle;
    public int ReportLength;
    private DeviceHandle.DeviceInfo deviceInfo;
    private DeviceHandle device;

    public nint NativeHandle
    {
        // Returns zero when no device is bound, for example after Reset or a failed Rebind.
        get { return device?.GetHandle(this.deviceInfo) ?? IntPtr.Zero; }
    }

    public bool Capture(ref HidReportData a, DeviceHandle b)
    {
        this.ReportX = a.ClqZwhhYDJkaJZbcqezwAZZJFDx;
        this.ReportY = a.dasnJfAmMTSMJWSKaIqjqjvEjsO;
        this.Handle = a.DeviceHandle;
        this.ReportLength = a.DataLength;

        var srcReportSize = a.DataLength;
        // Reports longer than the handle's Size are rejected, but the fields above have already
        // been copied.
        if (srcReportSize > b.Size)
        {
            return false;
        }

        device = b;
        if (!b.TryGetNode(a.Data, srcReportSize, out deviceInfo))
        {
            return false;
        }

        // The id is assigned only after a successful lookup.
        this.AssignEventId();
        return true;
    }

    /// <summary>
    /// The old device supplies the address of the stored info, and the new device must find a node
    /// of the same length there. On any failure, including a null argument, the event is left
    /// unbound.
    /// </summary>
    public bool Rebind(DeviceHandle a)
    {
        if (a != null)
        {
            if (device != null)
            {
                var oldReport = device;
                device = a;
                if (oldReport.TryGetNextAddress(this.deviceInfo, out var oldReportReportBuffer))
                {
                    if (a.TryGetNode(oldReportReportBuffer, this.deviceInfo.Length,
                        out this.deviceInfo))
                    {
                        return true;
                    }
                }
            }
        }

        device = null;
        this.deviceInfo = new DeviceHandle.DeviceInfo();
        return false;
    }

    public void Reset()
    {
        this.device = null;
        this.deviceInfo = DeviceHandle.DeviceInfo.Empty;
    }
}

internal unsafe class RawInputEvent : InputEventBase
{
    public StateFlags Source;
    public uint Sequence;
    public nint Handle;
    public uint Status;
    public Rights Kind;
    public int Index;
    public int Code;
    public int Data;

    /// <summary>
    /// This overload stamps Timestamp with ReInput.realTime; the pointer overload does not set it.
    /// </summary>
    public void Capture(ref RawEventData a)
    {
        Source = a.ButtonFlags;
        this.Sequence = a.Buttons;
        Handle = a.DeviceHandle;
        this.Status = a.ExtraInformation;
        this.Kind = a.MoveFlags;
        this.Index = a.DeltaX;
        this.Code = a.hcyoVQElGSjBcHjZUXsGAcFjWHBR;
        this.Data = a.LagEnPjUikEXLoHzCYOPlbMbKfe;
        this.Timestamp = ReInput.realTime;
        this.AssignEventId();
    }

    /// <summary>
    /// The pointer must reference a valid snapshot for the whole call. Flag fields are cast to
    /// StateFlags and Rights.
    /// </summary>
    public void Capture(RawInputSnapshotNative* a)
    {
        Source = (StateFlags)a->Data.Mouse.Buttons.ButtonFlags;
        this.Sequence = a->Data.Mouse.ButtonData;
        Handle = a->Header.DeviceHandle;
        this.Status = a->Data.Mouse.ExtraInformation;
        this.Kind = (Rights)a->Data.Mouse.Flags;
        this.Index = a->Data.Mouse.Buttons.LastX;
        this.Code = a->Data.Mouse.LastY;
        this.Data = a->Data.Mouse.WheelDelta;
        this.AssignEventId();
    }
}
