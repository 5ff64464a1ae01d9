/*
 * Captures a keyboard event from a KeyboardInputReport or from a raw input packet's keyboard body,
 * then assigns it a new event id. ToString lists the captured fields followed by the base id and
 * timestamp.
 */
using System;
using Rewired;
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Libraries.SharpDX.Windows.Forms;

internal class RawKeyboardEvent : InputEventBase
{
	public IntPtr DeviceHandle;

	public int ExtraInformation;

	public Keys Key;

	public int MakeCode;

	public ScanCodeFlags ScanFlags;

	public KeyState State;

	public void CaptureState(ref KeyboardInputReport a)
	{
		DeviceHandle = a.DeviceHandle;
		ExtraInformation = a.ExtraInformation;
		Key = a.Key;
		MakeCode = a.MakeCode;
		ScanFlags = a.ScanCodeFlags;
		State = a.State;
		// Only the report overload sets Timestamp.
		base.Timestamp = ReInput.realTime;
		AssignNextEventId();
	}

	public unsafe void CaptureState(RawInputPacket* a)
	{
		DeviceHandle = (*a).Header.DeviceHandle;
		ExtraInformation = (*a).Body.Keyboard.ExtraInformation;
		// The packet's virtual-key code is cast straight to Keys, and its message becomes State.
		Key = (Keys)(*a).Body.Keyboard.VKey;
		MakeCode = (*a).Body.Keyboard.MakeCode;
		ScanFlags = (*a).Body.Keyboard.Flags;
		State = (*a).Body.Keyboard.Message;
		AssignNextEventId();
	}

	public override string ToString()
	{
		string text = "";
		text = text + "device: " + DeviceHandle + "\n";
		text = text + "extraInformation: " + ExtraInformation + "\n";
		text = text + "key: " + Key + "\n";
		text = text + "makeCode: " + MakeCode + "\n";
		text = text + "scanCodeFlags: " + ScanFlags + "\n";
		text = text + "state: " + State + "\n";
		// The base text appends the event id and timestamp after the keyboard fields.
		return text + base.ToString();
	}
}
