/*
 * Tracks a joystick device and moves its button state from a background input thread to the main
 * update loop. DeviceIdentity reads button or axis sources for custom calculations, loads the
 * hardware map, and fills bridged controller records with identity and capability data.
 * ButtonStateSync reads buttons on each thread tick while active and queues an event whenever the
 * state changes. BeginUpdate on the main side drains that queue into per-loop button values. A
 * shared lock guards the button buffers and the pending axis snapshot between the two sides.
 */
using System;
using System.Threading;
using Rewired;
using Rewired.Config;
using Rewired.Utils;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils.Classes.Utility;
using Rewired.Platforms;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IInputPlatform
{
    private partial class DeviceIdentity : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        /// <summary>
        /// Returns false when the source is not a button or its index is out of range. The index
        /// must be below both ButtonCount2 and 128, so button 130 is rejected even when
        /// ButtonCount2 is 200. b must hold at least that many entries.
        /// </summary>
        private bool TryGetButtonValue(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData a, bool[] b, out bool o)
        {
            // Set first so every failed lookup reports false.
            o = false;
            if (a.sourceType != HardwareJoystickMap_GUI.CustomCalculationSourceData.SourceType.Button)
            {
                return false;
            }
            int v = a.sourceButton;
            if (v < 0 || v >= this.ButtonCount2 || v >= 128)
            {
                return false;
            }
            o = b[v];
            return true;
        }

        /// <summary>
        /// Only axis indices 1 to 31 are accepted, so 0 is rejected. The raw value is clipped to
        /// the requested half range, then calibrated by the source's calibration type. A rejected
        /// source yields 0 and false.
        /// </summary>
        private bool TryGetAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData a, out float b)
        {
            b = 0f;
            if (a.sourceType != HardwareJoystickMap_GUI.CustomCalculationSourceData.SourceType.Axis)
            {
                return false;
            }
            if (a.sourceAxis <= 0 || a.sourceAxis >= 32)
            {
                return false;
            }
            b = this.ReadDirectInputAxis((DirectInputAxis)a.sourceAxis);
            AxisRange ans = a.sourceAxisRange;
            // A Positive range turns -0.4 into 0 and keeps 0.6; a Negative range does the reverse.
            // Any other range leaves the value untouched.
            if (ans == AxisRange.Positive)
            {
                if (b < 0f)
                {
                    b = 0f;
                }
            }
            else if (ans == AxisRange.Negative)
            {
                if (b > 0f)
                {
                    b = 0f;
                }
            }
            // Calibrated uses a fixed -1..1 range with the source's zero, dead zone and invert.
            // PartialAxisContinuous uses the source's own min and max instead.
            if (a.axisCalibrationType == AxisCalibrationType.Calibrated)
            {
                b = InputTools.GetCalibratedAxisValueClamped(b, a.axisZero, -1f, 1f, a.axisDeadZone, a.invert, false, AxisSensitivityType.Multiplier, 1f, null);
            }
            else if (a.axisCalibrationType == AxisCalibrationType.PartialAxisContinuous)
            {
                b = InputTools.GetCalibratedAxisValueClamped(b, a.axisZero, a.axisMin, a.axisMax, a.axisDeadZone, a.invert, false, AxisSensitivityType.Multiplier, 1f, null);
            }
            else if (a.axisCalibrationType == AxisCalibrationType.AxisContinuous)
            {
                // AxisContinuous applies only the dead zone, with no invert. With a dead zone of
                // 0.1, a value of 0.08 becomes 0 and 0.12 passes unchanged. Other calibration
                // types return the clipped value as read.
                if (a.axisDeadZone > 0f && MathTools.Abs(b) <= a.axisDeadZone)
                {
                    b = 0f;
                }
            }
            return true;
        }

        /// <summary>
        /// Each listed status maps to one controller type. Any other value falls through to
        /// Unknown.
        /// </summary>
        private ControlDeviceType GetDeviceType(DeviceType a)
        {
            if (a == DeviceType.Status19)
            {
                return ControlDeviceType.Keyboard;
            }
            if (a == DeviceType.Status20)
            {
                return ControlDeviceType.Gamepad;
            }
            if (a == DeviceType.Status21)
            {
                return ControlDeviceType.Mouse;
            }
            if (a == DeviceType.Status18)
            {
                return ControlDeviceType.Joystick;
            }
            if (a == DeviceType.Status23)
            {
                return ControlDeviceType.Wheel;
            }
            if (a == DeviceType.Status22)
            {
                return ControlDeviceType.Other;
            }
            return ControlDeviceType.Unknown;
        }

        /// <summary>
        /// On a null map the error is logged and AxisCount and ButtonCount keep their previous
        /// values.
        /// </summary>
        private void LoadHardwareMap()
        {
            this.hardwareMap = this.hardwareMapFactory(this.CreateHardwareInfo());
            if (this.hardwareMap == null)
            {
                Logger.LogError("Default hardware map not found!");
                return;
            }
            // These counts come from the map, not from the raw device counts that FillHardwareInfo
            // reports separately.
            this.AxisCount = this.hardwareMap.axisCount;
            this.ButtonCount = this.hardwareMap.buttonCount;
        }

        private void Placeholder()
        {
        }

        /// <summary>
        /// The parts are joined with no separator before formatting: platform, source, name,
        /// product id and pid/vid guid. A Bluetooth device with a non-empty alternate name uses
        /// that name, so its identifier differs from the wired one.
        /// </summary>
        private string BuildHardwareIdentifier()
        {
            return InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", new object[]
            {
                ReInput.currentPlatform.ToString(),
                InputSource.Joystick,
                (this.IsBluetoothDevice && !string.IsNullOrEmpty(this.AlternateName)) ? this.AlternateName : this.BaseName,
                this.ProductId,
                this.DevicePidVidGuid
            }));
        }

        private void FillHardwareInfo(BridgedControllerHWInfo a)
        {
            a.inputManagerSource = InputSource.Joystick;
            // inputSource mirrors inputManagerSource, so both always read Joystick.
            a.inputSource = a.inputManagerSource;
            a.deviceType = this.GetDeviceType(this.JoystickType);
            a.hardwareIdentifier = this.BuildHardwareIdentifier();
            a.hardwareAxisCount = this.HardwareAxisCount;
            a.hardwareButtonCount = this.ButtonCount2;
            a.hardwareHatCount = this.HatCount;
            a.hw_productName = this.BaseName;
            a.hw_deviceGuid = this.instanceGuid;
            a.hw_productId = this.ProductId;
            a.hw_pidVid = new PidVid(this.DevicePidVidGuid);
            a.hw_isBluetoothDevice = this.IsBluetoothDevice;
            // Holds an empty string rather than null when there is no alternate name.
            a.hw_bluetoothDeviceName = (!string.IsNullOrEmpty(this.AlternateName) ? this.AlternateName : string.Empty);
            a.definitionMatchTag = this.DefinitionMatchTag;
        }

        /// <summary>
        /// The hardware fields are filled first through the same object, then the controller
        /// fields. hardwareMap must already be loaded, because ToGameHardwareControllerMap is
        /// called on it.
        /// </summary>
        private void FillControllerInfo(BridgedController a)
        {
            this.FillHardwareInfo((BridgedControllerHWInfo)a);
            a.sourceJoystick = this;
            a.gameHardwareMap = this.hardwareMap.ToGameHardwareControllerMap();
            a.instanceName = this.DeviceLabel;
            a.productName = this.BaseName;
            // isXInputDevice takes its value from IsVirtual.
            a.isXInputDevice = this.IsVirtual;
            a.axisCount = this.AxisCount;
            a.buttonCount = this.ButtonCount;
            a.unknownControllerHats = this.BuildUnknownHats();
            a.controllerTypeGuid = this.ControllerTypeGuid;
            a.controllerExtension = this.@extension;
        }

        /// <summary>
        /// Clears only the first ButtonCount and AxisCount entries, so both arrays must be at least
        /// that long.
        /// </summary>
        private void ResetValues()
        {
            for (int i = 0; i < this.ButtonCount; i++)
            {
                this.buttonValues[i] = false;
            }
            for (int i = 0; i < this.AxisCount; i++)
            {
                this.axisValues[i] = 0f;
            }
        }

        /// <summary>
        /// Returns null when there are no hats. Otherwise it builds two hats of eight button
        /// indices each, starting at 128. Hat 0 gets 128–135 and hat 1 gets 136–143, all above the
        /// 128 limit that TryGetButtonValue applies to plain buttons.
        /// </summary>
        private UnknownControllerHat[] BuildUnknownHats()
        {
            if (!this.hasHats)
            {
                return null;
            }
            UnknownControllerHat[] array = new UnknownControllerHat[2];
            for (int i = 0; i < 2; i++)
            {
                int num2 = 128 + i * 8;
                int[] buttonIndices = new int[]
                {
                    num2,
                    num2 + 1,
                    num2 + 2,
                    num2 + 3,
                    num2 + 4,
                    num2 + 5,
                    num2 + 6,
                    num2 + 7
                };
                UnknownControllerHat.HatButtons buttons = new UnknownControllerHat.HatButtons(buttonIndices);
                array[i] = new UnknownControllerHat(buttons);
            }
            return array;
        }

        /// <summary>
        /// Disposes with managed cleanup, then suppresses the finalizer since nothing is left for
        /// it to do.
        /// </summary>
        public void Dispose3()
        {
            this.DisposeCore(true);
            GC.SuppressFinalize(this);
        }

        ~DeviceIdentity()
        {
            this.DisposeCore(false);
        }

        /// <summary>
        /// Dispose3 passes true and so disposes ButtonSync. The finalizer passes false and leaves
        /// ButtonSync alone. The disposed flag turns every later call into a no-op.
        /// </summary>
        protected virtual void DisposeCore(bool a)
        {
            if (this.disposed)
            {
                return;
            }
            if (a && this.ButtonSync != null)
            {
                this.ButtonSync.Dispose();
            }
            this.disposed = true;
        }

        /// <summary>
        /// Orders ascending by SortOrder and returns 0 on ties, which fits a Comparison delegate.
        /// </summary>
        public static int CompareBySortOrder(DeviceIdentity a, DeviceIdentity b)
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
        /// Orders ascending by RevisionNumber and returns 0 on ties.
        /// </summary>
        public static int CompareBySortPriority(DeviceIdentity a, DeviceIdentity b)
        {
            if (a.RevisionNumber < b.RevisionNumber)
            {
                return -1;
            }
            if (a.RevisionNumber > b.RevisionNumber)
            {
                return 1;
            }
            return 0;
        }
    }

    private partial class ButtonStateSync : IDisposable
    {
        private const int EventQueueLength = 2;

        private const int EventQueueThreads = 2;

        private const int EventBufferSize = 128;

        private const int EventSlotCount = 32;

        private const int DefaultInstanceId = 0;

        private const int ButtonStateOffset = 264;

        private const int ButtonTimestampOffset = 272;

        private readonly int ButtonCount;

        private readonly ButtonLoopSet ButtonLoops;

        private readonly DualThreadLowLevelInputEventQueue InputEventQueue;

        private AxisSnapshot PendingAxisSnapshot;

        private readonly ButtonStateBuffer CurrentButtonStates;

        private readonly ButtonStateBuffer LastSentButtonStates;

        /// <summary>
        /// Guards CurrentButtonStates, LastSentButtonStates and PendingAxisSnapshot between the
        /// thread update and main-thread callers.
        /// </summary>
        private readonly object syncLock;

        /// <summary>
        /// Checked at the start of each thread update; while false, no buttons are read and no
        /// events are queued.
        /// </summary>
        private bool isActive;

        public readonly JoystickSource Source;

        private readonly ButtonEventRecorder recorder;

        private bool disposed;

        /// <summary>
        /// Reflects events only up to the last BeginUpdate, because the queue is drained there.
        /// </summary>
        public bool[] ButtonValues
        {
            get
            {
                return this.ButtonLoops.Current.effectiveValue;
            }
        }

        public ButtonEventRecorder EventRecorder
        {
            get
            {
                return this.recorder;
            }
        }

        /// <summary>
        /// The queue's first argument is a quarter of InputThreadContext.UpdateRate, truncated, so
        /// a rate of 1000 gives 250. The thread handler is subscribed only when an Updater exists,
        /// and the instance stays inactive until Enable.
        /// </summary>
        public ButtonStateSync(JoystickSource source, UpdateLoopSetting updateLoops)
        {
            this.Source = source;
            this.ButtonCount = source.Capabilities.ButtonCount;
            this.ButtonLoops = new ButtonLoopSet(updateLoops, this.ButtonCount);
            this.InputEventQueue = new DualThreadLowLevelInputEventQueue((int)((float)InputThreadContext.UpdateRate * 0.25f), EventBufferSize, EventSlotCount, 2);
            this.recorder = new JoystickInputManager.ButtonStateSync.ButtonEventRecorder();
            this.CurrentButtonStates = new ButtonStateBuffer();
            this.LastSentButtonStates = new ButtonStateBuffer();
            this.syncLock = new object();
            if (InputThreadContext.Updater != null)
            {
                InputThreadContext.Updater.ThreadUpdateEvent += new Action(this.OnThreadUpdate);
            }
        }

        /// <summary>
        /// The loop is set before draining so that queued events land in the current loop's values.
        /// </summary>
        public void BeginUpdate()
        {
            this.ButtonLoops.SetUpdateLoop(ReInput.currentUpdateLoop);
            this.ProcessEvents();
        }

        public void ClearFrameFlags()
        {
            this.ButtonLoops.Current.ClearWasTrueThisFrame();
        }

        public void Enable()
        {
            // Flushing before activation drops anything queued while inactive.
            this.FlushQueues();
            this.isActive = true;
        }

        public void Disable()
        {
            // Deactivating first stops new thread ticks from reading before the queues are
            // flushed.
            this.isActive = false;
            this.FlushQueues();
        }

        /// <summary>
        /// Ignores null, itself, or a source with a different button count. It locks this instance,
        /// then the source, and copies loop values, recorder, buffers, queued events and active
        /// state.
        /// </summary>
        public void ImportFrom(ButtonStateSync a)
        {
            if (a == null)
            {
                return;
            }
            if (a == this)
            {
                return;
            }
            if (a.ButtonCount != this.ButtonCount)
            {
                return;
            }
            object obj;
            Monitor.Enter(obj = this.syncLock);
            try
            {
                object obj2;
                Monitor.Enter(obj2 = a.syncLock);
                try
                {
                    this.ButtonLoops.Import(a.ButtonLoops);
                    this.recorder.CopyFrom(a.recorder);
                    this.CurrentButtonStates.CopyFrom(a.CurrentButtonStates);
                    this.LastSentButtonStates.CopyFrom(a.LastSentButtonStates);
                    this.InputEventQueue.ImportAll(a.InputEventQueue);
                    // The snapshot is rebuilt over this instance's CurrentButtonStates rather than
                    // shared with the source.
                    this.PendingAxisSnapshot = AxisSnapshot.Create(a.PendingAxisSnapshot, this.CurrentButtonStates);
                    this.isActive = a.isActive;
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

        /// <summary>
        /// Replaces any pending snapshot under the lock. The next thread tick advances it with that
        /// tick's timestamp.
        /// </summary>
        public void SetAxisSnapshot(int a, int b, int o, float v)
        {
            object obj;
            Monitor.Enter(obj = this.syncLock);
            try
            {
                this.PendingAxisSnapshot = new JoystickInputManager.AxisSnapshot(this.CurrentButtonStates, a, b, o, v);
            }
            finally
            {
                Monitor.Exit(obj);
            }
        }

        /// <summary>
        /// Runs on the input thread. Buttons and the time are read outside the lock, and any
        /// exception there skips the tick entirely.
        /// </summary>
        private void OnThreadUpdate()
        {
            if (!this.isActive)
            {
                return;
            }
            double realtimeSinceStartupUncached;
            try
            {
                this.Source.ReadButtons(this.CurrentButtonStates);
                realtimeSinceStartupUncached = ReInput.realTime;
            }
            catch
            {
                return;
            }
            object obj;
            Monitor.Enter(obj = this.syncLock);
            try
            {
                if (this.PendingAxisSnapshot != null)
                {
                    this.PendingAxisSnapshot.Update2(realtimeSinceStartupUncached);
                }
                // Events are queued only on change, so a button held down produces one event at
                // press and one at release.
                if (!this.CurrentButtonStates.ValueEquals(this.LastSentButtonStates))
                {
                    DualThreadLowLevelInputEventQueue.INewEventWrapper iNewEventWrapper = this.InputEventQueue.T_CreateEvent();
                    try
                    {
                        JoystickInputManager.ButtonStateSync.ButtonEventRecorder.WriteEvent(this.CurrentButtonStates, realtimeSinceStartupUncached, iNewEventWrapper.Event);
                    }
                    finally
                    {
                        if (iNewEventWrapper != null)
                        {
                            iNewEventWrapper.Dispose();
                        }
                    }
                    // Recording what was sent keeps an unchanged state from being queued again.
                    this.LastSentButtonStates.CopyFrom(this.CurrentButtonStates);
                }
            }
            finally
            {
                Monitor.Exit(obj);
            }
        }

        /// <summary>
        /// Each new event is applied in order: it is copied into the recorder, and then every
        /// button is set with that event's timestamp. Several changes within one frame are
        /// therefore each applied rather than merged.
        /// </summary>
        private void ProcessEvents()
        {
            while (this.InputEventQueue.ProcessNewEvents())
            {
                this.recorder.CopyFrom(ref this.InputEventQueue.currentEvent);
                for (int i = 0; i < this.ButtonCount; i++)
                {
                    this.ButtonLoops.SetValue(i, this.recorder.ButtonPressed[i], this.InputEventQueue.currentEvent.GetTimestamp());
                }
            }
        }
    }
}
