/*
 * An axis element whose Angle is its raw value cast to int; only usage page and usage come from
 * the descriptor.
 */
using Rewired.Utils;
using Rewired.Internal;
using Rewired.Data.Mapping;
using Rewired.HID;

internal class RawAxisElement : HidAxisElement {

    public override int Angle { get { return (int)RawValue; } }

    public RawAxisElement(HIDControllerElement.HIDInfo hidInfo) : base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0u, 0u, 0, false) { }
}
