// The host's part for Windows Gaming Input: each frame it takes the monitor's device changes and readings
// (what the plug-in's WGI input source would do), and prints the gamepads, the raw game controllers, the
// vibration the stand-in recorded, and the core window's key events that reach the plug-in's handlers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Rewired.Platforms.Microsoft.WindowsGamingInput;

internal sealed class WgiOutput {
    private readonly WindowsInputStart start;
    private readonly TextWriter output;
    private readonly List<ControllerEntry> known = new List<ControllerEntry>();
    private readonly List<HidDevice3> rawControllers = new List<HidDevice3>();
    // what the plug-in's event handlers received while the frame clock started the frame, printed in Frame()
    private readonly List<string> events = new List<string>();
    // the host's names for the gamepad's elements, by index
    private static readonly string[] ButtonNames = { "A", "B", "X", "Y", "LB", "RB", "View", "Menu", "LS", "RS", "Up", "Right", "Down", "Left" };
    private static readonly string[] AxisNames = { "LX", "LY", "RX", "RY", "LT", "RT" };

    public WgiOutput(WindowsInputStart start, TextWriter output) {
        this.start = start;
        this.output = output;
        start.wgiCoreWindowKeys.KeyUp += OnKeyUp;
        start.wgiCoreWindowKeys.KeyDown += OnKeyDown;
        start.wgiAcceleratorKeys.StateChanged += OnAcceleratorKey;
        HidDevice3.DeviceAttached += OnRawAttached;
        HidDevice3.DeviceDetached += OnRawDetached;
        // the host asks the filter which devices are Windows Gaming Input's
        ExclusionRules filter = start.wgiDeviceFilter;
        foreach (StandIn.DeviceLine device in StandIn.DeviceFile.Devices()) {
            if (device.Args.Count == 0 || !device.Args[0].StartsWith("wgi")) continue;
            Rewired.PidVid pidVid = new Rewired.PidVid((ushort)device.GetInt("pid"), (ushort)device.GetInt("vid"));
            output.WriteLine("wgi: filter (" + filter.Api + "): " + device.Id + " " + pidVid + " supported: "
                + filter.IsSupportedDevice(null, device.Get("name"), null, pidVid));
        }
        PrintConnected(start.wgiMonitor.GetEntries());
    }

    // the entries not yet known: kept and printed as connected
    private void PrintConnected(IList<ControllerEntry> entries) {
        foreach (ControllerEntry entry in entries) {
            if (known.Contains(entry)) continue;
            known.Add(entry);
            output.WriteLine("wgi: gamepad connected: id " + entry.DeviceIndex + " \"" + entry.GetName() + "\" " + entry.GetVendorProduct());
        }
    }

    // one update frame of the host
    public void Frame() {
        foreach (string e in events) output.WriteLine(e);
        events.Clear();
        ControllerMonitor monitor = start.wgiMonitor;
        monitor.RefreshIfRequested();
        monitor.DispatchPendingUpdates();
        IList<ControllerEntry> entries = monitor.GetEntries();
        for (int i = known.Count - 1; i >= 0; i--) {
            if (!entries.Contains(known[i])) {
                output.WriteLine("wgi: gamepad disconnected: id " + known[i].DeviceIndex);
                known.RemoveAt(i);
            }
        }
        PrintConnected(entries);
        foreach (IController controller in entries) {
            controller.Update(Rewired.UpdateLoopType.Update);
            List<string> pressed = new List<string>();
            for (int i = 0; i < controller.GetButtonCount(); i++) if (controller.IsButtonPressed(i)) pressed.Add(ButtonNames[i]);
            List<string> axes = new List<string>();
            for (int i = 0; i < controller.GetAxisCount(); i++) axes.Add(AxisNames[i] + " " + controller.GetAxisValue(i).ToString("0.##", CultureInfo.InvariantCulture));
            output.WriteLine("wgi: gamepad " + controller.DeviceIndex + ": buttons [" + string.Join(" ", pressed) + "], " + string.Join(", ", axes));
        }
        foreach (ControllerEntry entry in entries) {
            GamepadVibration v = entry.Device.Vibration;
            if (v.LeftMotor != 0 || v.RightMotor != 0 || v.LeftTrigger != 0 || v.RightTrigger != 0) {
                output.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "wgi: gamepad {0}: vibration on the device: motors {1:0.##} {2:0.##}, triggers {3:0.##} {4:0.##}",
                    entry.DeviceIndex, v.LeftMotor, v.RightMotor, v.LeftTrigger, v.RightTrigger));
            }
        }
        PrintRawControllers();
    }

    // the host asks for vibration on a gamepad (motor 0..3: left, right, left trigger, right trigger)
    public void SetVibration(int entryIndex, int motor, float level) {
        IList<ControllerEntry> entries = start.wgiMonitor.GetEntries();
        if (entryIndex >= entries.Count) return;
        output.WriteLine(string.Format(CultureInfo.InvariantCulture, "wgi: host sets vibration on gamepad {0}: motor {1} = {2:0.##}",
            entries[entryIndex].DeviceIndex, motor, level));
        entries[entryIndex].SetVibration(motor, level, false);
    }

    // the raw game controllers that are not gamepads, with their readings
    private void PrintRawControllers() {
        HidDevice3.FillDeviceList(rawControllers);
        foreach (HidDevice3 raw in rawControllers) {
            SonyHidDevice gamepad = SonyHidDevice.FromGameController(raw);
            if (gamepad != null) {
                gamepad.Reset();
            } else {
                bool[] buttons = new bool[raw.ButtonCount];
                HidAxisOffset[] switches = new HidAxisOffset[raw.SwitchCount];
                double[] axes = new double[raw.AxisCount];
                raw.GetCurrentReading(buttons, switches, axes);
                List<string> pressed = new List<string>();
                for (int i = 0; i < buttons.Length; i++) if (buttons[i]) pressed.Add(i.ToString());
                List<string> axisText = new List<string>();
                foreach (double a in axes) axisText.Add(a.ToString("0.##", CultureInfo.InvariantCulture));
                output.WriteLine("wgi: raw controller " + raw.ProductName + ": buttons [" + string.Join(",", pressed) + "], switches ["
                    + string.Join(",", switches) + "], axes [" + string.Join(" ", axisText) + "]");
            }
            raw.Reset();
        }
        rawControllers.Clear();
    }

    private void OnRawAttached(HidDevice3 raw) {
        events.Add("wgi: raw controller added: " + raw.ProductName);
        raw.Reset();
    }

    private void OnRawDetached(HidDevice3 raw) {
        events.Add("wgi: raw controller removed: " + raw.ProductName);
        raw.Reset();
    }

    private void OnKeyUp(GamepadManager sender, DeviceConnectionEventArgs args) { PrintKey("key up", args); }

    private void OnKeyDown(GamepadManager sender, DeviceConnectionEventArgs args) { PrintKey("key down", args); }

    private void PrintKey(string what, DeviceConnectionEventArgs args) {
        events.Add("wgi: core window " + what + ": virtual key " + (int)args.VirtualKey + ", scan " + args.KeyStatus.ScanCode
            + ", repeat " + args.KeyStatus.RepeatCount + ", released " + args.KeyStatus.IsKeyReleased + ", was down " + args.KeyStatus.WasKeyDown
            + ", handled " + args.Handled);
    }

    private void OnAcceleratorKey(StateMonitor sender, StateEventArgs args) {
        events.Add("wgi: accelerator key " + args.EventType + ": virtual key " + (int)args.VirtualKey + ", scan " + args.KeyStatus.ScanCode
            + ", menu " + args.KeyStatus.IsMenuKeyDown + ", handled " + args.Handled);
    }
}
