/*
 * Holds one mouse event as a record derived from InputEventBase that can be refilled in place.
 * Each Update overload overwrites every field, from either a managed MouseInputData struct or a
 * native raw input record, and then calls AssignEventId. The struct overload also stamps Timestamp
 * from Rewired's real-time clock.
 */
#pragma warning disable 1591
using System;

internal class MouseReport : InputEventBase
{

	public ButtonFlags Buttons;

	public uint Flags;

	public System.IntPtr Device;

	public uint ExtraInformation;

	public MouseButtonFlags ButtonFlags;

	public int DeltaX;

	public int DeltaY;

	public int WheelDelta;

    #region Per-class Members

	public void Update(ref MouseInputData data) {
		this.Buttons = data.Buttons;
		this.Flags = data.Flags;
		this.Device = data.Device;
		this.ExtraInformation = data.ExtraInformation;
		this.ButtonFlags = data.ButtonFlags;
		this.DeltaX = data.DeltaX;
		this.DeltaY = data.DeltaY;
		this.WheelDelta = data.WheelDelta;
		Timestamp = Rewired.ReInput.realTime;
		AssignEventId();
	}

	public unsafe void Update(NativeRawInput* rawInput) {
		// Buttons and DeltaX are read through a nested member of the mouse data, while the flags,
		// DeltaY and WheelDelta are read from it directly.
		this.Buttons = (global::ButtonFlags)(*rawInput).Data.Mouse.BCveTyAVBrUaXFkfbNUAZBzfOtj.Buttons;
		this.Flags = (*rawInput).Data.Mouse.Flags;
		this.Device = (*rawInput).Header.Device;
		this.ExtraInformation = (*rawInput).Data.Mouse.ExtraInformation;
		this.ButtonFlags = (MouseButtonFlags)(*rawInput).Data.Mouse.kGPhBZOKnQdtEoXTZQDVviTMiEw;
		this.DeltaX = (*rawInput).Data.Mouse.BCveTyAVBrUaXFkfbNUAZBzfOtj.LastX;
		this.DeltaY = (*rawInput).Data.Mouse.LastY;
		this.WheelDelta = (*rawInput).Data.Mouse.WheelDelta;
		AssignEventId();
	}

    #endregion

}
