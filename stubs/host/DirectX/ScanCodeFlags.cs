// Stand-in for the bundled DirectX wrapper's raw keyboard flags (Libraries.SharpDX.RawInput.ScanCodeFlags).
namespace Rewired.Libraries.SharpDX.RawInput {
    [System.Flags]
    public enum ScanCodeFlags : short {
        Make = 0, Break = 1, E0 = 2, E1 = 4,
    }
}
