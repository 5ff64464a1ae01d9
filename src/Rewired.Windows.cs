/*
 * Supplies two nested pieces of a DirectInput device manager: device-side helpers that compute
 * custom axis values and fill controller description objects, and a button channel that carries
 * button state from a polling thread to the main thread. The channel's thread callback compares
 * the current button states with the last published ones and queues an event only when they
 * differ. On the main thread, ApplyUpdateLoop drains that queue into per-loop button values. A
 * shared lock object guards the state sets, the pending event and the queue. Both classes use a
 * guarded dispose pattern that allows cleanup to run only once.
 */
using System;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class DirectInputManager : PlatformInputManager, IPlatformInput {

    #region Internal Classes

    private partial class DirectInputDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

        #region Methods

        #region Support Methods

        /// <summary>
        /// Returns false, with value 0, unless the source type is 1 and the source axis lies in
        /// 1..31. Otherwise it reads the raw axis, clamps it to the requested half-range, then
        /// applies the chosen calibration. For example, with a Positive range a raw -0.4 becomes 0.
        /// With calibration None and a dead zone of 0.1, a value of 0.05 becomes 0.
        /// </summary>
        private bool CalculateAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData modifier, out float value) {
            value = 0.0f;
            if (modifier.sourceType != 1) return false;
            if (modifier.sourceAxis <= 0 || modifier.sourceAxis >= 32) return false;

            value = GetRawAxisValue((DirectInputAxis)modifier.sourceAxis);

            AxisRange ar = modifier.sourceAxisRange;
            if (ar == AxisRange.Positive) {
                if (value < 0.0f) value = 0.0f; // clamp negative values
            } else if (ar == AxisRange.Negative) {
                if (value > 0.0f) value = 0.0f; // clamp positive values
            }

            // Raw calibration treats the input as spanning -1..1. Calibrated calibration uses the
            // map's own min and max instead.
            if (modifier.axisCalibrationType == AxisCalibrationType.Raw) {
                value = InputTools.GetCalibratedAxisValueClamped(
                        value,
                        modifier.axisZero,
                        -1.0f,
                        1.0f,
                        modifier.axisDeadZone,
                        modifier.invert);
            } else if (modifier.axisCalibrationType == AxisCalibrationType.Calibrated) {
                value = InputTools.GetCalibratedAxisValueClamped(
                    value,
                    modifier.axisZero,
                    modifier.axisMin,
                    modifier.axisMax,
                    modifier.axisDeadZone,
                    modifier.invert);
            } else if (modifier.axisCalibrationType == AxisCalibrationType.None) {
                if ((modifier.axisDeadZone > 0.0f) && MathTools.Abs(value) <= modifier.axisDeadZone) {
                    value = 0.0f;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps each listed category to a controller type; any category not listed falls through to
        /// Unknown.
        /// </summary>
        private ControlDeviceType ToControlDeviceType(DeviceCategory deviceType) {
            if (deviceType == DeviceCategory.Code19) return ControlDeviceType.Keyboard;
            if (deviceType == DeviceCategory.Code20) return ControlDeviceType.Joystick;
            if (deviceType == DeviceCategory.Code21) return ControlDeviceType.Gamepad;
            if (deviceType == DeviceCategory.Code18) return ControlDeviceType.Mouse;
            if (deviceType == DeviceCategory.Code23) return ControlDeviceType.Flight;
            if (deviceType == DeviceCategory.Code22) return ControlDeviceType.Driving;
            return ControlDeviceType.Unknown;
        }

        /// <summary>
        /// If the factory finds no map, this logs an error and leaves axisCount and buttonCount at
        /// their previous values. hardwareJoystickMap then stays null.
        /// </summary>
        private void LoadDefaultHardwareMap() {
            hardwareJoystickMap = hardwareMapFactory(CreateHardwareInfo());
            if (hardwareJoystickMap == null) {
                Logger.LogError("Default hardware map not found!");
                return;
            }

            axisCount = hardwareJoystickMap.axisCount;
            buttonCount = hardwareJoystickMap.buttonCount;
        }

        /// <summary>
        /// Concatenates platform, source, name, joystickIndex and hashSalt before formatting. The
        /// custom name replaces productName only when hasCustomName is set and the name is
        /// non-empty.
        /// </summary>
        private string GenerateHardwareGuidString() {
            return InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}",
                ReInput.currentPlatform.ToString(),
                InputSource.DirectInput,
                hasCustomName && !string.IsNullOrEmpty(customName) ? customName : productName,
                joystickIndex,
                hashSalt));
        }

        /// <summary>
        /// Copies device fields into the shared info object. inputSource mirrors
        /// inputManagerSource, and the Bluetooth name falls back to an empty string when customName
        /// is null or empty.
        /// </summary>
        private void FillHardwareInfo(BridgedControllerHWInfo properties) {
            properties.inputManagerSource = InputSource.DirectInput;
            properties.inputSource = properties.inputManagerSource;
            properties.hardwareIdentifier = GenerateHardwareGuidString();
            properties.deviceType = ToControlDeviceType(connection);
            properties.hardwareAxisCount = sourceAxisCount;
            properties.hardwareButtonCount = ButtonCount;
            properties.hardwareHatCount = HatCount;
            properties.hw_productName = productName;
            properties.hw_deviceGuid = instanceGuid;
            properties.hw_productId = joystickIndex;
            properties.hw_pidVid = new PidVid(hashSalt);
            properties.hw_isBluetoothDevice = hasCustomName;
            properties.hw_bluetoothDeviceName = !string.IsNullOrEmpty(customName) ? customName : string.Empty;
            properties.definitionMatchTag = serialNumber;
        }

        /// <summary>
        /// Fills the hardware fields first and then the controller-level ones. This needs
        /// hardwareJoystickMap to be non-null, because ToGameHardwareControllerMap is called on it
        /// directly.
        /// </summary>
        private void FillControllerInfo(BridgedController js) {
            FillHardwareInfo((BridgedControllerHWInfo)js);
            js.sourceJoystick = this;
            js.gameHardwareMap = hardwareJoystickMap.ToGameHardwareControllerMap();
            js.instanceName = displayName;
            js.productName = productName;
            js.isXInputDevice = isVirtual;
            js.axisCount = axisCount;
            js.buttonCount = buttonCount;
            js.unknownControllerHats = BuildUnknownControllerHats();
            js.controllerTypeGuid = hardwareGuid;
            js.controllerExtension = extension;
        }

        /// <summary>
        /// Returns null when the device has no POV. Otherwise it builds two hats of eight buttons
        /// each: hat 0 uses buttons 128..135 and hat 1 uses 136..143, in consecutive pairs per
        /// direction.
        /// </summary>
        private UnknownControllerHat[] BuildUnknownControllerHats() {
            if (!hasPov) return null;
            UnknownControllerHat[] hats = new UnknownControllerHat[2];
            for(int i = 0; i < 2; i++) {
                int idx = 128 + (i*8);
                hats[i] = new UnknownControllerHat(new UnknownControllerHat.HatButtons(new int[] {
                    idx, idx + 1, // h1
                    idx + 2, idx + 3, // h2
                    idx + 4, idx + 5, // h3
                    idx + 6, idx + 7, // h4
                }));
            }
            return hats;
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Runs the managed cleanup path and then suppresses the finalizer, because that work is
        /// already done.
        /// </summary>
        public void Dispose5() {
            Dispose4(true);
            System.GC.SuppressFinalize(this);
        }

        ~DirectInputDevice() {
            Dispose4(false);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the object and optionally also releases the managed resources.
        /// </summary>
        /// <param name='disposing'>
        /// Release both managed and unmanaged resources?
        /// Set to false only from the destructor.
        /// </param>
        protected virtual void Dispose4(bool disposing) {

            // isFirstUpdate serves as the "already cleaned up" flag. A second call returns here,
            // and RawState is disposed only on the explicit path.
            if (isFirstUpdate) return;
            if (disposing) {
                if (RawState != null) RawState.Dispose();
            }
            isFirstUpdate = true;
        }

        #endregion

        #region IInputManagerJoystickPublic Implementation

        /// <summary>
        /// Comparison delegate that orders devices by ascending inputManagerIdValue, returning 0 on
        /// ties.
        /// </summary>
        public static int CompareByPriority(DirectInputDevice i, DirectInputDevice j) {
            if (i.inputManagerIdValue < j.inputManagerIdValue) return -1;
            if (i.inputManagerIdValue > j.inputManagerIdValue) return 1;
            return 0;
        }

        /// <summary>
        /// Orders devices by ascending revision, despite the method's name.
        /// </summary>
        public static int CompareByIndex(DirectInputDevice i, DirectInputDevice j) {
            if (i.revision < j.revision) return -1;
            if (i.revision > j.revision) return 1;
            return 0;
        }

        #endregion

        #endregion
    }

    private partial class ButtonInputChannel : IDisposable {

        #region Private Class Members

        /// <summary>
        /// Number of per-index slots, taken from the joystick table's systemJoystickCount when the
        /// channel is constructed.
        /// </summary>
        private readonly int loopCount;
        private readonly ButtonLoopSet buttonLoops;
        /// <summary>
        /// Written by the polling thread in OnThreadUpdate and drained on the main thread in
        /// ProcessEvents.
        /// </summary>
        private readonly DualThreadLowLevelInputEventQueue inputEventQueue;
        private AxisFilter pendingEvent;
        /// <summary>
        /// currentStates is filled by the device update on the polling thread. previousStates holds
        /// the last states written to the queue, so unchanged polls produce no event.
        /// </summary>
        private readonly ButtonStateSet currentStates;
        private readonly ButtonStateSet previousStates;
        /// <summary>
        /// Guards the state sets, pendingEvent and queue clearing between the polling thread and
        /// callers on other threads.
        /// </summary>
        private readonly object syncLock;
        private bool isActive;

        public readonly global::DirectInputDevice parentHost;
        private readonly ButtonStateBuffer eventBuffer;

        private bool isDisposed;

        #endregion

        #region Public Properties

        /// <summary>
        /// Reads from whichever loop buttonLoops currently has selected, so the result depends on
        /// the last ApplyUpdateLoop call.
        /// </summary>
        public bool[] EffectiveValues {
            get {
                return buttonLoops.Current.effectiveValue;
            }
        }

        public ButtonStateBuffer EventBuffer { get { return eventBuffer; } }

        #endregion

        #region Constructors

        public ButtonInputChannel(global::DirectInputDevice source, UpdateLoopSetting updateLoops) {
            parentHost = source;
            loopCount = source.joystickTable.systemJoystickCount;
            buttonLoops = new ButtonLoopSet(updateLoops, loopCount);
            // Queue capacity is a quarter of the polling frequency. At 1000 Hz that gives 250
            // entries.
            inputEventQueue = new DualThreadLowLevelInputEventQueue(
                (int)(InputRuntime.joystickPollingFrequency * 0.25f), 128, 32, 2); // create an event queue that can easily store several updates worth of data in case of a stalled frame
            eventBuffer = new ButtonStateBuffer();
            currentStates = new ButtonStateSet();
            previousStates = new ButtonStateSet();
            syncLock = new object();
            // Subscription happens only when a threading service exists; Dispose6 removes the
            // handler under the same condition.
            if (InputRuntime.threading != null) InputRuntime.threading.ThreadUpdateEvent += OnThreadUpdate;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Switches to the current update loop before draining queued events, so the drained values
        /// are stored for that loop.
        /// </summary>
        public void ApplyUpdateLoop() {
            buttonLoops.SetUpdateLoop(ReInput.currentUpdateLoop);
            ProcessEvents();
        }

        public void ResetFrameFlags() {
            buttonLoops.Current.ClearWasTrueThisFrame();
        }

        /// <summary>
        /// Clears before setting isActive, so the first active thread tick compares against reset
        /// state sets.
        /// </summary>
        public void Activate() {
            // Clear event buffer
            ClearAll();
            isActive = true;
        }

        /// <summary>
        /// Sets isActive to false first so the thread callback stops producing events before the
        /// buffers are wiped.
        /// </summary>
        public void Deactivate() {
            isActive = false;
            ClearAll();
        }

        /// <summary>
        /// Silently ignores null, self and channels with a different loopCount. Both locks are held
        /// so neither channel's thread callback can change state during the copy.
        /// </summary>
        public void ImportFrom(ButtonInputChannel other) {
            if (other == null) return;
            if (other == this) return;
            if (other.loopCount != loopCount) return;

            lock (this.syncLock) {
                lock (other.syncLock) {
                    this.buttonLoops.Import(other.buttonLoops);
                    this.eventBuffer.CopyFrom(other.eventBuffer);
                    this.isActive = other.isActive;
                    this.currentStates.CopyFrom(other.currentStates);
                    this.previousStates.CopyFrom(other.previousStates);
                    this.inputEventQueue.ImportAll(other.inputEventQueue);
                    // The pending event is rebuilt against this channel's own currentStates rather
                    // than the other channel's.
                    this.pendingEvent = AxisFilter.Create(other.pendingEvent, this.currentStates);
                }
            }
        }

        public void SetPendingEvent(int joystickId, int axis, int button, float timestamp) {
            lock (this.syncLock) {
                // Replaces any earlier pending event; OnThreadUpdate feeds it one sample per tick.
                this.pendingEvent = new AxisFilter(this.currentStates, joystickId, axis, button, timestamp);
            }
        }

        #endregion

        #region Private Methods

        private void OnThreadUpdate() {
            // Only update if active
            if (!isActive) return;

            // Update device info if needed
            float time;
            // An exception from the device update or the time read silently skips this tick;
            // nothing is queued.
            try {
                lock (this.syncLock) {
                    parentHost.UpdateDevicesIfNeeded(currentStates);
                }
                time = ReInput.realTime;
            } catch {
                return;
            }

            lock (this.syncLock) {
                if (this.pendingEvent != null) {
                    this.pendingEvent.ProcessSample(time);
                }
                // Unchanged states end the tick here, so the queue holds only changes.
                if (currentStates.ContentEquals(previousStates)) return;

                using (DualThreadLowLevelInputEventQueue.INewEventWrapper newEventWrapper = inputEventQueue.T_CreateEvent()) {
                    ButtonStateBuffer.WriteToEvent(currentStates, time, newEventWrapper.Event);
                }
                // Recorded after the event is written, so the next comparison is made against what
                // was actually published.
                previousStates.CopyFrom(currentStates);
            }
        }

        #region Threading

        /// <summary>
        /// Runs on the main thread. Each dequeued event is decoded into eventBuffer, and every
        /// index is then stored with that event's timestamp.
        /// </summary>
        private void ProcessEvents() {
            while (inputEventQueue.ProcessNewEvents()) {
                eventBuffer.ReadFromEvent(ref inputEventQueue.currentEvent);
                // set values
                for (int i = 0; i < loopCount; i++) {
                    buttonLoops.SetValue(i, eventBuffer.ButtonStates[i], inputEventQueue.currentEvent.GetTimestamp());
                }
            }
        }

        /// <summary>
        /// eventBuffer and buttonLoops are reset outside the lock; the sets and queue that the
        /// thread callback touches are cleared under it.
        /// </summary>
        private void ClearAll() {
            eventBuffer.ResetState();
            lock (this.syncLock) {
                this.currentStates.ResetState();
                this.previousStates.ResetState();
                inputEventQueue.Clear();
            }
            buttonLoops.Clear();
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose() {
            Dispose6(true);
            System.GC.SuppressFinalize(this);
        }

        ~ButtonInputChannel() {
            Dispose6(false);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the object and optionally also releases the managed resources.
        /// </summary>
        /// <param name='disposing'>
        /// Release both managed and unmanaged resources?
        /// Set to false only from the destructor.
        /// </param>
        protected virtual void Dispose6(bool disposing) {
            // The isDisposed flag makes repeat calls return immediately. Unsubscribing happens on
            // both paths, but deactivating and disposing the queue happen only on the explicit
            // path.
            if (isDisposed) return;
            if (disposing) {
                Deactivate();
                inputEventQueue.Dispose();
            }
            if (InputRuntime.threading != null) InputRuntime.threading.ThreadUpdateEvent -= OnThreadUpdate;
            isDisposed = true;
        }

        #endregion

        #region Private Functions

        private static float NormalizeRawAxis(int axisValue) {
            if (axisValue == 0) return 0.0f;
            return MathTools.Clamp(MathTools.Abs(axisValue) / 65535f * MathTools.Sign(axisValue), -1.0f, 1.0f);
        }

        #endregion

        #endregion
    }

    #endregion
}
