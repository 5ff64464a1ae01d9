/*
 * Holds working data for HID and raw keyboard input. DeviceBuffer sizes a native buffer to fit a
 * fixed number of per-device structs. HidDataItem keeps one HID value with its logical range and
 * turns it into an angle. The event classes share one static counter, so each successful capture
 * or update gets the next ID. RawInputSource copies a raw report, finds its slot in a
 * HidDeviceInfo, and can move that slot to another HidDeviceInfo.
 */
using System;

using Rewired.Utils.Classes.Data;

// Generic

class DeviceBuffer : NativeBuffer {

	private int _deviceCount;
	private int _structSize;

	public int DeviceCount { get { return _deviceCount; } }
	public int StructSize { get { return _structSize; } }

	/// <summary>
	/// The base size is the struct size times the device count, e.g. 16 and 4 give 64.
	/// </summary>
	public DeviceBuffer(int structSize, int maxDevices) : base(structSize * maxDevices) {
		this._structSize = structSize;
		this._deviceCount = maxDevices;
	}
}

class HidDataItem : ElementHandle {

	public readonly int LogicalMin;
	public readonly int LogicalMax;
	public readonly int ResetValue;
	public readonly int PhysicalMin;
	public readonly int PhysicalMax;

	public readonly int ReportIndex;

	public readonly uint Units;
	public readonly uint UnitsExponent;

	public readonly int InvalidIndex;
	private readonly int unitsMultiplier;

	public uint currentValue;

	public int Angle {
		get {
			// Any value outside the logical range gives -1, and this includes the reset value.
			if(currentValue < LogicalMin || currentValue > LogicalMax) return -1;
			// The integer division runs before the multiply. For example, with min 0 and max 7
			// there are 8 states and the multiplier is 1, so a value of 3 gives 13500.
			int angle = (int)((((long)currentValue - LogicalMin) / unitsMultiplier) * 4500L);
			// An angle of 36000 or more wraps to 0.
			if(angle >= 36000) angle = 0;
			return angle;
		}
	}

	public HidDataItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize) {
		this.LogicalMin = logicalMin;
		this.LogicalMax = logicalMax;
		this.Units = units;
		this.UnitsExponent = unitsExp;
		this.ReportIndex = reportIndex;

		// The reset value sits just outside the range. It is one below min, or one above max when
		// that would be negative, e.g. min 0 and max 7 give 8.
		this.ResetValue = logicalMin - 1;
		if(ResetValue < 0) this.ResetValue = logicalMax + 1;

		InvalidIndex = -1;

		int nStates = logicalMax - logicalMin + 1;
		// The clamp keeps the divisor at least 1, so a range with fewer than 8 states cannot
		// divide by zero.
		this.unitsMultiplier = Rewired.Utils.MathTools.Clamp(nStates / 8, 1, int.MaxValue);

		Clear();
	}

	public override void Clear() {
		currentValue = unchecked((uint)ResetValue);
	}
}

// RawInput

abstract class InputEventBase {

	public uint EventId;
	public double Timestamp;

	static uint _mGlobalEventId;

	protected InputEventBase() {
	}

	public void AssignEventId() {
		uint id;
		// At uint.MaxValue the counter restarts at 0 instead of overflowing.
		if(_mGlobalEventId != uint.MaxValue) {
			id = _mGlobalEventId++;
		} else {
			id = 0u;
			_mGlobalEventId = id;
		}
		EventId = id;
	}

	public override string ToString() {
		string result = "";
		result += "eventId: " + EventId + "\n";
		result += "timestamp: " + Timestamp + "\n";
		return result;
	}
}

class RawInputSource : InputEventBase {

	public int RawValue;
	public int Sequence;
	public IntPtr SourceHandle;
	public int DataLength;

	private HidDeviceInfo.HidDeviceSlot slot;
	private HidDeviceInfo library;

	public IntPtr DeviceHandle { get { return library == null ? IntPtr.Zero : library.GetDeviceHandle(slot); } }

	public RawInputSource() {}

	public bool TryCapture(ref HidRawReport report, HidDeviceInfo info) {
		// Event properties
		this.RawValue = report.RawValue;
		this.Sequence = report.Sequence;
		this.SourceHandle = report.DeviceHandle;
		this.DataLength = report.DataLength;
		int m = report.DataLength;

		// A report longer than the info allows is rejected. The fields above have already been
		// overwritten by then.
		if(m > info.MaxDataLength) return false;

		this.library = info;
		if(!info.TryGetSlot(report.Data, m, out slot)) return false;

		// An ID is assigned only when a slot was found.
		AssignEventId();

		return true;
	}

	public bool TryAdvance(HidDeviceInfo info) {
		// The data is read from the old library's slot and then placed into the new one. On any
		// failure the library and slot are cleared, so DeviceHandle returns IntPtr.Zero.
		if(info != null && this.library != null) {
			HidDeviceInfo l = this.library;
			this.library = info;
			IntPtr pointer;
			if(l.TryGetData(slot, out pointer)) {
				if(info.TryGetSlot(pointer, slot.DataLength, out slot)) {
					return true;
				}
			}
		}
		this.library = null;
		slot = default(HidDeviceInfo.HidDeviceSlot);
		return false;
	}

	public void Reset() {
		library = null;
		slot = HidDeviceInfo.HidDeviceSlot.Empty;
	}
}

class KeyboardInputEvent : InputEventBase {

	public IntPtr DeviceHandle;
	public int ExtraInformation;

	public int MakeCode;
	public Rewired.Libraries.SharpDX.Windows.Forms.Keys Key;
	public Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags ScanCodeFlags;
	public Rewired.Libraries.SharpDX.RawInput.KeyState State;

	public void Update(ref RawKeyboardData state) {
		// Event properties
		this.DeviceHandle = state.DeviceHandle;
		this.ExtraInformation = state.ExtraInformation;

		this.Key = state.Key;
		this.MakeCode = state.MakeCode;
		this.ScanCodeFlags = state.ScanCodeFlags;
		this.State = state.State;
		// Only this overload sets Timestamp. The pointer overload keeps the earlier one.
		this.Timestamp = Rewired.ReInput.realTime;

		AssignEventId();
	}

	public unsafe void Update(RawKeyboardRecord* data) {
		// Event properties
		this.DeviceHandle = data->Header.DeviceHandle;
		this.ExtraInformation = data->Data.Keyboard.ExtraInformation;

		// The virtual key code is cast straight to Keys.
		this.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)data->Data.Keyboard.VirtualKey;
		this.MakeCode = data->Data.Keyboard.MakeCode;
		this.ScanCodeFlags = data->Data.Keyboard.Flags;
		this.State = data->Data.Keyboard.State;

		AssignEventId();
	}

	public override string ToString() {
		string result = "";
		result += "device: " + DeviceHandle + "\n";
		result += "extraInformation: " + ExtraInformation + "\n";
		result += "key: " + Key + "\n";
		result += "makeCode: " + MakeCode + "\n";
		result += "scanCodeFlags: " + ScanCodeFlags + "\n";
		result += "state: " + State + "\n";
		return result + base.ToString();
	}
}
