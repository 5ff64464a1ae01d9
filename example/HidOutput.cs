// The host's part for the HID joysticks of the Raw Input source: lists them (name, ids, element counts),
// prints each frame the buttons, axes and hats the plug-in parsed from their input reports, calls the
// vibration of a driver joystick and prints the output reports the device received.
using System;
using System.Collections.Generic;
using System.Text;

internal sealed class HidOutput {
    static readonly RawInputAxis[] slots = { RawInputAxis.X, RawInputAxis.Y, RawInputAxis.Z, RawInputAxis.RotationX, RawInputAxis.RotationY, RawInputAxis.RotationZ };
    static readonly string[] slotNames = { "x", "y", "z", "rx", "ry", "rz" };
    readonly WindowsInputStart start;
    int outputsShown;

    public HidOutput(WindowsInputStart start) { this.start = start; }

    IList<IJoystickDevice> Joysticks() {
        return start.rawInput.GetJoysticks<IJoystickDevice>() ?? new List<IJoystickDevice>();
    }

    public void List() {
        foreach (IJoystickDevice j in Joysticks())
            Console.WriteLine("HID joystick " + j.InstanceId + ": \"" + j.ProductName + "\" by \"" + j.Manufacturer + "\" vid=0x" + j.VendorId.ToString("x4") +
                " pid=0x" + j.ProductId.ToString("x4") + " product guid " + j.ProductGuid + " " + j.GetType().Name +
                (j.Driver != null ? " (driver " + j.Driver.Name + ", " + j.VibrationMotorCount + " vibration motors)" : "") +
                ": " + j.ButtonCount + " buttons, " + j.AxisCount + " axes, " + j.HatCount + " hats, path " + j.DeviceInstance.DevicePath);
    }

    public void Frame(int frame) {
        start.rawInput.UpdateDevices(Rewired.UpdateLoopType.Update);
        foreach (IJoystickDevice j in Joysticks()) Console.WriteLine("  HID " + j.InstanceId + " \"" + j.ProductName + "\": " + Values(j));
        // the host's vibration call on the driver joysticks, at frame 6 (full on motor 0, half on motor 1)
        if (frame == 6)
            foreach (IJoystickDevice j in Joysticks())
                if (j.Driver != null && j.VibrationMotorCount > 0) {
                    Console.WriteLine("  HID " + j.InstanceId + ": vibration motor 0 = 1.0, motor 1 = 0.5");
                    j.Driver.SetVibration(0, 1f);
                    j.Driver.SetVibration(1, 0.5f);
                }
        List<StandIn.HidOutputReport> outputs = StandIn.HidOutputReports.All();
        for (; outputsShown < outputs.Count; outputsShown++) Console.WriteLine("  HID device received output report " + outputs[outputsShown]);
        start.rawInput.UpdateFinished();
    }

    static string Values(IJoystickDevice j) {
        StringBuilder sb = new StringBuilder("buttons=");
        bool any = false;
        bool[] buttons = j.ButtonStates;
        for (int i = 0; i < buttons.Length; i++) if (buttons[i]) { sb.Append(any ? "," : "").Append(i + 1); any = true; }
        if (!any) sb.Append('-');
        sb.Append(" axes:");
        AxisBindingSet slotted = j.Mapping as AxisBindingSet;
        RawAxisCollector collected = j.Mapping as RawAxisCollector;
        if (slotted != null) {
            // the Generic Desktop slots (an empty slot reads 0), then the axes without a slot
            for (int i = 0; i < slots.Length; i++) sb.Append(' ').Append(slotNames[i]).Append('=').Append(slotted.GetRawAxisValue(slots[i], 0));
            for (int i = 0; i < slotted.AxisCount; i++) sb.Append(" other").Append(i).Append('=').Append(slotted.GetRawAxisValue(RawInputAxis.Other, i));
        } else if (collected != null) {
            for (int i = 0; i < j.AxisCount; i++) sb.Append(' ').Append(i).Append('=').Append(collected.GetAxisValue(i).ToString("0.000"));
        }
        sb.Append(" hats=");
        int[] hats = j.HatValues;
        for (int i = 0; i < hats.Length; i++) sb.Append(i > 0 ? "," : "").Append(hats[i]);
        return sb.ToString();
    }
}
