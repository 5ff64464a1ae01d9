// Stand-in for the framework core's driver touchpad (HID.HIDTouchpad).
namespace Rewired.HID {
    public class HIDTouchpad {
    }
}
