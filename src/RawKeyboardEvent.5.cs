/*
 * Holds one raw keyboard event, filled either from a RawKeyboardData struct or from a
 * TypedFieldPair pointer. Both paths copy device, key, make code, scan-code flags and key state,
 * then take a fresh id from the shared counter. ToString lists these fields and appends the base
 * id and timestamp.
 */
using Rewired;
using System;
using WinForms = Rewired.Libraries.SharpDX.Windows.Forms;
using SharpRawInput = Rewired.Libraries.SharpDX.RawInput;

internal class RawKeyboardEvent : InputEventBase
{
	public IntPtr Device;

	public int ExtraInformation;

	public WinForms.Keys Key;

	public int MakeCode;

	public SharpRawInput.ScanCodeFlags ScanCodeFlags;

	public SharpRawInput.KeyState State;

	/// <summary>
	/// Takes the struct by reference, then stamps the event with ReInput.realTime before taking a
	/// new id.
	/// </summary>
	public void CopyFrom(ref RawKeyboardData data)
	{
		this.Device = data.Device;
		this.ExtraInformation = data.ExtraInformation;
		this.Key = data.Key;
		this.MakeCode = data.MakeCode;
		this.ScanCodeFlags = data.ScanCodeFlags;
		this.State = data.State;
		this.Timestamp = ReInput.realTime;
		this.AssignEventId();
	}

	/// <summary>
	/// Reads the device handle from the primary part of the pair and the keyboard fields from the
	/// secondary part. VirtualKey is cast straight to Keys, and Message is used as the key state.
	/// </summary>
	public unsafe void CopyFrom(TypedFieldPair* data)
	{
		this.Device = (*data).Primary.Device;
		this.ExtraInformation = (*data).Secondary.Keyboard.ExtraInformation;
		this.Key = (WinForms.Keys)(*data).Secondary.Keyboard.VirtualKey;
		this.MakeCode = (*data).Secondary.Keyboard.MakeCode;
		this.ScanCodeFlags = (*data).Secondary.Keyboard.Flags;
		this.State = (*data).Secondary.Keyboard.Message;
		// Each call takes a new id, so copying twice into the same object gives it two different
		// ids.
		this.AssignEventId();
	}

	public override string ToString()
	{
		string text = "";
		return string.Concat(new object[]
		{
			text,
			"device: ",
			this.Device,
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
			this.ScanCodeFlags,
			"\n",
			"state: ",
			this.State,
			"\n",
			base.ToString()
		});
	}
}
