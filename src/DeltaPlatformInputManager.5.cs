/*
 * Turns a Raw Input joystick's hat, button and axis readings into Rewired values, describes the
 * device to Rewired, and buffers controller state gathered on a separate input thread.
 * BridgedJoystick treats negative hat values as nothing pressed and takes custom-calculation
 * sources from the button array or from DirectInput axes. It loads its hardware map through a
 * resolver before filling BridgedControllerHWInfo and BridgedController records.
 * ControllerInputBuffer subscribes to the active input thread; on each tick while active it reads
 * the platform's state into currentEvents and queues an event only when that state differs from
 * the last queued one. ImportFrom, QueueEvent and the thread callback all take syncLock, while
 * SetUpdateLoop2 and ClearFrameFlags act on the button loop set from the caller's side.
 */
using UnityEngine;
using System.Runtime.CompilerServices;

#pragma warning disable 1591

internal partial class DeltaPlatformInputManager : Rewired.PlatformInputManager, IPlatformInput
{
    private partial class BridgedJoystick : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
    {
        /// <summary>
        /// Tells whether hat direction index (0 to 7) is pressed for raw hat value `value`. The
        /// value runs around a circle of 36000 units, 4500 per eighth, with direction index centred
        /// at 4500 * index.
        /// </summary>
        private bool IsHatDirectionPressed(int value, int index, Rewired.Data.Mapping.HatType hatType)
        {
            int hatMidValue;
            int hatDiagonalMidTemp;
            int hatDiagonalMidTempThreshold;
            // A negative hat value means no direction is held, so nothing counts as pressed.
            if (value < 0)
            {
                return false;
            }
            // For unknown controllers the shared helper may reject this index outright or change
            // hatType through the ref argument before the checks below.
            if (hardwareMap.isUnknownController)
            {
                if (!Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(index, ref hatType))
                {
                    return false;
                }
            }
            const int k_HatDirectionIncrement = 4500;
            hatMidValue = (k_HatDirectionIncrement * index);
            // With eight directions a direction is pressed only on an exact match. For example,
            // index 1 matches only 4500. Once value equals hatMidValue, the window test below
            // always passes.
            if (hatType == Rewired.Data.Mapping.HatType.All8Directions)
            {
                if (value != hatMidValue)
                {
                    return false;
                }
                hatDiagonalMidTemp = 31500;
                hatDiagonalMidTempThreshold = 4500;
            }
            else
            {
                // In four-way mode each direction accepts anything strictly within 9000 of its
                // centre, so a diagonal lights both neighbours. Value 4500 passes for index 0
                // (window -9000 to 9000) and for index 2 (centre 9000, window 0 to 18000, both
                // ends excluded).
                hatDiagonalMidTemp = 27000;
                hatDiagonalMidTempThreshold = 9000;
            }
            // Index 0 is centred on 0, so values near the top of the circle are unwrapped to
            // negatives. In four-way mode 31500 becomes -4500, which lies inside index 0's window.
            if ((index == 0) && (value > hatDiagonalMidTemp))
            {
                value -= 36000;
            }
            // Both window edges are excluded: in four-way mode, 9000 is not pressed for index 0.
            if (value >= hatMidValue + hatDiagonalMidTempThreshold)
            {
                return false;
            }
            if (value <= hatMidValue - hatDiagonalMidTempThreshold)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps a raw hat value to -1, 0 or 1 on one axis of the circle; negative values (nothing
        /// held) give 0.
        /// </summary>
        private float GetHatAxisValue(int value, Rewired.Data.Mapping.AxisDirection direction)
        {
            if (value < 0)
            {
                return 0.0f;
            }
            // For the enum's default direction, values within a quarter circle of 0 give 1 and
            // values around 18000 give -1. Exactly 9000 or 27000 give 0. For example, 0 gives 1,
            // 18000 gives -1 and 9000 gives 0.
            if (direction == default(Rewired.Data.Mapping.AxisDirection))
            {
                if ((value > 27000) || (value < 9000))
                {
                    return 1.0f;
                }
                if ((value > 9000) && (value < 27000))
                {
                    return -1.0f;
                }
                return 0.0f;
            }
            // For the other direction, values strictly between 0 and 18000 give 1 and values above
            // 18000 give -1. Exactly 0 or 18000 give 0.
            if ((value > 0) && (value < 18000))
            {
                return 1.0f;
            }
            if (value > 18000)
            {
                return -1.0f;
            }
            return 0.0f;
        }

        /// <summary>
        /// Reads a custom-calculation button source. It returns false, and leaves sourceValueBool
        /// false, unless the source type is 0 and the index passes every bounds check.
        /// </summary>
        private bool TryGetCustomButtonState(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, bool[] buttons, out bool sourceValueBool)
        {
            sourceValueBool = false;
            if (sourceData.sourceType != 0)
            {
                return false;
            }
            int sourceButton = sourceData.sourceButton;
            if ((sourceButton < 0) || (sourceButton >= AxisCount))
            {
                return false;
            }
            // Custom button sources stop below 128, the index where the hat buttons built by
            // CreateUnknownControllerHats begin.
            if (sourceButton >= 128)
            {
                return false;
            }
            sourceValueBool = buttons[sourceButton];
            return true;
        }

        /// <summary>
        /// Reads a custom-calculation axis source of type 1 from a DirectInput axis, clips it to
        /// the configured half-range and then applies the configured calibration. Axis indices must
        /// lie from 1 to 31; 0 or anything else returns false with sourceValue 0.
        /// </summary>
        private bool TryGetCustomAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, out float sourceValue)
        {
            sourceValue = 0.0f;
            if (sourceData.sourceType != 1)
            {
                return false;
            }
            if (sourceData.sourceAxis > 0)
            {
                if (sourceData.sourceAxis >= 32)
                {
                    return false;
                }
                sourceValue = ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)sourceData.sourceAxis);
                // Positive keeps only values of 0 and up and Negative keeps only values of 0 and
                // below; any other range leaves the raw reading unchanged.
                switch (sourceData.sourceAxisRange)
                {
                    case Rewired.AxisRange.Positive:
                        {
                            if (sourceValue < 0.0f)
                            {
                                sourceValue = 0.0f;
                            }
                            break;
                        }
                    case Rewired.AxisRange.Negative:
                        {
                            if (sourceValue > 0.0f)
                            {
                                sourceValue = 0.0f;
                            }
                            break;
                        }
                }
                // Default calibration uses the source's zero, dead zone and invert settings but
                // fixed bounds of -1 and 1, unlike Calibrated below, which uses the source's own
                // min and max.
                if (sourceData.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Default)
                {
                    sourceValue = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(sourceValue, sourceData.axisZero, -1.0f, 1.0f, sourceData.axisDeadZone, sourceData.invert, false, Rewired.AxisSensitivityType.Linear, 1.0f, null);
                }
                // AbsoluteWithZone with a positive dead zone returns early, without scaling: a
                // dead zone of 0.2 turns 0.15 into 0 but leaves -0.5 as -0.5. With a dead zone of
                // 0 this branch is skipped and the raw value passes through.
                if ((sourceData.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.AbsoluteWithZone) && (sourceData.axisDeadZone > 0.0f))
                {
                    if (Rewired.Utils.MathTools.Abs(sourceValue) > sourceData.axisDeadZone)
                    {
                        return true;
                    }
                    sourceValue = 0.0f;
                    return true;
                }
                if (sourceData.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Calibrated)
                {
                    sourceValue = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(sourceValue, sourceData.axisZero, sourceData.axisMin, sourceData.axisMax, sourceData.axisDeadZone, sourceData.invert, false, Rewired.AxisSensitivityType.Linear, 1.0f, null);
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Translates the hardware kind into Rewired's device type through a fixed one-to-one
        /// table.
        /// </summary>
        private Rewired.ControlDeviceType ToControlDeviceType(DeltaPlatformInputManager.ControllerKind hardwareType)
        {
            if (hardwareType == DeltaPlatformInputManager.ControllerKind.AuxiliaryCode19)
            {
                return Rewired.ControlDeviceType.Mouse;
            }
            else
            {
                if (hardwareType == DeltaPlatformInputManager.ControllerKind.AuxiliaryCode20)
                {
                    return Rewired.ControlDeviceType.Keyboard;
                }
                else if (hardwareType == DeltaPlatformInputManager.ControllerKind.AuxiliaryCode21)
                {
                    return Rewired.ControlDeviceType.Gamepad;
                }
                else if (hardwareType == DeltaPlatformInputManager.ControllerKind.AuxiliaryCode18)
                {
                    return Rewired.ControlDeviceType.Wheel;
                }
                else if (hardwareType == DeltaPlatformInputManager.ControllerKind.AuxiliaryCode23)
                {
                    return Rewired.ControlDeviceType.Joystick;
                }
                else if (hardwareType == DeltaPlatformInputManager.ControllerKind.AuxiliaryCode22)
                {
                    return Rewired.ControlDeviceType.CustomJoystick;
                }
                else
                {
                    // Kinds not listed above are reported as Unknown.
                    return Rewired.ControlDeviceType.Unknown;
                }
            }
        }

        /// <summary>
        /// Resolves the hardware map from this joystick's hardware info and takes the axis and
        /// button counts from it.
        /// </summary>
        private void LoadHardwareMap()
        {
            hardwareMap = hardwareMapResolver.Invoke(CreateHardwareInfo());
            // When the resolver returns null, an error is logged and AxisCount2 and ButtonCount
            // keep their earlier values.
            if (hardwareMap == null)
            {
                Rewired.Logger.LogError("Default hardware map not found!");
                return;
            }
            AxisCount2 = hardwareMap.axisCount;
            ButtonCount = hardwareMap.buttonCount;
        }

        private void DoNothing()
        {
            return;
        }

        /// <summary>
        /// Joins platform, input source, display name, Index and MapGuid with no separators, then
        /// formats the result. The alternate name is used only when UseAlternateName is set and
        /// AlternateName is non-empty.
        /// </summary>
        private string BuildHardwareIdentifier()
        {
            return Rewired.Utils.InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", Rewired.ReInput.currentPlatform.ToString(), Rewired.InputSource.RawInput, ((UseAlternateName) && (!string.IsNullOrEmpty(AlternateName)))
                ? AlternateName
                : DefaultName, Index, MapGuid));
        }

        /// <summary>
        /// Fills the device-description fields shared by every bridged controller record from this
        /// joystick's own properties.
        /// </summary>
        private void PopulateControllerInfo(Rewired.BridgedControllerHWInfo controllerInfo)
        {
            controllerInfo.inputManagerSource = Rewired.InputSource.RawInput;
            controllerInfo.inputSource = controllerInfo.inputManagerSource;
            controllerInfo.deviceType = ToControlDeviceType(HardwareKind);
            controllerInfo.hardwareIdentifier = BuildHardwareIdentifier();
            controllerInfo.hardwareAxisCount = this.BaseAxisCount;
            controllerInfo.hardwareButtonCount = this.AxisCount;
            controllerInfo.hardwareHatCount = HatCount;
            controllerInfo.hw_productName = this.DefaultName;
            controllerInfo.hw_deviceGuid = instanceGuid;
            controllerInfo.hw_productId = this.Index;
            controllerInfo.hw_pidVid = new Rewired.PidVid(this.MapGuid);
            controllerInfo.hw_isBluetoothDevice = UseAlternateName;
            // A null AlternateName is stored as an empty string.
            controllerInfo.hw_bluetoothDeviceName = !string.IsNullOrEmpty(AlternateName) ? AlternateName : string.Empty;
            controllerInfo.definitionMatchTag = SerialNumber;
        }

        /// <summary>
        /// Fills a full controller record: the cast lets the shared hardware fields be set first by
        /// the other overload, and then the controller-specific fields are added on top.
        /// </summary>
        private void PopulateControllerInfo(Rewired.BridgedController controller)
        {
            this.PopulateControllerInfo((Rewired.BridgedControllerHWInfo)controller);
            controller.sourceJoystick = this;
            controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            controller.instanceName = ProductName;
            controller.productName = DefaultName;
            controller.isXInputDevice = IsVirtual;
            controller.axisCount = AxisCount2;
            controller.buttonCount = ButtonCount;
            // This is null unless the joystick has an empty GUID; see CreateUnknownControllerHats.
            controller.unknownControllerHats = this.CreateUnknownControllerHats();
            controller.controllerTypeGuid = hardwareGuid;
            controller.controllerExtension = this.extension;
        }

        /// <summary>
        /// Zeroes the first ButtonCount button states and the first AxisCount2 axis values. Both
        /// arrays must be at least that long.
        /// </summary>
        private void ResetInputStates()
        {
            int count;
            for (int i = 0; i < ButtonCount; i++)
            {
                buttonStates[i] = false;
            }
            for (count = 0; count < AxisCount2; count++)
            {
                axisValues[count] = 0.0f;
            }
        }

        /// <summary>
        /// Builds button-style hats only for joysticks with an empty GUID and returns null
        /// otherwise. Two hats of eight button indices each are built: hat 0 uses 128 to 135 and
        /// hat 1 uses 136 to 143.
        /// </summary>
        private Rewired.UnknownControllerHat[] CreateUnknownControllerHats()
        {
            if (!hasEmptyGuid)
            {
                return null;
            }
            Rewired.UnknownControllerHat[] retVal = new Rewired.UnknownControllerHat[2];
            for (int i = 0; i < 2; i++)
            {
                int hatIndexBase = 128 + (i * 8);
                Rewired.UnknownControllerHat.HatButtons hatButtons = new Rewired.UnknownControllerHat.HatButtons(new int[] { hatIndexBase, hatIndexBase + 1, hatIndexBase + 2, hatIndexBase + 3, hatIndexBase + 4, hatIndexBase + 5, hatIndexBase + 6, hatIndexBase + 7 });
                retVal[i] = new Rewired.UnknownControllerHat(hatButtons);
            }
            return retVal;
        }

        /// <summary>
        /// Public disposal runs Dispose2 with disposing true and then suppresses the finalizer, so
        /// cleanup does not run a second time from the finalizer.
        /// </summary>
        public void Dispose3()
        {
            Dispose2(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so Source is not disposed from the finalizer thread.
        /// </summary>
        ~BridgedJoystick()
        {
            Dispose2(false);
        }

        /// <summary>
        /// isInitialized works here as the already-disposed flag: once it is set, later calls
        /// return at once. Source is disposed only on the explicit path.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (isInitialized)
            {
                return;
            }
            if (disposing && (Source != null))
            {
                Source.Dispose();
            }
            isInitialized = true;
        }

        /// <summary>
        /// Sorts ascending by inputManagerIdValue, giving the -1, 0 or 1 result expected by a
        /// Comparison delegate; equal ids give 0.
        /// </summary>
        public static int CompareByPrimaryKey(DeltaPlatformInputManager.BridgedJoystick a, DeltaPlatformInputManager.BridgedJoystick b)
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
        /// Sorts ascending by Priority in the same way; equal priorities give 0.
        /// </summary>
        public static int CompareBySecondaryKey(DeltaPlatformInputManager.BridgedJoystick a, DeltaPlatformInputManager.BridgedJoystick b)
        {
            if (a.Priority < b.Priority)
            {
                return -1;
            }
            if (a.Priority > b.Priority)
            {
                return 1;
            }
            return 0;
        }
    }

    private partial class ControllerInputBuffer : System.IDisposable
    {
        private const int QueueThreadCount = 2;
        private const int QueueSlotCount = 2;
        private const int EventQueueSize = 128;
        private const int AxisQueueSize = 32;
        private const int NoneValue = 0;
        private const int HatButtonBase = 264;
        private const int HatButtonBaseAlt = 268;
        private readonly int buttonCount;
        private readonly Rewired.ButtonLoopSet buttonLoopSet;
        private readonly Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue eventQueue;
        /// <summary>
        /// The one pending event, run on each thread tick; QueueEvent and ImportFrom replace it and
        /// bind it to this buffer's currentEvents.
        /// </summary>
        private DeltaPlatformInputManager.AxisNormalizer pendingEvent;
        /// <summary>
        /// Written by the input thread on each tick; compared with processedEvents to decide
        /// whether to queue an event.
        /// </summary>
        private readonly ControllerState currentEvents;
        /// <summary>
        /// The last state written to the queue; only a difference from it produces a new event.
        /// </summary>
        private readonly ControllerState processedEvents;
        /// <summary>
        /// Guards currentEvents, processedEvents, pendingEvent and the queue between the input
        /// thread and callers.
        /// </summary>
        private readonly object syncLock;
        /// <summary>
        /// While false, OnThreadUpdate returns before reading any state.
        /// </summary>
        private bool isActive;
        public readonly InputPlatform2 Platform;
        private readonly DeltaPlatformInputManager.ControllerInputBuffer.AxisSnapshot axisState;
        private bool isDisposed;
        /// <summary>
        /// Returns the effective button values of the loop set's current update loop.
        /// </summary>
        public bool[] ButtonStates
        {
            get
            {
                return buttonLoopSet.Current.effectiveValue;
            }
        }

        public DeltaPlatformInputManager.ControllerInputBuffer.AxisSnapshot CurrentState
        {
            get
            {
                return axisState;
            }
        }

        /// <summary>
        /// Sizes the button loop set from the source's configured button count and builds the
        /// two-thread event queue. It hooks into the input thread only if one is already active.
        /// </summary>
        public ControllerInputBuffer(InputPlatform2 source, Rewired.Config.UpdateLoopSetting updateLoops)
        {
            Platform = source;
            buttonCount = source.Configuration.ButtonCount;
            buttonLoopSet = new Rewired.ButtonLoopSet(updateLoops, buttonCount);
            // The first argument is a quarter of the joystick refresh rate; the event and axis
            // sizes come from the constants above.
            eventQueue = new Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue((int)(InputThreadManager.JoystickRefreshRate * 0.25f), EventQueueSize, AxisQueueSize, 2);
            axisState = new DeltaPlatformInputManager.ControllerInputBuffer.AxisSnapshot();
            currentEvents = new ControllerState();
            processedEvents = new ControllerState();
            syncLock = new object();
            if (InputThreadManager.ActiveInputThread != null)
            {
                InputThreadManager.ActiveInputThread.ThreadUpdateEvent += new System.Action(OnThreadUpdate);
            }
        }

        /// <summary>
        /// Points the button loop set at Rewired's current update loop before ProcessEvents runs.
        /// </summary>
        public void SetUpdateLoop2()
        {
            buttonLoopSet.SetUpdateLoop(Rewired.ReInput.currentUpdateLoop);
            ProcessEvents();
        }

        public void ClearFrameFlags()
        {
            buttonLoopSet.Current.ClearWasTrueThisFrame();
        }

        /// <summary>
        /// In both Enable and Disable, ClearAll runs while isActive is false, the state in which
        /// OnThreadUpdate returns at its first check.
        /// </summary>
        public void Enable()
        {
            ClearAll();
            isActive = true;
        }

        public void Disable()
        {
            isActive = false;
            ClearAll();
        }

        /// <summary>
        /// Copies all buffered state from another buffer. It does nothing for null, for itself, or
        /// when the button counts differ, since the loop sets are sized by that count.
        /// </summary>
        public void ImportFrom(DeltaPlatformInputManager.ControllerInputBuffer src)
        {
            if (src == null)
            {
                return;
            }
            if (object.ReferenceEquals(src, this))
            {
                return;
            }
            if (src.buttonCount != this.buttonCount)
            {
                return;
            }
            float currTime = Rewired.ReInput.realTime;
            // Holds this buffer's lock and then the source's, so neither side's thread callback
            // changes state mid-copy.
            lock (syncLock)
            {
                lock (src.syncLock)
                {
                    this.buttonLoopSet.Import(src.buttonLoopSet);
                    this.axisState.CopyFrom(src.axisState);
                    this.currentEvents.CopyFrom(src.currentEvents);
                    this.processedEvents.CopyFrom(src.processedEvents);
                    this.eventQueue.ImportAll(src.eventQueue);
                    // The copied pending event is rebuilt against this buffer's currentEvents
                    // rather than the source's.
                    this.pendingEvent = DeltaPlatformInputManager.AxisNormalizer.Create(src.pendingEvent, currentEvents);
                    this.isActive = src.isActive;
                }
            }
        }

        /// <summary>
        /// Replaces any pending event with one that works on currentEvents; only the latest call is
        /// kept.
        /// </summary>
        public void QueueEvent(int h, int w, int sw, float value)
        {
            lock (syncLock)
            {
                pendingEvent = new DeltaPlatformInputManager.AxisNormalizer(currentEvents, h, w, sw, value);
            }
        }

        /// <summary>
        /// Runs on the input thread on each tick while active: it reads the platform's state, runs
        /// any pending event, and queues an event when the state has changed.
        /// </summary>
        private void OnThreadUpdate()
        {
            float currTime;
            if (!isActive)
            {
                return;
            }
            // If reading the state throws, the tick is skipped silently and nothing is queued.
            try
            {
                Platform.ReadControllerState(currentEvents);
                currTime = Rewired.ReInput.realTime;
            }
            catch
            {
                return;
            }
            lock (syncLock)
            {
                // The pending event runs with the current time before the comparison, inside the
                // same lock as the comparison.
                if (pendingEvent != null)
                {
                    pendingEvent.ProcessFrame(currTime);
                }
                if (!currentEvents.IsEqualTo(processedEvents))
                {
                    // The queue's event is filled from currentEvents and the time inside a using
                    // block, so it is disposed as soon as it is written.
                    using (var event1 = eventQueue.T_CreateEvent())
                    {
                        DeltaPlatformInputManager.ControllerInputBuffer.AxisSnapshot.WriteToEvent(currentEvents, currTime, event1.Event);
                    }
                    // Recording the queued state stops identical readings on later ticks from
                    // queuing more events.
                    processedEvents.CopyFrom(currentEvents);
                }
            }
        }
    }
}
