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

	/// <summary>
	/// Timestamp is taken at capture time, before the event id.
	/// </summary>
	public void CaptureState(ref KeyboardInputReport a)
	{
		DeviceHandle = a.buyXqdithFyLQpbzBuPsCMnfqhj;
		ExtraInformation = a.CPfPAJnXKChfAWcEiXjDKypRRAx;
		Key = a.cSwoajqhpDbQDAAcAiWmPnHyaps;
		MakeCode = a.bBsLGQZVNKziCrSBhCavjgBGVoR;
		ScanFlags = a.aZjbgxpVhwobBAaqAieDWSYrRmU;
		State = a.qqoeNPxMzeSjYqOgLpGQaBCZTfz;
		base.Timestamp = ReInput.realTime;
		AssignNextEventId();
	}

	/// <summary>
	/// The packet must be non-null and carry a keyboard body. Timestamp is not set here and keeps
	/// its previous value.
	/// </summary>
	public unsafe void CaptureState(RawInputPacket* a)
	{
		DeviceHandle = (*a).Header.buyXqdithFyLQpbzBuPsCMnfqhj;
		ExtraInformation = (*a).Body.ZUzGAfvhnItvmCtpPXXImfqvGXo.CPfPAJnXKChfAWcEiXjDKypRRAx;
		// The cast to Keys does not validate the value.
		Key = (Keys)(*a).Body.ZUzGAfvhnItvmCtpPXXImfqvGXo.aFmGfJSWISfoLtlBxFDsTVQzdpuJ;
		MakeCode = (*a).Body.ZUzGAfvhnItvmCtpPXXImfqvGXo.bBsLGQZVNKziCrSBhCavjgBGVoR;
		ScanFlags = (*a).Body.ZUzGAfvhnItvmCtpPXXImfqvGXo.TeMNzFNFLbuCoYdgjVxrFIGCiXD;
		State = (*a).Body.ZUzGAfvhnItvmCtpPXXImfqvGXo.AcjMAwROgQuFAWhAtEdliNzzVLI;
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
		// The base output appends the event id and timestamp last.
		return text + base.ToString();
	}
}
