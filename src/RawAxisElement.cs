/// <summary>
/// An axis whose Value is RawValue unchanged, with no sign extension, centering or scaling.
/// </summary>
internal class RawAxisElement : HidAxisElement {

    public override int Value {
        get {
            return (int)RawValue;
        }
    }

    public RawAxisElement(Rewired.HID.HIDControllerElement.HIDInfo hidInfo) :
        base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0, 0, 0, false) {
    }
}
