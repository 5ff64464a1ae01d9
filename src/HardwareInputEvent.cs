using System;

using UnityEngine;

using Rewired.Utils.Interfaces;
using Rewired.Utils.Classes.Utility;

internal class HardwareInputEvent : InputEvent
{
	public InputElementType ElementType;
	public uint ElementIndex;
	public nint Handle;
	public uint Flags;
	public InputElementKind ElementKind;
	public int Minimum;
	public int Maximum;
	public int Resolution;

	public void CopyFrom(ref RawInputReport value)
	{
		ElementType = value.MSaGiEXNpfcmdMNxkJdldWltTsQ;
		ElementIndex = value.DNgQAUIsUEflvvWNsBXYUNFQEd;
		Handle = value.WlHEjtgZNmjQSUzMOYZQycWOiFL;
		Flags = value.rGeMnAEUvbGNtKUDnjsZczNcoig;
		ElementKind = value.VgmFrvKILkJaTXWhPHFzNpOaWLJ;
		Minimum = value.stUoYwyhMbzwkccQbGFguSXiTAV;
		Maximum = value.uvkilKFKXPGJCZNDTCjUosVWKCL;
		Resolution = value.MuiqSPaddxEAhEMbTdFLhbEYaTsE;
		// Both overloads stamp the event with the current real time.
		Timestamp = Rewired.ReInput.realTime;
		AssignEventId();
	}

	public unsafe void CopyFrom(RawInputReportNative* value)
	{
		ElementType = (InputElementType)(*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.JXPEDgcuZdHtxEzfINFIqHZGkDuF.MSaGiEXNpfcmdMNxkJdldWltTsQ;
		ElementIndex = (*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.dAllmBEHPFXIHoFxYjqfjbZmPYP;
		Handle = (*value).nJYaIxNFKRHrPtFxZTqXPiWCceNH.WlHEjtgZNmjQSUzMOYZQycWOiFL;
		Flags = (*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.rGeMnAEUvbGNtKUDnjsZczNcoig;
		ElementKind = (InputElementKind)(*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.cLxXFympTEmciYJVgYBvhfbvahb;
		Minimum = (*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.JXPEDgcuZdHtxEzfINFIqHZGkDuF.kUnFUKEiTEFwWMSSOjUteVEqrhN;
		Maximum = (*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.HSYDTUJqZlpxScinfbdKQzhjqGmf;
		Resolution = (*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.usCDEqgMQFsRzBgpbTDUsNlWOnF;
		Timestamp = Rewired.ReInput.realTime;
		// Every copy takes a fresh event number, even when the same report is copied again.
		AssignEventId();
	}

}
