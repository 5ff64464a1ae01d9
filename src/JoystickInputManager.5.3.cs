/*
 * Reads joystick state on a background input thread and turns it into controller data for the main
 * thread. JoystickController calibrates DirectInput axes, maps device bus types to device types,
 * and fills hardware and controller info records from the loaded hardware map.
 * DisposableInputQueue is fed by the input thread's update event: it polls the owning device, and
 * when the state changes it queues a timestamped event. The main thread then drains those events
 * into per-update-loop button values. Shared snapshots and the queue are guarded by syncRoot, and
 * thread polling happens only between EnableThreadUpdates and DisableThreadUpdates.
 */
using Rewired;
using Rewired.Config;
using Rewired.Controller;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Internal;
using Rewired.Internal.Windows;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using System;
using UnityEngine;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource
{
    private partial class JoystickController : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
    {
        /// <summary>
        /// Returns false, leaving value at 0, unless the source is a DirectInput joystick axis
        /// numbered 1 to 31. Otherwise it reads that axis and limits it to the configured half
        /// range, then applies calibration. For example, with a Positive range a raw -0.4 becomes 0
        /// before calibration.
        /// </summary>
        private bool TryCalculateCustomAxis(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, out float value)
        {
            value = 0f;
            if (sourceData.sourceType != CustomCalculationSourceType.DirectInputJoystick)
            {
                return false;
            }
            if (sourceData.sourceAxis <= 0 || sourceData.sourceAxis >= 32)
            {
                return false;
            }
            value = ReadDirectInputAxis((DirectInputAxis) sourceData.sourceAxis);
            if (sourceData.sourceAxisRange == AxisRange.Positive)
            {
                if (value < 0f)
                {
                    value = 0f;
                }
            }
            else if (sourceData.sourceAxisRange == AxisRange.Negative)
            {
                if (value > 0f)
                {
                    value = 0f;
                }
            }
            // Default calibration assumes a -1..1 input span, while Raw uses the source's own
            // axisMin and axisMax. Custom applies only the dead zone, and only when it is
            // positive. Any other calibration type leaves the range-limited value as it is.
            if (sourceData.axisCalibrationType == AxisCalibrationType.Default)
            {
                value = InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, -1f, 1f, sourceData.axisDeadZone, sourceData.invert);
            }
            else if (sourceData.axisCalibrationType == AxisCalibrationType.Raw)
            {
                value = InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, sourceData.axisMin, sourceData.axisMax, sourceData.axisDeadZone, sourceData.invert);
            }
            else if (sourceData.axisCalibrationType == AxisCalibrationType.Custom && sourceData.axisDeadZone > 0f)
            {
                // A value exactly equal to the dead zone is also zeroed, because the check uses
                // <=.
                if (MathTools.Abs(value) <= sourceData.axisDeadZone)
                {
                    value = 0f;
                }
            }
            return true;
        }

        /// <summary>
        /// A fixed lookup from bus type codes to device types, and any code not listed here maps to
        /// Unknown.
        /// </summary>
        private ControlDeviceType ToControlDeviceType(DeviceBusType aServerType)
        {
            if (aServerType == DeviceBusType.Code19)
            {
                return ControlDeviceType.Keyboard;
            }
            if (aServerType == DeviceBusType.Code20)
            {
                return ControlDeviceType.Joystick;
            }
            if (aServerType == DeviceBusType.Code21)
            {
                return ControlDeviceType.Gamepad;
            }
            if (aServerType == DeviceBusType.Code18)
            {
                return ControlDeviceType.Mouse;
            }
            if (aServerType == DeviceBusType.Code23)
            {
                return ControlDeviceType.Flight;
            }
            if (aServerType == DeviceBusType.Code22)
            {
                return ControlDeviceType.Driving;
            }
            return ControlDeviceType.Unknown;
        }

        /// <summary>
        /// If the factory returns no map, an error is logged and AxisCount and ButtonCount keep
        /// their previous values. FillControllerInfo dereferences hardwareMap, so it needs this
        /// load to have succeeded.
        /// </summary>
        private void LoadDefaultHardwareMap()
        {
            hardwareMap = hardwareMapFactory(CreateHardwareInfo());
            if (hardwareMap == null)
            {
                Rewired.Logger.LogError("Default hardware map not found!");
                return;
            }
            AxisCount = hardwareMap.axisCount;
            ButtonCount = hardwareMap.buttonCount;
        }

        private void OnFlushInput()
        {
        }

        /// <summary>
        /// Joins platform, input source, display name, product id and hardware GUID with no
        /// separators, then normalizes the result with FormatHardwareIdentifierString. The display
        /// name is the Bluetooth name only when the device is Bluetooth and that name is non-empty;
        /// otherwise it is ProductName.
        /// </summary>
        private string BuildHardwareIdentifier()
        {
            string text = "{0}{1}{2}{3}{4}";
            object[] args = new object[] { ReInput.currentPlatform.ToString(), InputSource.RawInput, IsBluetoothDevice && !string.IsNullOrEmpty(BluetoothDeviceName) ? BluetoothDeviceName : ProductName, ProductId, HardwareGuid };
            return InputTools.FormatHardwareIdentifierString(string.Format(text, args));
        }

        private void FillHardwareInfo(BridgedControllerHWInfo aInfo)
        {
            // inputSource is set after inputManagerSource and copied from it, so both always
            // report RawInput.
            aInfo.inputManagerSource = InputSource.RawInput;
            aInfo.inputSource = aInfo.inputManagerSource;
            aInfo.deviceType = ToControlDeviceType(DeviceKind);
            aInfo.hardwareIdentifier = BuildHardwareIdentifier();
            aInfo.hardwareAxisCount = HardwareAxisCount;
            aInfo.hardwareButtonCount = ButtonCount2;
            aInfo.hardwareHatCount = HardwareHatCount;
            aInfo.hw_productName = ProductName;
            aInfo.hw_deviceGuid = instanceGuid;
            aInfo.hw_productId = ProductId;
            aInfo.hw_pidVid = new PidVid(HardwareGuid);
            aInfo.hw_isBluetoothDevice = IsBluetoothDevice;
            // Null is normalized to an empty string so consumers never see a null Bluetooth name.
            aInfo.hw_bluetoothDeviceName = !string.IsNullOrEmpty(BluetoothDeviceName) ? BluetoothDeviceName : string.Empty;
            aInfo.definitionMatchTag = DefinitionMatchTag;
        }

        /// <summary>
        /// Fills the hardware fields first through the same object viewed as
        /// BridgedControllerHWInfo, then adds the controller-level fields. The axis and button
        /// counts here come from the hardware map, not from the raw hardware counts.
        /// </summary>
        private void FillControllerInfo(BridgedController aController)
        {
            FillHardwareInfo((BridgedControllerHWInfo) aController);
            aController.sourceJoystick = this;
            aController.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            aController.instanceName = InstanceName;
            aController.productName = ProductName;
            aController.isXInputDevice = IsXInputDevice;
            aController.axisCount = AxisCount;
            aController.buttonCount = ButtonCount;
            aController.unknownControllerHats = CreateHats();
            aController.controllerTypeGuid = ControllerTypeGuid;
            aController.controllerExtension = extension;
        }

        /// <summary>
        /// Assumes buttonStates and axisValues are at least ButtonCount and AxisCount long, since
        /// both loops index up to those counts.
        /// </summary>
        private void ResetAxesAndButtons()
        {
            for (int j = 0; j < ButtonCount; j = j + 1)
            {
                buttonStates[j] = false;
            }
            for (int i = 0; i < AxisCount; i = i + 1)
            {
                axisValues[i] = 0f;
            }
        }

        /// <summary>
        /// Hats are synthesized only when hasEmptyGuid is set; otherwise it returns null. It builds
        /// two hats, each using eight consecutive button indices.
        /// </summary>
        private UnknownControllerHat[] CreateHats()
        {
            if (!hasEmptyGuid)
            {
                return null;
            }
            UnknownControllerHat[] array = new UnknownControllerHat[2];
            for (int i = 0; i < 2; i = i + 1)
            {
                // For i = 0 this gives start 128, so buttons 128..135. For i = 1 it gives 136, so
                // buttons 136..143.
                int num = 128 + i * 2 * 4;
                int[] array2 = new int[8];
                array2[0] = num;
                array2[1] = num + 1;
                array2[2] = num + 2;
                array2[3] = num + 3;
                array2[4] = num + 4;
                array2[5] = num + 5;
                array2[6] = num + 6;
                array2[7] = num + 7;
                UnknownControllerHat.HatButtons hatButtons = new UnknownControllerHat.HatButtons(array2);
                array[i] = new UnknownControllerHat(hatButtons);
            }
            return array;
        }

        /// <summary>
        /// Standard dispose pattern. Manual disposal runs the full cleanup and stops the finalizer
        /// from running it again.
        /// </summary>
        public void Dispose4()
        {
            Dispose3(true);
            GC.SuppressFinalize(this);
        }

        ~JoystickController()
        {
            Dispose3(false);
        }

        /// <summary>
        /// InputBuffer is disposed only on manual disposal, because during finalization other
        /// managed objects may already have been finalized. isDisposed makes repeated calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose3(bool aIsManualDisposal)
        {
            if (isDisposed)
            {
                return;
            }
            if (aIsManualDisposal && InputBuffer != null)
            {
                InputBuffer.Dispose();
            }
            isDisposed = true;
        }

        /// <summary>
        /// Comparison delegate for sorting in ascending inputManagerIdValue order, with equal ids
        /// comparing as 0.
        /// </summary>
        public static int CompareBySortOrder(JoystickController a, JoystickController b)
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
        /// Orders ascending by revision, so a lower revision sorts earlier.
        /// </summary>
        public static int CompareByPriority(JoystickController a, JoystickController b)
        {
            if (a.revision < b.revision)
            {
                return -1;
            }
            if (a.revision > b.revision)
            {
                return 1;
            }
            return 0;
        }
    }

    private partial class DisposableInputQueue : IDisposable
    {
        private const int ReaderCount = 2;

        private const int WriterCount = 2;

        private const int EventQueueCapacity = 128;

        private const int EventQueueGrowth = 32;

        private const int InitialIndex = 0;

        private const int TimestampOffset = 264;

        private const int ExtendedTimestampOffset = 272;

        private readonly int ValueCount;

        private readonly ButtonLoopSet buttonLoops;

        /// <summary>
        /// Written by the input thread in OnThreadUpdate and drained on the main thread in
        /// DrainEventQueue.
        /// </summary>
        private readonly DualThreadLowLevelInputEventQueue eventQueue;

        /// <summary>
        /// Optional override set by SetPendingEvent and applied to currentStates on each thread
        /// tick; null means none.
        /// </summary>
        private AxisSmoother pendingEvent;

        /// <summary>
        /// currentStates and previousStates are compared on every thread tick so that only changes
        /// produce queued events.
        /// </summary>
        private readonly InputSnapshot currentStates;

        private readonly InputSnapshot previousStates;

        /// <summary>
        /// Guards pendingEvent, both snapshots and eventQueue against concurrent access from the
        /// input thread and the main thread.
        /// </summary>
        private readonly object syncRoot;

        private bool isUpdateEnabled;

        public readonly DirectInputDevice Owner;

        private readonly ButtonEventBuffer rowStore;

        private bool isDisposed;

        public bool[] CurrentButtonValues
        {
            get
            {
                return buttonLoops.Current.effectiveValue;
            }
        }

        public ButtonEventBuffer RowStore
        {
            get
            {
                return rowStore;
            }
        }

        public DisposableInputQueue(DirectInputDevice source, UpdateLoopSetting updateLoops)
        {
            Owner = source;
            ValueCount = source.Capabilities.ButtonCount;
            buttonLoops = new ButtonLoopSet(updateLoops, ValueCount);
            // The first argument truncates a quarter of the thread refresh rate, for example 1000
            // gives 250. Capacity starts at 128 and grows by 32.
            eventQueue = new DualThreadLowLevelInputEventQueue((int) (InputThreadManager.RefreshRate * 0.25f), EventQueueCapacity, EventQueueGrowth, 2);
            rowStore = new ButtonEventBuffer();
            currentStates = new InputSnapshot();
            previousStates = new InputSnapshot();
            syncRoot = new object();
            // With no input thread the handler is never attached, so the queue stays empty and
            // button values never change.
            if (InputThreadManager.InputThreadHandle != null)
            {
                InputThreadManager.InputThreadHandle.ThreadUpdateEvent += OnThreadUpdate;
            }
        }

        /// <summary>
        /// The update loop is switched before draining, so drained events land in the values for
        /// the current loop.
        /// </summary>
        public void RefreshUpdateLoop()
        {
            buttonLoops.SetUpdateLoop(ReInput.currentUpdateLoop);
            DrainEventQueue();
        }

        public void ClearFrameFlags()
        {
            buttonLoops.Current.ClearWasTrueThisFrame();
        }

        /// <summary>
        /// Buffers are cleared before enabling so no state from before the enable is processed.
        /// </summary>
        public void EnableThreadUpdates()
        {
            ClearAllBuffers();
            isUpdateEnabled = true;
        }

        /// <summary>
        /// Disabling comes first so a thread tick cannot refill the buffers after they are cleared.
        /// </summary>
        public void DisableThreadUpdates()
        {
            isUpdateEnabled = false;
            ClearAllBuffers();
        }

        /// <summary>
        /// Ignores null, itself and a source with a different button count. Both locks are held so
        /// neither queue's thread update can interleave with the copy.
        /// </summary>
        public void CopyFrom(DisposableInputQueue a)
        {
            if (a == null)
            {
                return;
            }
            if (ReferenceEquals(a, this) || a.ValueCount != ValueCount)
            {
                return;
            }
            lock (syncRoot)
            {
                lock (a.syncRoot)
                {
                    buttonLoops.Import(a.buttonLoops);
                    rowStore.CopyFrom(a.rowStore);
                    currentStates.CopyFrom(a.currentStates);
                    previousStates.CopyFrom(a.previousStates);
                    eventQueue.ImportAll(a.eventQueue);
                    // The pending event is rebuilt against this instance's own currentStates
                    // rather than the source's snapshot.
                    pendingEvent = AxisSmoother.CreateIfValid(a.pendingEvent, currentStates);
                    isUpdateEnabled = a.isUpdateEnabled;
                }
            }
        }

        /// <summary>
        /// Replaces any existing pending event, which takes effect on the next thread tick.
        /// </summary>
        public void SetPendingEvent(int index, int value, int count, float time)
        {
            lock (syncRoot)
            {
                pendingEvent = new AxisSmoother(currentStates, index, value, count, time);
            }
        }

        /// <summary>
        /// Runs on the input thread. Any exception from polling or from reading the time drops this
        /// tick without touching shared state.
        /// </summary>
        private void OnThreadUpdate()
        {
            if (!isUpdateEnabled)
            {
                return;
            }
            double num;
            try
            {
                Owner.PollState(currentStates);
                num = ReInput.realTime;
            }
            catch
            {
                return;
            }
            lock (syncRoot)
            {
                if (pendingEvent != null)
                {
                    pendingEvent.ApplyState(num);
                }
                // Unchanged state produces no event. For example, a button held across many ticks
                // queues a single event when it goes down.
                if (!currentStates.Matches(previousStates))
                {
                    DualThreadLowLevelInputEventQueue.INewEventWrapper iNewEventWrapper = eventQueue.T_CreateEvent();
                    try
                    {
                        ButtonEventBuffer.WriteEvent(currentStates, num, iNewEventWrapper.Event);
                    }
                    finally
                    {
                        // The event wrapper is disposed even if writing the event throws.
                        if (iNewEventWrapper != null)
                        {
                            ((IDisposable)iNewEventWrapper).Dispose();
                        }
                    }
                    // Updating the baseline makes the next tick queue only new changes.
                    previousStates.CopyFrom(currentStates);
                }
            }
        }

        /// <summary>
        /// Consumes every pending event. Each one is decoded into rowStore, and its button states
        /// are then pushed into the loop set with that event's timestamp.
        /// </summary>
        private void DrainEventQueue()
        {
            while (eventQueue.ProcessNewEvents())
            {
                rowStore.ReadFromEvent(ref eventQueue.currentEvent);
                for (int i = 0; i < ValueCount; i = i + 1)
                {
                    buttonLoops.SetValue(i, rowStore.ButtonStates[i], eventQueue.currentEvent.GetTimestamp());
                }
            }
        }

        /// <summary>
        /// rowStore and buttonLoops belong to the main thread and are reset outside the lock. The
        /// snapshots and the queue are touched by the input thread, so they are reset under
        /// syncRoot.
        /// </summary>
        private void ClearAllBuffers()
        {
            rowStore.ResetState();
            lock (syncRoot)
            {
                currentStates.ResetState();
                previousStates.ResetState();
                eventQueue.Clear();
            }
            buttonLoops.Clear();
        }

        /// <summary>
        /// Runs Dispose2 with manual disposal and stops the finalizer, which would otherwise call
        /// Dispose2(false).
        /// </summary>
        public void Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        ~DisposableInputQueue()
        {
            Dispose2(false);
        }
    }
}
