internal partial class HidJoystick {

    private class ButtonCapHolder {
        public readonly ButtonCap Cap;

        public ButtonCapHolder(ButtonCap cap)
        {
            Cap = cap;
        }
    }

    private class ValueCapHolder {
        public readonly ValueCap Cap;

        public ValueCapHolder(ValueCap cap)
        {
            Cap = cap;
        }
    }

    /// <summary>
    /// IsRange tells GetElement whether to cast to RangeNode and select a range slot first.
    /// </summary>
    private abstract class CapNode {

        public readonly bool IsRange;

        protected CapNode(bool isRange) {
            this.IsRange = isRange;
        }
    }

    /// <summary>
    /// One slot per report count entry of the cap; a slot stays null when CreateElement built
    /// nothing for the usage.
    /// </summary>
    private class ValueNode : HidJoystick.CapNode {
        public readonly HidElement[] Elements;

        public ValueNode(int count) : base(false) {
            if(count < 0) count = 0;
            this.Elements = new HidElement[count];
        }
    }

    /// <summary>
    /// One ValueNode per data index in the cap's range, indexed by range index.
    /// </summary>
    private class RangeNode : HidJoystick.CapNode {
        public readonly HidJoystick.ValueNode[] Nodes;

        public RangeNode(int count) : base(true) {
            if(count < 0) count = 0;
            this.Nodes = new HidJoystick.ValueNode[count];
        }
    }
}
