/*
 * Turns DirectInput device data into the records a bridged controller carries, and buffers button
 * state gathered on a background thread. ControllerConnectionArgs reads button and axis sources
 * for custom calculations, loads a default hardware map through mapFactory, fills hardware and
 * controller info, and releases its map container. ButtonStateBuffer polls its device on each
 * thread update event and queues a low-level event only when the polled state differs from the
 * last queued one. The update loop later drains that queue into per-loop button values. SyncLock
 * guards the state shared between the polling thread and callers such as QueueEvent and
 * ImportFrom.
 */
using System;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class DirectInputPlatformManager : PlatformInputManager, IControllerInput
{
    private partial class ControllerConnectionArgs : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        /// <summary>
        /// Succeeds only for a button source (sourceType 0) whose index is below both ButtonCount
        /// and 128. For example, index 130 on a device reporting 200 buttons fails the 128 bound,
        /// leaving result false.
        /// </summary>
        Boolean TryGetButtonValue(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData data, Boolean[] buttonStates, out Boolean result)
        {
            result = false;
            // Every failure path returns false with result still false, so callers must check the
            // return value before trusting result.
            if (data.sourceType != 0) return false;
            var buttonIndex = data.sourceButton;
            if (buttonIndex < 0) return false;
            if (buttonIndex >= ButtonCount) return false;
            if (buttonIndex >= 128) return false;
            result = buttonStates[buttonIndex];
            return true;
        }

        /// <summary>
        /// Only an axis source (sourceType 1) numbered 1 through 31 is read. Index 0 or 32 and
        /// above returns false with result 0.
        /// </summary>
        Boolean TryGetAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData data, out Single result)
        {
            result = 0.0f;
            if (data.sourceType != 1) return false;
            if (data.sourceAxis <= 0) return false;
            if (data.sourceAxis >= 32) return false;
            result = GetDirectAxisValue((DirectInputAxis)data.sourceAxis);
            // Range clipping runs before calibration. With Positive, a raw -0.4 becomes 0, so only
            // the positive half reaches the calibration step.
            switch (data.sourceAxisRange)
            {
                case AxisRange.Positive:
                    if (result < 0.0f) result = 0.0f;
                    break;
                case AxisRange.Negative:
                    if (result > 0.0f) result = 0.0f;
                    break;
            }
            // Default calibrates against a fixed -1..1 range around axisZero, while Calibrated
            // uses the stored axisMin and axisMax. Any other calibration type returns the
            // range-clipped value unchanged.
            if (data.axisCalibrationType == AxisCalibrationType.Default)
            {
                result = InputTools.GetCalibratedAxisValueClamped(result, data.axisZero, -1.0f, 1.0f, data.axisDeadZone,
                    data.invert, false, AxisSensitivityType.Multiplier, 1.0f, null);
            }
            else if (data.axisCalibrationType == AxisCalibrationType.Calibrated)
            {
                result = InputTools.GetCalibratedAxisValueClamped(result, data.axisZero, data.axisMin, data.axisMax, data.axisDeadZone,
                    data.invert, false, AxisSensitivityType.Multiplier, 1.0f, null);
            }
            else if (data.axisCalibrationType == AxisCalibrationType.Standard)
            {
                // Standard applies the dead zone alone: with a dead zone of 0.1, 0.08 becomes 0
                // and 0.12 is kept as is.
                if (data.axisDeadZone > 0.0f && MathTools.Abs(result) <= data.axisDeadZone) result = 0.0f;
            }
            return true;
        }

        /// <summary>
        /// Each listed kind maps to one device type, and any kind not listed falls through to
        /// Special.
        /// </summary>
        ControlDeviceType ToControlDeviceType(HardwareKind controllerType)
        {
            if (controllerType == HardwareKind.Code19) return ControlDeviceType.Gamepad;
            if (controllerType == HardwareKind.Code20) return ControlDeviceType.FlightStick;
            if (controllerType == HardwareKind.Code21) return ControlDeviceType.ThrottleQuadrant;
            if (controllerType == HardwareKind.Code18) return ControlDeviceType.RudderPedals;
            if (controllerType == HardwareKind.Code23) return ControlDeviceType.SteeringWheel;
            if (controllerType == HardwareKind.Code22) return ControlDeviceType.HOTASSystem;
            return ControlDeviceType.Special;
        }

        void LoadDefaultHardwareMap()
        {
            hardwareMap = mapFactory.Invoke(CreateHardwareInfo());
            // When the factory yields no map, the error is logged and buttonCount and axisCount
            // keep whatever values they already had.
            if (hardwareMap == null)
            {
                Logger.LogError("Default hardware map not found!");
                return;
            }

            buttonCount = hardwareMap.buttonCount;
            axisCount = hardwareMap.axisCount;
        }

        void ResetState()
        {
        }

        /// <summary>
        /// Platform, source, name, vendorId and hashSeed are concatenated with no separators before
        /// formatting. The fallback name replaces deviceName only when useFallbackName is set and
        /// the fallback is non-empty.
        /// </summary>
        String BuildHardwareIdentifier()
        {
            return InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", ReInput.currentPlatform.ToString(), InputSource.Joystick,
            (useFallbackName && !String.IsNullOrEmpty(fallbackDisplayName)) ? fallbackDisplayName : deviceName,
            vendorId, hashSeed));
        }

        void FillHardwareInfo(BridgedControllerHWInfo info)
        {
            info.inputManagerSource = InputSource.Joystick;
            info.inputSource = info.inputManagerSource;
            info.deviceType = ToControlDeviceType(hardwareInfo);
            info.hardwareIdentifier = BuildHardwareIdentifier();
            info.hardwareAxisCount = sourceAxisCount;
            info.hardwareButtonCount = ButtonCount;
            info.hardwareHatCount = HatCount;
            info.hw_productName = this.deviceName;
            info.hw_deviceGuid = this.instanceGuid;
            info.hw_productId = vendorId;
            info.hw_pidVid = new Rewired.PidVid(hashSeed);
            // The Bluetooth flag mirrors useFallbackName, and the Bluetooth name is empty whenever
            // no fallback name exists.
            info.hw_isBluetoothDevice = useFallbackName;
            info.hw_bluetoothDeviceName = (!String.IsNullOrEmpty(fallbackDisplayName)) ? fallbackDisplayName : string.Empty;
            info.definitionMatchTag = hardwareDescription;
        }

        /// <summary>
        /// Hardware fields are filled first through the base-type cast, then the controller fields.
        /// hardwareMap is dereferenced here, so a map must have been loaded beforehand.
        /// </summary>
        void FillControllerInfo(BridgedController info)
        {
            FillHardwareInfo((BridgedControllerHWInfo)info);
            info.sourceJoystick = this;
            info.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            info.instanceName = bridgedName;
            info.productName = deviceName;
            info.controllerTypeGuid = hardwareMapGuid;
            info.isXInputDevice = hasHardwareMap;
            info.buttonCount = buttonCount;
            info.axisCount = axisCount;
            info.unknownControllerHats = BuildUnknownHats();
            info.controllerExtension = extension;
        }

        /// <summary>
        /// Only the first buttonCount and axisCount entries are reset, so both arrays must be at
        /// least that long.
        /// </summary>
        void ClearButtonAndAxisStates()
        {
            for (int index = 0; index < buttonCount; ++index)
            {
                buttonValues[index] = false;
            }
            for (int index = 0; index < axisCount; ++index)
            {
                axisValues[index] = 0.0f;
            }
        }

        /// <summary>
        /// Returns null unless hasEmptyGuid is set. Otherwise it builds two hats of eight
        /// consecutive buttons each, starting at 128: hat 0 uses 128 to 135 and hat 1 uses 136 to
        /// 143.
        /// </summary>
        UnknownControllerHat[] BuildUnknownHats()
        {
            if (!hasEmptyGuid) return null;
            var result = new UnknownControllerHat[2];
            for (var i = 0; i < 2; i++)
            {
                var baseButtonIndex = 128 + i * 8;
                var buttonIndices = new int[8];
                for (var j = 0; j < buttonIndices.Length; j++)
                {
                    buttonIndices[j] = baseButtonIndex + j;
                }
                var hatButtons = new UnknownControllerHat.HatButtons(buttonIndices);
                result[i] = new UnknownControllerHat(hatButtons);
            }
            return result;
        }

        /// <summary>
        /// Explicit release disposes the map container; suppressing finalization then stops the
        /// finalizer from running Release again.
        /// </summary>
        public void ReleaseResources()
        {
            Release(true);
            GC.SuppressFinalize(this);
        }

        ~ControllerConnectionArgs()
        {
            // The finalizer path passes false, so the map container is not touched from the
            // finalizer.
            Release(false);
        }

        protected virtual void Release(bool disposing)
        {
            // isDisposed turns repeated calls into no-ops, whichever path reaches here first.
            if (isDisposed) return;
            if (disposing)
            {
                if (mapContainer != null)
                {
                    mapContainer.Dispose();
                }
            }
            isDisposed = true;
        }

        /// <summary>
        /// Orders by inputManagerIdValue ascending and returns 0 on ties, fitting a Comparison
        /// delegate for sorting.
        /// </summary>
        public static Int32 CompareBySequence(ControllerConnectionArgs a, ControllerConnectionArgs b)
        {
            if (a.inputManagerIdValue < b.inputManagerIdValue) return -1;
            if (a.inputManagerIdValue > b.inputManagerIdValue) return 1;
            return 0;
        }

        /// <summary>
        /// Orders by sourceIndex ascending, with ties returning 0.
        /// </summary>
        public static Int32 CompareByPriority(ControllerConnectionArgs a, ControllerConnectionArgs b)
        {
            if (a.sourceIndex < b.sourceIndex) return -1;
            if (a.sourceIndex > b.sourceIndex) return 1;
            return 0;
        }
    }

    private partial class ButtonStateBuffer : IDisposable
    {
        private const Int32 PrimaryBufferCount = 2;
        private const Int32 SecondaryBufferCount = 2;
        private const Int32 EventQueueSize = (128);
        private const Int32 EventQueueBatch = 32;
        private const Int32 ZeroOffset = 0;
        private const Int32 PendingOffset = 264;
        private const Int32 ResultOffset = 272;
        private readonly Int32 ButtonCount;
        private readonly ButtonLoopSet ButtonLoops;
        private readonly DualThreadLowLevelInputEventQueue EventQueue;
        private AxisFilter PendingEvent;
        private readonly AxisState CurrentEvents;
        private readonly AxisState NextEvents;
        private readonly Object SyncLock;
        private Boolean IsActive;
        public readonly DirectInputDevice Source;
        private readonly ButtonEventQueue AxisEventStore;
        private Boolean IsDisposed;

        public Boolean[] CurrentButtonStates { get { return ButtonLoops.Current.effectiveValue; } }

        public ButtonEventQueue AxisEvents { get { return AxisEventStore; } }

        public ButtonStateBuffer(DirectInputDevice source, Config.UpdateLoopSetting updateLoops)
        {
            Source = source;
            ButtonCount = source.DeviceInfo.ButtonCount;
            ButtonLoops = new ButtonLoopSet(updateLoops, ButtonCount);
            // The first argument is a quarter of the thread update rate, truncated: a rate of 240
            // gives (Int32)(240 * 0.25f) = 60.
            EventQueue = new DualThreadLowLevelInputEventQueue((Int32)((Single)InputHost.ThreadUpdateRate * 0.25f), EventQueueSize,
                EventQueueBatch + ZeroOffset, PrimaryBufferCount);
            AxisEventStore = new ButtonEventQueue();
            CurrentEvents = new AxisState();
            NextEvents = new AxisState();
            SyncLock = new Object();
            // Without a thread updater, OnThreadUpdate is never subscribed, so no events are
            // queued and ProcessPendingEvents finds nothing.
            if (InputHost.ThreadUpdater != null)
            {
                InputHost.ThreadUpdater.ThreadUpdateEvent += OnThreadUpdate;
            }
        }

        public void ApplyUpdateLoop()
        {
            // The update loop is selected before draining, so drained values are written into that
            // loop's state.
            ButtonLoops.SetUpdateLoop(ReInput.currentUpdateLoop);
            ProcessPendingEvents();
        }

        public void ClearWasTrueThisFrame()
        {
            ButtonLoops.Current.ClearWasTrueThisFrame();
        }

        public void Enable()
        {
            // Clearing before activating ensures polling starts from an empty state.
            ClearAll();
            IsActive = true;
        }

        public void Disable()
        {
            // Deactivating first makes OnThreadUpdate return early before the state is cleared.
            IsActive = false;
            ClearAll();
        }

        public void ImportFrom(ButtonStateBuffer other)
        {
            // Null, self and a buffer with a different button count are ignored, leaving this
            // buffer unchanged.
            if (other == null) return;
            if (other == this) return;
            if (other.ButtonCount != ButtonCount) return;
            // Both locks are held so neither buffer's polling thread can change state mid-copy.
            lock (SyncLock)
            {
                lock (other.SyncLock)
                {
                    ButtonLoops.Import(other.ButtonLoops);
                    AxisEventStore.CopyFrom(other.AxisEventStore);
                    CurrentEvents.CopyFrom(other.CurrentEvents);
                    NextEvents.CopyFrom(other.NextEvents);
                    EventQueue.ImportAll(other.EventQueue);
                    PendingEvent = AxisFilter.Create(other.PendingEvent, CurrentEvents);
                    IsActive = other.IsActive;
                }
            }
        }

        public void QueueEvent(Int32 joystickIndex, Int32 buttonIndex, Int32 value, Single eventTime)
        {
            lock (SyncLock)
            {
                // Each call replaces any earlier pending event, so only the latest one survives
                // until the next poll processes it.
                PendingEvent = new AxisFilter(CurrentEvents, joystickIndex, buttonIndex, value, eventTime);
            }
        }

        private void OnThreadUpdate()
        {
            // While inactive or when polling throws, this update is skipped and nothing is queued.
            if (!IsActive) return;
            Double eventTime;
            try
            {
                Source.Poll(CurrentEvents);
                eventTime = ReInput.realTime;
            }
            catch
            {
                return;
            }
            lock (SyncLock)
            {
                if (PendingEvent != null)
                {
                    PendingEvent.Process2(eventTime);
                }
                // Unchanged state produces no event. Copying CurrentEvents into NextEvents
                // afterward makes the next poll compare against the last queued state.
                if (CurrentEvents.IsSameAs(NextEvents)) return;
                using (var newEvent = EventQueue.T_CreateEvent())
                {
                    ButtonEventQueue.WriteToLowLevelEvent(CurrentEvents, eventTime, newEvent.Event);
                }
                NextEvents.CopyFrom(CurrentEvents);
            }
        }

        /// <summary>
        /// Drains every queued event in order, and each event sets every button with that event's
        /// timestamp. A press and release both captured before a drain are therefore applied in
        /// sequence, not collapsed into the final state.
        /// </summary>
        private void ProcessPendingEvents()
        {
            while (EventQueue.ProcessNewEvents())
            {
                AxisEventStore.CopyFrom(ref EventQueue.currentEvent);
                for (Int32 index = 0; index < ButtonCount; ++index)
                {
                    ButtonLoops.SetValue(index, AxisEventStore.ButtonStates[index], EventQueue.currentEvent.GetTimestamp());
                }
            }
        }
    }
}
