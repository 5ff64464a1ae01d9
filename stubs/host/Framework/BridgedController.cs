// Stand-in for the framework core's description of a connected controller (BridgedController): a
// data holder the plug-in hands to the host with the connect event.
using System;

namespace Rewired {
    public class BridgedController : BridgedControllerHWInfo {
        public Rewired.Interfaces.IInputManagerJoystickPublic sourceJoystick;
        public HardwareControllerMap_Game gameHardwareMap;
        public string instanceName;
        public string productName;
        public UnknownControllerHat[] unknownControllerHats;
        public Guid controllerTypeGuid;
        public Rewired.Controller.Extension controllerExtension;
        public bool isXInputDevice;
        public int axisCount;
        public int buttonCount;
    }
}
