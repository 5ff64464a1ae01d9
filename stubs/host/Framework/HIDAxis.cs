// Stand-in for the framework core's driver axis (HID.HIDAxis).
namespace Rewired.HID {
    public class HIDAxis {
        public byte reportId;
        public int rawValue;
        public double timestamp;
        public HIDElementInfo hidInfo = new HIDElementInfo();
    }
}
