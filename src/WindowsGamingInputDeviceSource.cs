/// <summary>
/// Reports its input API as Windows Gaming Input and hands every constructor dependency straight to
/// the base class; a device counts as supported only by its product and vendor IDs.
/// </summary>
internal class WindowsGamingInputDeviceSource : HidDeviceSourceBase, IHidDeviceSource {
    public WindowsGamingInputDeviceSource(Rewired.Data.ConfigVars configVars, System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareMap, System.Func<int> getNextId, System.Func<Rewired.PidVid, bool> isDeviceDisabled) : base(configVars, getHardwareMap, getNextId, isDeviceDisabled)
    {
    }

    InputApiType IHidDeviceSource.InputApi
    {
        get
        {
            return InputApiType.WindowsGamingInput;
        }
    }

    bool IHidDeviceSource.IsDeviceSupported(
      string devicePath,
      string productName,
      string bluetoothName,
      Rewired.PidVid pidVid)
    {
        // The path and name arguments are ignored, and short-circuiting skips the list lookup for
        // excluded IDs.
        return !IsDeviceExcluded(pidVid) && WindowsGamingInputDeviceList.IsSupported(pidVid);
    }
}
