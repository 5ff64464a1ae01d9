/*
 * Two nested helpers of a DirectInput joystick manager. JoystickDevice reads custom-calculation
 * source values from a button array or a calibrated direct axis, loads its hardware map and fills
 * the bridged controller and hardware info records built from the device fields. ButtonEventBuffer
 * moves device state between threads. An input-thread callback polls the device into
 * currentEvents, applies any pending axis change and queues timestamped snapshots. On the main
 * thread, ApplyUpdateLoop drains that queue into axisState and the per-update-loop button values.
 * syncLock guards the state the two threads share, and nothing is polled until Start sets
 * isActive.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Utils.Classes.Utility;

internal partial class DirectInputJoystickManager : PlatformInputManager, IJoystickManager
{

    private partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
    {

        #region Private Methods

        /// <summary>
        /// Returns false, with result false, unless the source is a button whose index is below
        /// both buttonCount and 128. For example, with buttonCount 200, index 150 is rejected. The
        /// state array must be at least that long.
        /// </summary>
        private bool GetCustomCalculationSourceValue(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData data, bool[] state, out bool result)
        {
            result = false;
            if (data.sourceType != InputSourceType.Button) return false;
            int sourceButton = data.sourceButton;
            if (sourceButton < 0 || sourceButton >= this.buttonCount || sourceButton >= 128) return false;
            result = state[sourceButton];
            return true;
        }

        /// <summary>
        /// Only axis ids 1 through 31 are accepted. The range filter runs before calibration, so
        /// any inversion applies to the already clipped value.
        /// </summary>
        private bool ComputeAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData data, out float result)
        {
            result = 0f;
            if (data.sourceType != InputSourceType.Axis) return false;
            if (data.sourceAxis <= 0 || data.sourceAxis >= 32) return false;
            result = GetDirectAxisValue((Rewired.Platforms.DirectInputAxis)data.sourceAxis);
            AxisRange range = data.sourceAxisRange;
            switch (range)
            {
            case AxisRange.Positive:
                {
                    // Positive range keeps only the upper half: -0.4 becomes 0 and 0.4 stays 0.4.
                    // Negative does the mirror image, and any other range passes through
                    // unchanged.
                    if (result < 0f)
                    {
                        result = 0f;
                    }
                    break;
                }
            case AxisRange.Negative:
                {
                    if (result > 0f)
                    {
                        result = 0f;
                    }
                    break;
                }

            }

            // Calibrate
            if (data.axisCalibrationType == AxisCalibrationType.Default)
            {
                // Default calibration assumes a -1..1 span around the configured zero and applies
                // the dead zone and invert.
                result = InputTools.GetCalibratedAxisValueClamped(result, data.axisZero, -1f, 1f, data.axisDeadZone, data.invert, false, AxisSensitivityType.Multiplier, 1f, null);
            }
            else if (data.axisCalibrationType == AxisCalibrationType.Raw)
            {
                // Raw calibration only applies the dead zone and ignores invert. With a dead zone
                // of 0.1, -0.08 becomes 0 and 0.15 stays 0.15.
                if (data.axisDeadZone > 0f && MathTools.Abs(result) <= data.axisDeadZone)
                {
                    result = 0f;
                }
            }
            else if (data.axisCalibrationType == AxisCalibrationType.Calibrated)
            {
                // Calibrated uses the stored min and max instead of the fixed -1..1 span.
                result = InputTools.GetCalibratedAxisValueClamped(result, data.axisZero, data.axisMin, data.axisMax, data.axisDeadZone, data.invert, false, AxisSensitivityType.Multiplier, 1f, null);
            }

            // Still returns true when the calibration type matches none of the three branches,
            // leaving the range-filtered value uncalibrated.
            return true;
        }

        /// <summary>
        /// Any ControllerKind not listed here maps to Custom.
        /// </summary>
        private ControlDeviceType GetControlDeviceType(ControllerKind deviceType)
        {
            switch (deviceType)
            {
                case ControllerKind.Standard:
                    return ControlDeviceType.Joystick;
                case ControllerKind.Gamepad:
                    return ControlDeviceType.Gamepad;
                case ControllerKind.Wheel:
                    return ControlDeviceType.Wheel;
                case ControllerKind.Mouse:
                    return ControlDeviceType.Mouse;
                case ControllerKind.Touch:
                    return ControlDeviceType.Touch;
                case ControllerKind.Unknown:
                    return ControlDeviceType.Unknown;
                default:
                    return ControlDeviceType.Custom;
            }
        }

        private void LoadDefaultHardwareMap()
        {
            // The resolver receives a fresh hardware info record, so the map choice depends on
            // what FillHardwareInfo puts into it.
            hardwareMap = hardwareMapResolver(CreateHardwareInfo());
            // When no map is found, the error is logged and axisCount and buttonCount2 keep their
            // previous values. FillControllerInfo calls a method on hardwareMap, so it needs a map
            // loaded here first.
            if (hardwareMap == null)
            {
                Logger.LogError("Default hardware map not found!");
                return;
            }

            axisCount = hardwareMap.axisCount;

            buttonCount2 = hardwareMap.buttonCount;
        }

        private string BuildHardwareIdentifier()
        {
            string idString = "{0}{1}{2}{3}{4}";
            // Five parts are joined with no separator: platform, JoystickAPI source, a name,
            // vendorId and hardwareGuidSeed. alternateName is used only when useFallbackName is
            // set and alternateName is non-empty; otherwise fallbackName is used.
            idString = string.Format(idString, ReInput.currentPlatform.ToString(), InputSource.JoystickAPI, (useFallbackName && !string.IsNullOrEmpty(alternateName)) ? alternateName : fallbackName, vendorId, hardwareGuidSeed);
            return InputTools.FormatHardwareIdentifierString(idString);
        }

        private void FillHardwareInfo(BridgedControllerHWInfo hwInfo)
        {
            hwInfo.inputManagerSource = InputSource.JoystickAPI;
            // inputSource is copied from inputManagerSource, so the two fields always start out
            // equal.
            hwInfo.inputSource = hwInfo.inputManagerSource;
            hwInfo.deviceType = GetControlDeviceType(State);
            hwInfo.hardwareIdentifier = BuildHardwareIdentifier();
            hwInfo.hardwareAxisCount = productVendor;
            hwInfo.hardwareButtonCount = buttonCount;
            hwInfo.hardwareHatCount = hatCount;
            hwInfo.hw_productName = fallbackName;
            hwInfo.hw_deviceGuid = instanceGuid;
            hwInfo.hw_productId = vendorId;
            hwInfo.hw_pidVid = new PidVid(hardwareGuidSeed);
            hwInfo.hw_isBluetoothDevice = useFallbackName;
            // A missing alternateName is stored as an empty string, never null.
            hwInfo.hw_bluetoothDeviceName = !string.IsNullOrEmpty(alternateName) ? alternateName : string.Empty;
            hwInfo.definitionMatchTag = hardwareLabel;
        }

        private void FillControllerInfo(BridgedController result)
        {
            // result is passed where a BridgedControllerHWInfo is expected, so the hardware fields
            // are filled first. Then the controller-level fields below are added.
            FillHardwareInfo(result);

            // Populate controller info
            result.sourceJoystick = this;
            result.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            result.instanceName = devicePath;
            result.productName = fallbackName;
            result.isXInputDevice = isHidden;
            result.axisCount = axisCount;
            result.buttonCount = buttonCount2;
            // This is null unless hasEmptyMapGuid is set; see CreateUnknownHats.
            result.unknownControllerHats = CreateUnknownHats();
            result.controllerTypeGuid = HardwareMapGuid;
            result.controllerExtension = extension;
        }

        // Just fakes 8 buttons per hat
        private UnknownControllerHat[] CreateUnknownHats()
        {
            // Returns null when hasEmptyMapGuid is false, so only devices with that flag get
            // synthetic hats.
            if (!hasEmptyMapGuid) return null;
            const int defaultButtonsPerHat = 8;
            const int defaultButtonStartIndex = 128;
            UnknownControllerHat[] result = new UnknownControllerHat[2];
            int count = 0;
            for (int i = 0; i < 2; i++)
            {
                // count follows i, so hat 0 gets elements 128–135 and hat 1 gets 136–143. Both
                // blocks sit above the 0–127 button range that GetCustomCalculationSourceValue
                // accepts.
                int startIndex = defaultButtonStartIndex + (count * defaultButtonsPerHat);
                UnknownControllerHat.HatButtons buttons = new UnknownControllerHat.HatButtons(new int[] { startIndex + 0, startIndex + 1, startIndex + 2, startIndex + 3, startIndex + 4, startIndex + 5, startIndex + 6, startIndex + 7 });
                result[count] = new UnknownControllerHat(buttons);
                count++;
            }

            return result;
        }
        #endregion

        #region Dispose

        public void Dispose5()
        {
            // Disposal is done here, so the finalizer is suppressed afterwards.
            Dispose4(true);
            GC.SuppressFinalize(this);
        }

        ~JoystickDevice()
        {
            Dispose4(false);
        }

        protected virtual void Dispose4(bool disposing)
        {
            // needsRefresh works as the disposed flag here: a second call returns at once.
            // RawSource is disposed only on the explicit path; the finalizer path just sets the
            // flag.
            if (needsRefresh) return;
            if (disposing && RawSource != null)
            {
                RawSource.Dispose();
            }
            needsRefresh = true;
        }

        #endregion

        #region Comparers

        /// <summary>
        /// Orders devices by systemHandle, ascending. The Comparison-style signature suits
        /// List.Sort.
        /// </summary>
        public static int CompareByAxisIndex(JoystickDevice a, JoystickDevice b)
        {
            if (a.systemHandle < b.systemHandle) return -1;
            if (a.systemHandle > b.systemHandle) return 1;
            return 0;
        }

        /// <summary>
        /// Orders devices by flagBits, ascending.
        /// </summary>
        public static int CompareByButtonIndex(JoystickDevice a, JoystickDevice b)
        {
            if (a.flagBits < b.flagBits) return -1;
            if (a.flagBits > b.flagBits) return 1;
            return 0;
        }

        #endregion
    }

    private partial class ButtonEventBuffer : System.IDisposable
    {
        #region Fields

        /// <summary>
        /// Raw element count from the device callback data. It sizes the button loops and bounds
        /// the per-event button copy in FlushEvents.
        /// </summary>
        private readonly int valueCount;
        private readonly ButtonLoopSet buttonLoops;
        /// <summary>
        /// Carries state snapshots from the input thread (producer) to the main thread (consumer in
        /// FlushEvents).
        /// </summary>
        private readonly DualThreadLowLevelInputEventQueue eventQueue;
        /// <summary>
        /// Set by RecordAxisEvent and advanced on every input-thread tick until replaced.
        /// </summary>
        private AxisRemapper pendingChange;
        private readonly InputEventStore currentEvents;
        /// <summary>
        /// Copy of the state at the last queued snapshot. OnThreadUpdate compares currentEvents
        /// against it.
        /// </summary>
        private readonly InputEventStore pendingEvents;
        private readonly object syncLock;
        /// <summary>
        /// Read by the input thread without the lock. While false, OnThreadUpdate skips polling.
        /// </summary>
        private bool isActive;
        public readonly global::DirectInputDevice Source;
        private readonly ControllerState axisState;
        private bool isDisposed;

        #endregion

        #region Public Properties

        /// <summary>
        /// Values of whichever update loop ApplyUpdateLoop last selected.
        /// </summary>
        public bool[] EffectiveButtonValues { get { return buttonLoops.Current.effectiveValue; } }
        public ControllerState AxisValues { get { return axisState; } }

        #endregion

        #region Constructors

        public ButtonEventBuffer(global::DirectInputDevice source, Config.UpdateLoopSetting updateLoops)
        {
            this.Source = source;
            valueCount = source.deviceCallbackData.maxRawElements;
            buttonLoops = new ButtonLoopSet(updateLoops, valueCount);

            // Queue sizing follows the refresh rate; a 1000 Hz rate gives 250.
            eventQueue = new DualThreadLowLevelInputEventQueue((int)(InputThreadManager.JoystickRefreshRate * 0.25f), 128, 32, 2);

            axisState = new ControllerState();
            currentEvents = new InputEventStore();
            pendingEvents = new InputEventStore();
            syncLock = new object();
            // Without an input thread, OnThreadUpdate is never subscribed, so the queue receives
            // no events.
            if (InputThreadManager.InputThread != null)
            {
                InputThreadManager.InputThread.ThreadUpdateEvent += OnThreadUpdate;
            }
        }

        #endregion

        #region Public Methods

        public void ApplyUpdateLoop()
        {
            // The loop is selected before draining, so flushed button values land in the current
            // loop's set.
            buttonLoops.SetUpdateLoop(ReInput.currentUpdateLoop);
            FlushEvents();
        }

        public void ClearWasTrueThisFrame()
        {
            buttonLoops.Current.ClearWasTrueThisFrame();
        }

        public void Start()
        {
            // Buffers are cleared before enabling, so stale events from before Start are never
            // replayed.
            ResetBuffers();
            isActive = true;
        }

        public void Stop()
        {
            // Disabled first, so the input thread stops refilling while the buffers are cleared.
            isActive = false;
            ResetBuffers();
        }

        /// <summary>
        /// Copies all state from another buffer of the same valueCount. A null argument, this
        /// buffer itself or a size mismatch is ignored without error.
        /// </summary>
        public void Import(ButtonEventBuffer source)
        {
            if (source == null) return;
            if (object.ReferenceEquals(source, this)) return;
            if (source.valueCount != this.valueCount)
            {
                return;
            }

            var t = ReInput.realTime;
            lock (syncLock)
            {
                // This buffer's lock is taken first, then the source's.
                lock (source.syncLock)
                {
                    buttonLoops.Import(source.buttonLoops);
                    axisState.CopyFrom(source.axisState);
                    currentEvents.CopyAllStateFrom(source.currentEvents);
                    pendingEvents.CopyAllStateFrom(source.pendingEvents);
                    eventQueue.ImportAll(source.eventQueue);
                    // The pending change is rebuilt against this buffer's own currentEvents, not
                    // the source's.
                    pendingChange = AxisRemapper.Create(source.pendingChange, currentEvents);
                    isActive = source.isActive;
                }
            }
        }

        /// <summary>
        /// Replaces any earlier pending change, so only the latest one is applied by later thread
        /// ticks.
        /// </summary>
        public void RecordAxisEvent(int index, int value, int elementIdentifierId, float time)
        {
            lock (syncLock)
            {
                // Set the input state
                pendingChange = new AxisRemapper(currentEvents, index, value, elementIdentifierId, time);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs on the input thread. An exception while polling or reading the time skips the whole
        /// tick.
        /// </summary>
        private void OnThreadUpdate()
        {
            if (!isActive) return;
            double currentTime;
            try
            {
                Source.PollDeviceState(currentEvents);
                currentTime = ReInput.realTime;
            }
            catch { return; }

            lock (syncLock)
            {
                if (pendingChange != null)
                {
                    pendingChange.Update2(currentTime);
                }

                // A snapshot is queued only when HasBeenSetSinceClear returns false. pendingEvents
                // then becomes the baseline for the next tick's check.
                if (!currentEvents.HasBeenSetSinceClear(pendingEvents))
                {
                    using (var newEvent = eventQueue.T_CreateEvent())
                    {
                        ControllerState.WriteToEventBuffer(currentEvents, currentTime, newEvent.Event);
                    }
                    pendingEvents.CopyAllStateFrom(currentEvents);
                }
            }
        }

        private void FlushEvents()
        {
            // If not buffering, no updates can come, so just return
            if (!isActive && eventQueue.count == 0) return;

            try
            {
                // Process new events
                while (eventQueue.ProcessNewEvents())
                {
                    // Each event rewrites axisState, and then every button is written with that
                    // event's timestamp. The last event therefore sets the final values.
                    axisState.ReadEvent(ref eventQueue.currentEvent);

                    // Set the button values to the current state
                    for (int i = 0; i < valueCount; i++)
                    {
                        buttonLoops.SetValue(i, axisState.ButtonStates[i], eventQueue.currentEvent.GetTimestamp());
                    }
                }
            }
            catch { }
        }

        private void ResetBuffers()
        {
            // axisState is reset outside the lock because only the main thread reads and writes
            // it.
            axisState.Reset();
            lock (syncLock)
            {
                currentEvents.ClearAll();
                pendingEvents.ClearAll();
                eventQueue.Clear();
            }
            buttonLoops.Clear();

        }

        private static float NormalizeAxisValue(int value)
        {
            if (value == 0) return 0f;
            // Divides the magnitude by 65535 and restores the sign, so 32768 gives about 0.5, and
            // 70000 is clamped to 1.
            return MathTools.Clamp(MathTools.Abs(value) / 65535f * MathTools.Sign(value), -1f, 1f);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose3(true);
            GC.SuppressFinalize(this);
        }

        ~ButtonEventBuffer()
        {
            Dispose3(false);
        }

        protected virtual void Dispose3(bool disposing)
        {
            // The isDisposed check makes repeat calls no-ops.
            if (isDisposed) return;
            if (disposing)
            {
                // Stopping and disposing the queue happen only on explicit disposal. Unsubscribing
                // from the thread event happens on both paths.
                Stop();
                eventQueue.Dispose();
            }
            if (InputThreadManager.InputThread != null)
            {
                InputThreadManager.InputThread.ThreadUpdateEvent -= OnThreadUpdate;
            }
            isDisposed = true;
        }

        #endregion
    }
}
