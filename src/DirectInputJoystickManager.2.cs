/*
 * Polls a DirectInput device through the threaded input service's update event and drains the
 * results on the main update loop. Each poll fills pendingFrames. When the result differs from the
 * last snapshot, one event is written to a dual-thread queue. ProcessEvents later reads each
 * queued event into JoystickState and feeds every button, with that event's timestamp, into the
 * button loop set. syncRoot guards the frame lists, latestFrame and queue writes shared by the two
 * paths. The JoystickController part builds two eight-button hats, orders controllers by sort keys
 * and releases its event buffer on dispose.
 */
using System;

using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IDeviceProvider
{

    private partial class JoystickController : IInputManagerJoystick, IInputManagerJoystickPublic 
    {
        /// <summary>
        /// Returns null when hasHats is false. Otherwise it returns two hats, each mapped to eight
        /// consecutive button indices placed after the first 128.
        /// </summary>
        private UnknownControllerHat[] CreateHats()
        {
            if (!hasHats)
                return null;

            var hats = new UnknownControllerHat[2];
            for (int i = 0; i < 2; i++) // for each hat
            {
                // For example, hat 0 starts at 128 and uses 128–135, while hat 1 starts at 136 and
                // uses 136–143.
                int offset = 128 + i * 8;
                var buttons = new UnknownControllerHat.HatButtons(new int[] {
                    offset, offset + 1, offset + 2, offset + 3, offset + 4, offset + 5, offset + 6, offset + 7
                });
                hats[i] = new UnknownControllerHat(buttons);
            }
            return hats;
        }

        #region Dispose

        /// <summary>
        /// The finalizer passes false, so the managed EventBuffer is left alone and only the
        /// disposed flag is set.
        /// </summary>
        ~JoystickController()
        {
            DisposeResources(false);
        }

        public void Dispose2()
        {
            DisposeResources(true);
            // Suppressing finalization after a full dispose stops the finalizer from running the
            // release path again.
            System.GC.SuppressFinalize(this);
        }

        protected virtual void DisposeResources(bool disposeManagedResources)
        {
            // The flag makes repeated dispose calls, from either path, into no-ops.
            if (isDisposed) return;
            // Release all resources owned by this class, managed and unmanaged:
            if (disposeManagedResources)
            {
                if (EventBuffer != null) EventBuffer.Dispose();
            }

            isDisposed = true;
        }

        #endregion

        /// <summary>
        /// Ascending comparison that returns -1, 0 or 1, suitable as a Comparison delegate for
        /// sorting. A null argument throws when its key is read.
        /// </summary>
        public static int CompareByPrimaryKey(JoystickController x, JoystickController y)
        {
            if(x.primarySortKey < y.primarySortKey)
            {
                return -1;
            }

            if(x.primarySortKey > y.primarySortKey)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Same ordering as CompareByPrimaryKey, but on SecondarySortKey, so equal primary keys can
        /// be broken by a second sort pass.
        /// </summary>
        public static int CompareBySecondaryKey(JoystickController x, JoystickController y)
        {
            if(x.SecondarySortKey < y.SecondarySortKey)
            {
                return -1;
            }

            if(x.SecondarySortKey > y.SecondarySortKey)
            {
                return 1;
            }

            return 0;
        }
    }

    private partial class DeviceSource : IDisposable
    {

        private const int AxisCount = 2;
        private const int HatCount = 2;
        /// <summary>
        /// Sizes JoystickState.ButtonFlags and is passed to the event queue.
        /// </summary>
        private const int ButtonCount = 128;
        private const int EventQueueCapacity = 32;
        private const int ZeroOffset = 0;
        private const int ReportLengthShort = 264;
        private const int ReportLengthLong = 272;

        /// <summary>
        /// Button count reported by the device. ProcessEvents reads this many flags per event, and
        /// Merge only accepts a source with the same count.
        /// </summary>
        private readonly int ChannelCount;

        private readonly ButtonLoopSet buttonLoop;
        /// <summary>
        /// Update writes into this queue under syncRoot, and ProcessEvents drains it.
        /// </summary>
        private readonly DualThreadLowLevelInputEventQueue eventQueue;
        /// <summary>
        /// Set by SetLatestFrame and given a timestamp on every successful poll while it is
        /// non-null.
        /// </summary>
        private JoystickFrame latestFrame;
        private readonly InputEventList pendingFrames;
        /// <summary>
        /// Snapshot of the frames last written to the queue. Comparing pendingFrames against it
        /// suppresses events for unchanged polls.
        /// </summary>
        private readonly InputEventList sentFrames;
        private readonly object syncRoot = new object();
        /// <summary>
        /// While false, Update returns before polling, so no events are queued.
        /// </summary>
        private bool isEnabled;
        public readonly DirectInputDevice Host;
        private readonly JoystickState state;
        private bool isDisposed; // To detect redundant calls

        #region Input properties

        public bool[] ButtonStates
        {
            get
            {
                return buttonLoop.Current.effectiveValue;
            }
        }

        public JoystickState State
        {
            get
            {
                return state;
            }
        }

        #endregion

        /// <summary>
        /// Divides the magnitude by 65535, restores the sign and clamps to [-1, 1]. For example,
        /// 32767 gives about 0.5, -65535 gives -1, and 131070 gives 2, which clamps to 1. Zero
        /// returns immediately.
        /// </summary>
        private static float NormalizeAxis(int value)
        {
            if (value == 0) return 0f;
            return MathTools.Clamp((MathTools.Abs(value) / 65535f) * MathTools.Sign(value), -1f, 1f);
        }

        public DeviceSource(DirectInputDevice host, Rewired.Config.UpdateLoopSetting updateLoop)
        {
            Host = host;

            ChannelCount = host.Capabilities.ButtonCount;
            buttonLoop = new ButtonLoopSet(updateLoop, ChannelCount);
            // The capacity is the polling rate times 0.25, truncated to an int. At 1000 polls per
            // second this holds 250.
            eventQueue = new DualThreadLowLevelInputEventQueue(
                // Make the queue big enough to hold at most 1/4 of a second of polls.
                (int)(ThreadedInputService.PollingRate * 0.25f),
                ButtonCount,
                EventQueueCapacity,
                2
            );
            state = new JoystickState();
            pendingFrames = new InputEventList();
            sentFrames = new InputEventList();
            // Polling only ever happens if a service instance exists here. Without one, Update is
            // never subscribed and the queue stays empty.
            if (ThreadedInputService.Instance != null) ThreadedInputService.Instance.ThreadUpdateEvent += Update;
        }

        #region Update Loop

        /// <summary>
        /// The update loop is selected before draining, so the drained button values land in the
        /// set for the loop now running.
        /// </summary>
        public void Update2()
        {
            buttonLoop.SetUpdateLoop(Rewired.ReInput.currentUpdateLoop);
            ProcessEvents();
        }

        public void ClearButtonFlags()
        {
            buttonLoop.Current.ClearWasTrueThisFrame();
        }

        #endregion

        #region Start/Stop Polling

        public void Enable()
        {
            // Resetting before enabling makes sure no stale frames or queued events are processed
            // once polling resumes.
            ResetState();
            isEnabled = true;
        }

        public void Disable()
        {
            // The flag is cleared before the reset, so later ticks return early instead of
            // refilling what the reset just cleared.
            isEnabled = false;
            ResetState();
        }

        #endregion

        #region Import

        /// <summary>
        /// Does nothing for null, for itself, or for a source with a different button count.
        /// Otherwise it copies state, frame lists, latestFrame and the enabled flag, with both
        /// sources locked.
        /// </summary>
        public void Merge(DeviceSource other)
        {
            if (other == null) return;
            if (ReferenceEquals(other, this)) return; // don't import self
            if (other.ChannelCount != ChannelCount) return;

            lock (syncRoot)
            {
                lock (other.syncRoot)
                {
                    buttonLoop.Import(other.buttonLoop);
                    state.CopyFrom(other.state);
                    pendingFrames.CopyFrom(other.pendingFrames);
                    sentFrames.CopyFrom(other.sentFrames);

                    // Copy unprocessed low-level event queue
                    if (eventQueue.capacityBytes == other.eventQueue.capacityBytes) // queue must have same capacity to import
                        eventQueue.ImportAll(other.eventQueue);

                    // The copied frame is tied to this source's pendingFrames, not the other
                    // source's.
                    latestFrame = JoystickFrame.Copy(other.latestFrame, pendingFrames);
                    isEnabled = other.isEnabled;
                    return;
                }
            }
        }

        #endregion

        #region Polling
        #region Prep

        public void SetLatestFrame(int id, int packetNumber, int buttonData, float value)
        {
            // Locked because Update reads and timestamps latestFrame under the same lock.
            lock (syncRoot)
            {
                latestFrame = new JoystickFrame(pendingFrames, id, packetNumber, buttonData, value);
            }
        }

        /// <summary>
        /// Any exception from Poll or the time read drops this tick silently, and nothing is
        /// queued. At most one event is written per tick, and only when the polled frames changed.
        /// </summary>
        private void Update()
        {
            if (!isEnabled) return;
            double pollTime;
            try
            {
                Host.Poll(pendingFrames);
                pollTime = ReInput.realTime;
            }
            catch
            {
                return;
            }

            lock (syncRoot)
            {
                if (latestFrame != null)
                {
                    latestFrame.AddPollTimestamp(pollTime);
                }
                if (!pendingFrames.EqualsPrevious(sentFrames))
                {
                    // Get current event data
                    using (var data = eventQueue.T_CreateEvent())
                    {
                        JoystickState.WriteEvent(pendingFrames, pollTime, data.Event);
                    }
                    // The snapshot is taken after the write, so the next tick compares against
                    // what was actually queued.
                    sentFrames.CopyFrom(pendingFrames); // Save current state as previous state
                }
            }
        }

        #endregion

        #region Process

        /// <summary>
        /// Loops until ProcessNewEvents reports no more. Every button is re-set on each event, so a
        /// press and release within one frame each keep their own poll timestamp.
        /// </summary>
        private void ProcessEvents()
        {
            // Process all unprocessed events in the queue, broken up by poll so we can use timestamps
            while (eventQueue.ProcessNewEvents())
            {
                // Events are structs, so the current event is passed by reference.
                state.ReadEvent(ref eventQueue.currentEvent);

                // Read buttons
                for (int i = 0; i < ChannelCount; i++)
                {
                    buttonLoop.SetValue(i, state.ButtonFlags[i], eventQueue.currentEvent.GetTimestamp());
                }
            }
        }

        private void ResetState()
        {
            // JoystickState is reset outside the lock, but the frame lists and queue are cleared
            // under it so Update cannot write between the two clears.
            state.Reset();
            lock (syncRoot)
            {
                pendingFrames.Clear();
                sentFrames.Clear();
                eventQueue.Clear();
            }
            // clear button listener data
            buttonLoop.Clear();
        }

        #endregion

        #endregion

        #region Dispose

        /// <summary>
        /// The finalizer skips Disable and the queue dispose, but still unsubscribes Update and
        /// marks the source disposed.
        /// </summary>
        ~DeviceSource()
        {
            DisposeResources(false);
        }

        public void Dispose()
        {
            DisposeResources(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void DisposeResources(bool disposeManagedResources)
        {
            if (isDisposed) return;
            // Release all resources owned by this class, managed and unmanaged:
            if (disposeManagedResources)
            {
                Disable();

                eventQueue.Dispose();
            }

            // This runs on both paths, so the service stops calling Update on a disposed source.
            if (ThreadedInputService.Instance != null) ThreadedInputService.Instance.ThreadUpdateEvent -= Update;

            isDisposed = true;
        }

        #endregion

        public partial class JoystickState
        {
            public float AxisOne;
            public float AxisTwo;
            public float AxisThree;
            public float AxisFour;
            public float AxisFive;
            public float AxisSix;
            public float[] ExtraAxes;
            /// <summary>
            /// Four hat slots, cleared and copied like the other arrays.
            /// </summary>
            public readonly int[] HatValues;
            public readonly bool[] ButtonFlags;
            public float AxisSeven;
            public float AxisEight;
            public float AxisNine;
            public float AxisTen;
            public float AxisEleven;
            public float AxisTwelve;
            public readonly float[] ExtraValues;
            public float AxisThirteen;
            public float AxisFourteen;
            public float AxisFifteen;
            public float AxisSixteen;
            public float AxisSeventeen;
            public float AxisEighteen;
            public readonly float[] MotionValues;
            public float AxisNineteen;
            public float AxisTwenty;
            public float AxisTwentyOne;
            public float AxisTwentyTwo;
            public float AxisTwentyThree;
            public float AxisTwentyFour;
            public readonly float[] TouchValues;

            /// <summary>
            /// Every array is fixed here. HatValues has four entries, ButtonFlags has ButtonCount
            /// entries, and the rest have two each.
            /// </summary>
            public JoystickState()
            {
                ExtraAxes = new float[2];
                HatValues = new int[4];
                ButtonFlags = new bool[ButtonCount];
                ExtraValues = new float[2];
                MotionValues = new float[2];
                TouchValues = new float[2];
            }

            /// <summary>
            /// Zeros every scalar and clears each array in place, keeping the same array instances.
            /// </summary>
            public void Reset()
            {
                AxisOne = 0f;
                AxisTwo = 0f;
                AxisThree = 0f;
                AxisFour = 0f;
                AxisFive = 0f;
                AxisSix = 0f;
                Array.Clear(ExtraAxes, 0, ExtraAxes.Length);
                Array.Clear(HatValues, 0, HatValues.Length);
                Array.Clear(ButtonFlags, 0, ButtonFlags.Length);
                AxisSeven = 0f;
                AxisEight = 0f;
                AxisNine = 0f;
                AxisTen = 0f;
                AxisEleven = 0f;
                AxisTwelve = 0f;
                Array.Clear(ExtraValues, 0, ExtraValues.Length);
                AxisThirteen = 0f;
                AxisFourteen = 0f;
                AxisFifteen = 0f;
                AxisSixteen = 0f;
                AxisSeventeen = 0f;
                AxisEighteen = 0f;
                Array.Clear(MotionValues, 0, MotionValues.Length);
                AxisNineteen = 0f;
                AxisTwenty = 0f;
                AxisTwentyOne = 0f;
                AxisTwentyTwo = 0f;
                AxisTwentyThree = 0f;
                AxisTwentyFour = 0f;
                Array.Clear(TouchValues, 0, TouchValues.Length);
            }

            /// <summary>
            /// Copies values into this instance's existing arrays rather than sharing other's
            /// arrays. Array.Copy uses this instance's lengths, so any shorter source array throws.
            /// </summary>
            public void CopyFrom(JoystickState other)
            {
                AxisOne = other.AxisOne;
                AxisTwo = other.AxisTwo;
                AxisThree = other.AxisThree;
                AxisFour = other.AxisFour;
                AxisFive = other.AxisFive;
                AxisSix = other.AxisSix;
                Array.Copy(other.ExtraAxes, ExtraAxes, ExtraAxes.Length);
                Array.Copy(other.HatValues, HatValues, HatValues.Length);
                Array.Copy(other.ButtonFlags, ButtonFlags, ButtonFlags.Length);
                AxisSeven = other.AxisSeven;
                AxisEight = other.AxisEight;
                AxisNine = other.AxisNine;
                AxisTen = other.AxisTen;
                AxisEleven = other.AxisEleven;
                AxisTwelve = other.AxisTwelve;
                Array.Copy(other.ExtraValues, ExtraValues, ExtraValues.Length);
                AxisThirteen = other.AxisThirteen;
                AxisFourteen = other.AxisFourteen;
                AxisFifteen = other.AxisFifteen;
                AxisSixteen = other.AxisSixteen;
                AxisSeventeen = other.AxisSeventeen;
                AxisEighteen = other.AxisEighteen;
                Array.Copy(other.MotionValues, MotionValues, MotionValues.Length);
                AxisNineteen = other.AxisNineteen;
                AxisTwenty = other.AxisTwenty;
                AxisTwentyOne = other.AxisTwentyOne;
                AxisTwentyTwo = other.AxisTwentyTwo;
                AxisTwentyThree = other.AxisTwentyThree;
                AxisTwentyFour = other.AxisTwentyFour;
                Array.Copy(other.TouchValues, TouchValues, TouchValues.Length);
            }
        }
    }
}
