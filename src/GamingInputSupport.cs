using Rewired;

/// <summary>
/// Whether Windows Gaming Input serves a device with these ids. It asks SonyHidDevice.ContainsDevice, which looks through the gamepads
/// Windows Gaming Input has now (ids read or parsed from a Steam id) and never takes the pads excluded
/// there; the monitor of this version handles gamepads only.
/// </summary>
internal static class GamingInputSupport {
    public static bool IsSupported(PidVid pidVid) {
        return SonyHidDevice.ContainsDevice(pidVid.vendorId, pidVid.productId);
    }
}
