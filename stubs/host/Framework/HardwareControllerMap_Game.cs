// Stand-in for the framework core's hardware map (Rewired.HardwareControllerMap_Game): a data holder.
namespace Rewired {
    public class HardwareControllerMap_Game {
        public readonly string controllerName;
        public readonly ControllerElementIdentifier[] elementIdentifiers;
        public readonly int[] buttonElementIds;
        public readonly int[] axisElementIds;

        public HardwareControllerMap_Game(string controllerName, HardwareControllerMapIdentifier identifier, ControllerElementIdentifier[] elementIdentifiers,
            int[] buttonElementIds, int[] axisElementIds, AxisCalibrationData[] axisCalibrations, AxisRange[] axisRanges,
            Rewired.Data.Mapping.HardwareAxisInfo[] axisInfos, Rewired.Data.Mapping.HardwareButtonInfo[] buttonInfos, object compoundElements) {
            this.controllerName = controllerName;
            this.elementIdentifiers = elementIdentifiers;
            this.buttonElementIds = buttonElementIds;
            this.axisElementIds = axisElementIds;
        }
    }
}
