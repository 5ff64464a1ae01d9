/*
 * Turns one polled device state into per-element axis and button values by walking the hardware
 * map's element list for the active platform. UpdateAxes and UpdateButtons pick the RawInput or
 * DirectInput element array and pass each element with its position to ProcessAxis or
 * ProcessButton, which store the result in AxisValues or ButtonValues and latch HasActiveInput.
 * Each element names a source (axis, button, hat or custom calculation), which GetAxisValue and
 * IsButtonPressed resolve against the caller's buttons and hats arrays or against DeviceState.
 * LoadHardwareMap must run first, because the counts it sets are the limits the Process methods
 * check. BuildHardwareIdentifier separately derives an identifier string from the device's
 * platform, name and product and vendor ids.
 */
using System;
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Platforms;
using Rewired.ControllerExtensions;
using Rewired.Data.Mapping;
using DataType = Rewired.Utils.Classes.Data.TypeWrapper.DataType;
using RawOrDirectInputPlatform = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput;
using RawInputPlatform = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base;
using DirectInputPlatform = Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base;
using MapElement = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element;
using MapButton = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base;
using CustomSourceData = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData;
partial class DirectInputManager : Rewired.PlatformInputManager, IValueHolder {
    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {
        private void UpdateAxes(bool[] buttons, int[] hats) {
            // A device with no axes skips the map entirely, so AxisValues is left untouched.
            if (AxisCount <= 0) return;
            InputPlatform platform = HardwareMap.map.platform;
            // Only RawInput and DirectInput maps are handled; a map for any other platform
            // produces no axis updates at all. The map is cast to the platform's concrete type to
            // reach its original axis list.
            if(platform == InputPlatform.RawInput) {
            RawInputPlatform.Axis[] rawAxes = ((RawInputPlatform)HardwareMap.map).Axes_orig;
            if (rawAxes == null) return;
            // The loop position is the slot in AxisValues, so the map's axis order defines which
            // stored value each element fills.
            for(int index = 0; index < rawAxes.Length; index++) {
            ProcessAxis(rawAxes[index], index, buttons, hats);
            } }
            else if(platform == InputPlatform.DirectInput) {
            DirectInputPlatform.Axis[] directAxes = ((DirectInputPlatform)HardwareMap.map).Axes_orig;
            if (directAxes == null) return;
            for(int index = 0; index < directAxes.Length; index++) {
            ProcessAxis(directAxes[index], index, buttons, hats);
            } } } private void UpdateButtons(bool[] buttons, int[] hats) {
            // Mirrors UpdateAxes: a device with no buttons skips the map, and ButtonValues keeps
            // its previous contents.
            if (ButtonCount <= 0) return;
            InputPlatform platform = HardwareMap.map.platform;
            // As with axes, only RawInput and DirectInput maps are walked, and the element's
            // position in the map is its slot in ButtonValues.
            if(platform == InputPlatform.RawInput) {
            RawInputPlatform.Button[] rawButtons = ((RawInputPlatform)HardwareMap.map).Buttons_orig;
            if (rawButtons == null) return;
            for(int index = 0; index < rawButtons.Length; index++) {
            ProcessButton(rawButtons[index], index, buttons, hats);
            } }
            else if(platform == InputPlatform.DirectInput) {
            DirectInputPlatform.Button[] directButtons = ((DirectInputPlatform)HardwareMap.map).Buttons_orig;
            if (directButtons == null) return;
            for(int index = 0; index < directButtons.Length; index++) {
            ProcessButton(directButtons[index], index, buttons, hats);
            } } } private void ProcessAxis(RawOrDirectInputPlatform.Axis_Base axis, int index, bool[] buttons, int[] hats) {
            // A map listing more axes than the device reports stops the whole update with an
            // exception, since index would run past the slots sized from AxisCount.
            if (index >= AxisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            AxisValues[index] = GetAxisValue(axis, buttons, hats);
            // HasActiveInput is only ever set here, never cleared, so one nonzero axis in any pass
            // keeps it true until something else resets it.
            if (!HasActiveInput) {
            if (AxisValues[index] != 0f) HasActiveInput = true; } } private void ProcessButton(RawOrDirectInputPlatform.Button_Base button, int index, bool[] buttons, int[] hats) {
            // Same guard as ProcessAxis: more mapped buttons than ButtonCount aborts the update
            // with an exception.
            if (index >= ButtonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            ButtonValues[index] = IsButtonPressed(button, buttons, hats);
            if (!HasActiveInput) {
            if (ButtonValues[index]) HasActiveInput = true; } } private float GetAxisValue(RawOrDirectInputPlatform.Axis_Base axis, bool[] buttons, int[] hats) {
            // The source type chooses how the value is produced; an unrecognised type falls
            // through to the final return of 0.
            if(axis.sourceType == HardwareElementSourceTypeWithHat.Axis) {
            // Axis sources are numbered 1 to 32 and cast directly to DirectInputAxis; 0 or
            // anything above 32 reads as a resting axis.
            if (axis.sourceAxis <= 0 || axis.sourceAxis > 32) return 0f;
            return GetAxisValue((DirectInputAxis)axis.sourceAxis); }
            else if(axis.sourceType == HardwareElementSourceTypeWithHat.Button) {
            int buttonIndex = axis.sourceButton;
            // The index must fit both the device's ButtonSourceLimit and the fixed 128-entry
            // ceiling before the caller's array is read.
            if (buttonIndex < 0 || buttonIndex >= ButtonSourceLimit || buttonIndex >= 128) return 0f;
            if (!buttons[buttonIndex]) return 0f;
            float value;
            // A pressed button drives the axis fully to one end: Positive contribution gives 1,
            // any other pole gives -1, and a released button gives 0.
            if(axis.buttonAxisContribution == Pole.Positive) {
            value = 1f; }
            else {
            value = -1f; }
            return value; }
            else if(axis.sourceType == HardwareElementSourceTypeWithHat.Hat) {
            int hatIndex = axis.sourceHat;
            // At most four hats are read, and never more than the hardware reports; a negative hat
            // value means nothing is pressed and yields 0.
            if (hatIndex < 0 || hatIndex >= HardwareHatCount || hatIndex >= 4) return 0f;
            int hatValue = hats[hatIndex];
            if (hatValue < 0) return 0f;
            float result;
            if(axis.sourceHatDirection == AxisDirection.Negative) {
            result = GetHatAxisValue(hatValue, AxisDirection.Negative);
            // For a half-range axis, a hat reading on the wrong side is zeroed. With Positive
            // range, a result of -1 becomes 0 while 1 passes through.
            if(axis.sourceHatRange != AxisRange.Full) {
            if(axis.sourceHatRange == AxisRange.Positive) {
            if (result < 0f) return 0f; }
            else {
            if (result > 0f) return 0f; } } }
            else {
            result = GetHatAxisValue(hatValue, AxisDirection.Positive);
            if(axis.sourceHatRange != AxisRange.Full) {
            if(axis.sourceHatRange == AxisRange.Positive) {
            if (result < 0f) return 0f; }
            else {
            if (result > 0f) return 0f; } } }
            // Inversion is applied after the range filter, so an inverted Positive-range hat axis
            // yields only 0 or -1.
            if (axis.invert) result *= -1f;
            return result; }
            else if(axis.sourceType == HardwareElementSourceTypeWithHat.Custom) {
                // A custom element computes its value from other sources; a missing calculation or
                // one declaring a non-float result yields 0.
                CustomCalculation calculation = ((MapElement)axis).customCalculation;
                if ((UnityEngine.Object)calculation == (UnityEngine.Object)null) return 0f;
                if (calculation.ResultType != DataType.Float) return 0f;
                CustomSourceData[] sources = ((MapElement)axis).customCalculationSourceData;
                if (sources == null) return 0f;
                // Only axis-type sources contribute data here; button and hat sources in the list
                // are skipped, and a source whose read fails adds nothing.
                for(int i = 0; i < sources.Length; i++) {
                    float sourceValue;
                    if (sources[i] != null && sources[i].sourceType == (int)HardwareElementSourceTypeWithHat.Axis && TryReadAxisSource(sources[i], out sourceValue)) {
                        calculation.AddData(sourceValue); } }
                // The calculation must both succeed and actually produce a float; otherwise the
                // axis reads 0 instead of an unconverted result.
                if (!calculation.Process() || calculation.Result.type != DataType.Float) return 0f;
                return (float)calculation.Result; }
            return 0f; } private float GetAxisValue(DirectInputAxis axis) {
            float value;
            // Maps each DirectInputAxis to one fixed field or buffer slot of DeviceState.Axis; the
            // pairing is positional and must match how DeviceState is filled.
            switch(axis) {
            case DirectInputAxis.X:
                value = DeviceState.Axis.Axis22;
            break;
            case DirectInputAxis.Y:
                value = DeviceState.Axis.Axis23;
            break;
            case DirectInputAxis.Z:
                value = DeviceState.Axis.Axis24;
            break;
            case DirectInputAxis.RX:
                value = DeviceState.Axis.Axis13;
            break;
            case DirectInputAxis.RY:
                value = DeviceState.Axis.Axis14;
            break;
            case DirectInputAxis.RZ:
                value = DeviceState.Axis.Axis15;
            break;
            case DirectInputAxis.Slider1:
                value = DeviceState.Axis.AxisBuffer[0];
            break;
            case DirectInputAxis.Slider2:
                value = DeviceState.Axis.AxisBuffer[1];
            break;
            case DirectInputAxis.VX:
                value = DeviceState.Axis.Axis19;
            break;
            case DirectInputAxis.VY:
                value = DeviceState.Axis.Axis20;
            break;
            case DirectInputAxis.VZ:
                value = DeviceState.Axis.Axis21;
            break;
            case DirectInputAxis.VRX:
                value = DeviceState.Axis.Axis7;
            break;
            case DirectInputAxis.VRY:
                value = DeviceState.Axis.Axis8;
            break;
            case DirectInputAxis.VRZ:
                value = DeviceState.Axis.Axis9;
            break;
            case DirectInputAxis.VSlider1:
                value = DeviceState.Axis.DPadAxes[0];
            break;
            case DirectInputAxis.VSlider2:
                value = DeviceState.Axis.DPadAxes[1];
            break;
            case DirectInputAxis.AX:
                value = DeviceState.Axis.Axis1;
            break;
            case DirectInputAxis.AY:
                value = DeviceState.Axis.Axis2;
            break;
            case DirectInputAxis.AZ:
                value = DeviceState.Axis.Axis3;
            break;
            case DirectInputAxis.ARX:
                value = DeviceState.Axis.Axis4;
            break;
            case DirectInputAxis.ARY:
                value = DeviceState.Axis.Axis5;
            break;
            case DirectInputAxis.ARZ:
                value = DeviceState.Axis.Axis6;
            break;
            case DirectInputAxis.ASlider1:
                value = DeviceState.Axis.LeftStickAxes[0];
            break;
            case DirectInputAxis.ASlider2:
                value = DeviceState.Axis.LeftStickAxes[1];
            break;
            case DirectInputAxis.FX:
                value = DeviceState.Axis.Axis10;
            break;
            case DirectInputAxis.FY:
                value = DeviceState.Axis.Axis11;
            break;
            case DirectInputAxis.FZ:
                value = DeviceState.Axis.Axis12;
            break;
            case DirectInputAxis.FRX:
                value = DeviceState.Axis.Axis16;
            break;
            case DirectInputAxis.FRY:
                value = DeviceState.Axis.Axis17;
            break;
            case DirectInputAxis.FRZ:
                value = DeviceState.Axis.Axis18;
            break;
            case DirectInputAxis.FSlider1:
                value = DeviceState.Axis.OffsetValues[0];
            break;
            case DirectInputAxis.FSlider2:
                value = DeviceState.Axis.OffsetValues[1];
            break;
            // Any enum value without a case, including numbers inside 1 to 32 that have no named
            // member, reads as 0.
            default: return 0f;
            } return value; }
        private bool IsButtonPressed(MapButton button, bool[] buttons, int[] hats) {
            if(button.sourceType == HardwareElementSourceTypeWithHat.Button) {
            int index;
            // Blocking buttons are checked first: if any listed button is down, this button
            // reports released even when its own source is pressed.
            if(button.ignoreIfButtonsActive) {
            for(index = 0; index < button.ignoreIfButtonsActiveButtons.Length; index++) {
            if (buttons[button.ignoreIfButtonsActiveButtons[index]]) return false; } }
            // A chord button is pressed only when every required button is down; an empty required
            // list returns false, so a chord with nothing listed never fires.
            if(button.requireMultipleButtons) {
            bool anyRequired = false;
            for(int requiredIndex = 0; requiredIndex < button.requiredButtons.Length; requiredIndex++) {
            if (!buttons[button.requiredButtons[requiredIndex]]) return false;
            anyRequired = true; }
            if (anyRequired) return true;
            return false; }
            int sourceButton = button.sourceButton;
            // Same bounds as the button-sourced axis: outside ButtonSourceLimit or past 128 reads
            // as released.
            if (sourceButton < 0 || sourceButton >= ButtonSourceLimit || sourceButton >= 128) return false;
            return buttons[sourceButton]; }
            else if(button.sourceType == HardwareElementSourceTypeWithHat.Axis) {
            // An axis acts as a button once it passes the dead zone on the chosen side. With a
            // dead zone of 0.2, a value of 0.1 is released and 0.5 on a Positive pole is pressed,
            // while -0.5 on that pole is released.
            if (button.sourceAxis <= 0 || button.sourceAxis > 32) return false;
            float axisValue = GetAxisValue((DirectInputAxis)button.sourceAxis);
            if (MathTools.Abs(axisValue) <= button.axisDeadZone) return false;
            if(button.sourceAxisPole == Pole.Positive) {
            if (axisValue < 0f) return false; }
            else {
            if (axisValue > 0f) return false; }
            return true; }
            else if(button.sourceType == HardwareElementSourceTypeWithHat.Hat) {
            int hatIndex = button.sourceHat;
            if (hatIndex < 0 || hatIndex >= HardwareHatCount || hatIndex >= 4) return false;
            // Each HatDirection is turned into a step number from 0 (Up) clockwise to 7 (UpLeft),
            // which IsHatDirectionActive multiplies by 4500 to get the expected hat value.
            switch(button.sourceHatDirection) {
            case HatDirection.Up: return IsHatDirectionActive(hats[hatIndex], 0, button.sourceHatType);
            case HatDirection.UpRight: return IsHatDirectionActive(hats[hatIndex], 1, button.sourceHatType);
            case HatDirection.Right: return IsHatDirectionActive(hats[hatIndex], 2, button.sourceHatType);
            case HatDirection.DownRight: return IsHatDirectionActive(hats[hatIndex], 3, button.sourceHatType);
            case HatDirection.Down: return IsHatDirectionActive(hats[hatIndex], 4, button.sourceHatType);
            case HatDirection.DownLeft: return IsHatDirectionActive(hats[hatIndex], 5, button.sourceHatType);
            case HatDirection.Left: return IsHatDirectionActive(hats[hatIndex], 6, button.sourceHatType);
            case HatDirection.UpLeft: return IsHatDirectionActive(hats[hatIndex], 7, button.sourceHatType);
            } }
            else if(button.sourceType == HardwareElementSourceTypeWithHat.Custom) {
                // Custom buttons accept only calculations that declare a float result, and they
                // treat any nonzero result as pressed.
                CustomCalculation calculation = ((MapElement)button).customCalculation;
                if ((UnityEngine.Object)calculation == (UnityEngine.Object)null) return false;
                if (calculation.ResultType != DataType.Float) return false;
                CustomSourceData[] sources = ((MapElement)button).customCalculationSourceData;
                if (sources == null) return false;
                for(int i = 0; i < sources.Length; i++) {
                    if (sources[i] == null) continue;
                    // Button sources feed 1 or 0, and axis sources feed 1 for any nonzero
                    // calibrated value; sources of other types, or sources whose read fails, add
                    // nothing.
                    HardwareElementSourceTypeWithHat sourceType = (HardwareElementSourceTypeWithHat)sources[i].sourceType;
                    bool pressed;
                        switch(sourceType) {
                        case HardwareElementSourceTypeWithHat.Button:
                        if (!TryReadButtonSource(sources[i], buttons, out pressed)) continue;
                        calculation.AddData(pressed ? 1f : 0f);
                        break;
                        case HardwareElementSourceTypeWithHat.Axis:
                        float sourceValue;
                        if (!TryReadAxisSource(sources[i], out sourceValue)) continue;
                        calculation.AddData(sourceValue != 0 ? 1f : 0f);
                        break;
                        }
                }
                // A failed calculation or a non-float result counts as released.
                if (!calculation.Process()) return false;
                if (calculation.Result.type != DataType.Float) return false;
                return (float)calculation.Result != 0f; }
        return false; } private bool IsHatDirectionActive(int hatValue, int direction, HatType hatType) {
            // A negative hat value means the hat is at rest, so no direction is active.
            if (hatValue < 0) return false;
            // For unrecognised controllers a shared helper may rewrite hatType to force four-way
            // handling, or reject this direction outright.
            if (HardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType)) return false;
            // Directions are spaced 4500 apart: Up centers on 0, Right (step 2) on 9000 and UpLeft
            // (step 7) on 31500.
            int center = 4500 * direction;
            // A four-way hat accepts only the exact center value, so diagonal readings never
            // trigger its directions.
            if (hatType == HatType.Way4N && hatValue != center) return false;
            int wrapThreshold, halfRange;
            // Eight-way hats accept anything strictly within 9000 of the center, so each diagonal
            // also lights both neighbouring cardinal directions.
            if (hatType == HatType.Way4N) {
                wrapThreshold = 31500;
                halfRange = 4500;
            } else {
                wrapThreshold = 27000;
                halfRange = 9000;
            }
            // Up sits at the wrap point, so high readings are shifted down by 36000. For eight-way
            // Up, 31500 becomes -4500, which lies inside (-9000, 9000) and counts as pressed,
            // while 27000 is not shifted and stays outside.
            if (direction == 0 && hatValue > wrapThreshold) hatValue -= 36000;
            if (hatValue < center + halfRange && hatValue > center - halfRange) return true;
            return false; } private float GetHatAxisValue(int hatValue, AxisDirection direction) {
            if (hatValue < 0) return 0f;
            // Positive direction splits the hat at 9000 and 27000. Readings of 0 or 31500 give 1,
            // readings of 18000 give -1, and exactly 9000 or 27000 give 0.
            if(direction == AxisDirection.Positive) {
            if (hatValue > 27000 || hatValue < 9000) return 1f;
            if (hatValue < 27000 && hatValue > 9000) return -1f;
            return 0f; }
            // Any other direction splits at 0 and 18000. For example 9000 gives 1, 27000 gives -1,
            // and exactly 0 or 18000 gives 0.
            if (hatValue > 0 && hatValue < 18000) return 1f;
            if (hatValue > 18000) return -1f;
            return 0f; } private bool TryReadButtonSource(CustomSourceData source, bool[] buttons, out bool pressed) {
            pressed = false;
            // The type check lets callers try any source safely. False means "no reading", which
            // is different from a released button and makes the caller skip the source.
            if (source.sourceType != (int)HardwareElementSourceTypeWithHat.Button) return false;
            int buttonIndex = source.sourceButton;
            if (buttonIndex < 0 || buttonIndex >= ButtonSourceLimit || buttonIndex >= 128) return false;
            pressed = buttons[buttonIndex];
            return true; } private bool TryReadAxisSource(CustomSourceData source, out float value) {
            value = 0f;
            if (source.sourceType != (int)HardwareElementSourceTypeWithHat.Axis) return false;
            // Axis sources use the same 1 to 32 numbering as map axes; other numbers fail the
            // read.
            if (source.sourceAxis <= 0 || source.sourceAxis > 32) return false;
            value = GetAxisValue((DirectInputAxis)source.sourceAxis);
            // The range clamp runs before calibration, so a Positive-range source reading -0.4
            // enters calibration as 0.
            switch(source.sourceAxisRange) {
            case AxisRange.Positive:
            if (value < 0f) value = 0f;
            break;
            case AxisRange.Negative:
            if (value > 0f) value = 0f;
            break;
            }
            switch(source.axisCalibrationType) {
            // Raw calibration assumes a -1 to 1 span, while Calibrated uses the source's stored
            // min and max. Both apply the source's zero, lower and upper dead zones and inversion,
            // and clamp the output.
            case AxisCalibrationType.Raw:
            value = InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, -1f, 1f, source.axisDeadZone, source.axisUpperDeadZone, source.invert, false, AxisSensitivityType.Standard, 1f);
            break;
            case AxisCalibrationType.Calibrated:
            value = InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, source.axisMin, source.axisMax, source.axisDeadZone, source.axisUpperDeadZone, source.invert, false, AxisSensitivityType.Standard, 1f);
            break;
            // AxisZero only zeroes values inside a positive dead zone. With a dead zone of 0.1,
            // 0.05 becomes 0 while -0.3 passes unchanged; calibration types without a case leave
            // the clamped value as is.
            case AxisCalibrationType.AxisZero:
            if (source.axisDeadZone <= 0f) break;
            if (MathTools.Abs(value) <= source.axisDeadZone) value = 0f;
            break;
            }
            return true; } private ControlDeviceType ToControlDeviceType(HardwareMapSource source) {
            // Translates the map's declared source category into a device type; any category not
            // listed becomes Unknown.
            if (source == HardwareMapSource.Keyboard) return ControlDeviceType.Keyboard;
            if (source == HardwareMapSource.Joystick) return ControlDeviceType.Joystick;
            if (source == HardwareMapSource.Gamepad) return ControlDeviceType.Gamepad;
            if (source == HardwareMapSource.Mouse) return ControlDeviceType.Mouse;
            if (source == HardwareMapSource.Flight) return ControlDeviceType.FlightYoke;
            if (source == HardwareMapSource.Driving) return ControlDeviceType.Wheel;
            return ControlDeviceType.Unknown; } private void LoadHardwareMap() {
            // The map is chosen by the factory from a freshly built hardware description. If none
            // is found, the error is logged and AxisCount and ButtonCount keep their earlier
            // values.
            HardwareMap = HardwareMapFactory(CreateHardwareInfo());
            if (HardwareMap == null) {
            Logger.LogError("Default hardware map not found!");
            return; }
            AxisCount = HardwareMap.axisCount;
            ButtonCount = HardwareMap.buttonCount; } private void ResetState() { } private string BuildHardwareIdentifier() {
        // The identifier is five pieces joined with no separator: platform name, the numeric
        // joystick input source, a device name, the product id and the vendor id.
        string format = "{0}{1}{2}{3}{4}";
        object[] parts = new object[5];
        parts[0] = ReInput.currentPlatform.ToString();
        parts[1] = (int)InputSource.Joystick;
        // A Bluetooth device with a nonempty BluetoothName uses that name; otherwise
        // DefaultDeviceName is used.
        parts[2] = IsBluetooth && !String.IsNullOrEmpty(BluetoothName) ? BluetoothName : DefaultDeviceName;
        // The ids are written as at least four uppercase hex digits, so a product id of 26 appears
        // as 001A.
        parts[3] = ProductId.ToString("X4");
        object[] target = parts;
        int slot = 4;
        {
            // The vendor id is read from DeviceGuid rather than stored separately, and the joined
            // string is passed through the shared formatter before being returned.
            PidVid pidVid = new PidVid(DeviceGuid);
            target[slot] = pidVid.vendorId.ToString("X4");
        return InputTools.FormatHardwareIdentifierString(String.Format(format, parts)); } } }
}
