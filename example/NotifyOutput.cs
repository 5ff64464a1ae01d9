// The host's part for the device notices: forwards each arrival and removal the plug-in's listener raises
// to the Raw Input source (its device-list refresh, run at the frame's end), and prints each notice
// (arrival, removal, removal pending; they come while the frame clock is set, before the frame's update)
// with the joystick lists the host holds: the DirectInput manager's (DirectInputOutput, which forwards the
// notices to that manager) and the Raw Input source's HID joysticks; then the lists again each time they change.
// It also prints each window focus notice (the listener's DeviceNotification: Primary for a focus loss,
// Secondary for a gain) with its frame and wParam.
using System.Collections.Generic;

internal sealed class NotifyOutput {
    readonly WindowsInputStart start;
    string shown;
    bool refreshRawInput;

    public NotifyOutput(WindowsInputStart start) {
        this.start = start;
        shown = Lists();
        start.deviceNotificationListener.DeviceArrived += e => { start.rawInput.SystemDeviceConnected(); refreshRawInput = true; Print("device arrived"); };
        start.deviceNotificationListener.DeviceRemoved += e => { start.rawInput.SystemDeviceDisconnected(); refreshRawInput = true; Print("device removed"); };
        start.deviceNotificationListener.DeviceDisconnectPendingEvent += e => Print("device removal pending");
        start.deviceNotificationListener.FocusChanged += (wParam, kind) => System.Console.WriteLine("window focus notice at frame "
            + StandIn.DeviceFile.Frame + ": " + kind + " (wParam " + wParam.ToIntValue() + ")");
    }

    string Lists() {
        List<string> hid = new List<string>();
        foreach (IJoystickDevice j in start.rawInput.GetJoysticks<IJoystickDevice>() ?? new List<IJoystickDevice>()) hid.Add(j.ProductName);
        return "dinput [" + string.Join(", ", DirectInputOutput.connected.ConvertAll(c => c.controller.sourceJoystick.name))
            + "], HID [" + string.Join(", ", hid) + "]";
    }

    void Print(string notice) {
        System.Console.WriteLine("notice at frame " + StandIn.DeviceFile.Frame + ": " + notice + "; joysticks before: " + shown);
    }

    // each frame, after the managers' update: the Raw Input source lists its devices again after a notice;
    // when the lists differ from the ones last printed, print them
    public void Frame() {
        if (refreshRawInput) {
            start.rawInput.RefreshJoysticks();
            start.rawInput.ApplyPendingJoysticks();
            refreshRawInput = false;
        }
        string lists = Lists();
        if (lists == shown) return;
        shown = lists;
        System.Console.WriteLine("notice: joysticks after: " + shown);
    }
}
