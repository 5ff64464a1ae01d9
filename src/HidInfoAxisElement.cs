/// <summary>
/// An axis built from bare HID usage info whose Value returns RawValue as is, without scaling or
/// sign conversion.
/// </summary>
internal class HidInfoAxisElement :
    HidAxisElement {

    public override int Value {
        get {
            return (int)this.RawValue;
        }
    }

    public HidInfoAxisElement(Rewired.HID.HIDControllerElement.HIDInfo hidInfo) :
        base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0, 0, 0, false) {
    }
}
