/*
 * Declares a device-manager contract with arrival, removal and pending-disconnect events, each
 * carrying a plain EventArgs, plus an OnDestroy teardown hook, and a raw-input device kind
 * enumeration.
 */
using Rewired.Utils;
using Rewired.Interfaces;

namespace Rewired.Interfaces {
    internal interface IDeviceManager {
        event System.Action<System.EventArgs> DeviceArrived;
        event System.Action<System.EventArgs> DeviceRemoved;
        event System.Action<System.EventArgs> DeviceDisconnectPendingEvent;
        void OnDestroy();
    }
}

namespace Rewired.Windows.RawInput {
    internal enum DeviceType {
        Joystick = 0,
        Gamepad = 1,
        Keyboard = 2,
        Mouse = 3,
        MultiAxisController = 4,
        Unknown = 5,
    }
}
