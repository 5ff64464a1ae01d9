/*
 * Tells the input system whether a device belongs to the Windows Gaming Input API, judging only
 * its PidVid: excluded devices are refused and all others go to GamingInputDeviceSupport.
 */
using System;
using Rewired;
using Rewired.Data;

internal class JoystickDeviceFilter : HardwareDeviceSourceBase, IDeviceFilter
{
    public JoystickDeviceFilter(ConfigVars w, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> x, Func<int> y, Func<PidVid, bool> z) : base(w, x, y, z)
    {

    }

    InputApiKind IDeviceFilter.ApiKind
    {
        get
        {
            return InputApiKind.WindowsGamingInput;
        }
    }

    bool IDeviceFilter.ShouldHandleDevice(string devicePath, string productName, string bluetoothName, PidVid pidVid)
    {
        // Exclusion wins even when GamingInputDeviceSupport would accept the PidVid; device path
        // and both names are ignored.
        if (IsDeviceExcluded(pidVid))
        {
            return false;
        }
        return GamingInputDeviceSupport.IsSupported(pidVid);
    }
}
