// Stand-in for the framework core's hardware joystick map (Data.Mapping.HardwareJoystickMap): the
// per-platform element tables that say which device axis, button or hat feeds each map element. Data holders.
namespace Rewired.Data.Mapping {
    public class HardwareJoystickMap {

        public abstract class Platform {
            public InputPlatform platform;
        }

        public abstract class Platform_RawOrDirectInput : Platform {

            public class Element {
                public HardwareElementSourceTypeWithHat sourceType;
                public int sourceAxis;
                public int sourceButton;
                public int sourceHat;
                public AxisRange sourceHatRange;
                public HatType sourceHatType;
                public bool invert;
                public CustomCalculation customCalculation;
                public CustomCalculationSourceData[] customCalculationSourceData;
            }

            public class Axis_Base : Element {
                public Pole buttonAxisContribution;
                public AxisDirection sourceHatDirection;
            }

            public class Button_Base : Element {
                public HatDirection sourceHatDirection;
                public Pole sourceAxisPole;
                public float axisDeadZone;
                public bool ignoreIfButtonsActive;
                public int[] ignoreIfButtonsActiveButtons = new int[0];
                public bool requireMultipleButtons;
                public int[] requiredButtons = new int[0];
            }

            public class CustomCalculationSourceData {
                public int sourceType;
                public int sourceButton;
                public int sourceAxis;
                public AxisRange sourceAxisRange;
                public AxisCalibrationType axisCalibrationType;
                public float axisZero;
                public float axisMin = -1f;
                public float axisMax = 1f;
                public float axisDeadZone;
                public bool invert;
            }
        }

        public class Platform_DirectInput_Base : Platform_RawOrDirectInput {
            public class Axis : Axis_Base { }
            public class Button : Button_Base { }
            public Axis[] Axes_orig;
            public Button[] Buttons_orig;
            public Platform_DirectInput_Base() { platform = InputPlatform.DirectInput; }
        }

        public class Platform_RawInput_Base : Platform_RawOrDirectInput {
            public class Axis : Axis_Base { }
            public class Button : Button_Base { }
            public Axis[] Axes_orig;
            public Button[] Buttons_orig;
        }
    }
}
