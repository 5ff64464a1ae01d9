/*
 * Serializes and post-processes controller input snapshots. WriteToEvent packs one InputSnapshot
 * into a raw event buffer: a timestamp, bit-packed button words, 32 float axis slots in a fixed
 * order, then two hat ints. AxisSmoother wraps a DeltaCalculator around a source snapshot. Each
 * ApplyState call first advances that calculator, then rebuilds its own output snapshot with
 * rescaled axes and unscaled buttons, or clears it once readiness has been missing past a timeout.
 * DeltaCalculator keeps a reference to the caller's snapshot alongside two snapshots it owns.
 */
using System;
using Rewired;
using Rewired.Utils;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource
{
    private partial class DisposableInputQueue : IDisposable
    {
        public partial class ButtonEventBuffer
        {
            /// <summary>
            /// Writes through raw pointers, so every offset used (4 for the timestamp,
            /// buttonsStart, axesStart, hatsStart) must lie inside the buffer with room for what
            /// follows: 32 four-byte axis slots and two four-byte hat slots. The double timestamp
            /// goes at byte 4, ahead of the other sections.
            /// </summary>
            public static unsafe void WriteToEvent(InputSnapshot snapshot, double timestamp, LowLevelInputEvent inputEvent)
            {
                // The five arrays are read only at indices 0 and 1 below, so each must hold at
                // least two entries or indexing throws.
                int[] hats = snapshot.Hats;
                int[] analogAxes = snapshot.AnalogAxes;
                int[] touchAxes = snapshot.TouchAxes;
                int[] axes = snapshot.Axes;
                int[] stickAxes = snapshot.StickAxes;
                
                *(double*)((byte*)inputEvent._buffer + 4) = timestamp;
                
                // Packs ButtonStates into 32-bit words: bitIndex is the position inside the
                // current word and wordIndex is the word number under buttonsStart.
                int bits = 0, wordIndex = 0, bitIndex = 0;
                for(int i=0;i<EventQueueCapacity;i++)
                {
                    if(snapshot.ButtonStates[i]) 
                    bits |= 1 << bitIndex;
                    bitIndex++;
                    // A word is stored only when bitIndex reaches EventQueueGrowth, then the
                    // counters restart. For example, with a growth of 32, button 33 sets bit 1 of
                    // word 1, at buttonsStart + 4.
                    if(bitIndex == EventQueueGrowth)
                    {
                    ((int*)((byte*)inputEvent._buffer + inputEvent.byteIndex_buttonsStart))[wordIndex] = bits;
                    bitIndex = 0;
                    bits = 0;
                    wordIndex++;
                    }
                }
                
                // Axis slots are consecutive floats, and their order is the layout readers of the
                // buffer rely on, so reordering these writes shifts every later slot.
                float* axisPtr = (float*)((byte*)inputEvent._buffer + inputEvent.byteIndex_axesStart);
                for(int i=0;i<2;i++)
                {
                    *axisPtr = ToAxisValue(analogAxes[i]);
                    // Each step moves the pointer 4 bytes, the size of one float slot.
                    axisPtr = (float*)((byte*)axisPtr + 4);
                }
                *axisPtr = ToAxisValue(snapshot.Extra1);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.Extra2);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.Extra3);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.Extra4);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.GyroX);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.GyroY);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.TiltY);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.TiltZ);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.GyroPitch);
                axisPtr = (float*)((byte*)axisPtr + 4);
                // Touch axes 0 and 1 fill the two slots after GyroPitch.
                for(int i=0;i<2;i++)
                {
                    *axisPtr = ToAxisValue(touchAxes[i]);
                    axisPtr = (float*)((byte*)axisPtr + 4);
                }
                *axisPtr = ToAxisValue(snapshot.AccelX);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.AccelY);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.AccelZ);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.SecondaryX);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.SecondaryY);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.SecondaryZ);
                axisPtr = (float*)((byte*)axisPtr + 4);
                // Axes 0 and 1 sit between the Secondary and Magnet groups.
                for(int i=0;i<2;i++)
                {
                    *axisPtr = ToAxisValue(axes[i]);
                    axisPtr = (float*)((byte*)axisPtr + 4);
                }
                *axisPtr = ToAxisValue(snapshot.MagnetX);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.MagnetY);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.MagnetZ);
                axisPtr = (float*)((byte*)axisPtr + 4);
                // StickAxes 0 and 1 come just before TouchX and TouchY.
                for(int i=0;i<2;i++)
                {
                    *axisPtr = ToAxisValue(stickAxes[i]);
                    axisPtr = (float*)((byte*)axisPtr + 4);
                }
                *axisPtr = ToAxisValue(snapshot.TouchX);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.TouchY);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.TiltX);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.PrimaryX);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.PrimaryY);
                axisPtr = (float*)((byte*)axisPtr + 4);
                *axisPtr = ToAxisValue(snapshot.PrimaryZ);
                axisPtr = (float*)((byte*)axisPtr + 4);
                // Hats are copied as raw ints at their own offset, without passing through
                // ToAxisValue.
                int* hatPtr = (int*)((byte*)inputEvent._buffer + inputEvent.byteIndex_hatsStart);
                for(int i=0;i<2;i++)
                {
                    *hatPtr = hats[i];
                    hatPtr = (int*)((byte*)hatPtr + 4);
                }
            }
        }
    }
    /// <summary>
    /// Produces a rescaled copy of an input snapshot, driven by the DeltaCalculator it owns.
    /// </summary>
    private class AxisSmoother
    {
        /// <summary>
        /// outputState is the result that ApplyState rewrites; stateHistory wraps the source
        /// snapshot; axisMin and axisMax bound the input range used by ScaleToRange.
        /// </summary>
        private InputSnapshot outputState;
        private DeltaCalculator stateHistory;
        private int axisMin;
        private int axisMax;
        private int axisZero;
        private float eventTimeout;
        
        /// <summary>
        /// Returns the live outputState object, so a caller holding it sees later ApplyState and
        /// CopyFrom changes.
        /// </summary>
        public InputSnapshot State
        {
            get
            {
                return outputState;
            }
        }
        
        /// <summary>
        /// Yields null instead of throwing when either argument is null; otherwise it builds a new
        /// smoother on state that takes the settings and accumulated history of source.
        /// </summary>
        public static AxisSmoother CreateIfValid(AxisSmoother source, InputSnapshot state)
        {
            if(source == null || state == null)
            {
                return null;
            }
            return new AxisSmoother(source, state);
        }
        
        /// <summary>
        /// After the settings are stored, a fresh DeltaCalculator is built over state and an empty
        /// output snapshot is created; the source's config values are then reapplied by CopyFrom.
        /// </summary>
        public AxisSmoother(InputSnapshot state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout)
        {
            this.stateHistory = new DeltaCalculator(state);
            this.outputState = new InputSnapshot();
        }
        
        /// <summary>
        /// The chained constructor creates outputState and stateHistory before this body runs,
        /// which CopyFrom needs because it dereferences both.
        /// </summary>
        private AxisSmoother(AxisSmoother source, InputSnapshot state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.eventTimeout)
        {
            this.CopyFrom(source);
        }
        
        private AxisSmoother(int axisMin, int axisMax, int axisZero, float axisTimeout)
        {
        	this.axisMin = axisMin;
                this.axisMax = axisMax;
                this.axisZero = axisZero;
        	eventTimeout = axisTimeout;
        }

        /// <summary>
        /// Calls ApplyDelta first, because IsReady, TimeoutLimit and both snapshots are read only
        /// after it.
        /// </summary>
        public void ApplyState(double time)
        {
            stateHistory.ApplyDelta(time);
            if(!stateHistory.IsReady)
            {
                // While not ready, the previous output is kept until time reaches TimeoutLimit +
                // eventTimeout; for example, with a limit of 10.0 and a timeout of 0.5, a call at
                // 10.4 returns unchanged and a call at 10.5 resets.
                if(time < stateHistory.TimeoutLimit + eventTimeout)
                {
                    return;
                }
                outputState.ResetState();
                return;
            }
            // previous comes from PreviousState, which returns the calculator's deltaState; all
            // analog values below are read from it.
            InputSnapshot previous = stateHistory.PreviousState, current = stateHistory.CurrentState;
            outputState.PrimaryX = ScaleToRange(previous.PrimaryX);
            outputState.PrimaryY = ScaleToRange(previous.PrimaryY);
            outputState.PrimaryZ = ScaleToRange(previous.PrimaryZ);
            outputState.SecondaryX = ScaleToRange(previous.SecondaryX);
            outputState.SecondaryY = ScaleToRange(previous.SecondaryY);
            outputState.SecondaryZ = ScaleToRange(previous.SecondaryZ);
            for(int i=0;i<outputState.Axes.Length;i++)
            {
                outputState.Axes[i] = ScaleToRange(previous.Axes[i]);
            }
            // Hat values go through ScaleToRange like axes do.
            for(int i=0;i<outputState.Hats.Length;i++)
            {
                outputState.Hats[i] = ScaleToRange(previous.Hats[i]);
            }
            // Buttons are copied from current, not previous, and are not scaled.
            for(int i=0;i<outputState.ButtonStates.Length;i++)
            {
                outputState.ButtonStates[i] = current.ButtonStates[i];
            }
            outputState.TouchX = ScaleToRange(previous.TouchX);
            outputState.TouchY = ScaleToRange(previous.TouchY);
            outputState.TiltX = ScaleToRange(previous.TiltX);
            outputState.TiltY = ScaleToRange(previous.TiltY);
            outputState.TiltZ = ScaleToRange(previous.TiltZ);
            outputState.GyroPitch = ScaleToRange(previous.GyroPitch);
            for(int i=0;i<outputState.StickAxes.Length;i++)
            {
                outputState.StickAxes[i] = ScaleToRange(previous.StickAxes[i]);
            }
            outputState.Extra1 = ScaleToRange(previous.Extra1);
            outputState.Extra2 = ScaleToRange(previous.Extra2);
            outputState.Extra3 = ScaleToRange(previous.Extra3);
            outputState.Extra4 = ScaleToRange(previous.Extra4);
            outputState.GyroX = ScaleToRange(previous.GyroX);
            outputState.GyroY = ScaleToRange(previous.GyroY);
            for(int i=0;i<outputState.AnalogAxes.Length;i++)
            {
                outputState.AnalogAxes[i] = ScaleToRange(previous.AnalogAxes[i]);
            }
            outputState.AccelX = ScaleToRange(previous.AccelX);
            outputState.AccelY = ScaleToRange(previous.AccelY);
            outputState.AccelZ = ScaleToRange(previous.AccelZ);
            outputState.MagnetX = ScaleToRange(previous.MagnetX);
            outputState.MagnetY = ScaleToRange(previous.MagnetY);
            outputState.MagnetZ = ScaleToRange(previous.MagnetZ);
            for(int i=0;i<outputState.TouchAxes.Length;i++)
            {
                outputState.TouchAxes[i] = ScaleToRange(previous.TouchAxes[i]);
            }
        }
        
        /// <summary>
        /// Copies output values into the existing outputState and merges history through
        /// AccumulateFrom, so both fields must already be constructed.
        /// </summary>
        public void CopyFrom(AxisSmoother source)
        {
            outputState.CopyFrom(source.outputState);
            stateHistory.AccumulateFrom(source.stateHistory);
            axisMin = source.axisMin;
            axisMax = source.axisMax;
            axisZero = source.axisZero;
            eventTimeout = source.eventTimeout;
        }

        /// <summary>
        /// Passes value with the axisMin..axisMax source range and a fixed -65535..65535 target
        /// range to MathTools.ValueInNewRange.
        /// </summary>
        private int ScaleToRange(int value)
        {
            return MathTools.ValueInNewRange(value, axisMin, axisMax, -65535, 65535);
        }
   }
    private partial class DeltaCalculator
    {
        /// <summary>
        /// currentState is the caller's snapshot reference; previousState and deltaState are owned
        /// here; hasPendingDelta and pendingTime back IsReady and TimeoutLimit.
        /// </summary>
        private double lastUpdateTime;
        private InputSnapshot currentState;
        private InputSnapshot previousState;
        private InputSnapshot deltaState;
        private bool hasPendingDelta;
        private double pendingTime;
        
        public InputSnapshot CurrentState
        {
            get
            {
                return currentState;
            }
        }
        
        /// <summary>
        /// Returns deltaState, not the previousState field.
        /// </summary>
        public InputSnapshot PreviousState
        {
            get
            {
                return deltaState;
            }
        }
        
        public bool IsReady
        {
            get
            {
                return hasPendingDelta;
            }
        }
        
        public double TimeoutLimit
        {
            get
            {
                return pendingTime;
            }
        }

        /// <summary>
        /// Stores sourceState by reference rather than copying it, so later changes the caller
        /// makes to that snapshot are seen through CurrentState.
        /// </summary>
        public DeltaCalculator(InputSnapshot sourceState)
        {
            currentState = sourceState;
            previousState = new InputSnapshot();
            deltaState = new InputSnapshot();
        }
    }
}
