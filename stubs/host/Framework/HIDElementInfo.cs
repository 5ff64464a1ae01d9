// Stand-in for the framework core's HID element description that a driver gives each of its
// elements (the hidInfo of HIDAxis/HIDHat).
namespace Rewired.HID {
    public class HIDElementInfo {
        public ushort usagePage;
        public ushort usage;
        public int dataIndex;
        public int bitSize;
        public int logicalMin;
        public int logicalMax;
        public int physicalMin;
        public int physicalMax;
        public uint units;
        public uint unitsExp;
    }
}
