/// <summary>
/// An axis element identified only by its usage page and usage.
/// </summary>
internal class HidUsageElement : HidAxis {

    /// <summary>
    /// The raw value is truncated to int with no scaling or range mapping.
    /// </summary>
    public override int Value {
        get {
            return (int)rawValue;
        }
    }

    /// <summary>
    /// Only the usage page and usage come from hidInfo; the report id, data index, bit size and
    /// every other base argument are zero or false.
    /// </summary>
    public HidUsageElement(Rewired.HID.HIDControllerElement.HIDInfo hidInfo) : base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0u, 0u, 0, false) {
    }
}
