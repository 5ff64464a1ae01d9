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

	/// <summary>
	/// Copies a managed report, stamps it with ReInput.realTime and then takes the next event id.
	/// </summary>
	public void CaptureState(ref JoystickInputReport a)
	{
		Device = a.zbXStAeIJOYGbCVIjGATXCAUCLy;
		StateFlags = a.uwgnKIvkCpGDxGfxSHidsoqoSvRr;
		DeviceHandle = a.buyXqdithFyLQpbzBuPsCMnfqhj;
		ButtonState = a.CPfPAJnXKChfAWcEiXjDKypRRAx;
		Hat = a.cpNNnbjqjJYyHKIwKiFTJFlDoYn;
		XAxis = a.FmlbAqjTuWzDgbcbiTbCvKwNVcrp;
		YAxis = a.JGXVjYifrmzGERzqKGniCgipgbv;
		ZAxis = a.nCBZEFDlLADarYhMUFqnNItdtiK;
		base.Timestamp = ReInput.realTime;
		AssignNextEventId();
	}

	/// <summary>
	/// The packet must be non-null and carry a joystick body. Unlike the report overload, this
	/// leaves Timestamp unchanged.
	/// </summary>
	public unsafe void CaptureState(RawInputPacket* a)
	{
		// The enum casts are not range-checked, so unknown values pass through.
		Device = (JoystickReport)(*a).Body.ifamoTFMGiaRwDHAknOKbHRyxWoC.ilexFcRjxAZWnxFYZyrijdanguQ.zbXStAeIJOYGbCVIjGATXCAUCLy;
		StateFlags = (*a).Body.ifamoTFMGiaRwDHAknOKbHRyxWoC.UQORBHnKleTrFuWIFRUBNtgTqij;
		DeviceHandle = (*a).Header.buyXqdithFyLQpbzBuPsCMnfqhj;
		ButtonState = (*a).Body.ifamoTFMGiaRwDHAknOKbHRyxWoC.CPfPAJnXKChfAWcEiXjDKypRRAx;
		Hat = (HatSwitchDirection)(*a).Body.ifamoTFMGiaRwDHAknOKbHRyxWoC.TeMNzFNFLbuCoYdgjVxrFIGCiXD;
		XAxis = (*a).Body.ifamoTFMGiaRwDHAknOKbHRyxWoC.ilexFcRjxAZWnxFYZyrijdanguQ.BZKyaIXitxJACSbfNUpHvFvNXUl;
		YAxis = (*a).Body.ifamoTFMGiaRwDHAknOKbHRyxWoC.obdrKIVlbIVFYiYAeGlcXcKMleO;
		ZAxis = (*a).Body.ifamoTFMGiaRwDHAknOKbHRyxWoC.JNzatiCFmmHQhOJYeSuwCMKbYdvP;
		AssignNextEventId();
	}
}
