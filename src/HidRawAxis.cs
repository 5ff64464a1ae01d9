/// <summary>
/// This axis reports its raw value cast to int, with no centering, sign extension or remapping.
/// </summary>
internal class HidRawAxis : HidScaledAxis {

    public override int Value {
        get {
            return (int)RawValue;
        }
    }

    public HidRawAxis(Rewired.HID.HIDControllerElement.HIDInfo hidInfo)
        : base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0u, 0u, 0, false) {
    }
}
