// Stand-in for the framework core's driver accelerometer (Rewired.HID.HIDAccelerometer).
namespace Rewired.HID {
    public class HIDAccelerometer {
    }
}
