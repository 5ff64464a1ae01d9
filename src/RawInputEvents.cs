/*
 * Holds mouse and keyboard events copied from raw input data. CopyFrom overwrites every field of
 * an instance, so one instance can be refilled many times. It stamps the event with
 * ReInput.realTime at the moment of copying and then takes a new id from the shared counter.
 */
using Rewired;
using System;

internal class RawMouseEvent : InputEvent
{
	public MouseFlags Flags;

	public uint ButtonData;

	public IntPtr DeviceHandle;

	public uint ExtraInformation;

	public MouseButtonFlags ButtonFlags;

	public int LastX;

	public int LastY;

	public int WheelDelta;

	public RawMouseEvent()
	{
	}

	/// <summary>
	/// The struct is passed by ref so it is read in place; the timestamp records when the copy
	/// happens, not when the device reported the input.
	/// </summary>
	public void CopyFrom(ref RawMouseData i)
	{
		this.Flags = i.Flags;
		this.ButtonData = i.ButtonData;
		this.DeviceHandle = i.DeviceHandle;
		this.ExtraInformation = i.ExtraInformation;
		this.ButtonFlags = i.ButtonFlags;
		this.LastX = i.LastX;
		this.LastY = i.LastY;
		this.WheelDelta = i.WheelDelta;
		this.Timestamp = ReInput.realTime;
		this.AssignEventId();
	}
}

/// <summary>
/// Unlike the mouse event, this class overrides ToString to list its own fields.
/// </summary>
internal class RawKeyboardEvent : InputEvent
{
	public IntPtr DeviceHandle;

	public int ExtraInformation;

	public Rewired.Libraries.SharpDX.Windows.Forms.Keys Key;

	public int MakeCode;

	public Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags Flags;

	public Rewired.Libraries.SharpDX.RawInput.KeyState State;

	public RawKeyboardEvent()
	{
	}

	public void CopyFrom(ref RawKeyboardData i)
	{
		this.DeviceHandle = i.DeviceHandle;
		this.ExtraInformation = i.ExtraInformation;
		this.Key = i.Key;
		this.MakeCode = i.MakeCode;
		this.Flags = i.ScanCodeFlags;
		this.State = i.State;
		this.Timestamp = ReInput.realTime;
		this.AssignEventId();
	}

	public override string ToString()
	{
		string str = "";
		str = string.Concat(new object[] { str, "device: ", this.DeviceHandle, "\n" });
		str = string.Concat(new object[] { str, "extraInformation: ", this.ExtraInformation, "\n" });
		str = string.Concat(new object[] { str, "key: ", this.Key, "\n" });
		str = string.Concat(new object[] { str, "makeCode: ", this.MakeCode, "\n" });
		str = string.Concat(new object[] { str, "scanCodeFlags: ", this.Flags, "\n" });
		str = string.Concat(new object[] { str, "state: ", this.State, "\n" });
		// The key fields come first, followed by the base id and timestamp lines.
		return str + base.ToString();
	}
}
