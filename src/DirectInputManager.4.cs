/*
 * Turns a joystick device's properties into bridged controller descriptions and samples its
 * buttons through a hand-off queue. JoystickDevice copies its own properties into
 * BridgedControllerHWInfo/BridgedController records, builds fixed hat groups, releases its
 * DeviceState and supplies sort comparisons. In ButtonSampler, OnThreadUpdate runs on each
 * ThreadLoop update: it reads the device into InputValues and, under SyncLock, queues an event
 * whenever the snapshot differs from OutputValues. ApplyUpdateLoop then selects ReInput's current
 * update loop and drains the queue into ButtonLoop. Start and Stop gate OnThreadUpdate through
 * IsRunning and reset all state.
 */
using System;

using Rewired;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Utils;
using DualThreadLowLevelInputEventQueue = Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue;
using UnknownControllerHat = Rewired.UnknownControllerHat;
using UpdateLoopSetting = Rewired.Config.UpdateLoopSetting;

#pragma warning disable 0219
#pragma warning disable 0162

partial class DirectInputManager : Rewired.PlatformInputManager, IValueHolder
{
    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        /// <summary>
        /// Source is fixed to RawInput and inputSource mirrors it; the button count comes from
        /// ButtonSourceLimit rather than ButtonCount.
        /// </summary>
        private void FillHardwareInfo(BridgedControllerHWInfo info)
        {
            info.inputManagerSource = InputSource.RawInput;
            info.inputSource = info.inputManagerSource;
            info.deviceType = ToControlDeviceType(DeviceType);
            info.hardwareIdentifier = this.BuildHardwareIdentifier();
            info.hardwareAxisCount = HardwareAxisCount;
            info.hardwareButtonCount = ButtonSourceLimit;
            info.hardwareHatCount = HardwareHatCount;
            info.hw_productName = DefaultDeviceName;
            info.hw_deviceGuid = instanceGuid;
            info.hw_productId = ProductId;
            info.hw_pidVid = new PidVid(DeviceGuid);
            info.hw_isBluetoothDevice = IsBluetooth;
            // A null or empty name becomes string.Empty, so this field is never left null.
            info.hw_bluetoothDeviceName = !string.IsNullOrEmpty(BluetoothName) ? BluetoothName : string.Empty;
            info.definitionMatchTag = MatchTag;
        }

        /// <summary>
        /// A BridgedController is accepted as BridgedControllerHWInfo, so hardware fields are
        /// filled first and joystick-level fields are added after.
        /// </summary>
        private void FillControllerInfo(BridgedController controller)
        {
            FillHardwareInfo(controller);
            controller.sourceJoystick = this;
            controller.gameHardwareMap = this.HardwareMap.ToGameHardwareControllerMap();
            controller.instanceName = InstanceName;
            controller.productName = DefaultDeviceName;
            controller.isXInputDevice = IsXInputDevice;
            controller.axisCount = AxisCount;
            controller.buttonCount = ButtonCount;
            // Null when the device reports no unknown hats.
            controller.unknownControllerHats = this.CreateUnknownHats();
            controller.controllerTypeGuid = TypeGuid;
            controller.controllerExtension = extension;
        }

        /// <summary>
        /// Only the first ButtonCount and AxisCount entries are cleared, so the arrays must be at
        /// least that long.
        /// </summary>
        private void ClearStates()
        {
            for(int i = 0; i < ButtonCount; i++)
            {
                this.ButtonValues[i] = false;
            }
            for(int i = 0; i < AxisCount; i++)
            {
                this.AxisValues[i] = 0f;
            }
        }

        /// <summary>
        /// Always builds two hats, each bound to eight consecutive button indices starting at 128:
        /// hat 0 gets 128–135 and hat 1 gets 136–143.
        /// </summary>
        private UnknownControllerHat[] CreateUnknownHats()
        {
            if(!HasUnknownHats) return null;
            UnknownControllerHat[] hats = new UnknownControllerHat[2];
            for(int i = 0; i < 2; i++)
            {
                int start = 128 + (i * 8);
                UnknownControllerHat.HatButtons buttons = new UnknownControllerHat.HatButtons(new int[] {
                    start, start + 1, start + 2, start + 3,
                    start + 4, start + 5, start + 6, start + 7
                });
                hats[i] = new UnknownControllerHat(buttons);
            }
            return hats;
        }
        /// <summary>
        /// Runs Dispose8 with true so DeviceState is released, then suppresses the finalizer.
        /// </summary>
        public void Dispose9()
        {
            this.Dispose8(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The finalizer passes false, so DeviceState is not touched from the finalizer.
        /// </summary>
        ~JoystickDevice()
        {
            this.Dispose8(false);
        }
        protected virtual void Dispose8(bool disposing)
        {
            // The IsDisposed guard makes repeated calls no-ops.
            if(this.IsDisposed) return;

            if(disposing)
            {
                if(DeviceState != null) DeviceState.Dispose();
            }

            this.IsDisposed = true;
        }

        /// <summary>
        /// Ascending order by SortIndex; equal indices give 0. Both arguments must be non-null.
        /// </summary>
        public static int CompareBySortIndex(JoystickDevice left, JoystickDevice right)
        {
            if(left.SortIndex < right.SortIndex) return -1;
            if(left.SortIndex > right.SortIndex) return 1;
            return 0;
        }
        /// <summary>
        /// Ascending order by Priority, with the same null requirement.
        /// </summary>
        public static int CompareByPriority(JoystickDevice left, JoystickDevice right)
        {
            if(left.Priority < right.Priority) return -1;
            if(left.Priority > right.Priority) return 1;
            return 0;
        }
    }

    private partial class ButtonSampler : IDisposable
    {
        private const int QueueCount = 2;
        private const int ChannelCount = 2;

        /// <summary>
        /// Also sizes JoystickAxisState.ButtonFlags, so ElementCount must not exceed 128 or
        /// ProcessEvents would index past it.
        /// </summary>
        private const int ButtonCapacity = 128;
        private const int EventCapacity = 32;
        private const int BaseIndex = 0;
        private const int StateByteLength = 264;
        private const int ExtendedStateByteLength = 272;

        /// <summary>
        /// Taken from the host's button capability; bounds the ProcessEvents loop and must match
        /// for ImportFrom to copy anything.
        /// </summary>
        private readonly int ElementCount;
        
        private readonly ButtonLoopSet                  ButtonLoop;
        
        private readonly DualThreadLowLevelInputEventQueue  EventQueue;

        /// <summary>
        /// Set by RecordEvent and advanced on every thread tick against InputValues.
        /// </summary>
        private InputInterpolator                   PendingEvent;
        /// <summary>
        /// InputValues holds the latest read and OutputValues the last queued snapshot; comparing
        /// them keeps unchanged reads out of the queue.
        /// </summary>
        private readonly InputSnapshot                   InputValues;
        private readonly InputSnapshot                   OutputValues;

        /// <summary>
        /// Guards InputValues, OutputValues, PendingEvent and EventQueue between OnThreadUpdate and
        /// the calling-side methods.
        /// </summary>
        private readonly object                                         SyncLock;

        private bool                                                    IsRunning;

        public readonly DeviceHandle2                           Host;
        private readonly JoystickAxisState                      AxisState;

        private bool                                                    IsDisposed;
        
        /// <summary>
        /// Returns the current loop's effective array itself, not a copy.
        /// </summary>
        public bool[]                                       ButtonStates                 { get { return ButtonLoop.Current.effectiveValue; } }

        public JoystickAxisState                       Axis                  { get { return this.AxisState; } }

        public ButtonSampler(DeviceHandle2 host, UpdateLoopSetting updateLoopSetting)
        {
            this.Host = host;

            ElementCount = host.Capabilities.ButtonCount;

            ButtonLoop = new ButtonLoopSet(updateLoopSetting, ElementCount);
            // The first argument is a quarter of ThreadLoop.UpdateRate, truncated; a rate of 1000
            // gives 250.
            EventQueue = new DualThreadLowLevelInputEventQueue((int)(ThreadLoop.UpdateRate * 0.25f), ButtonCapacity, EventCapacity, QueueCount);
            AxisState = new JoystickAxisState();
            InputValues = new InputSnapshot();
            OutputValues = new InputSnapshot();
            SyncLock = new object();

            // OnThreadUpdate is only subscribed if ThreadLoop.Instance exists at construction
            // time.
            if(ThreadLoop.Instance != null) ThreadLoop.Instance.ThreadUpdateEvent += OnThreadUpdate;
        }

        /// <summary>
        /// The loop is switched before draining so that queued values land in the current update
        /// loop's set.
        /// </summary>
        public void ApplyUpdateLoop()
        {
            ButtonLoop.SetUpdateLoop((Rewired.UpdateLoop)Rewired.ReInput.currentUpdateLoop);

            ProcessEvents();
        }

        public void ClearFrameFlags()
        {
            ButtonLoop.Current.ClearWasTrueThisFrame();
        }

        /// <summary>
        /// State is cleared before IsRunning is set, so the first tick compares against reset
        /// snapshots.
        /// </summary>
        public void Start()
        {
            this.ClearAll();
            IsRunning = true;
        }

        /// <summary>
        /// IsRunning drops first so later ticks return early, then state is cleared.
        /// </summary>
        public void Stop()
        {
            IsRunning = false;
            this.ClearAll();
        }

        /// <summary>
        /// Ignores null, self and samplers with a different button count. It locks this sampler and
        /// then the other. The queue is copied only when byte capacities match, and the pending
        /// interpolator is rebuilt against this sampler's InputValues.
        /// </summary>
        public void ImportFrom(ButtonSampler other)
        {
            if(other == null) return;
            if((object)other == (object)this) return;
            if(other.ElementCount != ElementCount) return;

            lock(SyncLock)
            {
                lock(other.SyncLock)
                {
                    this.ButtonLoop.Import(other.ButtonLoop);
                    this.AxisState.CopyFrom(other.AxisState);
                    this.InputValues.CopyFrom(other.InputValues);
                    this.OutputValues.CopyFrom(other.OutputValues);
                    if(EventQueue.capacityBytes == other.EventQueue.capacityBytes)
                    {
                        EventQueue.ImportAll(other.EventQueue);
                    }
                    PendingEvent = InputInterpolator.Create(other.PendingEvent, InputValues);
                    IsRunning = other.IsRunning;
                }
            }
        }

        public void RecordEvent(int channel, int fromValue, int toValue, float duration)
        {
            lock(SyncLock)
            {
                // Replaces any pending interpolator; the new one moves one channel of InputValues
                // from fromValue to toValue over the duration.
                PendingEvent = new InputInterpolator(InputValues, channel, fromValue, toValue, duration);
            }
        }

        /// <summary>
        /// The device read and the time lookup happen outside the lock; any exception silently
        /// skips the tick.
        /// </summary>
        private void OnThreadUpdate()
        {
            if(!IsRunning) return;

            double realTime;
            try
            {
                Host.ReadInput(InputValues);
                realTime = Rewired.ReInput.realTime;
            }
            catch { return; }

            lock(SyncLock)
            {
                // Advancing before the comparison lets interpolated values count as a change and
                // be queued.
                if(PendingEvent != null) PendingEvent.Advance(realTime);
                if(!this.InputValues.ValuesEqual(this.OutputValues))
                {
                    using(var wrapper = EventQueue.T_CreateEvent())
                    {
                        JoystickAxisState.WriteToEvent(this.InputValues, realTime, wrapper.Event);
                    }
                    // Copying after queuing means identical later reads produce no further events.
                    OutputValues.CopyFrom(InputValues);
                }
            }
        }

        /// <summary>
        /// Drains every pending event. Each event is decoded into AxisState, and its first
        /// ElementCount button flags are pushed to ButtonLoop with the event's timestamp.
        /// </summary>
        private void ProcessEvents()
        {
            while(EventQueue.ProcessNewEvents())
            {
                AxisState.ReadFromEvent(ref EventQueue.currentEvent);
                for (int v = BaseIndex; v < ElementCount; v++)
                {
                    ButtonLoop.SetValue(v, AxisState.ButtonFlags[v], EventQueue.currentEvent.GetTimestamp());
                }
            }
        }

        /// <summary>
        /// AxisState and ButtonLoop are reset outside the lock; the snapshots and queue are reset
        /// inside it because OnThreadUpdate also touches them.
        /// </summary>
        private void ClearAll()
        {
            AxisState.Reset();
            lock(SyncLock)
            {
                InputValues.Reset();
                OutputValues.Reset();
                EventQueue.Clear();
            }
            ButtonLoop.Clear();
        }
        
        public void Dispose()
        {
            this.Dispose10(true);
            GC.SuppressFinalize(this);
        }
        ~ButtonSampler()
        {
            this.Dispose10(false);
        }
        /// <summary>
        /// Managed cleanup stops sampling and disposes the queue; unsubscription runs on both
        /// paths, including the finalizer.
        /// </summary>
        protected virtual void Dispose10(bool disposing)
        {
            if(IsDisposed) return;

            if(disposing)
            {
                Stop();
                EventQueue.Dispose();
            }

            if(ThreadLoop.Instance != null) ThreadLoop.Instance.ThreadUpdateEvent -= OnThreadUpdate;
            IsDisposed = true;
        }

        private static float NormalizeAxis(int value)
        {
            if(value == 0) return 0f;
            // Divides the magnitude by 65535, restores the sign and clamps: 32767 gives about 0.5,
            // -65535 gives -1, and 70000 clamps to 1.
            return MathTools.Clamp((MathTools.Abs(value) / 65535f) * MathTools.Sign(value), -1f, 1f);
        }

        public partial class JoystickAxisState
        {
            public float Axis22;
            public float Axis23;
            public float Axis24;
            public float Axis13;
            public float Axis14;
            public float Axis15;
            public float[] AxisBuffer;
            public readonly int[] HatValues;
            public readonly bool[] ButtonFlags;
            public float Axis19;
            public float Axis20;
            public float Axis21;
            public float Axis7;
            public float Axis8;
            public float Axis9;
            public readonly float[] DPadAxes;
            public float Axis1;
            public float Axis2;
            public float Axis3;
            public float Axis4;
            public float Axis5;
            public float Axis6;
            public readonly float[] LeftStickAxes;
            public float Axis10;
            public float Axis11;
            public float Axis12;
            public float Axis16;
            public float Axis17;
            public float Axis18;
            public readonly float[] OffsetValues;

            public JoystickAxisState()
            {
                AxisBuffer = new float[2];
                HatValues = new int[4];
                // Always 128 entries, regardless of the device's button count.
                ButtonFlags = new bool[ButtonCapacity];
                DPadAxes = new float[2];
                LeftStickAxes = new float[2];
                OffsetValues = new float[2];
            }

            /// <summary>
            /// Zeros every scalar and every array element; the arrays keep their lengths.
            /// </summary>
            public void Reset()
            {
                Axis22 = 0.0f; Axis23 = 0.0f; Axis24 = 0.0f; Axis13 = 0.0f; Axis14 = 0.0f; Axis15 = 0.0f; for(int v = BaseIndex; v < AxisBuffer.Length; v++) { AxisBuffer[v] = 0.0f; } for(int v = BaseIndex; v < HatValues.Length; v++) { HatValues[v] = 0; } for(int v = BaseIndex; v < ButtonFlags.Length; v++) { ButtonFlags[v] = false; } Axis19 = 0.0f; Axis20 = 0.0f; Axis21 = 0.0f; Axis7 = 0.0f; Axis8 = 0.0f; Axis9 = 0.0f; for(int v = BaseIndex; v < DPadAxes.Length; v++) { DPadAxes[v] = 0.0f; } Axis1 = 0.0f; Axis2 = 0.0f; Axis3 = 0.0f; Axis4 = 0.0f; Axis5 = 0.0f; Axis6 = 0.0f; for(int v = BaseIndex; v < LeftStickAxes.Length; v++) { LeftStickAxes[v] = 0.0f; } Axis10 = 0.0f; Axis11 = 0.0f; Axis12 = 0.0f; Axis16 = 0.0f; Axis17 = 0.0f; Axis18 = 0.0f; for(int v = BaseIndex; v < OffsetValues.Length; v++) { OffsetValues[v] = 0.0f; }
            }
        }
    }
}
