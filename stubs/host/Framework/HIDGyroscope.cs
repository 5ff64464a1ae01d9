// Stand-in for the framework core's driver gyroscope (HID.HIDGyroscope).
namespace Rewired.HID {
    public class HIDGyroscope {
        public void Update(UpdateLoopType updateLoop) { }
    }
}
