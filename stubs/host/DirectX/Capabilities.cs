// Stand-in for the DirectX wrapper's device capabilities (Libraries.SharpDX.DirectInput.Capabilities,
// DirectInput's DIDEVCAPS): object counts of a device.
namespace Rewired.Libraries.SharpDX.DirectInput {
    public class Capabilities {
        public int AxeCount;
        public int ButtonCount;
        public int PovCount;
        // the plug-in's button reader takes the button count under this name (RawJoystickSource.DeviceInfo.DeviceId)
        public int DeviceId { get { return ButtonCount; } }
    }
}
