internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IInputSource2
{
    private partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
    {
        /// <summary>
        /// Reads a button source for a custom calculation. It succeeds only when sourceType is 0
        /// and the index passes every bounds check; any failure returns false with value left
        /// false. Example: sourceButton 5 with ControllerButtonCount 12 returns buttonValues[5],
        /// while sourceButton 12 fails.
        /// </summary>
        private bool TryGetButtonValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData data, bool[] buttonValues, out bool value)
        {
            value = false;
            if (data.sourceType != 0)
            {
                return false;
            }
            int button = data.sourceButton;
            // The index must be below both the device's button count and 128 before buttonValues
            // is indexed, so a map naming a button the device lacks gives false instead of an
            // out-of-range read.
            if (button < 0 || button >= ControllerButtonCount || button >= 128)
            {
                return false;
            }
            value = buttonValues[button];
            return true;
        }

        /// <summary>
        /// Reads an axis source only when sourceType is 1 and sourceAxis lies in 1..31. It then
        /// takes the raw DirectInput value, clips it to the requested half range and applies the
        /// calibration the source data selects.
        /// </summary>
        private bool TryGetAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData data, out float value)
        {
            value = 0f;
            if (data.sourceType != 1)
            {
                return false;
            }
            if (data.sourceAxis <= 0)
            {
                return false;
            }
            if (data.sourceAxis >= 32)
            {
                return false;
            }
            value = GetDirectInputAxisValue((Rewired.Platforms.DirectInputAxis)data.sourceAxis);
            // Positive zeroes negative readings and Negative zeroes positive ones; any other range
            // passes the value through. Example: -0.4 with Positive becomes 0.
            switch (data.sourceAxisRange)
            {
            case Rewired.AxisRange.Positive:
                if (value < 0f)
                {
                    value = 0f;
                }
                break;
            case Rewired.AxisRange.Negative:
                if (value > 0f)
                {
                    value = 0f;
                }
                break;
            }
            // Type 0 calibrates against fixed -1..1 bounds and type 2 against the map's own
            // axisMin and axisMax. Type 1 only applies the dead zone: with axisDeadZone 0.1, 0.08
            // becomes 0 but 0.12 is kept. Any other type leaves the clipped value unchanged.
            if (data.axisCalibrationType == (Rewired.Data.Mapping.AxisCalibrationType)0)
            {
                value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, data.axisZero, -1f, 1f, data.axisDeadZone, data.invert, false, Rewired.AxisSensitivityType.Multiplier, 1f, null);
            }
            else if (data.axisCalibrationType == (Rewired.Data.Mapping.AxisCalibrationType)2)
            {
                value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, data.axisZero, data.axisMin, data.axisMax, data.axisDeadZone, data.invert, false, Rewired.AxisSensitivityType.Multiplier, 1f, null);
            }
            else if (data.axisCalibrationType == (Rewired.Data.Mapping.AxisCalibrationType)1 && data.axisDeadZone > 0f && Rewired.Utils.MathTools.Abs(value) <= data.axisDeadZone)
            {
                value = 0f;
            }
            // Success means the source was readable, whether or not calibration changed the value.
            return true;
        }

        /// <summary>
        /// Translates the stored device handle code into a ControlDeviceType; any handle not listed
        /// falls through to value 100.
        /// </summary>
        private Rewired.ControlDeviceType ToControlDeviceType(DirectInputJoystickManager.DeviceHandle handle)
        {
            if (handle == DirectInputJoystickManager.DeviceHandle.Code19)
            {
                return (Rewired.ControlDeviceType)0;
            }
            if (handle == DirectInputJoystickManager.DeviceHandle.Code20)
            {
                return (Rewired.ControlDeviceType)2;
            }
            if (handle == DirectInputJoystickManager.DeviceHandle.Code21)
            {
                return (Rewired.ControlDeviceType)3;
            }
            if (handle == DirectInputJoystickManager.DeviceHandle.Code18)
            {
                return (Rewired.ControlDeviceType)1;
            }
            if (handle == DirectInputJoystickManager.DeviceHandle.Code23)
            {
                return (Rewired.ControlDeviceType)7;
            }
            if (handle == DirectInputJoystickManager.DeviceHandle.Code22)
            {
                return (Rewired.ControlDeviceType)10;
            }
            return (Rewired.ControlDeviceType)100;
        }

        /// <summary>
        /// Looks up the hardware map matching the info from CreateHardwareInfo. On failure it logs,
        /// hardwareMap is left null, and axisCount and MappedButtonCount keep whatever values they
        /// already had.
        /// </summary>
        private void LoadDefaultHardwareMap()
        {
            hardwareMap = getHardwareMap(CreateHardwareInfo());
            if (hardwareMap == null)
            {
                Rewired.Logger.LogError("Default hardware map not found!");
                return;
            }
            axisCount = hardwareMap.axisCount;
            MappedButtonCount = hardwareMap.buttonCount;
        }

        /// <summary>
        /// Deliberately empty: the default update does no per-frame work.
        /// </summary>
        private void OnDefaultUpdate()
        {
        }

        /// <summary>
        /// Concatenates platform, input source 1, a name, hardwareVersion and baseGuid, then
        /// formats the result. alternateName is used only when useAlternateName is set and
        /// alternateName is non-empty, otherwise fallbackName, so the identifier is stable while
        /// these fields stay unchanged.
        /// </summary>
        private string BuildHardwareIdentifier()
        {
            return Rewired.Utils.InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", Rewired.ReInput.currentPlatform.ToString(), (Rewired.InputSource)1, (!useAlternateName || string.IsNullOrEmpty(alternateName)) ? fallbackName : alternateName, hardwareVersion, baseGuid));
        }

        /// <summary>
        /// Copies the device's stored fields into the shared hardware-info record exactly as
        /// assigned below; inputManagerSource is set first because inputSource mirrors it.
        /// </summary>
        private void PopulateHardwareInfo(Rewired.BridgedControllerHWInfo info)
        {
            info.inputManagerSource = (Rewired.InputSource)1;
            info.inputSource = info.inputManagerSource;
            info.deviceType = ToControlDeviceType(deviceTypeCode);
            info.hardwareIdentifier = BuildHardwareIdentifier();
            info.hardwareAxisCount = vendorId;
            info.hardwareButtonCount = ControllerButtonCount;
            info.hardwareHatCount = ControllerHatCount;
            info.hw_productName = fallbackName;
            info.hw_deviceGuid = instanceGuid;
            info.hw_productId = hardwareVersion;
            info.hw_pidVid = new Rewired.PidVid(baseGuid);
            info.hw_isBluetoothDevice = useAlternateName;
            // A null alternateName is stored as an empty string, so readers of
            // hw_bluetoothDeviceName never see null.
            info.hw_bluetoothDeviceName = ((!string.IsNullOrEmpty(alternateName)) ? alternateName : string.Empty);
            info.definitionMatchTag = productPath;
        }

        /// <summary>
        /// Fills the shared hardware-info part through the other overload, then the controller-only
        /// fields. hardwareMap must be set before this is called, because
        /// ToGameHardwareControllerMap is invoked on it directly.
        /// </summary>
        private void PopulateHardwareInfo(Rewired.BridgedController controller)
        {
            PopulateHardwareInfo((Rewired.BridgedControllerHWInfo)controller);
            controller.sourceJoystick = this;
            controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            controller.instanceName = productName;
            controller.productName = fallbackName;
            controller.isXInputDevice = isVirtual;
            controller.axisCount = axisCount;
            controller.buttonCount = MappedButtonCount;
            // Null unless guidMissing is set; see BuildUnknownHats.
            controller.unknownControllerHats = BuildUnknownHats();
            controller.controllerTypeGuid = hardwareGuid;
            controller.controllerExtension = extension;
        }

        /// <summary>
        /// Clears only the first MappedButtonCount buttons and axisCount axes, so buttonStates and
        /// axisValues must be at least that long.
        /// </summary>
        private void ResetButtonAndAxisState()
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
        /// Returns null unless guidMissing is set. Otherwise builds two hats, each from eight
        /// consecutive button indices starting at 128 + 8 × hat: hat 0 uses 128–135 and hat 1 uses
        /// 136–143.
        /// </summary>
        private Rewired.UnknownControllerHat[] BuildUnknownHats()
        {
            if (!guidMissing)
            {
                return null;
            }
            Rewired.UnknownControllerHat[] hats = new Rewired.UnknownControllerHat[2];
            for (int i = 0; i < 2; i++)
            {
                int firstButton = 128 + i * 8;
                int[] buttons = new int[8];
                buttons[0] = firstButton;
                buttons[1] = firstButton + 1;
                buttons[2] = firstButton + 2;
                buttons[3] = firstButton + 3;
                buttons[4] = firstButton + 4;
                buttons[5] = firstButton + 5;
                buttons[6] = firstButton + 6;
                buttons[7] = firstButton + 7;
                Rewired.UnknownControllerHat.HatButtons hatButtons = new Rewired.UnknownControllerHat.HatButtons(buttons);
                hats[i] = new Rewired.UnknownControllerHat(hatButtons);
            }
            return hats;
        }

        /// <summary>
        /// Explicit disposal runs the managed cleanup path and then stops the finalizer from
        /// running it a second time.
        /// </summary>
        public void Dispose4()
        {
            Dispose3(true);
            System.GC.SuppressFinalize(this);
        }

        ~JoystickDevice()
        {
            Dispose3(false);
        }

        /// <summary>
        /// isInitialized serves as the completion flag here: once set, every later call returns at
        /// once, so ElementMap is disposed at most once and only on the explicit path; the
        /// finalizer path just sets the flag.
        /// </summary>
        protected virtual void Dispose3(bool disposing)
        {
            if (isInitialized)
            {
                return;
            }
            if (disposing && ElementMap != null)
            {
                ElementMap.Dispose();
            }
            isInitialized = true;
        }

        /// <summary>
        /// Comparison for sorting devices by inputManagerIdValue in ascending order, returning -1,
        /// 0 or 1.
        /// </summary>
        public static int CompareByInputManagerId(DirectInputJoystickManager.JoystickDevice first, DirectInputJoystickManager.JoystickDevice second)
        {
            if (first.inputManagerIdValue < second.inputManagerIdValue)
            {
                return -1;
            }
            if (first.inputManagerIdValue > second.inputManagerIdValue)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Same ascending three-way comparison, but keyed on reportLength.
        /// </summary>
        public static int CompareBySecondaryIndex(DirectInputJoystickManager.JoystickDevice first, DirectInputJoystickManager.JoystickDevice second)
        {
            if (first.reportLength < second.reportLength)
            {
                return -1;
            }
            if (first.reportLength > second.reportLength)
            {
                return 1;
            }
            return 0;
        }
    }

    private partial class DeviceStateBlock : System.IDisposable
    {
        private const int DualQueueCount = 2;

        private const int HatCount = 2;

        private const int EventQueueCapacity = 128;

        private const int EventBatchSize = 32;

        private const int InitialOffset = 0;

        private const int PositionOffsetA = 264;

        private const int PositionOffsetB = 272;

        /// <summary>
        /// Number of button slots, taken from the source device's buttonCount. It sizes
        /// buttonLoopSet and bounds the ProcessEvents loop, and ImportFrom rejects any block whose
        /// count differs.
        /// </summary>
        private readonly int updateSlotCount;

        private readonly Rewired.ButtonLoopSet buttonLoopSet;

        /// <summary>
        /// Written by the input thread in OnThreadUpdate and drained on the update side in
        /// ProcessEvents.
        /// </summary>
        private readonly Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue inputEventQueue;

        /// <summary>
        /// Applied with the poll timestamp on every thread tick before change detection;
        /// QueueUpdate replaces it.
        /// </summary>
        private DirectInputJoystickManager.AxisProcessor pendingUpdate;

        /// <summary>
        /// Receives the polled state on each tick.
        /// </summary>
        private readonly DeviceState currentChanges;

        /// <summary>
        /// Holds the last state that was queued, so a report is enqueued only when the polled state
        /// differs from it.
        /// </summary>
        private readonly DeviceState previousChanges;

        /// <summary>
        /// Guards currentChanges, previousChanges, pendingUpdate and queue writes shared between
        /// the input thread and callers.
        /// </summary>
        private readonly object syncLock;

        /// <summary>
        /// Polling gate: while false, thread ticks return before touching the device. It starts
        /// false, so StartCollecting must be called before any input arrives.
        /// </summary>
        private bool isActive;

        public readonly InputDevice joystickHost;

        private readonly DirectInputJoystickManager.DeviceStateBlock.InputState valueSamples;

        private bool isDisposed;

        public bool[] EffectiveButtonValues => buttonLoopSet.Current.effectiveValue;

        public DirectInputJoystickManager.DeviceStateBlock.InputState ValueSamples => valueSamples;

        /// <summary>
        /// The queue's first argument is a quarter of the refresh rate, so 1000 gives 250. The tick
        /// handler is attached only if a primary input thread exists; without one this block never
        /// polls.
        /// </summary>
        public DeviceStateBlock(InputDevice source, Rewired.Config.UpdateLoopSetting updateLoops)
        {
            joystickHost = source;
            updateSlotCount = source.deviceInfo.buttonCount;
            buttonLoopSet = new Rewired.ButtonLoopSet(updateLoops, updateSlotCount);
            inputEventQueue = new Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue((int)((float)InputThreadManager.JoystickRefreshRate * 0.25f), EventQueueCapacity, EventBatchSize, 2);
            valueSamples = new DirectInputJoystickManager.DeviceStateBlock.InputState();
            currentChanges = new DeviceState();
            previousChanges = new DeviceState();
            syncLock = new object();
            if (InputThreadManager.PrimaryInputThread != null)
            {
                InputThreadManager.PrimaryInputThread.ThreadUpdateEvent += OnThreadUpdate;
            }
        }

        /// <summary>
        /// Selects the buttonLoopSet slot for the current update loop before draining, so drained
        /// values land in that loop's set.
        /// </summary>
        public void BeginUpdate()
        {
            buttonLoopSet.SetUpdateLoop(Rewired.ReInput.currentUpdateLoop);
            ProcessEvents();
        }

        public void ClearButtonFrameFlags()
        {
            buttonLoopSet.Current.ClearWasTrueThisFrame();
        }

        /// <summary>
        /// Clears before enabling so that stale state from an earlier session is never reported.
        /// </summary>
        public void StartCollecting()
        {
            ClearAll();
            isActive = true;
        }

        /// <summary>
        /// Disables first so ticks starting after this point return early, then clears.
        /// </summary>
        public void StopCollecting()
        {
            isActive = false;
            ClearAll();
        }

        /// <summary>
        /// Copies all state from another block with the same slot count; null, self and mismatched
        /// blocks are ignored. This block's lock is taken before the other's.
        /// </summary>
        public void ImportFrom(DirectInputJoystickManager.DeviceStateBlock other)
        {
            if (other == null)
            {
                return;
            }
            if (other == this)
            {
                return;
            }
            if (other.updateSlotCount != updateSlotCount)
            {
                return;
            }
            lock (syncLock)
            {
                lock (other.syncLock)
                {
                    buttonLoopSet.Import(other.buttonLoopSet);
                    valueSamples.CopyFrom(other.valueSamples);
                    currentChanges.CopyFrom(other.currentChanges);
                    previousChanges.CopyFrom(other.previousChanges);
                    inputEventQueue.ImportAll(other.inputEventQueue);
                    // Rebuilt around this block's currentChanges so the imported processor writes
                    // here rather than into the other block's state.
                    pendingUpdate = DirectInputJoystickManager.AxisProcessor.Create(other.pendingUpdate, currentChanges);
                    isActive = other.isActive;
                }
            }
        }

        /// <summary>
        /// Replaces any pending processor under the lock; the new one runs on the following thread
        /// ticks.
        /// </summary>
        public void QueueUpdate(int first, int second, int third, float amount)
        {
            lock (syncLock)
            {
                pendingUpdate = new DirectInputJoystickManager.AxisProcessor(currentChanges, first, second, third, amount);
            }
        }

        /// <summary>
        /// Runs on the input thread: poll, timestamp, then under the lock apply the pending
        /// processor and enqueue a report when the state changed.
        /// </summary>
        private void OnThreadUpdate()
        {
            double timestamp;
            if (!isActive)
            {
                return;
            }
            // An exception while polling ends the tick silently, and no report is queued for it.
            try
            {
                joystickHost.PollState(currentChanges);
                timestamp = Rewired.ReInput.realTime;
            }
            catch
            {
                return;
            }
            lock (syncLock)
            {
                if (pendingUpdate != null)
                {
                    pendingUpdate.Update2(timestamp);
                }
                // Identical polls enqueue nothing, so the queue carries only changes.
                if (!currentChanges.ValueEquals(previousChanges))
                {
                    using (Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue.INewEventWrapper eventWrapper = inputEventQueue.T_CreateEvent())
                    {
                        DirectInputJoystickManager.DeviceStateBlock.InputState.WriteReport(currentChanges, timestamp, eventWrapper.Event);
                    }
                    // Updated only after enqueueing, so the next comparison is against the last
                    // reported state.
                    previousChanges.CopyFrom(currentChanges);
                }
            }
        }

        /// <summary>
        /// Drains every new event in order. Each is copied into valueSamples and every button is
        /// pushed into buttonLoopSet with that event's timestamp, so several changes within one
        /// frame are replayed one after another.
        /// </summary>
        private void ProcessEvents()
        {
            while (inputEventQueue.ProcessNewEvents())
            {
                valueSamples.CopyFrom(ref inputEventQueue.currentEvent);
                for (int item = 0; item < updateSlotCount; item++)
                {
                    buttonLoopSet.SetValue(item, valueSamples.ButtonStates[item], inputEventQueue.currentEvent.GetTimestamp());
                }
            }
        }

        /// <summary>
        /// valueSamples and buttonLoopSet are reset outside the lock because OnThreadUpdate never
        /// touches them; the thread-shared state is reset under it.
        /// </summary>
        private void ClearAll()
        {
            valueSamples.Reset();
            lock (syncLock)
            {
                currentChanges.Reset();
                previousChanges.Reset();
                inputEventQueue.Clear();
            }
            buttonLoopSet.Clear();
        }

        public void Dispose()
        {
            Dispose5(true);
            System.GC.SuppressFinalize(this);
        }

        ~DeviceStateBlock()
        {
            Dispose5(false);
        }

        /// <summary>
        /// isDisposed makes repeated calls no-ops. Collection stops and the queue is disposed only
        /// on the explicit path, while the thread handler is detached on both paths so the input
        /// thread stops calling into this block.
        /// </summary>
        protected virtual void Dispose5(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }
            if (disposing)
            {
                StopCollecting();
                inputEventQueue.Dispose();
            }
            if (InputThreadManager.PrimaryInputThread != null)
            {
                InputThreadManager.PrimaryInputThread.ThreadUpdateEvent -= OnThreadUpdate;
            }
            isDisposed = true;
        }
    }
}
