// Stand-in for the DirectX wrapper's object id (Libraries.SharpDX.DirectInput.DeviceObjectId): kind and index.
namespace Rewired.Libraries.SharpDX.DirectInput {
    public struct DeviceObjectId {
        public DeviceObjectTypeFlags Flags;
        public int InstanceNumber;
    }
}
