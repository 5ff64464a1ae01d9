/*
 * Acts as the device filter for the Windows Gaming Input source and matches a device by its PidVid
 * alone, ignoring the names and id passed in.
 */
using System;
using Rewired;
using Rewired.Data;
using UnityEngine;

class GamingInputDeviceManager : JoystickManagerBase, IDeviceFilter
{
    public GamingInputDeviceManager(ConfigVars configVars, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareMap, Func<int> getNextId, Func<PidVid, bool> isDeviceExcluded) : base(configVars, getHardwareMap, getNextId, isDeviceExcluded) { }

    InputSourceKind IDeviceFilter.Provider { get { return InputSourceKind.WindowsGamingInput; } }

    bool IDeviceFilter.IsMatch(String deviceName, String productName, String deviceId, PidVid pidVid)
    {
        // This check runs first, so an excluded device never matches even when DeviceExclusionList
        // would accept its PidVid.
        if (IsExcludedDevice(pidVid))
        {
            return false;
        }

        return DeviceExclusionList.IsMatch(pidVid);
    }
}
