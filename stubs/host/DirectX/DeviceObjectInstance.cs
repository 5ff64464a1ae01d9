// Stand-in for the DirectX wrapper's description of one device object (axis, button, POV hat)
// (Libraries.SharpDX.DirectInput.DeviceObjectInstance).
namespace Rewired.Libraries.SharpDX.DirectInput {
    public class DeviceObjectInstance {
        public DeviceObjectId ObjectId;
        public string Name;
    }
}
