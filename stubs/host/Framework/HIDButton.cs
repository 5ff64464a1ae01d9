// Stand-in for the framework core's driver button (HID.HIDButton).
namespace Rewired.HID {
    public class HIDButton {
        public bool rawValue;
        public double timestamp;
    }
}
