/*
 * Implements the per-device joystick entry for the DirectInput platform manager: disposal, two
 * sort comparers, turning a hat position (hundredths of a degree, negative when released) into
 * direction matches or axis values, reading custom-calculation sources from button and axis data,
 * and filling bridged-controller hardware info. LoadHardwareMap asks the resolver for a map built
 * from CreateHardwareInfo and copies its axis and button counts into fields that FillHardwareInfo
 * and ClearButtonStates later use. The controller overload of FillHardwareInfo runs the info
 * overload first, then adds the converted hardware map, counts and unknown-controller hats.
 */
using Rewired.Utils.Interfaces;
using Rewired;
using System;
using UnityEngine;

partial class DirectInputPlatformManager {

    // IInputManagerJoystick - Joystick implementation
    private partial class JoystickEntry : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {

        // IDisposable

        #region IDisposable

        public void Dispose() { // implements IDisposable.Dispose
            // Releases managed resources now; the finalizer path below passes false so the element
            // map is left alone there.
            this.Dispose(true);
            // Cleanup has already run, so the finalizer would only repeat work.
            System.GC.SuppressFinalize(this);
        }

        ~JoystickEntry() {
            // From the finalizer only the flag is set, because managed objects may already have
            // been finalized.
            this.Dispose(false);
        }

        protected virtual void Dispose(bool disposing) {

            // isPendingUpdate doubles as the already-disposed flag: the first call releases
            // resources and later calls skip straight to setting it again.
            if (!isPendingUpdate) {

                // The element map is released only on an explicit Dispose(true) call.
                if (disposing) {
                    if (elementMap != null) {
                        elementMap.Dispose();
                    }
                }

            }
            // Set after the check so any repeated Dispose call does nothing.
            isPendingUpdate = true;

        }

        #endregion

        /// <summary>
        /// Orders entries ascending by inputManagerIdValue. Explicit comparisons, not subtraction,
        /// avoid overflow with extreme ids.
        /// </summary>
        public static int CompareByIndex(DirectInputPlatformManager.JoystickEntry left, DirectInputPlatformManager.JoystickEntry right) {
            if (left.inputManagerIdValue < right.inputManagerIdValue) {
                return -1;
            }
            if (left.inputManagerIdValue > right.inputManagerIdValue) {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Orders entries ascending by productId, using the same three-way comparison as
        /// CompareByIndex.
        /// </summary>
        public static int CompareByRank(DirectInputPlatformManager.JoystickEntry left, DirectInputPlatformManager.JoystickEntry right) {
            if (left.productId < right.productId) {
                return -1;
            }
            if (left.productId > right.productId) {
                return 1;
            }
            return 0;
        }

        // Hats

        #region Hats
        private bool HatMatches(int position, int hatIndex, Rewired.Data.Mapping.HatType hatType) { // evaluates if [position] satisfies hat [hatIndex] position measured in hundredth of degrees

            // Sector length of hat measured in hundredth of degrees
            const int sectorSize = (360 * 100) / 8;

            // A negative position means the hat is centered, so no direction matches.
            if (position < 0) { // unpressed
                return false; 
            } else {
                // For unknown controllers the helper may change hatType by reference, or reject
                // the index, in which case nothing matches.
                if (hardwareMap.isUnknownController) {
                    if(!Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(hatIndex, ref hatType)) return false;
                }

                // Exact hat center
                int hatCenter = sectorSize * hatIndex;

                // Four-way hats only match exact center position
                if (hatType == Rewired.Data.Mapping.HatType.FourWay && hatCenter != position) {
                    // Example: a four-way hat index 2 has center 9000, so only a position of
                    // exactly 9000 passes.
                    return false; // not matched
                }

                // Determine match range
                int matchRange;
                if (hatType == Rewired.Data.Mapping.HatType.FourWay) {
                    matchRange = sectorSize;
                } else {
                    // An eight-way hat accepts anything within two sectors (9000) of its center,
                    // strictly exclusive on both ends.
                    matchRange = sectorSize * 2;
                }
                // Example: eight-way matchRange 9000 gives wrapThreshold 27000; a position of
                // 31500 on hat 0 becomes -4500, which lies inside (-9000, 9000) and matches.
                int wrapThreshold = (360 * 100) - matchRange;

                // Positions near the end of the circle wrap around to negative values for the first hat direction
                if (hatIndex == 0 && position > wrapThreshold) {
                    position -= 360 * 100;
                }

                // Check that the hat position is in the matching range
                return position < hatCenter + matchRange && position > hatCenter - matchRange; 
            }
        }
        #endregion Hats

        // Axes

        #region Axes

        private float GetHatAxisValue(int position, Rewired.Data.Mapping.AxisDirection direction) {
            // A released hat contributes no axis value.
            if (position < 0) return 0.0f;

            if (direction == Rewired.Data.Mapping.AxisDirection.Negative) {
                // vertical match
                if (position > 270 * 100 || position < 90 * 100) { // northern half maps to 1.0
                    // Position 0 (straight up) also falls here because it is below 9000.
                    return 1.0f;

                } else if (position < 270 * 100 && position > 90 * 100) {
                    return -1.0f; // southern half maps to -1.0
                }
                // Exactly 9000 or 27000 lies on the boundary between halves and yields 0.
                return 0.0f; // exactly east or west
            } else {
                // horizontal match
                if (position > 0 && position < 180 * 100) {
                    // Any position strictly between 0 and 18000 is on the east half; 0 and 18000
                    // themselves give 0.
                    return 1.0f;
                } else if (position > 180 * 100) {
                    return -1.0f;
                } else {
                    return 0.0f;
                }
            }
        }

        #endregion Axes

        #region Custom Calculations

        private bool TryGetCustomButtonValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, bool[] values, out bool value) {
            value = false;
            // Only button-type sources can supply a button value; value stays false otherwise.
            if (source.sourceType != Rewired.Data.Mapping.CustomControllerSourceType.ButtonValue) {
                return false;
            }
            int buttonIndex = source.sourceButton;
            // The index must be inside both the device button count and the first 128 buttons
            // before values is read.
            if (buttonIndex < 0 || buttonIndex >= ButtonCount || buttonIndex >= 128) {
                return false;
            }

            value = values[buttonIndex];
            return true;
        }

        private bool TryGetCustomAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, out float value) {
            value = 0.0f;
            if (source.sourceType != Rewired.Data.Mapping.CustomControllerSourceType.AxisValue) {
                return false;
            }
            // Axis ids 0 and 32 or above are rejected, so only 1 to 31 are read.
            if (source.sourceAxis <= 0 || source.sourceAxis >= 32) {
                return false;
            }

            value = ReadRawAxis((Rewired.Platforms.DirectInputAxis)source.sourceAxis);

            switch (source.sourceAxisRange) {
                // Positive and Negative ranges clip the raw value to one side before calibration,
                // e.g. -0.4 on a Positive range becomes 0.
                case Rewired.AxisRange.Positive: if (value < 0.0f) { value = 0.0f; } break;
                case Rewired.AxisRange.Negative: if (value > 0.0f) { value = 0.0f; } break;
                case Rewired.AxisRange.Full: break;
            }

            // Calibrate
            if (source.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Default) {
                // Use the full range
                value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, -1.0f, 1.0f, source.axisDeadZone, source.invert);
            } else if (source.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Calibrated) {
                // Calibrated sources use their own min and max instead of the full -1 to 1 range.
                value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, source.axisMin, source.axisMax, source.axisDeadZone, source.invert);
            } else if (source.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Raw) {
                // Do a simple dead zone only
                if (source.axisDeadZone > 0.0f && Rewired.Utils.MathTools.Abs(value) <= source.axisDeadZone) { value = 0.0f; }
            }

            // Any other calibration type keeps the range-clipped raw value, and the call still
            // succeeds.
            return true;
        }

        #endregion Custom Calculations

        // Properties and Methods for PlatformInputManager

        #region Property/Method Implementations

        private Rewired.ControlDeviceType GetControlDeviceType(DirectInputPlatformManager.ConnectionType connectionType) {
            // Maps each connection code to a device type; codes not listed here become Unknown.
            if (connectionType == DirectInputPlatformManager.ConnectionType.Code19) {
                return Rewired.ControlDeviceType.Joystick;
            } else if (connectionType == DirectInputPlatformManager.ConnectionType.Code20) {
                return Rewired.ControlDeviceType.Wheel;
            } else if (connectionType == DirectInputPlatformManager.ConnectionType.Code21) {
                return Rewired.ControlDeviceType.Gamepad;
            } else if (connectionType == DirectInputPlatformManager.ConnectionType.Code18) {
                return Rewired.ControlDeviceType.Driving;
            } else if (connectionType == DirectInputPlatformManager.ConnectionType.Code23) {
                return Rewired.ControlDeviceType.Flight;
            } else if (connectionType == DirectInputPlatformManager.ConnectionType.Code22) {
                return Rewired.ControlDeviceType.Gun;
            } else { // Other
                return Rewired.ControlDeviceType.Unknown;
            }
        }

        private void LoadHardwareMap() {
            // The resolver receives the hardware info built for this device and returns the map to
            // use, or null.
            hardwareMap = hardwareMapResolver(CreateHardwareInfo());
            if (hardwareMap == null) { // default map service did not return a map
                // Only logged; with no map, axisCount and buttonCount keep their earlier values.
                Rewired.Logger.LogError("Default hardware map not found!");
            }

            if(hardwareMap != null) {
                axisCount = hardwareMap.axisCount;
                buttonCount = hardwareMap.buttonCount;
            }
        }

        private void DoNothing() {
        }

        private string BuildHardwareIdentifier() {
            // The identifier joins platform, Joystick source, a name (alternateName only when
            // useAlternateName is set and it is non-empty, else fallbackName), deviceIndex and
            // mapGuid, then passes it through the formatter.
            return Rewired.Utils.InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", Rewired.ReInput.currentPlatform.ToString(), Rewired.InputSource.Joystick, useAlternateName && !string.IsNullOrEmpty(alternateName) ? alternateName : fallbackName, deviceIndex, mapGuid));
        }


        // Joystick IBridgedControllerHWSetup

        #region IBridgedControllerHWSetup

        private void FillHardwareInfo(Rewired.BridgedControllerHWInfo info) {

            // IBridgedControllerSetup

            info.inputManagerSource = Rewired.InputSource.Joystick;
            // Both source fields carry the same Joystick value.
            info.inputSource = info.inputManagerSource;
            info.deviceType = GetControlDeviceType(platform);
            info.hardwareIdentifier = BuildHardwareIdentifier();
            info.hardwareAxisCount = hardwareAxisCount;
            info.hardwareButtonCount = ButtonCount;
            info.hardwareHatCount = HatCount;

            // IBridgedControllerHWSetupPublic

            info.hw_deviceGuid = instanceGuid;
            info.hw_productName = fallbackName;
            info.hw_productId = deviceIndex;
            info.hw_pidVid = new Rewired.PidVid(mapGuid);
            info.hw_isBluetoothDevice = useAlternateName;
            // The alternate name is filled whenever it is non-empty, independent of the
            // useAlternateName flag.
            info.hw_bluetoothDeviceName = !string.IsNullOrEmpty(alternateName) ? alternateName : string.Empty;
            info.definitionMatchTag = description;

        }

        /// <summary>
        /// Fills the shared hardware fields first, then the controller-only ones.
        /// </summary>
        private void FillHardwareInfo(Rewired.BridgedController controller) {

            // Setup

            FillHardwareInfo(controller as Rewired.BridgedControllerHWInfo);

            // Set IBridgedController properties

            controller.sourceJoystick = this;
            // Requires hardwareMap to be set, which LoadHardwareMap must have done with a non-null
            // result.
            controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            controller.instanceName = productName;
            controller.productName = fallbackName;
            controller.isXInputDevice = isRemapped;
            controller.axisCount = axisCount;
            controller.buttonCount = buttonCount;
            controller.unknownControllerHats = BuildUnknownControllerHats();
            controller.controllerTypeGuid = hardwareGuid;
            controller.controllerExtension = @extension;
        }


        #endregion IBridgedControllerSetup

        #endregion Property/Method Implementations

        // Init



        private void ClearButtonStates() {
            // Resets only the first buttonCount and axisCount slots, so both arrays must be at
            // least that long.
            for (int buttonIndex = 0; buttonIndex < buttonCount; buttonIndex++) buttonValues[buttonIndex] = false;
            for (int axisIndex = 0; axisIndex < axisCount; axisIndex++) axisValues[axisIndex] = 0.0f;

        }

        /// <summary>
        /// Unknown-controller hats are produced only when hasNoGuid is set; otherwise null is
        /// returned.
        /// </summary>
        private Rewired.UnknownControllerHat[] BuildUnknownControllerHats() {

            // Create up to two unknown hats from buttons 128 and up

            if (!hasNoGuid) {
                return null;
            }

            var hats = new Rewired.UnknownControllerHat[2]; // up to two is all we support
            for (int hatIndex = 0; hatIndex < 2; hatIndex++) {

                // Hat 0 uses buttons 128 to 135 and hat 1 uses 136 to 143, one button per
                // direction.
                int firstButton = 128 + (hatIndex * 8);
                int[] buttons = new int[8];
                buttons[0] = firstButton;
                buttons[1] = firstButton + 1;
                buttons[2] = firstButton + 2;
                buttons[3] = firstButton + 3;
                buttons[4] = firstButton + 4;
                buttons[5] = firstButton + 5;
                buttons[6] = firstButton + 6;
                buttons[7] = firstButton + 7;

                var hatButtons = new Rewired.UnknownControllerHat.HatButtons(buttons);
                hats[hatIndex] = new Rewired.UnknownControllerHat(hatButtons);
            }
            return hats;

        }

    }

}
