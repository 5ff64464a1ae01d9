/*
 * Fills a hardware input event from one raw report, given either as a managed struct passed by
 * reference or as a pointer to a native layout whose fields sit in nested structs. Both overloads
 * copy the same eight element fields, then stamp the time and take the next id from the counter
 * shared by all InputEvent instances, so every fill counts as a new event.
 */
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
		ElementType = value.ElementType;
		ElementIndex = value.DNgQAUIsUEflvvWNsBXYUNFQEd;
		Handle = value.Handle;
		Flags = value.Flags;
		ElementKind = value.ElementKind;
		Minimum = value.Minimum;
		Maximum = value.uvkilKFKXPGJCZNDTCjUosVWKCL;
		Resolution = value.MuiqSPaddxEAhEMbTdFLhbEYaTsE;
		// Both overloads stamp the event with the current real time.
		Timestamp = Rewired.ReInput.realTime;
		AssignEventId();
	}

	/// <summary>
	/// The pointer must be non-null and point to a valid report; it is only read during this call,
	/// never stored.
	/// </summary>
	public unsafe void CopyFrom(RawInputReportNative* value)
	{
		// Type and kind are raw numbers in the native layout and are cast to the enums here.
		ElementType = (InputElementType)(*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.JXPEDgcuZdHtxEzfINFIqHZGkDuF.ElementType;
		ElementIndex = (*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.ElementIndex;
		Handle = (*value).nJYaIxNFKRHrPtFxZTqXPiWCceNH.Handle;
		Flags = (*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.Flags;
		ElementKind = (InputElementKind)(*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.ElementKind;
		Minimum = (*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.JXPEDgcuZdHtxEzfINFIqHZGkDuF.Minimum;
		Maximum = (*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.Maximum;
		Resolution = (*value).bKoQXDRXDchZBjcDgOqwIidGZrI.XDIIJcUyFArmERldibkaxyFBrGk.Resolution;
		Timestamp = Rewired.ReInput.realTime;
		AssignEventId();
	}

}
