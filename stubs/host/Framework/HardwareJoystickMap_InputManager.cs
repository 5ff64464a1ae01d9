// Stand-in for the framework core's hardware map as a platform manager uses it (HardwareJoystickMap_InputManager).
// The host looks the map up for each controller the plug-in describes (ForController, passed to the manager as
// its lookup). This host has no controller definitions, so every controller gets the host's generic map for an
// unknown controller, made from the counts the plug-in reports: axis i reads the i-th DirectInput axis (X, Y,
// Z, RotationX, RotationY, RotationZ, Slider0, Slider1), button i reads button i, and each hat gives eight
// buttons, one per direction (Up, UpRight, ... UpLeft): a straight direction counts within 90 degrees of it
// (eight-way), a diagonal only when the hat points exactly there (four-way).
using Rewired.Data.Mapping;

namespace Rewired {
    public class HardwareJoystickMap_InputManager {
        public HardwareControllerMapIdentifier hardwareMapIdentifier;
        public string controllerName;
        public int axisCount;
        public int buttonCount;
        public bool isUnknownController;
        public HardwareJoystickMap.Platform map;

        static readonly Rewired.Platforms.DirectInputAxis[] axisOrder = {
            Rewired.Platforms.DirectInputAxis.X, Rewired.Platforms.DirectInputAxis.Y, Rewired.Platforms.DirectInputAxis.Z,
            Rewired.Platforms.DirectInputAxis.RotationX, Rewired.Platforms.DirectInputAxis.RotationY, Rewired.Platforms.DirectInputAxis.RotationZ,
            Rewired.Platforms.DirectInputAxis.Slider0, Rewired.Platforms.DirectInputAxis.Slider1 };

        public HardwareControllerMap_Game ToGameHardwareControllerMap() {
            return new HardwareControllerMap_Game(controllerName, axisCount, buttonCount);
        }

        public static HardwareJoystickMap_InputManager ForController(BridgedControllerHWInfo info) {
            var di = new HardwareJoystickMap.Platform_DirectInput_Base();
            int axes = System.Math.Min(info.hardwareAxisCount, axisOrder.Length);
            di.Axes_orig = new HardwareJoystickMap.Platform_DirectInput_Base.Axis[axes];
            for (int i = 0; i < axes; i++) {
                di.Axes_orig[i] = new HardwareJoystickMap.Platform_DirectInput_Base.Axis {
                    sourceType = HardwareElementSourceTypeWithHat.Axis, sourceAxis = (int)axisOrder[i] };
            }
            int buttons = info.hardwareButtonCount + info.hardwareHatCount * 8;
            di.Buttons_orig = new HardwareJoystickMap.Platform_DirectInput_Base.Button[buttons];
            for (int i = 0; i < info.hardwareButtonCount; i++) {
                di.Buttons_orig[i] = new HardwareJoystickMap.Platform_DirectInput_Base.Button {
                    sourceType = HardwareElementSourceTypeWithHat.Button, sourceButton = i };
            }
            for (int h = 0; h < info.hardwareHatCount; h++) {
                for (int d = 0; d < 8; d++) {
                    di.Buttons_orig[info.hardwareButtonCount + h * 8 + d] = new HardwareJoystickMap.Platform_DirectInput_Base.Button {
                        sourceType = HardwareElementSourceTypeWithHat.Hat, sourceHat = h, sourceHatDirection = (HatDirection)d,
                        sourceHatType = d % 2 == 0 ? HatType.EightWay : HatType.FourWay };
                }
            }
            return new HardwareJoystickMap_InputManager {
                controllerName = "Unknown Controller",
                axisCount = axes,
                buttonCount = buttons,
                isUnknownController = true,
                map = di,
            };
        }
    }
}
