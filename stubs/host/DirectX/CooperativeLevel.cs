// Stand-in for the DirectX wrapper's cooperative level flags (Libraries.SharpDX.DirectInput.CooperativeLevel),
// under the renamed flag names the plug-in uses: Alpha exclusive, Beta non-exclusive, Gamma foreground,
// Delta background, Epsilon no Windows key.
namespace Rewired.Libraries.SharpDX.DirectInput {
    [System.Flags]
    public enum CooperativeLevel {
        Alpha = 1,
        Beta = 2,
        Gamma = 4,
        Delta = 8,
        Epsilon = 16,
    }
}
