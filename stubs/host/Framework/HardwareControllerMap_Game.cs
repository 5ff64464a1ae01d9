// Stand-in for the framework core's hardware map as the game side uses it (Rewired.HardwareControllerMap_Game): a data holder.
namespace Rewired {
    public class HardwareControllerMap_Game {
        public readonly string controllerName;
        public readonly int axisCount;
        public readonly int buttonCount;

        public HardwareControllerMap_Game(string controllerName, int axisCount, int buttonCount) {
            this.controllerName = controllerName;
            this.axisCount = axisCount;
            this.buttonCount = buttonCount;
        }
    }
}
