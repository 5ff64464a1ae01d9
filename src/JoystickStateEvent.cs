/*
 * Captures a joystick state into event fields, either from a JoystickInputReport or from a raw
 * input packet's mouse-body fields. Each overload assigns a fresh event id.
 */
using System;
using Rewired;

internal class JoystickStateEvent : InputEventBase
{
	public JoystickReport Device;

	public uint StateFlags;

	public IntPtr DeviceHandle;

	public uint ButtonState;

	public HatSwitchDirection Hat;

	public int XAxis;

	public int YAxis;

	public int ZAxis;

	public void CaptureState(ref JoystickInputReport a)
	{
		Device = a.ButtonFlags;
		StateFlags = a.ButtonData;
		DeviceHandle = a.DeviceHandle;
		ButtonState = a.ExtraInformation;
		Hat = a.MoveFlags;
		XAxis = a.DeltaX;
		YAxis = a.DeltaY;
		ZAxis = a.WheelDelta;
		// Only this overload stamps the time; the packet overload leaves Timestamp unchanged.
		base.Timestamp = ReInput.realTime;
		AssignNextEventId();
	}

	public unsafe void CaptureState(RawInputPacket* a)
	{
		// The packet's button flags, button data, extra information, mouse flags, X, Y and wheel
		// delta fill the same fields as the report overload.
		Device = (JoystickReport)(*a).Body.Mouse.Buttons.ButtonFlags;
		StateFlags = (*a).Body.Mouse.ButtonData;
		DeviceHandle = (*a).Header.DeviceHandle;
		ButtonState = (*a).Body.Mouse.ExtraInformation;
		Hat = (HatSwitchDirection)(*a).Body.Mouse.Flags;
		XAxis = (*a).Body.Mouse.Buttons.LastX;
		YAxis = (*a).Body.Mouse.LastY;
		ZAxis = (*a).Body.Mouse.WheelDelta;
		AssignNextEventId();
	}
}
