// Stand-in for the framework core's driver accelerometer (HID.HIDAccelerometer).
namespace Rewired.HID {
    public class HIDAccelerometer {
    }
}
