/*
 * Two InputEvent subclasses each capture one input record, one for joystick-style data and one for
 * keyboard data. Each record comes either from a managed record passed by ref or from a native
 * event pointer. Every overload copies the source values into public fields and then calls
 * AssignEventId. Only the ref overloads stamp Timestamp.
 */
using System;

internal class DeviceSnapshot : InputEvent {

	public DeviceSnapshot() {
	}

	/// <summary>
	/// Copies each record field into its public field, with Sequence going to Timestamp2, Value to
	/// WheelDelta, Axis to LastX and Index to LastY. It then stamps Timestamp with Rewired's real
	/// time and calls AssignEventId last, once every field is set.
	/// </summary>
	public void CopyFrom(ref ControllerDataRecord data) {
		this.ControllerKind = data.Source;
		this.Timestamp2 = data.Sequence;
		this.DeviceHandle = data.DeviceHandle;
		this.ExtraInformation = data.ExtraInformation;
		this.Element = data.Phase;
		this.WheelDelta = data.Value;
		this.LastX = data.Axis;
		this.LastY = data.Index;
		this.Timestamp = Rewired.ReInput.realTime;
		this.AssignEventId();
	}

	/// <summary>
	/// Reads the Joystick view of the event, so data must point to a valid event. Unlike the ref
	/// overload, it leaves Timestamp unchanged and takes Element from Flags rather than a phase
	/// field.
	/// </summary>
	public unsafe void CopyFrom(NativeInputEvent* data) {
		this.ControllerKind = (DeviceKind)data->Data.Joystick.Element.Source;
		this.Timestamp2 = data->Data.Joystick.Sequence;
		this.DeviceHandle = data->Header.DeviceHandle;
		this.ExtraInformation = data->Data.Joystick.ExtraInformation;
		this.Element = (HardwareElement)data->Data.Joystick.Flags;
		this.WheelDelta = data->Data.Joystick.Element.Value;
		this.LastX = data->Data.Joystick.Axis;
		this.LastY = data->Data.Joystick.Index;
		this.AssignEventId();
	}

	public DeviceKind ControllerKind;
	public uint Timestamp2;
	public IntPtr DeviceHandle;
	public uint ExtraInformation;
	public HardwareElement Element;
	public int WheelDelta;
	public int LastX;
	public int LastY;
}

internal class KeyEventInfo : InputEvent {

	public KeyEventInfo() {
	}

	public void CopyFrom(ref MouseInputData data) {
		this.DeviceHandle = data.DeviceHandle;
		this.ExtraInformation = data.ExtraInformation;
		this.Key = data.Key;
		this.MakeCode = data.MakeCode;
		this.ScanFlags = data.ScanCodeFlags;
		this.State = data.State;
		this.Timestamp = Rewired.ReInput.realTime;
		this.AssignEventId();
	}

	/// <summary>
	/// Reads the Keyboard view and casts the virtual key to Keys; Timestamp is left unchanged here.
	/// </summary>
	public unsafe void CopyFrom(NativeInputEvent* data) {
		this.DeviceHandle = data->Header.DeviceHandle;
		this.ExtraInformation = data->Data.Keyboard.ExtraInformation;
		this.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)data->Data.Keyboard.VKey;
		this.MakeCode = data->Data.Keyboard.MakeCode;
		this.ScanFlags = data->Data.Keyboard.Flags;
		this.State = data->Data.Keyboard.Message;
		this.AssignEventId();
	}

	/// <summary>
	/// Writes one "name: value" line per field, then appends the base class text.
	/// </summary>
	public override string ToString() {
		string output = "";
		output += "device: " + DeviceHandle + "\n";
		output += "extraInformation: " + ExtraInformation + "\n";
		output += "key: " + Key + "\n";
		output += "makeCode: " + MakeCode + "\n";
		output += "scanCodeFlags: " + ScanFlags + "\n";
		output += "state: " + State + "\n";
		return output + base.ToString();
	}

	public IntPtr DeviceHandle;
	public int ExtraInformation;
	public Rewired.Libraries.SharpDX.Windows.Forms.Keys Key;
	public int MakeCode;
	public Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags ScanFlags;
	public Rewired.Libraries.SharpDX.RawInput.KeyState State;
}
