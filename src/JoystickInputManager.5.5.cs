/*
 * Samples joystick buttons on a background input thread and hands them to the main update loop,
 * and adds helpers that turn raw device data into controller values and descriptions. The
 * sampler's constructor hooks OnThreadUpdate to the alternate input thread, which reads the device
 * state each tick and queues an event only when that state has changed. On the main loop, Update3
 * selects the active update loop and then drains the queue into a recorded controller state and
 * per-loop button values. syncRoot guards the buffers that both threads touch. The device part
 * converts hat angles and custom calculation sources into axis and button values and fills bridged
 * controller descriptions.
 */
using System;
using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Platforms.DirectInput;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

// ReSharper disable once CheckNamespace
internal partial class JoystickInputManager: PlatformInputManager, IJoystickInputPlatform {

    private partial class ButtonInputSampler: IDisposable {
        private const int PoolSize = 2;
        /// <summary>
        /// ThreadCount, MaxEventCount and MaxAxisCount are passed to the event queue constructor.
        /// </summary>
        private const int ThreadCount = 2;
        private const int MaxEventCount = 128;
        private const int MaxAxisCount = 32;
        private const int InitialIndex = 0;
        private const int BaseBufferSize = 264;
        private const int ExtendedBufferSize = 272;

        /// <summary>
        /// Equals the source's button count; it sizes the loop set, bounds the loop in
        /// ProcessEvents and must match in CopyFrom.
        /// </summary>
        private readonly int sampleCount;
        private readonly ButtonLoopSet buttonLoopSet;
        private readonly DualThreadLowLevelInputEventQueue eventQueue;
        /// <summary>
        /// Set by QueueEvent and advanced with the current time on every input-thread tick while it
        /// is non-null.
        /// </summary>
        private AxisFilter pendingEvent;
        /// <summary>
        /// currentEvents receives each fresh device read; nextEvents keeps the last state that was
        /// queued, so only changes produce events.
        /// </summary>
        private readonly InputState currentEvents;
        private readonly InputState nextEvents;
        private readonly object syncRoot;
        private bool isEnabled;
        public readonly ControllerSource controllerSource;
        /// <summary>
        /// Decoded from each queued event in ProcessEvents, so it reflects the newest drained event
        /// rather than the live device.
        /// </summary>
        private readonly ControllerState eventRecorder;
        private bool isDisposed;

        public ///GETTER ONLY
            bool[] EffectiveButtonValues {
            get {
                // Arrays are reference types, so callers get the live array of the current loop
                // and any write changes the sampler's state.
                return buttonLoopSet.Current.effectiveValue;
            }
        }

        public ///GETTER ONLY
            ControllerState RecordedEvents {
            get {
                return eventRecorder;
            }
        }

        public ButtonInputSampler (ControllerSource source, UpdateLoopSetting updateLoops) {
            this.controllerSource = source;
            this.sampleCount = source.Capabilities.ButtonCount;
            this.buttonLoopSet = new ButtonLoopSet(updateLoops, this.sampleCount);
            // The first argument is a quarter of the refresh rate, truncated by the int cast: a
            // rate of 1000 gives 250, and 10 gives 2.
            eventQueue = new DualThreadLowLevelInputEventQueue (
                                (int)(InputThreadManager.JoystickRefreshRate * 0.25f),
                                MaxEventCount,
                                MaxAxisCount,
                                ThreadCount
                            );
            eventRecorder = new ControllerState ();
            currentEvents = new InputState ();
            nextEvents = new InputState ();
            syncRoot = new object ();
            // Without the alternate thread nothing fills the queue, so ProcessEvents finds no
            // events and the button values stay cleared.
            if (InputThreadManager.InputThreadAlt != null) InputThreadManager.InputThreadAlt.ThreadUpdateEvent += OnThreadUpdate;
        }

        public void Update3 () {
            // The loop is selected before draining so that the drained values land in that loop's
            // buffers.
            buttonLoopSet.SetUpdateLoop (ReInput.currentUpdateLoop);
            ProcessEvents ();
        }

        public void ClearButtonFlags () {
            buttonLoopSet.Current.ClearWasTrueThisFrame ();
        }

        /// <summary>
        /// Buffers are reset before the flag is set so the thread starts comparing against a
        /// cleared state; Disable clears the flag first so the thread stops queuing before the
        /// wipe.
        /// </summary>
        public void Enable () {
            ResetBuffers ();
            isEnabled = true;
        }

        public void Disable () {
            isEnabled = false;
            ResetBuffers ();
        }

        public void CopyFrom (ButtonInputSampler a) {
            if (a == null) return;
            if (a == this) return;
            // A null source, the same instance, or a different button count leaves this sampler
            // unchanged.
            if (a.sampleCount != sampleCount) return;

            lock (syncRoot) {
                lock (a.syncRoot) {
                    buttonLoopSet.Import (a.buttonLoopSet);
                    eventRecorder.CopyFrom (a.eventRecorder);
                    currentEvents.CopyFrom (a.currentEvents);
                    nextEvents.CopyFrom (a.nextEvents);
                    eventQueue.ImportAll (a.eventQueue);
                    // The filter is rebuilt against this sampler's own currentEvents so it does
                    // not keep referring to the source's buffer.
                    pendingEvent = AxisFilter.Create (a.pendingEvent, currentEvents);
                    isEnabled = a.isEnabled;
                }
            }
        }

        public void QueueEvent (int index, int min, int max, float deadZone) {
            lock (syncRoot) {
                // Replaces any earlier filter, so only the latest one is advanced on each tick.
                pendingEvent = new AxisFilter (this.currentEvents, index, min, max, deadZone);
            }
        }

        // Called periodically by the input thread.
        private void OnThreadUpdate () {
            // While disabled the tick returns before touching the device.
            if (!isEnabled) return;
            double time;
            // Any exception from the read or the clock drops this tick without queuing anything;
            // the next tick reads again.
            try {
                controllerSource.ReadState (this.currentEvents);
                time = ReInput.realTime;
            } catch {
                return;
            }
            lock (syncRoot) {
                if (pendingEvent != null) pendingEvent.Update2 (time);
                // Copying into nextEvents right after the write means an unchanged next tick
                // queues nothing.
                if (!this.currentEvents.IsEqualTo (this.nextEvents)) {
                    // The event handle is disposed when the using block ends, after the state and
                    // timestamp have been written into it.
                    using (var ev = eventQueue.T_CreateEvent ()) ControllerState.WriteEvent (this.currentEvents, time, ev.Event);
                    this.nextEvents.CopyFrom (this.currentEvents);
                }
            }
        }

        // Called by main update loop
        private void ProcessEvents () {
            // Events are drained in queue order; each one is decoded and every button's state is
            // pushed with that event's timestamp, so several changes between frames are all seen.
            while (eventQueue.ProcessNewEvents ()) {
                eventRecorder.LoadFromEvent (ref eventQueue.currentEvent);
                for (int i = 0; i < sampleCount; i++) {
                    buttonLoopSet.SetValue (i, eventRecorder.ButtonStates [i], eventQueue.currentEvent.GetTimestamp ());
                }
            }
        }

        /// <summary>
        /// Only the thread-shared buffers and the queue are cleared under the lock; the recorder
        /// and loop set are touched from the main loop.
        /// </summary>
        private void ResetBuffers () {
            eventRecorder.ResetState ();
            lock (syncRoot) {
                currentEvents.ResetState ();
                nextEvents.ResetState ();
                eventQueue.Clear ();
            }
            buttonLoopSet.Clear ();
        }
    }

    private partial class JoystickDevice: IInputManagerJoystick, IInputManagerJoystickPublic {
        /// <summary>
        /// A negative value means the hat is centred and gives 0, and 9000, 18000 and 27000 mark
        /// the quarter turns. For Positive, 0 or 31500 gives 1, 18000 gives -1, and exactly 9000 or
        /// 27000 gives 0. For the other direction, 0 and 18000 give 0, 9000 gives 1 and 27000 gives
        /// -1.
        /// </summary>
        private float GetHatAxisValue (int value, AxisDirection direction) {
            if (value < 0) return 0.0f;
            if (direction == AxisDirection.Positive) {
                if (value > 27000 || value < 9000) return 1.0f;
                else if (value > 9000 && value < 27000) return -1.0f;
                else return 0.0f;
            } else {
                if (value == 0 || value == 18000) return 0.0f;
                else if (value < 18000) return 1.0f;
                else return -1.0f;
            }
        }

        /// <summary>
        /// Fails with value false for a non-button source or an index outside the device's buttons;
        /// indices from 128 up fail even when ButtonCount is larger.
        /// </summary>
        private bool TryGetButtonSourceValue (HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, bool[] buttonsTemporaryArray, out bool value) {
            value = false;
            if (sourceData.sourceType != CalculatedControllerInputSourceType.Button) return false;
            int buttonIndex = sourceData.sourceButton;
            if (buttonIndex < 0 || buttonIndex >= ButtonCount) return false;
            if (buttonIndex >= 128) return false;
            value = buttonsTemporaryArray [buttonIndex];
            return true;
        }

        private bool TryGetAxisSourceValue (HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, out float value) {
            value = 0.0f;
            CalculatedControllerInputSourceType inputType = sourceData.sourceType;
            switch (inputType) {
            case CalculatedControllerInputSourceType.Axis:
                // Only axis indices 1 to 31 are read; 0 and anything from 32 up are rejected.
                if (sourceData.sourceAxis <= 0) return false;
                if (sourceData.sourceAxis >= 32) return false;
                // axis
                value = ReadDirectAxisValue ((DirectInputAxis)sourceData.sourceAxis);
                break;
            default:
                return false;
            }

            // Keeps only one half when a half range is set: with Positive, -0.4 becomes 0; with
            // Negative, 0.4 becomes 0.
            switch (sourceData.sourceAxisRange) {
            case AxisRange.Full:
                // do nothing - value doesn't need to change
                break;
            case AxisRange.Positive:
                if (value < 0.0f) value = 0.0f;
                break;
            case AxisRange.Negative:
                if (value > 0.0f) value = 0.0f;
                break;
            }

            // calibrate value
            if (sourceData.axisCalibrationType == AxisCalibrationType.Default) {
                value = InputTools.GetCalibratedAxisValueClamped (value, sourceData.axisZero, -1.0f, 1.0f, sourceData.axisDeadZone, sourceData.invert, false, AxisSensitivityType.Multiplier, 1.0f, null);
            } else if (sourceData.axisCalibrationType == AxisCalibrationType.Calibrated) {
                value = InputTools.GetCalibratedAxisValueClamped (value, sourceData.axisZero, sourceData.axisMin, sourceData.axisMax, sourceData.axisDeadZone, sourceData.invert, false, AxisSensitivityType.Multiplier, 1.0f, null);
            } else if (sourceData.axisCalibrationType == AxisCalibrationType.Uncalibrated) {
                // check deadzone for uncalibrated only
                if (sourceData.axisDeadZone > 0.0f && MathTools.Abs (value) <= sourceData.axisDeadZone) value = 0.0f;
            }

            // Success does not mean non-zero; a filtered or dead-zoned value still returns true.
            return true;
        }

        /// <summary>
        /// Any connection code not listed here maps to Custom.
        /// </summary>
        private ControlDeviceType GetControlDeviceType (ConnectionType t) {
            if (t == ConnectionType.ExtendedCode19) return ControlDeviceType.GamePad;
            else if (t == ConnectionType.ExtendedCode20) return ControlDeviceType.Wheel;
            else if (t == ConnectionType.ExtendedCode21) return ControlDeviceType.Stick;
            else if (t == ConnectionType.ExtendedCode18) return ControlDeviceType.Remote;
            else if (t == ConnectionType.ExtendedCode23) return ControlDeviceType.JoystickOrGamePad;
            else if (t == ConnectionType.ExtendedCode22) return ControlDeviceType.XboxController;
            return ControlDeviceType.Custom;
        }

        private void LoadDefaultHardwareMap () {
            hardwareMap = hardwareMapFactory (CreateHardwareInfo ());
            // When the factory returns nothing, an error is logged and the previous axis and
            // button counts are kept.
            if (hardwareMap == null) {
                Logger.LogError ("Default hardware map not found!");
                return;
            }
            axisCount = hardwareMap.axisCount;
            buttonCount = hardwareMap.buttonCount;
        }

        // no controller extensions
        private void InitializeExtension () {
        }

        private string GetHardwareIdentifier () {
            // Uses altProductName only when hasProductName is set and that name is non-empty;
            // otherwise fallbackName is used. Platform, source, name, revision and product GUID
            // are joined before formatting.
            return Rewired.Utils.InputTools.FormatHardwareIdentifierString (string.Format ("{0}{1}{2}{3}{4}", ReInput.currentPlatform.ToString (), InputSource.RawInput, (hasProductName && !String.IsNullOrEmpty (altProductName)) ? altProductName : fallbackName, hardwareRevision, productGuid));
        }

        public void Dispose3 () {
            Dispose2 (true);
            GC.SuppressFinalize (this);
        }

        ~JoystickDevice () {
            Dispose2 (false);
        }

        /// <summary>
        /// needsRefresh serves as the done flag, so later calls return at once; Defaults is
        /// disposed only on an explicit dispose, not from the finalizer.
        /// </summary>
        protected virtual void Dispose2 (bool disposing) {
            if (needsRefresh) return;
            if (disposing && Defaults != null) Defaults.Dispose ();
            needsRefresh = true;
        }

        /// <summary>
        /// Sort comparers: ascending by managerId here and by connectionIndex below.
        /// </summary>
        public static int CompareByIndex (JoystickDevice a, JoystickDevice b) {
            return a.managerId.CompareTo (b.managerId);
        }

        public static int CompareByPriority (JoystickDevice a, JoystickDevice b) {
            return a.connectionIndex.CompareTo (b.connectionIndex);
        }

        private void ClearValues () {
            // Only the first axisCount and buttonCount entries are cleared.
            for (int i = 0; i < axisCount; i++) axisValues [i] = 0.0f;
            for (int i = 0; i < buttonCount; i++) buttonValues [i] = false;
        }

        private UnknownControllerHat[] CreateDefaultHats () {
            // Only virtual devices get hats. Each of the two hats takes eight consecutive buttons:
            // hat 0 uses 128 to 135, hat 1 uses 136 to 143.
            if (!isVirtual) return null;
            var retVal = new UnknownControllerHat[2];
            for (int i = 0; i < 2; i++) {
                int buttonIndex = 128 + i * 8;
                int[] buttonIndices = new int[] {
                        buttonIndex, buttonIndex + 1, buttonIndex + 2,
                        buttonIndex + 3, buttonIndex + 4, buttonIndex + 5,
                        buttonIndex + 6, buttonIndex + 7
                    };
                var hatButtons = new UnknownControllerHat.HatButtons (buttonIndices);
                retVal [i] = new UnknownControllerHat (hatButtons);
            }
            return retVal;
        }

        private void FillControllerInfo (BridgedControllerHWInfo info) {
            info.inputManagerSource = InputSource.RawInput;
            // inputSource copies inputManagerSource, so that field has to be set first.
            info.inputSource = info.inputManagerSource;
            info.hw_productId = hardwareRevision;
            info.hw_deviceGuid = instanceGuid;
            info.hw_pidVid = new PidVid (productGuid);
            info.hw_isBluetoothDevice = hasProductName;
            info.deviceType = this.GetControlDeviceType (hardwareInfo);
            info.hardwareIdentifier = GetHardwareIdentifier ();
            info.hardwareAxisCount = hardwareAxisCount;
            info.hardwareButtonCount = ButtonCount;
            info.hardwareHatCount = HatCount;
            // An empty string stands in when altProductName is null or empty.
            info.hw_bluetoothDeviceName = !String.IsNullOrEmpty (altProductName) ? altProductName : String.Empty;
            info.hw_productName = fallbackName;
            info.definitionMatchTag = deviceDescription;
        }

        private void FillControllerInfo (BridgedController controller) {
            // The shared hardware fields are filled first, then the controller-specific ones; hats
            // stay null for non-virtual devices.
            this.FillControllerInfo (controller as BridgedControllerHWInfo);
            controller.sourceJoystick = this;
            controller.axisCount = axisCount;
            controller.buttonCount = buttonCount;
            controller.productName = fallbackName;
            controller.isXInputDevice = hasForceFeedback;
            controller.unknownControllerHats = CreateDefaultHats ();
            controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap ();
            controller.controllerTypeGuid = hardwareGuid;
            controller.instanceName = manufacturerName;
            controller.controllerExtension = extension;
        }
    }
}
