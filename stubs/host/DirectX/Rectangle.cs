// Stand-in for the bundled DirectX wrapper's rectangle (Libraries.SharpDX.Rectangle): the
// plug-in's native display/layout records hold it as a Windows RECT (four ints), no member is called.
namespace Rewired.Libraries.SharpDX {
    public struct Rectangle {
        public int Left, Top, Right, Bottom;
    }
}
