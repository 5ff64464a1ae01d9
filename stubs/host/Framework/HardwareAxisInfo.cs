// Stand-in for the framework core's axis description (Data.Mapping.HardwareAxisInfo): a data holder.
namespace Rewired.Data.Mapping {
    public class HardwareAxisInfo {
        public readonly Rewired.AxisCoordinateMode dataFormat;
        public readonly bool excludeFromPolling;
        public readonly float sensitivity;
        public readonly SpecialAxisType specialAxisType;

        public HardwareAxisInfo(Rewired.AxisCoordinateMode dataFormat, bool excludeFromPolling, float sensitivity, SpecialAxisType specialAxisType) {
            this.dataFormat = dataFormat; this.excludeFromPolling = excludeFromPolling;
            this.sensitivity = sensitivity; this.specialAxisType = specialAxisType;
        }
    }
}
