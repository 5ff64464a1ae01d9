/*
 * Holds parsed Windows raw input and HID data. A hat switch item keeps a raw report value and
 * converts it to an angle in hundredths of a degree; when cleared it falls back to a value outside
 * the logical range. Mouse and keyboard event classes copy fields from raw input records, stamp
 * them with the current real time, and take a sequential id from one counter shared by every event
 * type.
 */
using System;
using Rewired.Libraries.SharpDX.RawInput;

// HID

internal class HidHatSwitchItem : HidReportItem {

    public readonly int logicalMin;
    public readonly int logicalMax;
    public readonly int defaultValue;
    public readonly int NullValue;
    public readonly uint unit;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;

    /// <summary>
    /// Logical units per 45-degree step. For example, a logical range of 0..359 gives 360 / 8 = 45,
    /// so a raw value of 90 maps to 2 × 4500 = 9000.
    /// </summary>
    private readonly int floatStep;

    public uint rawValue;

    public int Angle {
        get {
            // Any value outside the logical range, including the cleared default, means centered
            // and yields -1.
            if(rawValue < logicalMin || rawValue > logicalMax) return -1;
            // Integer division snaps the value to 45-degree steps. For example, logical 0..7 gives
            // a step of 1, so a raw value of 3 becomes 13500.
            int angle = (int)((rawValue - logicalMin) / floatStep * 4500);
            // A full circle wraps to 0. For example, logical 0..8 with a raw value of 8 gives
            // 36000, which returns 0.
            if(angle >= 36000) return 0;
            return angle;
        }
    }

    public HidHatSwitchItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize) {
        this.logicalMin = logicalMin;
        this.logicalMax = logicalMax;
        this.unit = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;

        // The default lies just outside the logical range, so Angle returns -1 after Clear. For
        // example, 1..8 gives 0, and 0..7 gives 8.
        defaultValue = logicalMin - 1;
        if(defaultValue < 0) {
            defaultValue = logicalMax + 1; // default
        }
        NullValue = -1;

        int range = logicalMax - logicalMin + 1;
        floatStep = Rewired.Utils.MathTools.Clamp(range / 8, 1, int.MaxValue);


        Clear();
    }

    public override void Clear() {
        rawValue = (uint)defaultValue;
    }
}

// Base HID Event

internal abstract class InputEventBase
{
	public uint EventId;
	
	public float Timestamp;
	
	private static uint _autoEventId;
	
	public void AssignEventId()
	{
		// The counter is static, so all events share one id sequence. When the counter reaches
		// uint.MaxValue it is reset, and the event gets 0. Otherwise the event takes the current
		// value and the counter is incremented.
		this.EventId = ((InputEventBase._autoEventId == uint.MaxValue) ? (InputEventBase._autoEventId = 0u) : InputEventBase._autoEventId++);
	}
	
	public override string ToString()
	{
		return string.Concat(new object[]
		{
			"",
			"eventId: ",
			this.EventId,
			"\n",
			"timestamp: ",
			this.Timestamp,
			"\n"
		});
	}
}

// Mouse HID Event

internal class RawMouseInputEvent : InputEventBase
{
	public MouseDevice Source;
	
	public uint Flags;
	
	public IntPtr DeviceHandle;
	
	public uint ExtraInformation;
	
	public MouseButtonFlags Buttons;
	
	public int X;
	
	public int Y;
	
	public int WheelDelta;
	
	public void CopyFrom(ref RawMouseData r)
	{
		this.Source = r.Source;
		this.Flags = r.Flags;
		this.DeviceHandle = r.DeviceHandle;
		this.ExtraInformation = r.ExtraInformation;
		this.Buttons = r.Buttons;
		this.X = r.X;
		this.Y = r.Y;
		this.WheelDelta = r.WheelDelta;
		// Every copy takes a fresh timestamp and id, so a reused instance looks like a new event.
		this.Timestamp = Rewired.ReInput.realTime;
		base.AssignEventId();
	}
}

internal class RawKeyboardInputEvent : InputEventBase
{
	public IntPtr DeviceHandle;
	
	public int ExtraInformation;
	
	public Rewired.Libraries.SharpDX.Windows.Forms.Keys Key;
	
	public int MakeCode;
	
	public ScanCodeFlags ScanFlags;
	
	public KeyState State;
	
	public void CopyFrom(ref RawKeyboardData r)
	{
		this.DeviceHandle = r.DeviceHandle;
		this.ExtraInformation = r.ExtraInformation;
		this.Key = r.Key;
		this.MakeCode = r.MakeCode;
		this.ScanFlags = r.ScanFlags;
		this.State = r.State;
		this.Timestamp = Rewired.ReInput.realTime;
		base.AssignEventId();
	}
	
	public override string ToString()
	{
		return string.Concat(new object[]
		{
			"",
			"device: ",
			this.DeviceHandle,
			"\n",
			"extraInformation: ",
			this.ExtraInformation,
			"\n",
			"key: ",
			this.Key,
			"\n",
			"makeCode: ",
			this.MakeCode,
			"\n",
			"scanCodeFlags: ",
			this.ScanFlags,
			"\n",
			"state: ",
			this.State,
			"\n"
		}) + base.ToString();
	}
}
