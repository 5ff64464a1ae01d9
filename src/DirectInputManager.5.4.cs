/*
 * Two nested helpers of DirectInputManager are defined here. JoystickDevice turns custom
 * calculation data into a calibrated axis value, loads a default hardware map and fills bridged
 * controller records from its own fields, and it also supplies sort comparers and a dispose
 * pattern. HidReportDecoder subscribes to the polling thread's update event. On each tick it polls
 * the device into currentState and queues an event when the state differs from the last queued
 * one. ApplyUpdateLoop later drains the queue on the caller's thread into per-update-loop button
 * values. syncLock guards the state buffers, the queue and the pending event shared by the two
 * threads.
 */
using System;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class DirectInputManager : PlatformInputManager, IPlatformInputManager_Windows {

    // Platform Input

    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

        // Private Methods

        private bool ApplyAxisCalibration(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData customCalculationData, out float axisValue) {
            // The out value is set to 0 before any early return, so callers get 0 when the method
            // returns false. It returns false unless the source type is 1 and the axis index lies
            // in 1..31.
            axisValue = 0f;
            if(customCalculationData.sourceType != 1) return false;
            if(customCalculationData.sourceAxis <= 0) return false;
            if(customCalculationData.sourceAxis >= 32) return false;

            axisValue = ReadDirectInputAxis((DirectInputAxis)customCalculationData.sourceAxis);

            // Keep only the half of the axis in use
            switch(customCalculationData.sourceAxisRange) {

                // Example: a reading of -0.4 becomes 0 with a Positive range and stays -0.4 with a
                // Negative range. Any other range leaves the reading untouched.
                case AxisRange.Positive:
                if(axisValue < 0.0f) axisValue = 0.0f;
                break;

                case AxisRange.Negative:
                if(axisValue > 0.0f) axisValue = 0.0f;
                break;
            }

            switch(customCalculationData.axisCalibrationType) {

                // Default calibration uses fixed -1..1 bounds, while Full uses the data's own min
                // and max. Both apply the data's zero, dead zone and invert, with linear
                // sensitivity and a multiplier of 1.
                case AxisCalibrationType.Default:
                axisValue = InputTools.GetCalibratedAxisValueClamped(axisValue, customCalculationData.axisZero, -1.0f, 1.0f, customCalculationData.axisDeadZone, customCalculationData.invert, false, AxisSensitivityType.Linear, 1.0f, null);
                break;

                case AxisCalibrationType.Full:
                axisValue = InputTools.GetCalibratedAxisValueClamped(axisValue, customCalculationData.axisZero, customCalculationData.axisMin, customCalculationData.axisMax, customCalculationData.axisDeadZone, customCalculationData.invert, false, AxisSensitivityType.Linear, 1.0f, null);
                break;

                // Raw skips calibration and applies only the dead zone. Example: with a dead zone
                // of 0.1, a value of 0.05 becomes 0 and -0.2 is kept. A zero dead zone keeps every
                // value. Unlisted calibration types leave the range-clipped value as it is, and
                // the method still returns true.
                case AxisCalibrationType.Raw:
                if(customCalculationData.axisDeadZone > 0.0f && MathTools.Abs(axisValue) <= customCalculationData.axisDeadZone) {
                    axisValue = 0.0f;
                }
                break;
            }

            return true;
        }

        /// <summary>
        /// Each listed connection kind maps to the control device type of the same name. Any kind
        /// not listed maps to Other.
        /// </summary>
        private ControlDeviceType GetControlDeviceType(ConnectionKind type) {
            switch(type) {
                case ConnectionKind.Unknown:
                    return ControlDeviceType.Unknown;
                case ConnectionKind.Gamepad:
                    return ControlDeviceType.Gamepad;
                case ConnectionKind.Joystick:
                    return ControlDeviceType.Joystick;
                case ConnectionKind.Wheel:
                    return ControlDeviceType.Wheel;
                case ConnectionKind.Pedal:
                    return ControlDeviceType.Pedal;
                case ConnectionKind.Stick:
                    return ControlDeviceType.Stick;
                default:
                    return ControlDeviceType.Other;
            }
        }

        /// <summary>
        /// If the factory returns null, the error is logged and axisCount and buttonCount keep
        /// their previous values.
        /// </summary>
        private void LoadDefaultHardwareMap() {
            hardwareJoystickMap = hardwareMapFactory(CreateHardwareInfo());
            if(hardwareJoystickMap == null) {
                Logger.LogError("Default hardware map not found!");
                return;
            }
            axisCount = hardwareJoystickMap.axisCount;
            buttonCount = hardwareJoystickMap.buttonCount;
        }

        private void NoOp() {
        }

        /// <summary>
        /// The platform name, the RawInput source, a name, the product id and the base guid are
        /// joined with no separators. The alternate name is used only when useAlternateName is set
        /// and the name is non-empty; otherwise fallbackName is used.
        /// </summary>
        private string BuildHardwareIdentifier() {
            return InputTools.FormatHardwareIdentifierString(string.Format(
                "{0}{1}{2}{3}{4}",
                ReInput.currentPlatform.ToString(),
                InputSource.RawInput,
                useAlternateName && !string.IsNullOrEmpty(alternateName) ? alternateName : fallbackName,
                productId,
                baseGuid
            ));
        }

        /// <summary>
        /// The Bluetooth flag mirrors useAlternateName. The Bluetooth name falls back to an empty
        /// string when alternateName is null or empty.
        /// </summary>
        private void FillHardwareInfo(BridgedControllerHWInfo import) {
            import.inputManagerSource = InputSource.RawInput;
            import.inputSource = import.inputManagerSource;
            import.deviceType = GetControlDeviceType(stateBuffer);
            import.hardwareIdentifier = BuildHardwareIdentifier();
            import.hardwareAxisCount = baseAxisCount;
            import.hardwareButtonCount = ButtonCount;
            import.hardwareHatCount = HatCount;
            import.hw_productName = fallbackName;
            import.hw_deviceGuid = instanceGuid;
            import.hw_isBluetoothDevice = useAlternateName;
            import.hw_bluetoothDeviceName = !string.IsNullOrEmpty(alternateName) ? alternateName : string.Empty;
            import.hw_productId = productId;
            import.hw_pidVid = new PidVid(baseGuid);
            import.definitionMatchTag = serialNumber;
        }

        /// <summary>
        /// The hardware part is filled first through the base type. The controller-specific fields,
        /// such as the game hardware map built from hardwareJoystickMap, are filled afterwards.
        /// </summary>
        private void FillControllerInfo(BridgedController import) {
            FillHardwareInfo((BridgedControllerHWInfo)import);
            import.sourceJoystick = this;
            import.gameHardwareMap = hardwareJoystickMap.ToGameHardwareControllerMap();
            import.instanceName = devicePath;
            import.productName = fallbackName;
            import.axisCount = axisCount;
            import.buttonCount = buttonCount;
            import.controllerExtension = @extension;
            import.unknownControllerHats = GetUnknownControllerHats();
            import.controllerTypeGuid = HardwareGuid;
            import.isXInputDevice = isVirtual;
        }

        /// <summary>
        /// Only the first axisCount and buttonCount entries are cleared, so the arrays must be at
        /// least that long.
        /// </summary>
        private void ClearButtonAndAxisStates() {
            for(int i = 0; i < axisCount; i++) {
                axisValues[i] = 0f;
            }
            for(int i = 0; i < buttonCount; i++) {
                buttonValues[i] = false;
            }
        }

        /// <summary>
        /// Hats are built only for devices without a hardware guid; otherwise the method returns
        /// null. Each of the two hats takes eight consecutive button indices: hat 0 gets (0+16)*8 =
        /// 128..135 and hat 1 gets 136..143.
        /// </summary>
        private UnknownControllerHat[] GetUnknownControllerHats() {
            if(!hasNoHardwareGuid) return null;

            var unknownHats = new UnknownControllerHat[2];
            for(int i = 0; i < 2; i++) {
                int offset = (i + 16) * 8; // 8 buttons per hat; get the first button index
                var buttons = new int[] { offset, offset + 1, offset + 2, offset + 3, offset + 4, offset + 5, offset + 6, offset + 7 };
                var map = new UnknownControllerHat.HatButtons(buttons);
                unknownHats[i] = new UnknownControllerHat(map);
            }
            return unknownHats;
        }

        public void Dispose5() {
            Dispose4(true);
            GC.SuppressFinalize(this);
        }

        ~JoystickDevice() {
            Dispose4(false);
        }

        /// <summary>
        /// isInitialized serves as the done flag, so later calls return at once. Owner is disposed
        /// only on the explicit Dispose5 path, never from the finalizer.
        /// </summary>
        protected virtual void Dispose4(bool calledFromDispose) {
            if(isInitialized) return;
            if(calledFromDispose && Owner != null) Owner.Dispose();
            isInitialized = true;
        }

        /// <summary>
        /// Orders devices by ascending joystickId and returns 0 for equal ids, which fits a
        /// Comparison delegate for sorting.
        /// </summary>
        public static int CompareByPrimaryKey(JoystickDevice x, JoystickDevice y) {
            if(x.joystickId < y.joystickId) return -1;
            if(x.joystickId > y.joystickId) return 1;
            return 0;
        }

        /// <summary>
        /// Same shape as the primary comparer, ordered by slotIndex.
        /// </summary>
        public static int CompareBySecondaryKey(JoystickDevice x, JoystickDevice y) {
            if(x.slotIndex < y.slotIndex) return -1;
            if(x.slotIndex > y.slotIndex) return 1;
            return 0;
        }
    }

    private partial class HidReportDecoder : IDisposable {

        // Const

        private const int ThreadCount = 2;
        private const int QueueCount = 2;
        /// <summary>
        /// These values go to the event queue constructor, together with a size derived from the
        /// input thread buffer.
        /// </summary>
        private const int QueueCapacity = 128;
        private const int EventBufferSize = 32;
        private const int InitialIndex = 0;
        private const int ExtraButtonBase = 264;
        private const int ExtraButtonLimit = 268;

        // Read-only Fields

        private readonly int buttonCount;
        /// <summary>
        /// buttonLoops keeps button values for each update loop, and ButtonValues reads the current
        /// loop's effective values.
        /// </summary>
        private readonly ButtonLoopSet buttonLoops;
        private readonly DualThreadLowLevelInputEventQueue eventQueue;

        // Fields

        private PendingInputEvent pendingEvent;

        /// <summary>
        /// previousState holds the last state written to the queue, so only changed polls create
        /// events.
        /// </summary>
        private readonly ButtonStateBuffer currentState;
        private readonly ButtonStateBuffer previousState;
        private readonly object syncLock;

        private bool isEnabled;
        public readonly DirectInputJoystick Source;
        private readonly ButtonEventSorter buttonEventSet;
        private bool isDisposed;

        // Public Properties

        public bool[] ButtonValues {
            get {
                return buttonLoops.Current.effectiveValue;
            }
        }

        public ButtonEventSorter ButtonEvents {
            get {
                return buttonEventSet;
            }
        }

        // Constructors

        public HidReportDecoder(DirectInputJoystick source, UpdateLoopSetting updateLoops) {
            this.Source = source;
            this.buttonCount = source.deviceInfo.buttonCount;
            this.buttonLoops = new ButtonLoopSet(updateLoops, buttonCount);
            // The first queue size is a quarter of InputThreadContext.bufferSize, truncated by the
            // cast. For example, 1024 becomes 256 and 1030 becomes 257.
            this.eventQueue = new DualThreadLowLevelInputEventQueue((int)(InputThreadContext.bufferSize * 0.25f), QueueCapacity, EventBufferSize, ThreadCount);
            this.buttonEventSet = new ButtonEventSorter();
            this.currentState = new ButtonStateBuffer();
            this.previousState = new ButtonStateBuffer();
            this.syncLock = new object();

            // The subscription happens only if a polling thread exists at construction. Without
            // one, OnThreadUpdate never runs and no events are queued. Dispose6 removes the
            // handler.
            if(InputThreadContext.pollingThread != null) {
                InputThreadContext.pollingThread.ThreadUpdateEvent += OnThreadUpdate;
            }
        }

        // Public Methods

        public void ApplyUpdateLoop() {
            // The update loop must be selected before the queue is drained, so that drained events
            // land in that loop's values.
            this.buttonLoops.SetUpdateLoop(ReInput.currentUpdateLoop);
            SyncButtonValues();
        }

        public void ResetFrameFlags() {
            buttonLoops.Current.ClearWasTrueThisFrame();
        }

        /// <summary>
        /// State is cleared before enabling so no stale values are seen. Disable clears after
        /// turning polling off.
        /// </summary>
        public void Enable() {
            ClearAllState();
            isEnabled = true;
        }

        public void Disable() {
            isEnabled = false;
            ClearAllState();
        }

        /// <summary>
        /// Returns without change for a null source, itself or a different button count. It takes
        /// this decoder's lock first, then the source's lock.
        /// </summary>
        public void CopyFrom(HidReportDecoder from) {
            if(from == null) return;
            if(object.ReferenceEquals(from, this)) return;
            if(from.buttonCount != buttonCount) return;

            lock(syncLock) {
                lock(from.syncLock) {
                    buttonLoops.Import(from.buttonLoops);
                    buttonEventSet.CopyFrom(from.buttonEventSet);
                    currentState.CopyFrom(from.currentState);
                    previousState.CopyFrom(from.previousState);
                    eventQueue.ImportAll(from.eventQueue);
                    // The copied pending event is rebuilt around this decoder's currentState
                    // rather than the source's.
                    pendingEvent = PendingInputEvent.Create(from.pendingEvent, currentState);
                    isEnabled = from.isEnabled;
                }
            }
        }

        /// <summary>
        /// Replaces any existing pending event, which is bound to currentState.
        /// </summary>
        public void SetPendingEvent(int axis, int button, int value, float time) {
            lock(syncLock) {
                pendingEvent = new PendingInputEvent(currentState, axis, button, value, time);
            }
        }

        // Private Methods

        private void OnThreadUpdate() {
            // A disabled decoder skips polling entirely.
            if(!isEnabled) return;

            float time;
            // If polling or reading the time throws, this tick is dropped without touching the
            // queue or the buffers.
            try {
                Source.PollJoystickState(currentState);

                time = ReInput.realTime;
            } catch {
                // something went wrong when polling device. Probably disconnected.
                return; // just ignore the error
            }

            lock(syncLock) {

                // The pending event receives the tick time on every tick, before the change check.
                if(pendingEvent != null) {
                    pendingEvent.Update2(time);
                }

                if(!currentState.ValuesEqual(previousState)) {
                    // The event handle is filled inside the using block, so it is disposed right
                    // after being written.
                    using(var newEvent = eventQueue.T_CreateEvent()) {
                        ButtonEventSorter.WriteEvent(currentState, time, newEvent.Event);
                    }
                    previousState.CopyFrom(currentState);
                }
            }
        }

        /// <summary>
        /// Every new event is drained in order. For each one, the sorter reads the event and each
        /// button's state is stored with that event's timestamp. A press and a release queued
        /// within one frame therefore both reach buttonLoops.
        /// </summary>
        private void SyncButtonValues() {
            while(eventQueue.ProcessNewEvents()) {
                buttonEventSet.ReadFromEvent(ref eventQueue.currentEvent);
                for(int i = 0; i < buttonCount; i++) {
                    buttonLoops.SetValue(i, buttonEventSet.ButtonStates[i], eventQueue.currentEvent.GetTimestamp());
                }
            }
        }

        /// <summary>
        /// The sorter is reset outside the lock. The buffers and the queue are reset under the lock
        /// because the polling thread uses them. The loop values are cleared last.
        /// </summary>
        private void ClearAllState() {
            buttonEventSet.Reset();
            lock(syncLock) {
                currentState.Reset();
                previousState.Reset();
                eventQueue.Clear();
            }
            buttonLoops.Clear();
        }

        // Dispose

        public void Dispose() {
            Dispose6(true);
            GC.SuppressFinalize(this);
        }

        ~HidReportDecoder() {
            Dispose6(false);
        }

        /// <summary>
        /// Only an explicit Dispose disables the decoder and disposes the queue. The polling
        /// handler is removed on both paths, and isDisposed stops repeat runs.
        /// </summary>
        protected virtual void Dispose6(bool calledFromDispose) {
            if(isDisposed) return;
            if(calledFromDispose) {
                Disable();
                eventQueue.Dispose();
            }
            if(InputThreadContext.pollingThread != null) InputThreadContext.pollingThread.ThreadUpdateEvent -= OnThreadUpdate;
            isDisposed = true;
        }
    }
}
