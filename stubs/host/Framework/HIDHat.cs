// Stand-in for the framework core's driver hat switch (HID.HIDHat).
namespace Rewired.HID {
    public class HIDHat {
        public byte reportId;
        public int rawValue;
        public double timestamp;
        public HIDElementInfo hidInfo = new HIDElementInfo();
    }
}
