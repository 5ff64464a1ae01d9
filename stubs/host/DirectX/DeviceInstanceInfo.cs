// Stand-in for the DirectX wrapper's enumerated device instance (Libraries.SharpDX.DirectInput.DeviceInstanceInfo,
// DirectInput's DIDEVICEINSTANCE): a data holder made by DirectInput.GetDevices from the device file.
using System;

namespace Rewired.Libraries.SharpDX.DirectInput {
    public class DeviceInstanceInfo {
        public Guid InstanceGuid;
        public Guid ProductGuid;
        public string InstanceName;
        public string ProductName;
        public DeviceType Type;
    }
}
