// Stand-in for the framework core's driver touchpad (Rewired.HID.HIDTouchpad).
namespace Rewired.HID {
    public class HIDTouchpad {
    }
}
