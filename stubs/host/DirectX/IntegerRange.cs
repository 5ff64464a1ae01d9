// Stand-in for the DirectX wrapper's integer range (Libraries.SharpDX.DirectInput.IntegerRange).
namespace Rewired.Libraries.SharpDX.DirectInput {
    public struct IntegerRange {
        public int Minimum;
        public int Maximum;
        public IntegerRange(int minimum, int maximum) { Minimum = minimum; Maximum = maximum; }
    }
}
