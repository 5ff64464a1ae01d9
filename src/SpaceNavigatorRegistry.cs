/*
 * Looks up a fixed table of known devices by vendor and product ID, or by product name. It answers
 * whether a device is known or enabled, which dead zone it uses, and which raw axis range and
 * center it reports. Each lookup scans the table in order and takes the first match. Name matching
 * applies to IsSupported, GetDeadZone and IsKnownDevice, while GetEffectiveRange matches IDs only
 * and passes over disabled entries.
 */
using System;

internal static class SpaceNavigatorRegistry
{
    /// <summary>
    /// Every table entry uses this value, so changing it changes all three devices.
    /// </summary>
    const float deadZone = 0.034f;

    public static bool IsSupported(ushort vendorId, ushort productId, string productName = null) {
        DeviceEntry device = GetDevice(vendorId, productId, productName);
        // An unknown device is unsupported, and a known one answers with its IsEnabled flag, so a
        // disabled entry is known but not supported.
        if (device == null) return false;
        return device.IsEnabled;
    }

    public static float GetDeadZone(ushort vendorId, ushort productId, string productName = null) {
        DeviceEntry device = GetDevice(vendorId, productId, productName);
        // Unknown devices get no dead zone. Vendor 1133 with product 50728 matches the second
        // entry and returns 0.034.
        if (device == null) return 0f;
        return device.DeadZone;
    }

    public static bool GetEffectiveRange(ushort vendorId, ushort productId, out int minimum, out int maximum, out int center) {
        return GetEffectiveRange(vendorId, productId, null, out minimum, out maximum, out center);
    }

    /// <summary>
    /// Matching uses the IDs alone; productName takes no part. A disabled match is skipped and the
    /// scan continues, unlike GetDevice.
    /// </summary>
    public static bool GetEffectiveRange(ushort vendorId, ushort productId, string productName, out int minimum, out int maximum, out int center) {
        for (int i = 0; i < devices.Length; i++) {
            if(!devices[i].Matches(vendorId, productId)) continue;
            if (!devices[i].IsEnabled) continue;
            minimum = devices[i].MinAxis;
            maximum = devices[i].MaxAxis;
            center = devices[i].CenterValue;
            return true;
        }
        // Out parameters must be set on every path, so a miss reports a 0..0 range and returns
        // false.
        minimum = 0;
        maximum = 0;
        center = 0;
        return false;
    }

    public static bool IsKnownDevice(ushort vendorId, ushort productId, string productName = null) {
        return SupportsDevice(vendorId, productId, productName);
    }

    private static bool SupportsDevice(ushort vendorId, ushort productId, string productName = null) {
        for (int i = 0; i < devices.Length; i++) {
            if(!devices[i].Matches(vendorId, productId, productName)) continue;
            return true;
        }
        return false;
    }

    private static DeviceEntry GetDevice(ushort vendorId, ushort productId, string productName = null) {
        for (int i = 0; i < devices.Length; i++) {
            if(!devices[i].Matches(vendorId, productId, productName)) continue;
            return devices[i];
        }
        return null;
    }

    /// <summary>
    /// Order matters because lookups return the first match. All entries are enabled, with range
    /// -350..350 and center 0.
    /// </summary>
    private static DeviceEntry[] devices = new DeviceEntry[] {
        new DeviceEntry(1133, 50726, "SpaceNavigator", true, -350, 350, 0, deadZone),
        new DeviceEntry(1133, 50728, "SpaceNavigator for Notebooks", true, -350, 350, 0, deadZone),
        new DeviceEntry(1133, 50727, "Space Explorer", true, -350, 350, 0, deadZone)
    };

    class DeviceEntry
    {
        public readonly ushort VendorId;
        public readonly ushort ProductId;
        public readonly string ProductName;
        public readonly bool IsEnabled;
        public readonly int MinAxis;
        public readonly int MaxAxis;
        public readonly int CenterValue;
        public readonly float DeadZone;

        public DeviceEntry(ushort vendorId, ushort productId, string productName, bool isEnabled, int minAxis, int maxAxis, int centerValue, float deadZone) {
            this.VendorId = vendorId;
            this.ProductId = productId;
            // A null name is stored as empty, and since an empty argument never passes the name
            // test, such an entry can match only by its IDs.
            this.ProductName = productName == null ? String.Empty : productName;
            this.IsEnabled = isEnabled;
            this.MinAxis = minAxis;
            this.MaxAxis = maxAxis;
            this.CenterValue = centerValue;
            this.DeadZone = deadZone;
        }

        public bool Matches(ushort vendorId, ushort productId) {
            return this.VendorId == vendorId && this.ProductId == productId;
        }

        public bool Matches(ushort vendorId, ushort productId, string productName) {
            // Either test is enough. IDs 0/0 with the name "Space Explorer" still match the third
            // entry.
            return (this.VendorId == vendorId && this.ProductId == productId) || 
                (!String.IsNullOrEmpty(productName) && this.ProductName == productName);
        }

        public bool MatchesName(string productName) {
            if(String.IsNullOrEmpty(productName)) return false;
            return this.ProductName == productName;
        }
    }
}
