using System.Collections.Generic;
using System.Diagnostics;

using Rewired;

/// <summary>
/// The Windows Platform Input Manager contains all device access operations for Windows operating systems.
/// </summary>
internal partial class BufferedPlatformInput : PlatformInputManager, IToggleable {

    private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;
    private int pendingAddCount;
    private int lastDeviceCount;
    private DeviceTracker deviceTracker;

    #region Private Methods

    #region Device Refreshing

    /// <summary>
    /// Raises a connect or disconnect event for each device in the first list that is not in the second list.
    /// </summary>
    private void CompareControllerLists(List<JoystickDevice> devices, List<JoystickDevice> otherDevices, bool connected) {
        // A null first list raises nothing, while a null second list counts as empty, so every
        // non-null device in the first list raises an event.
        if (devices == null) return;

        int deviceCount = devices.Count;
        int otherCount = otherDevices != null ? otherDevices.Count : 0;

        for (int i = 0; i < deviceCount; i++) {
            JoystickDevice device = devices[i];
            if (device == null) continue;

            bool found = false;
            if (otherDevices != null) {
                for (int j = 0; j < otherCount; j++) {
                    JoystickDevice other = otherDevices[j];
                    if (other == null) continue;
                    // Devices are matched only by instance GUID, so a reconnected controller with
                    // a new instance GUID shows up as one disconnect plus one connect.
                    if (device.instanceGuid != other.instanceGuid) continue;
                    found = true;
                    break;
                }
            }
            if (found) continue;

            // The same call serves both directions: passing the new list first with connected true
            // reports arrivals, and passing the old list first with false reports removals.
            RaiseDeviceEvent(devices[i], connected);
        }
    }

    private void RaiseDeviceEvent(JoystickDevice device, bool connected) {
        if (connected) {
            // A connect event carries a full controller description, while a disconnect carries
            // only the id, because the disconnect args are built from rewiredId alone.
            if (_DeviceConnectedEvent != null) _DeviceConnectedEvent.Invoke(device.ToBridgedController());
        } else {
            if (_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent.Invoke(device.ToControllerDisconnectedEventArgs());
        }
    }

    /// <summary>
    /// Returns true if the number of attached devices has changed.
    /// </summary>
    private bool CheckDeviceCountChanged() {

        // Detect new/removed devices
        int deviceCount = directInput.GetDeviceCount(ManagerFlags.GameControl, PollingMode.AttachedOnly);
        // The stored count is updated before returning, so each change in the attached count is
        // reported once and a repeated call with no further change returns false.
        if (lastDeviceCount != deviceCount) {
            lastDeviceCount = deviceCount;
            return true;
        }

        // Detect new/removed controllers
        if (pendingAddCount > 0 && deviceTracker.HasCountChanged()) return true;

        return false;
    }

    /// <summary>
    /// Disposes every device in the previous list that is not in the current list.
    /// </summary>
    private void CleanUpRemovedControllers(List<JoystickDevice> currentDevices, List<JoystickDevice> previousDevices) {
        if (previousDevices == null) return;

        for (int i = 0; i < previousDevices.Count; i++) {
            if (previousDevices[i] == null) continue;
            // Contains compares by reference here, not by instance GUID, so a previous object that
            // was replaced by a new object for the same controller is still disposed.
            if (currentDevices != null && currentDevices.Contains(previousDevices[i])) continue;
            previousDevices[i].Dispose3();
        }
    }

    /// <summary>
    /// Calls to this method are compiled out unless the DEBUGTHIS symbol is defined, so the
    /// argument is not evaluated in other builds.
    /// </summary>
    [Conditional("DEBUGTHIS")]
    private void LogDebug(string message) {
        Logger.Log(message);
    }

    private List<ControllerRecord> GetControllerRecords() {
        return BuildDeviceList();
    }

    #endregion

    #endregion
}
