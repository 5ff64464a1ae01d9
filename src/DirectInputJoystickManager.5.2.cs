/*
 * Exposes DirectInput joystick data and passes it between a background input thread and the main
 * update loop. DeviceInfo turns raw POV, button and axis readings into Rewired values, fills
 * controller and hardware descriptions from its loaded hardware map, and provides a guarded
 * dispose path. DeviceDataSource reads device state on the input thread whenever updates are
 * enabled, queues one timestamped event per detected change, and replays those events into
 * per-update-loop button values when ApplyUpdateLoop is called. Both threads share the event
 * buffers and the pending axis processor under syncLock.
 */
using System;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Platforms;
using Rewired.Utils;

internal partial class DirectInputJoystickManager : PlatformInputManager, IJoystickSource
{
    private partial class DeviceInfo : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
    {
        /// <summary>
        /// Converts a POV reading into a -1/0/1 axis value: any negative reading (centered hat)
        /// gives 0. With the default direction, readings below 9000 or above 27000 give 1 and
        /// readings strictly between them give -1, so 4500 gives 1, 18000 gives -1, and exactly
        /// 9000 or 27000 gives 0. With any other direction, 1 to 17999 gives 1, above 18000 gives
        /// -1, and 0 or exactly 18000 gives 0, so 9000 gives 1 and 27000 gives -1.
        /// </summary>
        private float GetPovAxisValue(int povValue, AxisDirection direction)
        {
            if (povValue < 0)
            {
                return 0f;
            }
            if (direction == default(AxisDirection))
            {
                if (povValue > 27000 || povValue < 9000)
                {
                    return 1f;
                }
                if (povValue > 9000 && povValue < 27000)
                {
                    return -1f;
                }
                return 0f;
            }
            if (povValue <= 0)
            {
                return 0f;
            }
            if (povValue < 18000)
            {
                return 1f;
            }
            if (povValue > 18000)
            {
                return -1f;
            }
            return 0f;
        }

        /// <summary>
        /// Reads a button for a custom calculation. It returns false, leaving value false, unless
        /// the source is type 0 and its index falls below both ButtonCount and 128. For example,
        /// index 130 is rejected even when the device reports more buttons.
        /// </summary>
        private bool TryGetButtonState(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, bool[] buttons, out bool value)
        {
            value = false;
            if (source.sourceType != 0)
            {
                return false;
            }
            int sourceButton = source.sourceButton;
            if (sourceButton < 0 || sourceButton >= ButtonCount || sourceButton >= 128)
            {
                return false;
            }
            value = buttons[sourceButton];
            return true;
        }

        /// <summary>
        /// Reads a physical axis for a custom calculation. It accepts only type 1 sources whose
        /// axis index is from 1 to 31, clips the value to the requested half range, and then
        /// applies the source's calibration.
        /// </summary>
        private bool TryGetCustomAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, out float value)
        {
            value = 0f;
            if (source.sourceType != 1 || source.sourceAxis <= 0 || source.sourceAxis >= 32)
            {
                return false;
            }
            value = GetPlatformAxisValue((DirectInputAxis)source.sourceAxis);
            // This clip happens before calibration. With a Positive range, a raw -0.4 becomes 0,
            // so an inverted calibration can only return values from the positive half.
            switch (source.sourceAxisRange)
            {
                case AxisRange.Positive:
                    if (value < 0f)
                    {
                        value = 0f;
                    }
                    break;
                case AxisRange.Negative:
                    if (value > 0f)
                    {
                        value = 0f;
                    }
                    break;
            }
            switch (source.axisCalibrationType)
            {
                case AxisCalibrationType.Default:
                    // Default calibration keeps the full -1..1 range and applies only the source's
                    // zero, dead zone and invert settings.
                    value = InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, -1f, 1f, source.axisDeadZone, source.invert, false, AxisSensitivityType.Multiplier, 1f, null);
                    break;
                case AxisCalibrationType.Calibrated:
                    value = InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, source.axisMin, source.axisMax, source.axisDeadZone, source.invert, false, AxisSensitivityType.Multiplier, 1f, null);
                    break;
                case AxisCalibrationType.DeadZoneOnly:
                    // Here the dead zone only zeroes small values and does not rescale the rest.
                    // With a dead zone of 0.1, 0.05 becomes 0 while 0.2 stays 0.2.
                    if (source.axisDeadZone > 0f && MathTools.Abs(value) <= source.axisDeadZone)
                    {
                        value = 0f;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Maps controller categories to device types. Any category without a branch here becomes
        /// Unknown.
        /// </summary>
        private ControlDeviceType ToControlDeviceType(ControllerCategory category)
        {
            if (category == ControllerCategory.Code19)
            {
                return ControlDeviceType.Keyboard;
            }
            if (category == ControllerCategory.Code20)
            {
                return ControlDeviceType.Joystick;
            }
            if (category == ControllerCategory.Code21)
            {
                return ControlDeviceType.Gamepad;
            }
            if (category == ControllerCategory.Code18)
            {
                return ControlDeviceType.Mouse;
            }
            if (category == ControllerCategory.Code23)
            {
                return ControlDeviceType.Flight;
            }
            if (category == ControllerCategory.Code22)
            {
                return ControlDeviceType.Driving;
            }
            return ControlDeviceType.Unknown;
        }

        /// <summary>
        /// Builds the hardware map from this device's hardware info. Axis and button counts come
        /// from that map and set the sizes that ClearButtonAndAxisStates and FillControllerInfo
        /// use.
        /// </summary>
        private void LoadDefaultHardwareMap()
        {
            hardwareMap = hardwareMapFactory.Invoke(CreateHardwareInfo());
            // If the factory finds no map, the method logs an error and leaves axisCount and
            // MappedButtonCount as they were.
            if ((object)hardwareMap == null)
            {
                Logger.LogError("Default hardware map not found!");
                return;
            }
            axisCount = hardwareMap.axisCount;
            MappedButtonCount = hardwareMap.buttonCount;
        }

        private void OnInitialize()
        {
        }

        /// <summary>
        /// The five parts are joined with no separators before formatting, so the platform, source,
        /// name, hardwareIndex and productGuid run together in one string.
        /// </summary>
        private string BuildHardwareIdentifier()
        {
            string format = "{0}{1}{2}{3}{4}";
            var platform = ReInput.currentPlatform.ToString();
            InputSource inputSource = InputSource.DirectInput;
            // The fallback product name replaces defaultName only when the flag is set and the
            // fallback is non-empty.
            string name = ((useProductNameFallback && !string.IsNullOrEmpty(productNameFallback)) ? productNameFallback : defaultName);
            return InputTools.FormatHardwareIdentifierString(string.Format(format, platform, inputSource, name, hardwareIndex, productGuid));
        }

        private void FillHardwareInfo(BridgedControllerHWInfo info)
        {
            info.inputManagerSource = InputSource.DirectInput;
            info.inputSource = info.inputManagerSource;
            info.deviceType = ToControlDeviceType(joystickLayout);
            info.hardwareIdentifier = BuildHardwareIdentifier();
            info.hardwareAxisCount = hardwareAxisCount;
            info.hardwareButtonCount = ButtonCount;
            info.hardwareHatCount = HatCount;
            info.hw_productName = defaultName;
            info.hw_deviceGuid = instanceGuid;
            info.hw_productId = hardwareIndex;
            info.hw_pidVid = new PidVid(productGuid);
            // The Bluetooth name is filled from the fallback whenever one exists, independent of
            // useProductNameFallback, which alone sets hw_isBluetoothDevice.
            info.hw_bluetoothDeviceName = (!string.IsNullOrEmpty(productNameFallback) ? productNameFallback : string.Empty);
            info.hw_isBluetoothDevice = useProductNameFallback;
            info.definitionMatchTag = serialNumber;
        }

        /// <summary>
        /// Hardware fields are written first, and the controller-specific fields are added on top
        /// of them. This needs hardwareMap to be loaded already, because the game map is built from
        /// it.
        /// </summary>
        private void FillControllerInfo(BridgedController controller)
        {
            FillHardwareInfo(controller);
            controller.sourceJoystick = this;
            controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            controller.instanceName = productName;
            controller.productName = defaultName;
            controller.isXInputDevice = isVirtual;
            controller.axisCount = axisCount;
            controller.buttonCount = MappedButtonCount;
            controller.unknownControllerHats = CreateUnknownHats();
            controller.controllerTypeGuid = hardwareGuid;
            controller.controllerExtension = extension;
        }

        /// <summary>
        /// Both loops are bounded by the counts taken from the hardware map, so buttonStates and
        /// axisValues must be at least that long.
        /// </summary>
        private void ClearButtonAndAxisStates()
        {
            for (int i = 0; i < MappedButtonCount; i++)
            {
                buttonStates[i] = false;
            }
            for (int i = 0; i < axisCount; i++)
            {
                axisValues[i] = 0f;
            }
        }

        /// <summary>
        /// Gives devices without a hardware GUID two synthetic hats of eight button indices each:
        /// 128–135 for the first and 136–143 for the second. These indices lie above the range
        /// TryGetButtonState accepts. Devices with a GUID get null.
        /// </summary>
        private UnknownControllerHat[] CreateUnknownHats()
        {
            if (!hasNoHardwareGuid)
            {
                return null;
            }
            UnknownControllerHat[] hats = new UnknownControllerHat[2];
            for (int i = 0; i < 2; i++)
            {
                int firstButton = 128 + i * 8;
                int[] buttons = new int[8];
                for (int j = 0; j < 8; j++)
                {
                    buttons[j] = firstButton + j;
                }
                var hatButtons = new UnknownControllerHat.HatButtons(buttons);
                hats[i] = new UnknownControllerHat(hatButtons);
            }
            return hats;
        }

        /// <summary>
        /// Explicit disposal passes true so PlatformData is also disposed, and suppresses the
        /// finalizer so cleanup does not run a second time.
        /// </summary>
        public void Dispose3()
        {
            Dispose2(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so it skips PlatformData, which may already have been
        /// finalized.
        /// </summary>
        ~DeviceInfo()
        {
            Dispose2(disposing: false);
        }

        /// <summary>
        /// isInitialized acts as the run-once guard here: once it is set, later calls from either
        /// path return immediately.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (isInitialized)
            {
                return;
            }
            if (disposing && PlatformData != null)
            {
                PlatformData.Dispose();
            }
            isInitialized = true;
        }

        /// <summary>
        /// Returns -1, 0 or 1 by inputManagerIdValue, in the shape a sort comparison expects. Equal
        /// ids return 0.
        /// </summary>
        public static int CompareByPrimaryIndex(DeviceInfo a, DeviceInfo b)
        {
            if (a.inputManagerIdValue < b.inputManagerIdValue)
            {
                return -1;
            }
            if (a.inputManagerIdValue > b.inputManagerIdValue)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Same three-way ordering, but by rawSlot.
        /// </summary>
        public static int CompareBySecondaryIndex(DeviceInfo a, DeviceInfo b)
        {
            if (a.rawSlot < b.rawSlot)
            {
                return -1;
            }
            if (a.rawSlot > b.rawSlot)
            {
                return 1;
            }
            return 0;
        }
    }

    private partial class DeviceDataSource : IDisposable
    {
        private const int PendingEventBuffers = 2;

        private const int ThreadEventCount = 2;

        private const int ButtonEventCapacity = 128;

        private const int AxisEventCapacity = 32;

        private const int InitialEventIndex = 0;

        private const int ButtonEventOffset = 264;

        private const int AxisEventOffset = 272;

        private readonly int updateLoopCount;

        private readonly ButtonLoopSet buttonLoop;

        private readonly Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue eventQueue;

        private AxisProcessor pendingEvent;

        private readonly EventBuffer primaryEventBuffer;

        private readonly EventBuffer secondaryEventBuffer;

        private readonly object syncLock;

        private bool isUpdating;

        public readonly DirectInputDevice inputSource2;

        private readonly ButtonStateStore snapshot;

        private bool isDisposed;

        public bool[] CurrentEffectiveValues => buttonLoop.Current.effectiveValue;

        public ButtonStateStore StateBuffer => snapshot;

        public DeviceDataSource(DirectInputDevice source, Rewired.Config.UpdateLoopSetting updateLoops)
        {
            inputSource2 = source;
            // The device's button count sets how many values each update loop tracks and how many
            // SyncButtonStates copies per event.
            updateLoopCount = source.Capabilities.ButtonCount;
            buttonLoop = new ButtonLoopSet(updateLoops, updateLoopCount);
            // Queue capacity is a quarter of the joystick refresh rate; for example, a rate of
            // 1000 gives 250.
            eventQueue = new Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue((int)(InputThreadManager.JoystickRefreshRate * 0.25f), ButtonEventCapacity, AxisEventCapacity, 2);
            snapshot = new ButtonStateStore();
            primaryEventBuffer = new EventBuffer();
            secondaryEventBuffer = new EventBuffer();
            syncLock = new object();
            // The thread callback is attached only when a main-thread helper exists. Without one,
            // OnThreadUpdate is never subscribed, so this constructor sets up no state reads.
            if ((object)InputThreadManager.MainThreadHelperView != null)
            {
                InputThreadManager.MainThreadHelperView.ThreadUpdateEvent += new Action(OnThreadUpdate);
            }
        }

        /// <summary>
        /// Switches the active loop first so that the events drained next are stored in the loop
        /// that is now current.
        /// </summary>
        public void ApplyUpdateLoop()
        {
            buttonLoop.SetUpdateLoop(ReInput.currentUpdateLoop);
            SyncButtonStates();
        }

        public void ClearFrameFlags()
        {
            // Clears per-frame flags on the current loop only.
            buttonLoop.Current.ClearWasTrueThisFrame();
        }

        public void EnableUpdates()
        {
            // Pending input is cleared before the flag is set, so nothing queued before enabling
            // is delivered afterwards.
            ClearPendingInput();
            isUpdating = true;
        }

        public void DisableUpdates()
        {
            // The flag is dropped first so the input thread stops producing before the pending
            // input is cleared.
            isUpdating = false;
            ClearPendingInput();
        }

        /// <summary>
        /// Ignores null, itself, and sources tracking a different number of values, because the
        /// loop state and snapshot are sized by that count.
        /// </summary>
        public void CopyFrom(DeviceDataSource other)
        {
            if (other == null)
            {
                return;
            }
            if (other == this)
            {
                return;
            }
            if (other.updateLoopCount != updateLoopCount)
            {
                return;
            }
            lock (syncLock)
            {
                lock (other.syncLock)
                {
                    buttonLoop.Import(other.buttonLoop);
                    snapshot.CopyFrom(other.snapshot);
                    primaryEventBuffer.CopyFrom(other.primaryEventBuffer);
                    secondaryEventBuffer.CopyFrom(other.secondaryEventBuffer);
                    eventQueue.ImportAll(other.eventQueue);
                    // The pending processor is rebuilt against this instance's primary buffer, so
                    // it writes into this instance's data and not into the source's.
                    pendingEvent = AxisProcessor.Create(other.pendingEvent, primaryEventBuffer);
                    isUpdating = other.isUpdating;
                }
            }
        }

        /// <summary>
        /// Holds at most one pending event: each call replaces the previous one under the lock that
        /// the input thread also takes.
        /// </summary>
        public void EnqueueEvent(int channel, int index, int value, float duration)
        {
            lock (syncLock)
            {
                pendingEvent = new AxisProcessor(primaryEventBuffer, channel, index, value, duration);
            }
        }

        /// <summary>
        /// Runs on the input thread. A failed read or time lookup drops this tick without changing
        /// any buffered state.
        /// </summary>
        private void OnThreadUpdate()
        {
            if (!isUpdating)
            {
                return;
            }
            double time;
            try
            {
                inputSource2.ReadState(primaryEventBuffer);
                time = ReInput.realTime;
            }
            catch
            {
                return;
            }
            lock (syncLock)
            {
                if (pendingEvent != null)
                {
                    // The pending processor runs against the freshly read primary buffer before
                    // the change check, so its output is included in the event.
                    pendingEvent.Update2(time);
                }
                // secondaryEventBuffer holds the last published state, so an event is queued only
                // when something changed since then.
                if (!primaryEventBuffer.ValuesEqual(secondaryEventBuffer))
                {
                    using (Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue.INewEventWrapper eventWrapper = eventQueue.T_CreateEvent())
                    {
                        ButtonStateStore.WriteEventBuffer(primaryEventBuffer, time, eventWrapper.Event);
                    }
                    // Recording the published state here makes the next tick compare against what
                    // consumers have already received.
                    secondaryEventBuffer.CopyFrom(primaryEventBuffer);
                }
            }
        }

        /// <summary>
        /// Main-thread side: drains every queued event in order. For each one it refreshes the
        /// snapshot and stores every button state with that event's timestamp, so quick changes
        /// arrive in order with their own times.
        /// </summary>
        private void SyncButtonStates()
        {
            while (eventQueue.ProcessNewEvents())
            {
                snapshot.ReadFromEvent(ref eventQueue.currentEvent);
                for (int i = 0; i < updateLoopCount; i++)
                {
                    buttonLoop.SetValue(i, snapshot.ButtonStates[i], eventQueue.currentEvent.GetTimestamp());
                }
            }
        }
    }
}
