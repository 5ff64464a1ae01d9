// Stand-in for the framework core's controller data receiver (ControllerDataUpdater): the plug-in
// writes a controller's button and axis values into it; the host (example, tests) reads them back.
namespace Rewired {
    public class ControllerDataUpdater {
        public readonly bool[] buttonValues;
        public readonly float[] axisValues;
        public bool hasReceivedInput;

        public ControllerDataUpdater(int buttonCount, int axisCount) {
            buttonValues = new bool[buttonCount];
            axisValues = new float[axisCount];
        }

        public int buttonCount { get { return buttonValues.Length; } }
        public int axisCount { get { return axisValues.Length; } }
    }
}
