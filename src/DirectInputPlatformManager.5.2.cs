/*
 * Extends two nested device classes of the DirectInput platform manager. JoystickDevice turns
 * DirectInput POV angles (hundredths of a degree, negative when centred), button arrays and axis
 * sources into Rewired values. It also builds the hardware and controller descriptions from the
 * loaded hardware map. LoadHardwareMap sets hardwareMap and the axis and button counts that
 * FillControllerInfo and ResetValues later read. ControllerEventWriter keeps one joystick's button
 * state per update loop plus axis and button event stores. Its copy and pending-update paths share
 * that state under one lock object.
 */
using System;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class DirectInputPlatformManager : PlatformInputManager, IDirectInputPlatform {

    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

        #region Static Functions

        /// <summary>
        /// Ascending order by sortOrder for use as a Comparison delegate; equal values return 0, so
        /// the relative order of ties depends on the sort that uses it.
        /// </summary>
        public static int CompareBySortOrder(JoystickDevice a, JoystickDevice b) {
            if(a.sortOrder < b.sortOrder) return -1;
            if(a.sortOrder > b.sortOrder) return 1;
            return 0;
        }

        /// <summary>
        /// Same three-way comparison as CompareBySortOrder, but keyed on SortPriority.
        /// </summary>
        public static int CompareByPriority(JoystickDevice a, JoystickDevice b) {
            if(a.SortPriority < b.SortPriority) return -1;
            if(a.SortPriority > b.SortPriority) return 1;
            return 0;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Reports whether the direction at hatIndex times 4500 (45° steps) is active for a POV
        /// angle. With an eight-way hat it accepts any angle strictly within 90° of that direction,
        /// e.g. hatIndex 2 (target 9000) with angle 4500 is true. With a four-way hat the angle
        /// must equal the target exactly.
        /// </summary>
        private bool IsHatDirectionPressed(int angle, int hatIndex, HatType hatType) {
            if(angle < 0) return false;
            // On unknown controllers the helper may change hatType by reference; when it returns
            // false, no direction counts as pressed.
            if(hardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(hatIndex, ref hatType)) return false;

            int target = 4500 * hatIndex;
            int wrapAngle, deviation;

            if(hatType == HatType.FourWay) {
                // Only the exact direction counts.
                if(angle != target) return false;
                wrapAngle = 31500;
                deviation = 4500;
            } else {
                wrapAngle = 27000;
                deviation = 9000;
            }

            // Only direction 0 straddles 360°, so angles past the wrap point are shifted negative,
            // e.g. 31500 becomes -4500 and falls inside the ±9000 window around 0.
            if(hatIndex == 0 && angle > wrapAngle) angle -= 36000;

            return (angle < target + deviation && angle > target - deviation);
        }

        /// <summary>
        /// Maps a POV angle to -1, 0 or 1 on one axis. Exact boundary angles such as 9000 or 27000
        /// for vertical, and 0 or 18000 for horizontal, give 0 rather than either sign.
        /// </summary>
        private float GetHatAxisValue(int angle, AxisDirection axisDirection) {

            if(angle < 0) return 0.0f;

            // Y-axis

            if(axisDirection == AxisDirection.Vertical) {
                // Up half of the circle (above 270° or below 90°) is +1, the down half is -1.
                if(angle > 27000 || angle < 9000) return 1.0f;
                if(angle < 27000 && angle > 9000) return -1.0f;
                return 0.0f;
            }

            // X-axis

            if(angle > 0 && angle < 18000) return 1.0f;
            if(angle > 18000) return -1.0f;
            return 0.0f;
        }

        /// <summary>
        /// Returns false, leaving result false, for any source that is not a button or whose index
        /// is negative, at or beyond ControllerButtonCount, or at 128 and above.
        /// </summary>
        private bool TryGetButtonValue(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, bool[] buttons, out bool result) {

            result = false;

            switch(sourceData.sourceType) {
                case 0: { // button
                        int buttonIndex = sourceData.sourceButton;
                        if(buttonIndex < 0 || buttonIndex >= ControllerButtonCount) return false;
                        if(buttonIndex >= 128) return false;
                        result = buttons[buttonIndex];
                        return true;
                    }
            }

            return false;
        }

        /// <summary>
        /// Reads one axis source, clips it to the configured half range, then calibrates it. It
        /// returns true once a valid axis was read, even if no calibration case matches.
        /// </summary>
        private bool TryGetAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, out float result) {

            AxisRange axisRange = default(AxisRange);
            result = 0.0f;

            switch(sourceData.sourceType) {
                case 1: { // axis
                        // Only axis ids 1 to 31 are read; 0 and anything from 32 up are rejected
                        // before the cast to DirectInputAxis.
                        if(sourceData.sourceAxis <= 0) return false;
                        if(sourceData.sourceAxis >= 32) return false;
                        result = ReadAxisSource((DirectInputAxis)sourceData.sourceAxis);
                        axisRange = sourceData.sourceAxisRange;
                        break;
                    }
                default: {
                        return false;
                    }
            }

            // Axis range

            switch(axisRange) {
                // Keeps only one sign, e.g. with Positive a reading of -0.4 becomes 0 while 0.4
                // passes unchanged.
                case AxisRange.Positive:
                    if(result < 0.0f) result = 0.0f;
                    break;
                case AxisRange.Negative:
                    if(result > 0.0f) result = 0.0f;
                    break;
            }

            // Axis calibration

            switch(sourceData.axisCalibrationType) {
                // Default calibration uses a fixed -1 to 1 range, while Calibrated below uses the
                // source's own axisMin and axisMax.
                case AxisCalibrationType.Default: {
                        bool deadZoneCancel = false;
                        result = InputTools.GetCalibratedAxisValueClamped(result, sourceData.axisZero, -1.0f, 1.0f, sourceData.axisDeadZone, sourceData.invert, deadZoneCancel, AxisSensitivityType.Multiplier, 1.0f, null);
                        break;
                    }
                case AxisCalibrationType.Raw: {
                        // Dead zone
                        if(sourceData.axisDeadZone > 0.0f && MathTools.Abs(result) <= sourceData.axisDeadZone) {
                            result = 0.0f;
                        }
                        break;
                    }
                case AxisCalibrationType.Calibrated: {
                        bool deadZoneCancel = false;
                        result = InputTools.GetCalibratedAxisValueClamped(result, sourceData.axisZero, sourceData.axisMin, sourceData.axisMax, sourceData.axisDeadZone, sourceData.invert, deadZoneCancel, AxisSensitivityType.Multiplier, 1.0f, null);
                        break;
                    }
            }

            return true;
        }

        /// <summary>
        /// Any kind not listed here maps to ControlDeviceType.Unknown.
        /// </summary>
        private ControlDeviceType GetControlDeviceType(JoystickKind kind) {
            switch(kind) {

                case JoystickKind.NativeCode19 : return ControlDeviceType.Keyboard;
                case JoystickKind.NativeCode20 : return ControlDeviceType.Joystick;
                case JoystickKind.NativeCode21 : return ControlDeviceType.Gamepad;
                case JoystickKind.NativeCode18 : return ControlDeviceType.Mouse;
                case JoystickKind.NativeCode23 : return ControlDeviceType.FlightStick;
                case JoystickKind.NativeCode22 : return ControlDeviceType.Wheel;

            }
            return ControlDeviceType.Unknown;
        }

        /// <summary>
        /// If the factory returns null, the error is logged and AxisCount and ButtonCount keep
        /// their previous values.
        /// </summary>
        private void LoadHardwareMap() {
            hardwareMap = hardwareMapFactory(CreateHardwareInfo());
            if(hardwareMap == null) {
                Logger.LogError("Default hardware map not found!");
                return;
            }
            AxisCount = hardwareMap.axisCount;
            ButtonCount = hardwareMap.buttonCount;
        }

        private void DoNothing() {
        }

        private string BuildHardwareIdentifier() {
            // The name part uses the Bluetooth device name only when the device is Bluetooth and
            // that name is non-empty, otherwise ProductName.
            return InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", ReInput.currentPlatform.ToString(), InputSource.DirectInput, IsBluetoothDevice && !string.IsNullOrEmpty(BluetoothDeviceName) ? BluetoothDeviceName : ProductName, ProductId, HardwarePidVid));
        }

        private void FillHardwareInfo(BridgedControllerHWInfo info) {
            info.inputManagerSource = InputSource.DirectInput;
            // inputSource mirrors inputManagerSource, so both report DirectInput.
            info.inputSource = info.inputManagerSource;
            info.deviceType = GetControlDeviceType(Kind);
            info.hardwareIdentifier = BuildHardwareIdentifier();
            info.hardwareAxisCount = HardwareAxisCount;
            info.hardwareButtonCount = ControllerButtonCount;
            info.hardwareHatCount = HardwareHatCount;
            info.hw_productName = ProductName;

            // base

            info.hw_deviceGuid = instanceGuid;
            info.hw_productId = ProductId;
            info.hw_pidVid = new PidVid(HardwarePidVid);
            info.hw_isBluetoothDevice = IsBluetoothDevice;
            // A null Bluetooth name is stored as an empty string.
            info.hw_bluetoothDeviceName = !string.IsNullOrEmpty(BluetoothDeviceName) ? BluetoothDeviceName : string.Empty;
            info.definitionMatchTag = DefinitionMatchTag;

        }

        /// <summary>
        /// Fills the shared hardware fields first through the base-class view, then the controller
        /// fields.
        /// </summary>
        private void FillControllerInfo(BridgedController info) {

            FillHardwareInfo((BridgedControllerHWInfo)info);

            // controller

            info.sourceJoystick = this;
            // Relies on hardwareMap having been loaded, since it is dereferenced here.
            info.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            info.instanceName = InstanceName;
            info.productName = ProductName;
            info.isXInputDevice = IsXInputDevice;
            info.axisCount = AxisCount;
            info.buttonCount = ButtonCount;
            info.unknownControllerHats = CreateUnknownHats();

            info.controllerTypeGuid = ControllerTypeGuid;
            info.controllerExtension = extension;
        }

        /// <summary>
        /// Clears only the first ButtonCount buttons and AxisCount axes, so those counts must not
        /// exceed the array lengths.
        /// </summary>
        private void ResetValues() {
            for(int i = 0; i < ButtonCount; i++) {
                ButtonStates[i] = false;
            }
            for(int i = 0; i < AxisCount; i++) {
                axisValues[i] = 0.0f;
            }
        }

        /// <summary>
        /// Built only for devices with an empty GUID; others get null. Hat 0 receives button
        /// indices 128 to 135 and hat 1 receives 136 to 143, starting where the index range
        /// accepted by TryGetButtonValue ends.
        /// </summary>
        private UnknownControllerHat[] CreateUnknownHats() {
            if(!hasEmptyGuid) return null;
            UnknownControllerHat[] array = new UnknownControllerHat[2];
            for(int j = 0; j < 2; j++) {
                int offset = 128 + (j * 8);
                var buttons = new int[8];
                buttons[0] = (offset + 0);
                buttons[1] = (offset + 1);
                buttons[2] = (offset + 2);
                buttons[3] = (offset + 3);
                buttons[4] = (offset + 4);
                buttons[5] = (offset + 5);
                buttons[6] = (offset + 6);
                buttons[7] = (offset + 7);
                var hatButtons = new UnknownControllerHat.HatButtons(buttons);
                array[j] = new UnknownControllerHat(hatButtons);
            }
            return array;
        }

        #endregion

        #region IDisposable Methods

        /// <summary>
        /// Explicit disposal path: releases PlatformData and stops the finalizer from running
        /// again.
        /// </summary>
        public void Dispose4() {
            Dispose3(true);
            GC.SuppressFinalize(this);
        }

        ~JoystickDevice() {
            // The finalizer passes false, so PlatformData is released only through Dispose4.
            Dispose3(false);
        }

        protected virtual void Dispose3(bool disposing) {
            // isDisposed makes repeated calls no-ops.
            if(isDisposed) return;
            if(disposing && PlatformData != null) {
                PlatformData.Dispose();
            }
            isDisposed = true;
        }

        #endregion
    }

    private partial class ControllerEventWriter : IDisposable {

        private const int DefaultQueueDepth = 2;
        private const int ThreadCount = 2;

        private const int EventQueueCapacity = 128;
        private const int EventQueueChunkSize = 32;

        private const int InitialCount = 0;
        private const int ExtraSlotOffsetStart = 264;
        private const int ExtraSlotOffsetEnd = 268;

        private readonly int buttonCount;
        private readonly ButtonLoopSet buttonLoop;
        private readonly DualThreadLowLevelInputEventQueue inputEventQueue;

        private ControllerInputFilter pendingUpdate;

        private readonly global::ControllerState axisEventStore;
        private readonly global::ControllerState buttonEventStore;
        private readonly object syncRoot;

        private bool isEnabled;

        public readonly ControllerJoystick Source;

        private readonly ControllerState eventBuffer;

        private bool isDisposed;

        /// <summary>
        /// Values of the button loop that is current at the time of the call.
        /// </summary>
        public bool[] ButtonStates {
            get {
                return buttonLoop.Current.effectiveValue;
            }
        }

        public ControllerState EventBuffer {
            get {
                return eventBuffer;
            }
        }

        #region Constructors

        public ControllerEventWriter(ControllerJoystick source, UpdateLoopSetting updateLoops) {
            this.Source = source;
            this.buttonCount = source.DeviceInfo.ButtonCount;

            this.buttonLoop = new ButtonLoopSet(updateLoops, buttonCount);

            // The first argument is a quarter of the refresh rate truncated to an int, e.g. 1000
            // gives 250.
            this.inputEventQueue = new DualThreadLowLevelInputEventQueue(
                (int)(InputThreadManager.RefreshRate * 0.25f),
                EventQueueCapacity,
                EventQueueChunkSize,
                ThreadCount);
            this.eventBuffer = new ControllerState();

            this.axisEventStore = new global::ControllerState();
            this.buttonEventStore = new global::ControllerState();

            this.syncRoot = new object();

            // UpdateInputState is attached only when an input thread exists; otherwise nothing
            // feeds this writer from that thread.
            if(InputThreadManager.InputThreadReference != null) InputThreadManager.InputThreadReference.ThreadUpdateEvent += new Action(UpdateInputState);
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Switches the button loop to the current update loop before reading new events, so those
        /// events land in that loop's state.
        /// </summary>
        public void SetUpdateLoop2() {
            buttonLoop.SetUpdateLoop(ReInput.currentUpdateLoop);
            ReadNewEvents();
        }

        public void ClearPressedFlags() {
            this.buttonLoop.Current.ClearWasTrueThisFrame();
        }

        /// <summary>
        /// Suspend resets state before setting isEnabled, whereas Resume sets isEnabled before
        /// resetting.
        /// </summary>
        public void Suspend() {
            ResetState();
            isEnabled = true;
        }

        public void Resume() {
            isEnabled = false;
            ResetState();
        }

        /// <summary>
        /// Ignores null, itself, and writers with a different button count, so mismatched button
        /// arrays are never copied. Both lock objects are held, this writer's first, while every
        /// store and the queue are imported.
        /// </summary>
        public void CopyFrom(ControllerEventWriter source) {

            if(source == null) return;
            if(source == this) return;
            if(source.buttonCount != buttonCount) return;

            lock(this.syncRoot) {
                lock(source.syncRoot) {

                    this.buttonLoop.Import(source.buttonLoop);
                    this.eventBuffer.CopyFrom(source.eventBuffer);
                    this.axisEventStore.CopyFrom(source.axisEventStore);
                    this.buttonEventStore.CopyFrom(source.buttonEventStore);
                    this.inputEventQueue.ImportAll(source.inputEventQueue);

                    // The copied pending update is rebuilt against this writer's own
                    // axisEventStore rather than the source's.
                    this.pendingUpdate = ControllerInputFilter.Create(source.pendingUpdate, axisEventStore);
                    this.isEnabled = source.isEnabled;
                }
            }
        }

        /// <summary>
        /// Replaces any earlier pending update under the lock; only the latest one is kept.
        /// </summary>
        public void SetPendingUpdate(int axisIndex, int inputValue, int inputTimestamp, float value) {
            lock(syncRoot) {
                pendingUpdate = new ControllerInputFilter(axisEventStore, axisIndex, inputValue, inputTimestamp, value);
            }
        }

        #endregion
    }

}
