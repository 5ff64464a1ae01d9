/*
 * Helpers for a DirectInput/raw-input joystick handler and a per-device report stream. The handler
 * turns hat readings given in hundredths of a degree into direction flags and axis values,
 * resolves custom-calculation sources against button and axis data, and fills bridged controller
 * records from its hardware map and identity fields. ControllerReportStream connects two threads:
 * while enabled, the input service thread reads the device into secondaryState and packs it into a
 * dual ring buffer under stateLock, and the main loop calls ProcessFrame to read into primaryState
 * and advance an optional sample loop. CopyFrom and OnThreadUpdate share writeBuffer as scratch
 * space, and both use it only while holding stateLock.
 */
using System;

using Rewired;
using Rewired.Config;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Platforms;
using Rewired.Interfaces;
using Rewired.Data.Mapping;

internal partial class DirectInputJoystickManager : PlatformInputManager, IHidInputHost {

    private partial class HardwareJoystickHandler : IInputManagerJoystick, IInputManagerJoystickPublic {

        /// <summary>
        /// Returns whether the hat reading lies within the direction at index angle, where
        /// comparison is angle times 4500. Switch8Way requires an exact match, e.g. angle 1 needs
        /// value 4500. Other types accept the open window comparison ±9000: angle 2 (9000) is
        /// active for values 1 to 17999, and for angle 0 a value such as 31500 wraps to -4500 and
        /// counts as active.
        /// </summary>
        private bool IsHatDirectionActive(int value, int angle, HatType hatType) {
            // A negative value means the hat is centred, so no direction is active.
            if(value < 0) return false;

            if(this.hardwareMap.isUnknownController) {
                // For unknown controllers the helper may change hatType through ref, or reject
                // this angle outright.
                if(!InputTools.HandleForced4WayHatsOnUnknownControllers(angle, ref hatType)) return false;
            }

            int comparison = angle * 4500;

            // Direction
            int maxAngle;
            int range;
            if(hatType == HatType.Switch8Way) {
                if(value != comparison) return false;
                maxAngle = 31500;
                range = 4500;
            } else {
                maxAngle = 27000;
                range = 9000;
            }

            // Only angle 0 straddles the 0/36000 seam, so readings above maxAngle are shifted
            // negative to fall inside the window centred on zero.
            if(angle == 0 && value > maxAngle) value -= 36000;

            return value < (comparison + range) && value > (comparison - range);
        }

        /// <summary>
        /// Maps a hat reading to -1, 0 or 1. Positive gives 1 above 27000 or below 9000 (0
        /// included), -1 strictly between 9000 and 27000, and 0 exactly at 9000 or 27000. Any other
        /// direction gives 1 strictly between 0 and 18000, -1 above 18000, and 0 at 0 or 18000.
        /// </summary>
        private float GetHatAxisValue(int value, AxisDirection direction) {
            if(value < 0) return 0.0f;

            // Angle is in 1/100th degrees
            switch(direction) {
                case AxisDirection.Positive: {
                        if(value > 27000 || value < 9000) {
                            return 1.0f;
                        } else if(value > 9000 && value < 27000) {
                            return -1.0f;
                        } else {
                            return 0.0f;
                        }
                    }
                default: {
                        if(value > 0 && value < 18000) return 1.0f;

                        if(value > 18000) {
                            return -1.0f;
                        } else {
                            return 0.0f;
                        }
                    }
            }
        }

        /// <summary>
        /// Returns false, with value false, unless the source is a button index that is valid for
        /// both ButtonCount and the 128-entry limit.
        /// </summary>
        private bool TryGetButtonFromSource(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData calculation, bool[] buttonValues, out bool value) {
            value = false;

            if(calculation.sourceType != HardwareJoystickMap.Platform_RawOrDirectInput.SourceType.Button) return false;

            int buttonIndex = calculation.sourceButton;
            if(buttonIndex < 0 || buttonIndex >= this.ButtonCount || buttonIndex >= 128) return false;

            value = buttonValues[buttonIndex];

            return true;
        }

        /// <summary>
        /// Succeeds only for axis sources with an index from 1 to 31. Index 0 and negative indices
        /// return false. The raw value is clipped to the requested half range, e.g. -0.4 becomes 0
        /// for Positive, and is then calibrated. Any calibration type not listed leaves the clipped
        /// value unchanged.
        /// </summary>
        private bool TryGetAxisFromSource(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData calculation, out float value) {
            value = 0.0f;

            if(calculation.sourceType != HardwareJoystickMap.Platform_RawOrDirectInput.SourceType.Axis) return false;

            if(calculation.sourceAxis > 0) {
                if(calculation.sourceAxis >= 32) return false;

                // Get the raw axis value
                value = GetAxisValue((DirectInputAxis)calculation.sourceAxis);

                // Translate the value to the requested axis range
                switch(calculation.sourceAxisRange) {
                    case AxisRange.Full: {
                            // no translation required
                        }
                        break;
                    case AxisRange.Positive: {
                            if(value < 0.0f) {
                                value = 0.0f;
                            } // else keep value
                        }
                        break;
                    case AxisRange.Negative: {
                            if(value > 0.0f) {
                                value = 0.0f;
                            }
                        }
                        break;
                }

                // Apply calibration
                switch(calculation.axisCalibrationType) {
                    case AxisCalibrationType.Default: {
                            value = InputTools.GetCalibratedAxisValueClamped(value, calculation.axisZero, -1.0f, 1.0f, calculation.axisDeadZone, calculation.invert, false);
                        }
                        break;
                    case AxisCalibrationType.ScrollWheel: {
                            value = InputTools.GetCalibratedAxisValueClamped(value, calculation.axisZero, calculation.axisMin, calculation.axisMax, calculation.axisDeadZone, calculation.invert, false);
                        }
                        break;
                    // Raw keeps the value uncalibrated and only zeroes readings inside the dead
                    // zone, e.g. 0.05 with a dead zone of 0.1 becomes 0.
                    case AxisCalibrationType.Raw: {
                            // Apply dead zone
                            if(MathTools.Abs(value) <= calculation.axisDeadZone) value = 0.0f;
                        }
                        break;
                }

                return true;
            }
            return false; // No other types of custom calculations
        }

        private ControlDeviceType GetControllerDeviceType(ControllerKind controllerType) {
            switch(controllerType) {
                case ControllerKind.Joystick: return ControlDeviceType.Joystick;
                case ControllerKind.Gamepad: return ControlDeviceType.Gamepad;
                case ControllerKind.Wheel: return ControlDeviceType.Wheel;
                case ControllerKind.FlightSim: return ControlDeviceType.FlightSim;
                case ControllerKind.HandTracker: return ControlDeviceType.HandTracker;
                case ControllerKind.Other: return ControlDeviceType.Other;
                default: return ControlDeviceType.Unknown;
            }
        }

        /// <summary>
        /// If the resolver finds no map, the error is logged and axisCount and buttonCount keep
        /// their previous values, while hardwareMap is left null.
        /// </summary>
        private void LoadDefaultHardwareMap() {
            this.hardwareMap = mapResolver.Invoke(CreateHardwareInfo());
            if(this.hardwareMap == null) {
                Logger.LogError("Default hardware map not found!");
                return;
            }
            this.axisCount = this.hardwareMap.axisCount;
            this.buttonCount = this.hardwareMap.buttonCount;
        }

        private void EmptyHook() {
        }

        /// <summary>
        /// The five parts are joined with no separator before formatting. productName is used only
        /// when useProductName is set and the name is non-empty; otherwise fallbackName is used.
        /// </summary>
        private string BuildHardwareIdentifier() {
            return InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", 
                ReInput.currentPlatform.ToString(),
                InputSource.RawInput, 
                useProductName && !string.IsNullOrEmpty(productName) ? productName : fallbackName,
                hardwareFlags,
                identityGuid
                ));
        }

        /// <summary>
        /// hardwareAxisCount comes from rawAxisCount, while the BridgedController overload below
        /// sets axisCount from the map-derived count, so the two can differ.
        /// </summary>
        private void FillHardwareInfo(BridgedControllerHWInfo c) {
            c.inputManagerSource = InputSource.RawInput;
            c.inputSource = c.inputManagerSource;
            c.deviceType = GetControllerDeviceType(joystickData);
            c.hardwareIdentifier = BuildHardwareIdentifier();
            c.hardwareAxisCount = rawAxisCount;
            c.hardwareButtonCount = ButtonCount;
            c.hardwareHatCount = HatCount;
            c.hw_productName = fallbackName;
            c.hw_deviceGuid = instanceGuid;
            c.hw_productId = hardwareFlags;
            c.hw_pidVid = new PidVid(identityGuid);
            c.hw_isBluetoothDevice = useProductName;
            // Falls back to an empty string, so the field is never null.
            c.hw_bluetoothDeviceName = !string.IsNullOrEmpty(productName) ? productName : string.Empty;
            c.definitionMatchTag = sourceName;
        }

        private void FillHardwareInfo(BridgedController c) {
            // Fills the shared hardware fields first, then adds the instance-specific ones.
            FillHardwareInfo((BridgedControllerHWInfo)c);
            c.sourceJoystick = this;
            c.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            c.instanceName = deviceName;
            c.productName = fallbackName;
            c.isXInputDevice = isMapped;
            c.axisCount = axisCount;
            c.buttonCount = buttonCount;
            c.unknownControllerHats = BuildUnknownControllerHats();
            c.controllerTypeGuid = HardwareGuid;
            c.controllerExtension = extension;
        }

        /// <summary>
        /// Loops only up to buttonCount and axisCount, so both arrays must be at least that long.
        /// </summary>
        private void ResetButtonAndAxisValues() {
            for(int i = 0; i < buttonCount; ++i) {
                buttonValues[i] = false;
            }
            for(int i = 0; i < axisCount; ++i) {
                axisValues[i] = 0.0f;
            }
        }

        /// <summary>
        /// Returns null unless guidMissing is set. Otherwise it builds two hats of eight
        /// consecutive button indices: hat 0 uses 128–135 and hat 1 uses 136–143. These indices
        /// start at 128, a range that TryGetButtonFromSource rejects.
        /// </summary>
        private UnknownControllerHat[] BuildUnknownControllerHats() {
            if(!guidMissing) return null;

            var hats = new UnknownControllerHat[2];

            for(int i = 0; i < 2; i++) {
                int startButtonIndex = 128 + (i * 8);
                var indices = new int[8];
                indices[0] = startButtonIndex;
                indices[1] = startButtonIndex + 1;
                indices[2] = startButtonIndex + 2;
                indices[3] = startButtonIndex + 3;
                indices[4] = startButtonIndex + 4;
                indices[5] = startButtonIndex + 5;
                indices[6] = startButtonIndex + 6;
                indices[7] = startButtonIndex + 7;
                var buttons = new UnknownControllerHat.HatButtons(indices);
                hats[i] = new UnknownControllerHat(buttons);
            }

            return hats;
        }

        /// <summary>
        /// Disposes MapData and suppresses the finalizer, so cleanup does not run a second time
        /// from the finalizer.
        /// </summary>
        public void Dispose3() {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        ~HardwareJoystickHandler() {
            Dispose2(false);
        }

        /// <summary>
        /// isInitialized acts as the completion flag here. After the first call it is set, and
        /// every later call returns at once. MapData is disposed only on the explicit path
        /// (disposing true), not from the finalizer.
        /// </summary>
        protected virtual void Dispose2(bool disposing) {
            if(isInitialized) return;
            if(disposing) {
                if(MapData != null) MapData.Dispose();
            }
            isInitialized = true;
        }

        /// <summary>
        /// Sorts in ascending order of inputManagerIdValue and returns 0 for equal ids, which fits
        /// a Comparison delegate for List.Sort.
        /// </summary>
        public static int CompareByPriority(HardwareJoystickHandler x, HardwareJoystickHandler y) {
            if(x.inputManagerIdValue < y.inputManagerIdValue) return -1;
            if(x.inputManagerIdValue > y.inputManagerIdValue) return 1;
            return 0;
        }

        /// <summary>
        /// Same ascending pattern as above, keyed on productVersion.
        /// </summary>
        public static int CompareByRank(HardwareJoystickHandler x, HardwareJoystickHandler y) {
            if(x.productVersion < y.productVersion) return -1;
            if(x.productVersion > y.productVersion) return 1;
            return 0;
        }
    }

    private partial class ControllerReportStream : IDisposable {

        private const int PrimaryRingCount = 2;
        private const int SecondaryRingCount = 2;
        private const int ButtonIndexLimit = 128;
        private const int InitialReportOffset = 0;
        private const int ReportDataOffset = 264;
        /// <summary>
        /// Size in bytes of one packed report, used both for the ring buffer slots and for
        /// writeBuffer.
        /// </summary>
        private const int ReportBufferSize = 268;

        readonly private int axisCount;
        readonly private ButtonLoopSet buttonSet; // using button loop set for "current frame" tracking
        readonly private DualRingReportBuffer reportBuffer;

        public readonly HardwareJoystickSource Source;
        readonly private DeviceReportState primaryState;
        private ButtonSampleLoop sampleLoop;
        readonly private DeviceReportState secondaryState;
        private readonly object stateLock;
        private byte[] rawData;
        private byte[] writeBuffer;
        private bool isEnabled;
        private DeviceReportState activeState;
        private bool disposed;

        /// <summary>
        /// Returns the effective button values of the update loop that was last selected with
        /// SetUpdateLoop.
        /// </summary>
        public bool[] ButtonValues { get { return buttonSet.Current.effectiveValue; } }
        public DeviceReportState CurrentState { get { return activeState; } }

        public ControllerReportStream(HardwareJoystickSource source, UpdateLoopSetting updateLoops) {
            Source = source;
            // The readonly field named axisCount is filled from the map's buttonCount. That value
            // sizes the button set, and CopyFrom compares it.
            axisCount = source.defaultHardwareMap.buttonCount;
            reportBuffer = new DualRingReportBuffer(ReportBufferSize, 25);

            buttonSet = new ButtonLoopSet(updateLoops, axisCount);
            // rawData refers to the ring buffer's read buffer itself rather than to a separate
            // array.
            rawData = reportBuffer.ReadBuffer;
            writeBuffer = new byte[ReportBufferSize];
            primaryState = new DeviceReportState();
            activeState = primaryState;
            ClearState(primaryState);

            secondaryState = new DeviceReportState();
            ClearState(secondaryState);
            // The lock and both states are ready before the thread handler is subscribed, because
            // OnThreadUpdate locks stateLock and writes secondaryState.
            stateLock = new object();

            if(InputServiceThread.Instance != null) {
                InputServiceThread.Instance.ThreadUpdateEvent += OnThreadUpdate;
            }
        }

        // One frame
        public void ProcessFrame() {
            // The update loop is selected before reading, so this frame's data goes to the button
            // set for the current loop.
            buttonSet.SetUpdateLoop(ReInput.currentUpdateLoop);
            ReadReport(primaryState);
            if(null != sampleLoop) {
                // The sample loop advances with real time after the primary state has been read.
                sampleLoop.Update2(ReInput.realTime);
            }
        }

        public void ClearFrameFlags() {
            // Clears the per-frame flags for the current update loop only.
            buttonSet.Current.ClearWasTrueThisFrame();
        }

        public void Enable() {
            isEnabled = true;
        }

        public void Disable() {
            isEnabled = false;
            ClearStates(); // clear button states we were sending
        }

        /// <summary>
        /// Returns without changes for null, for itself, or when the counts differ. The locks are
        /// taken in the order this stream, then j. Each state is copied by packing it into
        /// writeBuffer and unpacking it, with both using one realTime stamp.
        /// </summary>
        public void CopyFrom(ControllerReportStream j) {
            if(j == null) return;
            if(j == this) return;
            if(j.axisCount != axisCount) return; // not same type of controller
            float realTime = ReInput.realTime;
            lock(stateLock) {
                lock(j.stateLock) {
                    buttonSet.Import(j.buttonSet); // Important! Preserve button state
                    PackState(j.primaryState, realTime, writeBuffer);
                    UnpackState(writeBuffer, primaryState);
                    PackState(j.secondaryState, realTime, writeBuffer);
                    UnpackState(writeBuffer, secondaryState);
                    // If no sample loop is created, activeState keeps its previous value rather
                    // than being reset to primaryState.
                    sampleLoop = ButtonSampleLoop.Create(j.sampleLoop, primaryState);
                    if(sampleLoop != null) {
                        activeState = sampleLoop.State;
                    }
                    isEnabled = j.isEnabled;
                }
            }
        }

        /// <summary>
        /// Replaces any existing sample loop. CurrentState then reports the loop's state instead of
        /// primaryState.
        /// </summary>
        public void InitializeSampleLoop(int start, int count, int step, float interval) {
            sampleLoop = new ButtonSampleLoop(primaryState, start, count, step, interval);
            activeState = sampleLoop.State;
        }

        /// <summary>
        /// Runs on the input service thread and does nothing until Enable has been called.
        /// </summary>
        private void OnThreadUpdate() {
            if(!isEnabled) return;

            lock(stateLock) { // Ensure no one else can read any partially filled or changed buffers
                float time;
                try {
                    Source.GetInputState(secondaryState);
                    time = ReInput.realTime;
                } catch {
                    // If reading the device or the clock throws, this update's report is dropped
                    // and the buffer is left as it was.
                    return;
                }

                // Packing and writing stay inside the lock because writeBuffer is also used by
                // CopyFrom.
                PackState(secondaryState, time, writeBuffer);
                reportBuffer.Write(writeBuffer, ReportBufferSize); // Write the new input so it can be read
            }
        }
    }
}
