// Stand-in for the DirectX wrapper's device properties (Libraries.SharpDX.DirectInput.DeviceDescriptor,
// DirectInput's DIPROP_* values): read from the device file; the axis range and the id method are set by the plug-in.
using System;

namespace Rewired.Libraries.SharpDX.DirectInput {
    public class DeviceDescriptor {
        public string InterfacePath;
        public string DevicePath { get { return InterfacePath; } }
        public int VendorId;
        public int ProductId;
        public string ProductName;
        internal int joystickId = -1;
        // the axis range every axis reports in, once set (DIPROP_RANGE)
        public IntegerRange? Range;
        public LoadPIDVIDMethod VidPidLoadMethod;

        // DIPROP_JOYSTICKID: the device's number in the game controller panel; fails for a device without one
        public int JoystickId {
            get {
                if (joystickId < 0) throw new InvalidOperationException("DIERR_UNSUPPORTED: no joystick id");
                return joystickId;
            }
        }
    }
}
