/*
 * Serves as a joystick source for the Windows Gaming Input API, passing the constructor delegates
 * to the base and deciding support from pidVid alone.
 */
using System;
using Rewired;
using Rewired.Data;

internal class GamingInputDeviceFilter : JoystickSourceBase, ExclusionRules {

    public GamingInputDeviceFilter(ConfigVars configVars, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareMap, Func<int> getNextId, Func<PidVid, bool> isPidVidExcluded)
        : base(configVars, getHardwareMap, getNextId, isPidVidExcluded) {
    }

    GamepadApi ExclusionRules.Api { get { return GamepadApi.WindowsGamingInput; } }

    bool ExclusionRules.IsSupportedDevice(string devicePath, string productName, string bluetoothName, PidVid pidVid) {
        // A pidVid that the base accepts is reported as unsupported here; the path and name
        // arguments are never read.
        if(IsSupportedPidVid(pidVid)) return false;
        return GamingInputSupport.IsSupported(pidVid);
    }
}
