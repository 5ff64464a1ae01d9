// Stand-in for the framework core's table of devices that need special handling (HID.SpecialDevices).
// This host's table is empty: no device needs its relative axes turned into absolute ones.
namespace Rewired.HID {
    public static class SpecialDevices {
        public static bool RequiresRelativeToAbsoluteAxisConversion(ushort vendorId, ushort productId, string productName) { return false; }

        public static bool GetRelativeAxisRanges(ushort vendorId, ushort productId, string productName, out int min, out int max, out int zero) {
            min = 0; max = 0; zero = 0;
            return false;
        }

        public static float GetRelativeToAbsoluteAxisEventTimeout(ushort vendorId, ushort productId, string productName) { return 0f; }
    }
}
