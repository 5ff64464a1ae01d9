// Stand-in for the framework core's axis calibration (AxisCalibrationData): a data holder.
namespace Rewired {
    public struct AxisCalibrationData {
        public static AxisCalibrationData Raw { get { return new AxisCalibrationData(); } }
    }
}
