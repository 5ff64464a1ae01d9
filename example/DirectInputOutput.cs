// The host's part for the DirectInput joystick manager: each frame it updates the manager, reads what the
// manager handed over (connected and disconnected controllers, controller info, system notices), pulls the
// data of every connected controller through the manager's data delegate and prints it.
using System;
using System.Collections.Generic;
using System.Text;
using Rewired;

internal static class DirectInputOutput {

    internal sealed class Connected {
        public BridgedController controller;
        public ControllerDataUpdater data;
    }

    static readonly string[] hatDirections = { "Up", "UpRight", "Right", "DownRight", "Down", "DownLeft", "Left", "UpLeft" };
    internal static readonly List<Connected> connected = new List<Connected>();

    // the host forwards the system's device notices to its DirectInput manager
    public static void Listen(PlatformInputManager manager, Rewired.Interfaces.IDeviceManager listener) {
        connected.Clear();
        if (listener != null) {
            listener.DeviceArrived += e => manager.SystemDeviceConnected();
            listener.DeviceRemoved += e => manager.SystemDeviceDisconnected();
        }
        PrintHandedOver(manager);
    }

    public static void Frame(PlatformInputManager manager) {
        manager.Update(UpdateLoopType.Update);
        PrintHandedOver(manager);
        Action<int, ControllerDataUpdater> pull = manager.GetInputDataUpdateDelegate();
        foreach (Connected c in connected) {
            pull((int)c.controller.sourceJoystick.systemId.Value, c.data);
            Console.WriteLine("  dinput " + c.controller.sourceJoystick.name + " (id " + c.controller.sourceJoystick.systemId + "): " + Values(c));
        }
    }

    static void PrintHandedOver(PlatformInputManager manager) {
        foreach (object o in manager.TakeHandedOver()) {
            BridgedController c = o as BridgedController;
            ControllerDisconnectedEventArgs d = o as ControllerDisconnectedEventArgs;
            UpdateControllerInfoEventArgs info = o as UpdateControllerInfoEventArgs;
            if (c != null) {
                connected.Add(new Connected { controller = c, data = new ControllerDataUpdater(c.buttonCount, c.axisCount) });
                Console.WriteLine("dinput connected: \"" + c.sourceJoystick.name + "\" system id " + c.sourceJoystick.systemId
                    + ", " + c.hardwareAxisCount + " axes, " + c.hardwareButtonCount + " buttons, " + c.hardwareHatCount + " hats"
                    + " (map: " + c.axisCount + " axes, " + c.buttonCount + " buttons), " + c.hw_pidVid + ", xinput " + c.isXInputDevice);
            } else if (d != null) {
                Console.WriteLine("dinput disconnected: joystick id " + d.joystickId);
                connected.RemoveAll(x => ((Rewired.Interfaces.IInputManagerJoystick)x.controller.sourceJoystick).rewiredId == d.joystickId);
            } else if (info != null) {
                Console.WriteLine("dinput controller info: \"" + info.joystick.name + "\" system id " + info.joystick.systemId
                    + ", joystick id " + ((Rewired.Interfaces.IInputManagerJoystick)info.joystick).rewiredId);
            } else {
                Console.WriteLine("dinput " + o);
            }
        }
    }

    static string Values(Connected c) {
        StringBuilder sb = new StringBuilder("axes");
        for (int i = 0; i < c.data.axisCount; i++) sb.Append(' ').Append(c.data.axisValues[i].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" | buttons ");
        for (int i = 0; i < c.controller.hardwareButtonCount && i < c.data.buttonCount; i++) sb.Append(c.data.buttonValues[i] ? '1' : '0');
        for (int h = 0; h < c.controller.hardwareHatCount; h++) {
            sb.Append(" | hat ").Append(h).Append(':');
            bool any = false;
            for (int d = 0; d < hatDirections.Length; d++) {
                int i = c.controller.hardwareButtonCount + h * hatDirections.Length + d;
                if (i < c.data.buttonCount && c.data.buttonValues[i]) { sb.Append(' ').Append(hatDirections[d]); any = true; }
            }
            if (!any) sb.Append(" centred");
        }
        return sb.ToString();
    }
}
