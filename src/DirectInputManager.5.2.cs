/*
 * Supports a DirectInput joystick and the button tracker that feeds it from an input thread.
 * JoystickDevice orders devices by sort order or by a priority field, reads and calibrates axes
 * for custom calculation sources, maps device kinds to controller types, loads a hardware map and
 * copies its data into bridged hardware and controller info objects. ButtonStateTracker subscribes
 * to the primary input thread, reads device state there, and queues a report only when the button
 * state differs from the last one queued. Update2, on the caller's thread, selects the current
 * update loop and then drains that queue into per-loop button values. SyncLock guards the update
 * lists, the pending event and the queue, which both sides touch.
 */
using System;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class DirectInputManager : PlatformInputManager, IDirectInputPlatform
{
    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        /// <summary>
        /// Comparison for sorting ascending by SortOrder: returns -1, 1 or 0, and ties return 0, so
        /// their final order depends on the sort used.
        /// </summary>
        public static int CompareBySortOrder(JoystickDevice a, JoystickDevice b)
        {
            if (a.SortOrder < b.SortOrder)
            {
                return -1;
            }
            if (a.SortOrder > b.SortOrder)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Same -1/1/0 scheme as CompareBySortOrder, but keyed on the xKlEbTVoNgcHitaIRRftiuklbLz
        /// field rather than SortOrder.
        /// </summary>
        public static int CompareByPriority(JoystickDevice a, JoystickDevice b)
        {
            if (a.xKlEbTVoNgcHitaIRRftiuklbLz < b.xKlEbTVoNgcHitaIRRftiuklbLz)
            {
                return -1;
            }
            if (a.xKlEbTVoNgcHitaIRRftiuklbLz > b.xKlEbTVoNgcHitaIRRftiuklbLz)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Returns false, with value left at 0, when the source is not handled here; otherwise it
        /// reads the raw axis, clips it to the requested half range, applies the chosen calibration
        /// and returns true. Calibration types other than Default, Custom and None fall through and
        /// return the clipped raw value.
        /// </summary>
        private bool CalibrateAxis(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, out float value)
        {
            value = 0f;
            // Any sourceType other than 1 is rejected.
            if (source.sourceType != 1)
            {
                return false;
            }
            // Only axis indices 1 through 31 are read; 0 and 32 or more are rejected.
            if (source.sourceAxis <= 0 || source.sourceAxis >= 32)
            {
                return false;
            }
            value = GetDirectInputAxisValue((DirectInputAxis)source.sourceAxis);
            AxisRange range = source.sourceAxisRange;
            // Clipping happens before calibration: with a Positive range a raw -0.4 becomes 0, and
            // a Negative range zeroes positive values the same way.
            if (range == AxisRange.Positive)
            {
                if (value < 0f)
                {
                    value = 0f;
                }
            }
            else if (range == AxisRange.Negative)
            {
                if (value > 0f)
                {
                    value = 0f;
                }
            }
            if (source.axisCalibrationType == AxisCalibrationType.Default)
            {
                // Default calibration uses the fixed range -1 to 1 with the source's own zero,
                // dead zone and invert flag.
                value = InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, -1f, 1f, source.axisDeadZone, source.invert, false, AxisSensitivityType.Multiplier, 1f, null);
                return true;
            }
            if (source.axisCalibrationType == AxisCalibrationType.Custom)
            {
                // Custom calibration uses the source's own min and max instead of -1 and 1.
                value = InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, source.axisMin, source.axisMax, source.axisDeadZone, source.invert, false, AxisSensitivityType.Multiplier, 1f, null);
                return true;
            }
            // With no calibration only the dead zone applies: for a dead zone of 0.1, -0.08
            // becomes 0 while 0.2 is kept.
            if (source.axisCalibrationType == AxisCalibrationType.None && source.axisDeadZone > 0f)
            {
                if (MathTools.Abs(value) <= source.axisDeadZone)
                {
                    value = 0f;
                }
            }
            return true;
        }

        /// <summary>
        /// Each listed DeviceKind maps to one controller type; any other kind gives Unknown.
        /// </summary>
        private ControlDeviceType ToControlDeviceType(DeviceKind kind)
        {
            if (kind == DeviceKind.Code19)
            {
                return ControlDeviceType.Keyboard;
            }
            if (kind == DeviceKind.Code20)
            {
                return ControlDeviceType.Joystick;
            }
            if (kind == DeviceKind.Code21)
            {
                return ControlDeviceType.Gamepad;
            }
            if (kind == DeviceKind.Code18)
            {
                return ControlDeviceType.Mouse;
            }
            if (kind == DeviceKind.Code23)
            {
                return ControlDeviceType.Flight;
            }
            if (kind == DeviceKind.Code22)
            {
                return ControlDeviceType.Driving;
            }
            return ControlDeviceType.Unknown;
        }

        /// <summary>
        /// Sets HardwareMap from the factory; when it returns null an error is logged and AxisCount
        /// and ButtonCount keep their previous values.
        /// </summary>
        private void LoadHardwareMap()
        {
            HardwareMap = HardwareMapFactory(CreateHardwareInfo());
            if (HardwareMap == null)
            {
                Logger.LogError("Default hardware map not found!");
                return;
            }
            AxisCount = HardwareMap.axisCount;
            ButtonCount = HardwareMap.buttonCount;
        }

        private void NoOpUpdate()
        {
        }

        /// <summary>
        /// Joins platform, input source, device name, Priority and PidVidGuid with no separators
        /// before formatting. A Bluetooth device uses its Bluetooth name, falling back to
        /// HardwareName when that name is null or empty.
        /// </summary>
        private string BuildHardwareIdentifier()
        {
            return InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", new object[5]
            {
                ReInput.currentPlatform.ToString(),
                InputSource.DirectInput,
                IsBluetoothDevice ? (string.IsNullOrEmpty(BluetoothName) ? HardwareName : BluetoothName) : HardwareName,
                Priority,
                PidVidGuid
            }));
        }

        /// <summary>
        /// inputSource mirrors inputManagerSource. The hardware counts come from the base counts,
        /// and hw_productId receives Priority.
        /// </summary>
        private void FillHardwareInfo(BridgedControllerHWInfo info)
        {
            info.inputManagerSource = InputSource.DirectInput;
            info.inputSource = info.inputManagerSource;
            info.deviceType = ToControlDeviceType(DeviceKind);
            info.hardwareIdentifier = BuildHardwareIdentifier();
            info.hardwareAxisCount = BaseAxisCount;
            info.hardwareButtonCount = BaseButtonCount;
            info.hardwareHatCount = HatCount;
            info.hw_productName = HardwareName;
            info.hw_deviceGuid = instanceGuid;
            info.hw_productId = Priority;
            info.hw_pidVid = new PidVid(PidVidGuid);
            info.hw_isBluetoothDevice = IsBluetoothDevice;
            // A null Bluetooth name is stored as an empty string.
            info.hw_bluetoothDeviceName = ((!string.IsNullOrEmpty(BluetoothName)) ? BluetoothName : string.Empty);
            info.definitionMatchTag = DefinitionTag;
        }

        /// <summary>
        /// Fills the shared hardware fields first through the base-type cast, then the controller
        /// fields. Axis and button counts here come from AxisCount and ButtonCount, which
        /// LoadHardwareMap sets, not from the base counts used for the hardware info.
        /// </summary>
        private void FillControllerInfo(BridgedController controller)
        {
            FillHardwareInfo((BridgedControllerHWInfo)controller);
            controller.sourceJoystick = this;
            controller.gameHardwareMap = HardwareMap.ToGameHardwareControllerMap();
            controller.instanceName = AlternateName;
            controller.productName = HardwareName;
            // isXInputDevice takes the value of IsVirtual.
            controller.isXInputDevice = IsVirtual;
            controller.axisCount = AxisCount;
            controller.buttonCount = ButtonCount;
            controller.unknownControllerHats = BuildUnknownHats();
            controller.controllerTypeGuid = ControllerTypeGuid;
            controller.controllerExtension = extension;
        }

        /// <summary>
        /// Only the first ButtonCount and AxisCount entries are reset, so the value arrays must be
        /// at least that long.
        /// </summary>
        private void ResetAxesAndButtons()
        {
            for (int i = 0; i < ButtonCount; i++)
            {
                ButtonValues[i] = false;
            }
            for (int j = 0; j < AxisCount; j++)
            {
                AxisValues[j] = 0f;
            }
        }

        /// <summary>
        /// Returns null unless HasUnknownHats. Otherwise it builds two hats of eight consecutive
        /// button indices each: hat 0 gets 128 to 135 and hat 1 gets 136 to 143.
        /// </summary>
        private UnknownControllerHat[] BuildUnknownHats()
        {
            if (!HasUnknownHats)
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
                UnknownControllerHat.HatButtons hatButtons = new UnknownControllerHat.HatButtons(buttons);
                hats[i] = new UnknownControllerHat(hatButtons);
            }
            return hats;
        }

        /// <summary>
        /// Releases managed resources, then suppresses the finalizer because cleanup is already
        /// done.
        /// </summary>
        public void ReleaseResources()
        {
            ReleaseResources(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Passes false so the finalizer never touches ButtonTracker, another managed object.
        /// </summary>
        ~JoystickDevice()
        {
            ReleaseResources(false);
        }

        /// <summary>
        /// The IsDisposed guard turns repeat calls into no-ops.
        /// </summary>
        protected virtual void ReleaseResources(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }
            if (disposing && ButtonTracker != null)
            {
                ButtonTracker.Dispose();
            }
            IsDisposed = true;
        }
    }

    private partial class ButtonStateTracker : IDisposable
    {
        private const int ThreadCount = 2;

        private const int FrameBufferCount = 2;

        /// <summary>
        /// These match the literals 128, 32 and 2 passed to the event queue in the constructor.
        /// </summary>
        private const int EventQueueCapacity = 128;

        private const int EventQueueBatchSize = 32;

        private const int NoneIndex = 0;

        private const int SnapshotSize = 264;

        private const int ExtendedSnapshotSize = 272;

        private readonly int ButtonCount;

        /// <summary>
        /// Reads from whichever loop ButtonLoop currently has selected, which Update2 sets.
        /// </summary>
        public bool[] EffectiveButtonStates => ButtonLoop.Current.effectiveValue;

        private readonly ButtonLoopSet ButtonLoop;

        public readonly DirectDevice Source;

        private readonly DualThreadLowLevelInputEventQueue InputEventQueue;

        /// <summary>
        /// Optional mapper run on the input thread after each read; it is replaced under SyncLock.
        /// </summary>
        private ControllerStateMapper PendingEvent;

        public ButtonSnapshotBuffer SnapshotBuffer => ButtonSnapshots;

        private readonly ButtonSnapshotBuffer ButtonSnapshots;

        /// <summary>
        /// Written by ReadState on the input thread.
        /// </summary>
        private readonly ButtonUpdateList PrimaryButtonUpdates;

        /// <summary>
        /// Holds the last state that was queued, so OnThreadUpdate can detect changes.
        /// </summary>
        private readonly ButtonUpdateList SecondaryButtonUpdates;

        private readonly object SyncLock;

        private bool IsEnabled;

        /// <summary>
        /// Queue size is a quarter of the joystick refresh rate, so 1000 gives 250. With no primary
        /// input thread nothing is subscribed and no reads occur. IsEnabled starts false, so thread
        /// updates are ignored until Enable.
        /// </summary>
        public ButtonStateTracker(DirectDevice source, UpdateLoopSetting updateLoops)
        {
            Source = source;
            ButtonCount = source.Capabilities.ButtonCount;
            ButtonLoop = new ButtonLoopSet(updateLoops, ButtonCount);
            InputEventQueue = new DualThreadLowLevelInputEventQueue((int)(InputThreadManager.JoystickRefreshRate * 0.25f), 128, 32, 2);
            ButtonSnapshots = new ButtonSnapshotBuffer();
            PrimaryButtonUpdates = new ButtonUpdateList();
            SecondaryButtonUpdates = new ButtonUpdateList();
            SyncLock = new object();
            if (InputThreadManager.PrimaryInputThread != null)
            {
                InputThreadManager.PrimaryInputThread.ThreadUpdateEvent += OnThreadUpdate;
            }
        }

        /// <summary>
        /// The loop is selected before draining so queued values land in the current update loop.
        /// </summary>
        public void Update2()
        {
            ButtonLoop.SetUpdateLoop(ReInput.currentUpdateLoop);
            ApplyQueuedEvents();
        }

        /// <summary>
        /// Clears the per-frame flags of the current loop only.
        /// </summary>
        public void EndFrame()
        {
            ButtonLoop.Current.ClearWasTrueThisFrame();
        }

        /// <summary>
        /// State is cleared before the flag is set, so the thread cannot queue anything until the
        /// tracker is empty.
        /// </summary>
        public void Enable()
        {
            ClearAll();
            IsEnabled = true;
        }

        /// <summary>
        /// The flag is dropped first so the thread stops producing before the state is cleared.
        /// </summary>
        public void Disable()
        {
            IsEnabled = false;
            ClearAll();
        }

        /// <summary>
        /// Does nothing for null, itself, or a tracker with a different button count. It takes its
        /// own lock before the other's, and rebuilds the pending event so that it writes into this
        /// tracker's update list.
        /// </summary>
        public void Import(ButtonStateTracker other)
        {
            if (other == null || other == this)
            {
                return;
            }
            if (other.ButtonCount != ButtonCount)
            {
                return;
            }
            lock (SyncLock)
            {
                lock (other.SyncLock)
                {
                    ButtonLoop.Import(other.ButtonLoop);
                    ButtonSnapshots.CopyFrom(other.ButtonSnapshots);
                    PrimaryButtonUpdates.CopyFrom(other.PrimaryButtonUpdates);
                    SecondaryButtonUpdates.CopyFrom(other.SecondaryButtonUpdates);
                    InputEventQueue.ImportAll(other.InputEventQueue);
                    PendingEvent = ControllerStateMapper.Create(other.PendingEvent, PrimaryButtonUpdates);
                    IsEnabled = other.IsEnabled;
                }
            }
        }

        public void SetPendingEvent(int arg1, int arg2, int arg3, float value)
        {
            lock (SyncLock)
            {
                PendingEvent = new ControllerStateMapper(PrimaryButtonUpdates, arg1, arg2, arg3, value);
            }
        }

        /// <summary>
        /// Runs on the input thread. Any exception during the read or the time lookup drops this
        /// tick silently.
        /// </summary>
        private void OnThreadUpdate()
        {
            if (!IsEnabled)
            {
                return;
            }
            double realTime;
            try
            {
                Source.ReadState(PrimaryButtonUpdates);
                realTime = ReInput.realTime;
            }
            catch
            {
                return;
            }
            lock (SyncLock)
            {
                // The pending event runs before the comparison, so its changes count as a state
                // change.
                if (PendingEvent != null)
                {
                    PendingEvent.ApplyState(realTime);
                }
                // Unchanged states produce no event; after writing a report, Secondary is synced
                // so the next tick compares against it.
                if (!PrimaryButtonUpdates.ValueEquals(SecondaryButtonUpdates))
                {
                    using (DualThreadLowLevelInputEventQueue.INewEventWrapper newEvent = InputEventQueue.T_CreateEvent())
                    {
                        ButtonSnapshotBuffer.WriteInputReport(PrimaryButtonUpdates, realTime, newEvent.Event);
                    }
                    SecondaryButtonUpdates.CopyFrom(PrimaryButtonUpdates);
                }
            }
        }

        /// <summary>
        /// Drains every queued event in order and writes each button with that event's timestamp,
        /// so later events overwrite earlier ones.
        /// </summary>
        private void ApplyQueuedEvents()
        {
            while (InputEventQueue.ProcessNewEvents())
            {
                ButtonSnapshots.ReadFromEvent(ref InputEventQueue.currentEvent);
                for (int i = 0; i < ButtonCount; i++)
                {
                    ButtonLoop.SetValue(i, ButtonSnapshots.ButtonStates[i], InputEventQueue.currentEvent.GetTimestamp());
                }
            }
        }

        /// <summary>
        /// The update lists and the queue, which OnThreadUpdate writes, are reset under SyncLock;
        /// the snapshots and loop values are cleared outside it.
        /// </summary>
        private void ClearAll()
        {
            ButtonSnapshots.ClearState();
            lock (SyncLock)
            {
                PrimaryButtonUpdates.Reset();
                SecondaryButtonUpdates.Reset();
                InputEventQueue.Clear();
            }
            ButtonLoop.Clear();
        }

        public void Dispose()
        {
            Dispose4(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Passes false, the same pattern as JoystickDevice's finalizer.
        /// </summary>
        ~ButtonStateTracker()
        {
            Dispose4(false);
        }

        private bool IsDisposed;
    }
}
