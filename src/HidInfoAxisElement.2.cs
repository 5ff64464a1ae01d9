/*
 * Axis element built from HID info, whose Value returns RawValue with no sign extension or
 * remapping.
 */
using Rewired.HID;

internal class HidInfoAxisElement : HidAxisElement
{
	public override int Value
	{
		get
		{
			return (int)RawValue;
		}
	}

	public HidInfoAxisElement(HIDControllerElement.HIDInfo hidInfo)
		: base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0u, 0u, 0, false)
	{
	}
}
