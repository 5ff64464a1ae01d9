// Stand-in for the bundled DirectX wrapper's point (Libraries.SharpDX.Point).
namespace Rewired.Libraries.SharpDX {
    public struct Point {
        public int X, Y;
    }
}
