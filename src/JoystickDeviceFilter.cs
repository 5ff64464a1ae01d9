/*
 * Filters joystick devices reported through Windows Gaming Input, accepting a registration only
 * when its vendor and product pair passes the XInput compatibility check; all constructor
 * arguments are forwarded unchanged to the base filter.
 */
using Rewired;
using Rewired.Data;
using System;

internal class JoystickDeviceFilter : DeviceFilterBase, IControllerFilter {
    public JoystickDeviceFilter(ConfigVars configVars, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getInputManager_JoystickMap, Func<int> getDelayPollingSettings, Func<PidVid, bool> customHidFilter) : base(configVars, getInputManager_JoystickMap, getDelayPollingSettings, customHidFilter) { }

    InputSource IControllerFilter.Source { get { return InputSource.WindowsGamingInput; } }

    bool IControllerFilter.IsValidDeviceRegistration(string devicePath, string productName, string bluetoothName, PidVid pidVid) {
        // A pair already flagged as not XInput is rejected here, before the compatibility lookup
        // runs.
        if (IsKnownNotXInput(pidVid)) return false;
        return ExcludedDevices.XInput_IsCompatibleVidPid(pidVid);
    }
}
