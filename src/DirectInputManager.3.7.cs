/*
 * Nested parts of a DirectInput-backed Rewired platform input manager. DeviceInputEvent turns raw
 * axis readings into calibrated values, loads its hardware map, fills bridged controller records
 * from its device fields, and supplies two sort comparisons. ControllerStateHolder moves button
 * state between threads. On each input-thread tick it reads host state into pendingAdds. When that
 * state differs from the last snapshot it published (pendingRemoves), it writes an event to a
 * dual-thread queue. On the main loop, SetUpdateLoop2 drains that queue into per-button loop data,
 * and one lock guards the buffers and queue that both threads touch.
 */
using System;
using System.Threading;

internal partial class DirectInputManager : global::Rewired.PlatformInputManager, global::IInputManagerPlatform
{
    private partial class DeviceInputEvent : global::Rewired.Interfaces.IInputManagerJoystick, global::Rewired.Interfaces.IInputManagerJoystickPublic
    {
        /// <summary>
        /// Used both as the source recorded in hardware info and as one part of the hardware
        /// identifier string.
        /// </summary>
        private const global::Rewired.InputSource DirectInputSource = (global::Rewired.InputSource)1;

        /// <summary>
        /// Returns false, with value left at 0, when the source cannot be read. Otherwise it reads
        /// the axis, drops the half outside the mapped range, and then applies the calibration
        /// type. Any calibration type other than the three listed leaves the range-clipped value
        /// unchanged.
        /// </summary>
        private bool CalibrateAxis(global::Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, out float value)
        {
            const global::Rewired.Data.Mapping.AxisCalibrationType centeredCalibration = (global::Rewired.Data.Mapping.AxisCalibrationType)0;
            const global::Rewired.Data.Mapping.AxisCalibrationType deadZoneOnlyCalibration = (global::Rewired.Data.Mapping.AxisCalibrationType)1;
            const global::Rewired.Data.Mapping.AxisCalibrationType rangeCalibration = (global::Rewired.Data.Mapping.AxisCalibrationType)2;
            const global::Rewired.AxisSensitivityType defaultSensitivity = (global::Rewired.AxisSensitivityType)0;

            value = 0f;
            // Only source type 1 is handled here; any other type yields false.
            if (sourceData.sourceType != 1)
            {
                return false;
            }
            // Rejects 0 and anything at or above 32 before the cast, so only axes 1 through 31 are
            // ever read.
            if (sourceData.sourceAxis <= 0 || sourceData.sourceAxis >= 32)
            {
                return false;
            }
            value = GetAxisValue((global::Rewired.Platforms.DirectInputAxis)sourceData.sourceAxis);
            global::Rewired.AxisRange axisRange = sourceData.sourceAxisRange;
            // Range clipping example: with a Positive range a raw -0.4 becomes 0 while 0.7 stays
            // 0.7; Negative does the mirror image.
            if (axisRange == global::Rewired.AxisRange.Positive)
            {
                if (value < 0f)
                {
                    value = 0f;
                }
            }
            else if (axisRange == global::Rewired.AxisRange.Negative)
            {
                if (value > 0f)
                {
                    value = 0f;
                }
            }
            if (sourceData.axisCalibrationType == centeredCalibration)
            {
                // Centered calibration keeps the stored zero and dead zone but uses fixed -1..1
                // bounds, unlike the range branch below, which uses the stored min and max.
                value = global::Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, -1f, 1f, sourceData.axisDeadZone, sourceData.invert, false, defaultSensitivity, 1f, null);
            }
            else if (sourceData.axisCalibrationType == rangeCalibration)
            {
                value = global::Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, sourceData.axisMin, sourceData.axisMax, sourceData.axisDeadZone, sourceData.invert, false, defaultSensitivity, 1f, null);
            }
            else if (sourceData.axisCalibrationType == deadZoneOnlyCalibration)
            {
                // Only a positive dead zone has effect; e.g. with a dead zone of 0.1, a value of
                // 0.05 becomes 0 while -0.2 passes through unscaled.
                if (sourceData.axisDeadZone > 0f && global::Rewired.Utils.MathTools.Abs(value) <= sourceData.axisDeadZone)
                {
                    value = 0f;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps six specific slots to fixed device type values, and every other slot to 100.
        /// PopulateInfo calls it with connectionState.
        /// </summary>
        private global::Rewired.ControlDeviceType GetDeviceType(global::DirectInputManager.ButtonSlot slot)
        {
            const global::Rewired.ControlDeviceType standardType = (global::Rewired.ControlDeviceType)0;
            const global::Rewired.ControlDeviceType quaternaryType = (global::Rewired.ControlDeviceType)1;
            const global::Rewired.ControlDeviceType secondaryType = (global::Rewired.ControlDeviceType)2;
            const global::Rewired.ControlDeviceType tertiaryType = (global::Rewired.ControlDeviceType)3;
            const global::Rewired.ControlDeviceType quinaryType = (global::Rewired.ControlDeviceType)7;
            const global::Rewired.ControlDeviceType senaryType = (global::Rewired.ControlDeviceType)10;
            const global::Rewired.ControlDeviceType otherType = (global::Rewired.ControlDeviceType)100;

            if (slot == global::DirectInputManager.ButtonSlot.Slot19)
            {
                return standardType;
            }
            if (slot == global::DirectInputManager.ButtonSlot.Slot20)
            {
                return secondaryType;
            }
            if (slot == global::DirectInputManager.ButtonSlot.Slot21)
            {
                return tertiaryType;
            }
            if (slot == global::DirectInputManager.ButtonSlot.Slot18)
            {
                return quaternaryType;
            }
            if (slot == global::DirectInputManager.ButtonSlot.Slot23)
            {
                return quinaryType;
            }
            if (slot == global::DirectInputManager.ButtonSlot.Slot22)
            {
                return senaryType;
            }
            return otherType;
        }

        private void LoadHardwareMap()
        {
            // When no map is found, the error is logged and axisCount and buttonCount keep
            // whatever values they already had.
            hardwareMap = getHardwareMap(CreateHardwareInfo());
            if ((object)hardwareMap == null)
            {
                global::Rewired.Logger.LogError((object)"Default hardware map not found!");
                return;
            }
            axisCount = hardwareMap.axisCount;
            buttonCount = hardwareMap.buttonCount;
        }

        private string BuildHardwareIdentifier()
        {
            // The five parts are joined with no separator before formatting. The Bluetooth name is
            // used only when the device is Bluetooth and that name is non-empty; otherwise
            // fallbackName is used, so two devices differing only in an empty Bluetooth name get
            // the same string.
            return global::Rewired.Utils.InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", global::Rewired.ReInput.currentPlatform.ToString(), DirectInputSource, (!isBluetooth || string.IsNullOrEmpty(bluetoothName)) ? fallbackName : bluetoothName, hardwareIndex, guidSeed));
        }

        private void PopulateInfo(global::Rewired.BridgedControllerHWInfo info)
        {
            // The input source is copied from the manager source, so both always carry
            // DirectInputSource.
            info.inputManagerSource = DirectInputSource;
            info.inputSource = info.inputManagerSource;
            info.deviceType = GetDeviceType(connectionState);
            info.hardwareIdentifier = BuildHardwareIdentifier();
            info.hardwareAxisCount = hardwareAxisCount;
            info.hardwareButtonCount = ButtonCount;
            info.hardwareHatCount = HatCount;
            info.hw_productName = fallbackName;
            info.hw_deviceGuid = instanceGuid;
            info.hw_productId = hardwareIndex;
            info.hw_pidVid = new global::Rewired.PidVid(guidSeed);
            info.hw_isBluetoothDevice = isBluetooth;
            // Stores an empty string rather than null when there is no Bluetooth name.
            info.hw_bluetoothDeviceName = ((!string.IsNullOrEmpty(bluetoothName)) ? bluetoothName : string.Empty);
            info.definitionMatchTag = definitionTag;
        }

        private void PopulateInfo(global::Rewired.BridgedController controller)
        {
            // Fills the shared hardware fields first through the other overload, then sets the
            // fields that exist only on a full controller.
            PopulateInfo((global::Rewired.BridgedControllerHWInfo)controller);
            controller.sourceJoystick = this;
            controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            controller.instanceName = deviceIdentifier;
            controller.productName = fallbackName;
            // The XInput flag is taken directly from isVirtual.
            controller.isXInputDevice = isVirtual;
            controller.axisCount = axisCount;
            controller.buttonCount = buttonCount;
            controller.unknownControllerHats = BuildUnknownHats();
            controller.controllerTypeGuid = controllerTypeGuid;
            controller.controllerExtension = @extension;
        }

        /// <summary>
        /// Returns null unless hasEmptyGuid is set. In that case it builds two hats of eight
        /// consecutive button ids each: hat 0 gets 128 to 135 and hat 1 gets 136 to 143, since the
        /// first id is 128 + hatIndex * 8.
        /// </summary>
        private global::Rewired.UnknownControllerHat[] BuildUnknownHats()
        {
            if (!hasEmptyGuid)
            {
                return null;
            }
            global::Rewired.UnknownControllerHat[] hats = new global::Rewired.UnknownControllerHat[2];
            for (int hatIndex = 0; hatIndex < 2; hatIndex++)
            {
                int firstButtonId = 128 + hatIndex * 8;
                int[] buttonIds = new int[8];
                for (int buttonIndex = 0; buttonIndex < 8; buttonIndex++)
                {
                    buttonIds[buttonIndex] = firstButtonId + buttonIndex;
                }
                global::Rewired.UnknownControllerHat.HatButtons hatButtons = new global::Rewired.UnknownControllerHat.HatButtons(buttonIds);
                hats[hatIndex] = new global::Rewired.UnknownControllerHat(hatButtons);
            }
            return hats;
        }

        public void Dispose4()
        {
            // The managed InputData is released only on this explicit path, and suppressing
            // finalization stops the finalizer from running Dispose3 again.
            Dispose3(true);
            global::System.GC.SuppressFinalize(this);
        }

        ~DeviceInputEvent()
        {
            Dispose3(false);
        }

        protected virtual void Dispose3(bool disposing)
        {
            // The disposed flag makes repeated calls no-ops. The finalizer path passes false, so
            // InputData is not touched there.
            if (disposed)
            {
                return;
            }
            if (disposing && InputData != null)
            {
                InputData.Dispose();
            }
            disposed = true;
        }

        /// <summary>
        /// Ascending order by inputManagerIdValue, returning -1, 0 or 1 in the shape a Comparison
        /// delegate expects; equal ids compare as 0, so their relative order is left to the sort.
        /// </summary>
        public static int CompareByRank(global::DirectInputManager.DeviceInputEvent first, global::DirectInputManager.DeviceInputEvent second)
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
        /// Same ordering scheme as CompareByRank, but keyed on index.
        /// </summary>
        public static int CompareByIndex(global::DirectInputManager.DeviceInputEvent first, global::DirectInputManager.DeviceInputEvent second)
        {
            if (first.index < second.index)
            {
                return -1;
            }
            if (first.index > second.index)
            {
                return 1;
            }
            return 0;
        }
    }

    private partial class ControllerStateHolder : global::System.IDisposable
    {
        /// <summary>
        /// The button count taken from host settings. It sizes the button loop set, bounds the loop
        /// in ProcessEvents, and must match for Import to copy state.
        /// </summary>
        private readonly int loopIndex;

        private readonly global::Rewired.ButtonLoopSet buttonLoop;

        /// <summary>
        /// Carries state snapshots from the input thread (producer, OnThreadUpdate) to the main
        /// loop (consumer, ProcessEvents).
        /// </summary>
        private readonly global::Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue eventQueue;

        /// <summary>
        /// Replaced by QueueEvent and advanced each thread tick with the current time while it is
        /// non-null.
        /// </summary>
        private global::DirectInputManager.AxisFilter pendingEvent;

        /// <summary>
        /// Latest state read from the host on the input thread.
        /// </summary>
        private readonly global::DirectInputManager.InputStateBuffer pendingAdds;

        /// <summary>
        /// Copy of the last state written to the queue; comparing against it lets unchanged ticks
        /// produce no event.
        /// </summary>
        private readonly global::DirectInputManager.InputStateBuffer pendingRemoves;

        private readonly object syncLock;

        /// <summary>
        /// Read by the input thread without taking syncLock; Enable and Disable flip it around
        /// ClearAll.
        /// </summary>
        private bool isEnabled;

        public readonly global::ThreadedInputHost host;

        private readonly global::DirectInputManager.ControllerStateHolder.ButtonValueBuffer valueBuffer;

        private bool disposed;

        public bool[] EffectiveValues => ((global::Rewired.UpdateLoopDataSet<global::Rewired.ButtonLoopSet.ButtonData>)buttonLoop).Current.effectiveValue;

        public global::DirectInputManager.ControllerStateHolder.ButtonValueBuffer ValueBuffer => valueBuffer;

        public ControllerStateHolder(global::ThreadedInputHost source, global::Rewired.Config.UpdateLoopSetting updateLoops)
        {
            host = source;
            loopIndex = source.Settings.ButtonCount;
            buttonLoop = new global::Rewired.ButtonLoopSet(updateLoops, loopIndex);
            // Only the first argument is derived: it is a quarter of the thread refresh rate,
            // truncated, so a rate of 1000 gives 250.
            eventQueue = new global::Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue((int)((float)global::InputThreadManager.RefreshRate * 0.25f), 128, 32, 2);
            valueBuffer = new global::DirectInputManager.ControllerStateHolder.ButtonValueBuffer();
            pendingAdds = new global::DirectInputManager.InputStateBuffer();
            pendingRemoves = new global::DirectInputManager.InputStateBuffer();
            syncLock = new object();
            // The update handler is attached only if the input thread already exists when this
            // object is built.
            if (global::InputThreadManager.InputThread != null)
            {
                global::InputThreadManager.InputThread.ThreadUpdateEvent += OnThreadUpdate;
            }
        }

        public void SetUpdateLoop2()
        {
            ((global::Rewired.UpdateLoopDataSet<global::Rewired.ButtonLoopSet.ButtonData>)buttonLoop).SetUpdateLoop(global::Rewired.ReInput.currentUpdateLoop);
            // Switches to the current update loop first so drained events are written into that
            // loop's data.
            ProcessEvents();
        }

        public void ResetFrameFlags()
        {
            ((global::Rewired.UpdateLoopDataSet<global::Rewired.ButtonLoopSet.ButtonData>)buttonLoop).Current.ClearWasTrueThisFrame();
        }

        public void Enable()
        {
            // Clears before enabling so the thread does not publish against stale buffers; Disable
            // does the reverse so the thread stops producing before the clear.
            ClearAll();
            isEnabled = true;
        }

        public void Disable()
        {
            isEnabled = false;
            ClearAll();
        }

        public void Import(global::DirectInputManager.ControllerStateHolder other)
        {
            // Ignores null, itself, or a holder with a different button count, since the loop data
            // and buffers would not line up.
            if (other == null || other == this || other.loopIndex != loopIndex)
            {
                return;
            }
            _ = global::Rewired.ReInput.realTime;
            object obj;
            // Takes this holder's lock and then the other's, holding both while every buffer, the
            // queue and the enabled flag are copied.
            Monitor.Enter(obj = syncLock);
            try
            {
                object obj2;
                Monitor.Enter(obj2 = other.syncLock);
                try
                {
                    buttonLoop.Import(other.buttonLoop);
                    valueBuffer.CopyFrom(other.valueBuffer);
                    pendingAdds.CopyFrom(other.pendingAdds);
                    pendingRemoves.CopyFrom(other.pendingRemoves);
                    eventQueue.ImportAll(other.eventQueue);
                    // The copied filter is rebuilt against this holder's own pendingAdds buffer
                    // rather than the other's.
                    pendingEvent = global::DirectInputManager.AxisFilter.Create(other.pendingEvent, pendingAdds);
                    isEnabled = other.isEnabled;
                }
                finally
                {
                    Monitor.Exit(obj2);
                }
            }
            finally
            {
                Monitor.Exit(obj);
            }
        }

        public void QueueEvent(int firstArg, int secondArg, int thirdArg, float floatArg)
        {
            object obj;
            Monitor.Enter(obj = syncLock);
            try
            {
                // Any earlier pending filter is replaced, not queued; the new one is bound to
                // pendingAdds.
                pendingEvent = new global::DirectInputManager.AxisFilter(pendingAdds, firstArg, secondArg, thirdArg, floatArg);
            }
            finally
            {
                Monitor.Exit(obj);
            }
        }

        /// <summary>
        /// Runs on the input thread. The host read happens outside the lock, and any exception from
        /// it skips the whole tick silently.
        /// </summary>
        private void OnThreadUpdate()
        {
            if (!isEnabled)
            {
                return;
            }
            float time;
            try
            {
                host.ReadState(pendingAdds);
                time = global::Rewired.ReInput.realTime;
            }
            catch
            {
                return;
            }
            object obj;
            Monitor.Enter(obj = syncLock);
            try
            {
                if (pendingEvent != null)
                {
                    pendingEvent.Update2(time);
                }
                // An event is only produced when the state changed since the last one written;
                // afterwards the snapshot is updated so the same state is not sent twice.
                if (!pendingAdds.ValueEquals(pendingRemoves))
                {
                    global::Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue.INewEventWrapper eventWrapper = eventQueue.T_CreateEvent();
                    try
                    {
                        global::DirectInputManager.ControllerStateHolder.ButtonValueBuffer.WriteStateToEvent(pendingAdds, time, eventWrapper.Event);
                    }
                    finally
                    {
                        // The wrapper is disposed even if writing the state throws.
                        eventWrapper?.Dispose();
                    }
                    pendingRemoves.CopyFrom(pendingAdds);
                }
            }
            finally
            {
                Monitor.Exit(obj);
            }
        }

        private void ProcessEvents()
        {
            // Drains every pending event in order. For each one it decodes the buttons, then
            // stamps each button with that event's own timestamp rather than the current time.
            while (eventQueue.ProcessNewEvents())
            {
                valueBuffer.ReadFromLowLevelEvent(ref eventQueue.currentEvent);
                for (int buttonIndex = 0; buttonIndex < loopIndex; buttonIndex++)
                {
                    buttonLoop.SetValue(buttonIndex, valueBuffer.ButtonStates[buttonIndex], eventQueue.currentEvent.GetTimestamp());
                }
            }
        }

        private void ClearAll()
        {
            // valueBuffer and buttonLoop are main-thread data, so they are reset outside the lock;
            // only the thread-shared buffers and queue are cleared under it.
            valueBuffer.Reset();
            object obj;
            Monitor.Enter(obj = syncLock);
            try
            {
                pendingAdds.Reset();
                pendingRemoves.Reset();
                eventQueue.Clear();
            }
            finally
            {
                Monitor.Exit(obj);
            }
            buttonLoop.Clear();
        }

        public void Dispose()
        {
            Dispose5(true);
            global::System.GC.SuppressFinalize(this);
        }

        ~ControllerStateHolder()
        {
            Dispose5(false);
        }

        /// <summary>
        /// The managed path disables the holder and disposes the queue. Unsubscribing from the
        /// thread update runs on both paths, so a finalized holder is no longer called back.
        /// </summary>
        protected virtual void Dispose5(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                Disable();
                eventQueue.Dispose();
            }
            if (global::InputThreadManager.InputThread != null)
            {
                global::InputThreadManager.InputThread.ThreadUpdateEvent -= OnThreadUpdate;
            }
            disposed = true;
        }

        private static float NormalizeAxis(int rawValue)
        {
            if (rawValue == 0)
            {
                return 0f;
            }
            // Scales the magnitude by 65535 and restores the sign, then clamps: 32767 gives about
            // 0.49998, -65535 gives -1, and 70000 is clamped to 1.
            return global::Rewired.Utils.MathTools.Clamp(global::Rewired.Utils.MathTools.Abs(rawValue) / 65535f * global::Rewired.Utils.MathTools.Sign(rawValue), -1f, 1f);
        }
    }
}
