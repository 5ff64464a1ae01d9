/*
 * Exposes RawValue unscaled; with all-zero bounds the base rests it at 32768 until a reading is
 * written.
 */
using UnityEngine;

using Rewired.Utils.Interfaces;
using Rewired.Utils.Classes.Utility;

internal class HidRawAxisElement : HidAxisElement {
	public override int Value
	{
		get {
			return (int)RawValue;
		}
	}

	public HidRawAxisElement(Rewired.HID.HIDControllerElement.HIDInfo hidInfo) : base (0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0, 0, 0, false) {}

}
