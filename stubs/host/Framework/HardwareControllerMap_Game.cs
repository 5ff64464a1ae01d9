// Stand-in for the framework core's hardware map as the game side uses it (HardwareControllerMap_Game): a data holder.
namespace Rewired {
    public class HardwareControllerMap_Game {
        public readonly string controllerName;
        public readonly int axisCount;
        public readonly int buttonCount;
        public readonly ControllerElementIdentifier[] elementIdentifiers;
        public readonly int[] buttonElementIds;
        public readonly int[] axisElementIds;

        public HardwareControllerMap_Game(string controllerName, int axisCount, int buttonCount) {
            this.controllerName = controllerName;
            this.axisCount = axisCount;
            this.buttonCount = buttonCount;
        }

        public HardwareControllerMap_Game(string controllerName, HardwareControllerMapIdentifier identifier, ControllerElementIdentifier[] elementIdentifiers,
            int[] buttonElementIds, int[] axisElementIds, AxisCalibrationData[] axisCalibrations, AxisRange[] axisRanges,
            Rewired.Data.Mapping.HardwareAxisInfo[] axisInfos, Rewired.Data.Mapping.HardwareButtonInfo[] buttonInfos, object compoundElements)
            : this(controllerName, axisElementIds.Length, buttonElementIds.Length) {
            this.elementIdentifiers = elementIdentifiers;
            this.buttonElementIds = buttonElementIds;
            this.axisElementIds = axisElementIds;
        }
    }
}
