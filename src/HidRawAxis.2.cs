/*
 * Returns RawValue unchanged, with no sign extension, centering or remapping of the base axis.
 */
using Rewired.HID;

	internal class HidRawAxis : HidAxis {

		public override int Value {
			get {
				return (int)RawValue;
			}
		}

		public HidRawAxis(HIDControllerElement.HIDInfo hidInfo)
			: base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0u, 0u, 0, false) {
		}
	}
