// Stand-in for the DirectX wrapper's choice of how a device's vendor and product ids are read
// (Libraries.SharpDX.DirectInput.LoadPIDVIDMethod).
namespace Rewired.Libraries.SharpDX.DirectInput {
    public enum LoadPIDVIDMethod {
        ProductGuid = 0,
        DeviceProperties = 1,
    }
}
